/*
 * Starts a LoggerServer and a LoggerClient on a free loopback UDP port for each test, and collects
 * every LogPacketReceived event in a blocking queue that Next drains. The tests check the event
 * fields and the day log files the server writes per user, session and source. They also check
 * restarting, the Base64 dump file, dropping a malformed datagram and replacing characters not
 * allowed in file names. Dispose closes the client before it stops and disposes the server.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Xunit;

namespace Logger.Tests
{
    public class ServerTests : IDisposable
    {
        private readonly int port;
        private readonly LoggerServer server;
        private readonly LoggerClient client;
        private readonly BlockingCollection<LogPacketEventArgs> received = new BlockingCollection<LogPacketEventArgs>();

        public ServerTests()
        {
            TestRegistry.Prepare();
            // Binding to port 0 lets the system pick a free port, and the probe closes at the end
            // of the using block so the server can bind that same port.
            using (UdpClient probe = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
            {
                port = ((IPEndPoint)probe.Client.LocalEndPoint).Port;
            }
            server = new LoggerServer(IPAddress.Loopback, port);
            server.LogPacketReceived += (sender, e) => received.Add(e);
            server.Start();
            client = new LoggerClient(IPAddress.Loopback, port);
        }

        public void Dispose()
        {
            client.Dispose();
            server.Stop();
            server.Dispose();
        }

        private LogPacketEventArgs Next()
        {
            LogPacketEventArgs e;
            // Waiting at most 5000 ms turns a lost datagram into a failed assertion instead of a
            // hung test.
            Assert.True(received.TryTake(out e, 5000), "no packet reached the server");
            return e;
        }

        private static string[] ReadLog(string fileName)
        {
            // FileShare.ReadWrite is needed because the server's day log keeps the file open for
            // writing.
            using (StreamReader reader = new StreamReader(new FileStream(Path.Combine(TestRegistry.LogFolder, fileName), FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
            {
                // Empty entries are dropped, so the trailing newline leaves no blank last line for
                // Last in the dump test to pick up.
                return reader.ReadToEnd().Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries);
            }
        }

        private static string UserLog(LogMessagePacket packet, string source)
        {
            return Common.GetDayLogFileName(packet.UserName, packet.SessionId, source);
        }

        [Fact]
        public void MessagesReachTheEventTheSourceLogAndErrorsTheEmailLog()
        {
            string source = "job" + Guid.NewGuid().ToString("N");
            // The text words are joined with a space, so first and words arrive as first words.
            client.LogInformation(source, "first", "words");
            client.LogWarning(source, "second");
            client.LogError(source, "third");

            LogPacketEventArgs e = null;
            foreach (var expected in new[] { Tuple.Create(MessageLevel.Information, "first words"), Tuple.Create(MessageLevel.Warning, "second"), Tuple.Create(MessageLevel.Error, "third") })
            {
                e = Next();
                Assert.Equal("127.0.0.1", e.SenderId);
                Assert.Equal(expected.Item1, e.Packet.Level);
                Assert.Equal(source, e.Packet.Source);
                Assert.Equal(expected.Item2, e.Packet.Text);
            }

            // The asserts below expect all three lines in the file named from this last packet's
            // user and session.
            Assert.Equal(Environment.UserName, e.Packet.UserName);
            string[] lines = ReadLog(UserLog(e.Packet, source));
            Assert.Contains(lines, l => l.EndsWith(" Information:first words:"));
            Assert.Contains(lines, l => l.EndsWith(" Warning:second:"));
            // An Error line carries the EMAIL entry type before the level, and every line ends
            // with a colon after the text.
            Assert.Contains(lines, l => l.EndsWith(" EMAIL Error:third:"));
            Assert.Contains(ReadLog(UserLog(e.Packet, "LogEmail")), l => l.Contains(" EMAIL ") && l.EndsWith(":third:"));
        }

        [Fact]
        public void LoneStringIsTheTextNotTheSource()
        {
            client.LogError("only text");
            LogPacketEventArgs e = Next();

            Assert.Equal("only text", e.Packet.Text);
            Assert.NotEqual("only text", e.Packet.Source);
        }

        [Fact]
        public void ServerStoppedAndStartedAgainStillReceives()
        {
            // Each of the 15 rounds must deliver its message after a fresh Stop and Start, so
            // receiving has to work again after every restart.
            for (int i = 0; i < 15; i++)
            {
                server.Stop();
                server.Start();
                client.LogInformation("restart", "again " + i);

                Assert.Equal("again " + i, Next().Packet.Text);
            }
        }

        [Fact]
        public void DumpFileHoldsTheRawPacketInBase64()
        {
            try
            {
                TestRegistry.SetValue(Common.UseDumpFileKey, 1);
                using (LoggerServer dumping = new LoggerServer(IPAddress.Loopback, port))
                {
                    // The fixture's server is stopped so the dumping server, built after the dump
                    // flag was set, can take the same port.
                    server.Stop();
                    dumping.LogPacketReceived += (sender, e) => received.Add(e);
                    dumping.Start();
                    string text = "dumped " + Guid.NewGuid().ToString("N");
                    client.LogInformation("dump", text);
                    Next();

                    string line = ReadLog(Common.GetDayLogFileName("Dump")).Last();
                    // Everything after the first space is taken as Base64 of the raw packet bytes
                    // and decoded back into a packet.
                    LogMessagePacket packet = LogMessagePacket.Deserialize(Convert.FromBase64String(line.Substring(line.IndexOf(' ') + 1)));
                    Assert.Equal(text, packet.Text);
                }
            }
            finally
            {
                TestRegistry.DeleteValue(Common.UseDumpFileKey);
            }
        }

        [Fact]
        public void MalformedDatagramIsDroppedAndTheNextMessageArrives()
        {
            using (UdpClient raw = new UdpClient())
            {
                // This is the same bad-version TPKT header that PacketTests refuses, and the
                // server has to drop it and keep listening.
                raw.Send(new byte[] { 4, 0, 4, 0 }, 4, new IPEndPoint(IPAddress.Loopback, port));
            }
            client.LogWarning("malformed", "after");

            Assert.Equal("after", Next().Packet.Text);
        }

        [Fact]
        public void SourceWithCharacterNotAllowedInFileNameIsWrittenWithUnderscore()
        {
            client.LogInformation("a/b", "slash");
            LogPacketEventArgs e = Next();

            string fileName = UserLog(e.Packet, "a/b");
            Assert.Contains("_a_b_", fileName);
            Assert.Contains(ReadLog(fileName), l => l.EndsWith(" Information:slash:"));
        }
    }
}
