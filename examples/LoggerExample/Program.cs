/*
 * Runs as a console logger tool. With the single argument server it hosts a LoggerServer and
 * prints every received packet until Enter is pressed. Otherwise it reads a level name, a source
 * and text words and sends them as one message through the shared LoggerClient.Log.
 */
using System;
using Logger;

namespace LoggerExample
{
    // Hosts a LoggerServer ("server"), or sends one message through LoggerClient.Log.
    public class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length == 1 && args[0] == "server")
            {
                RunServer();
                return 0;
            }

            MessageLevel level;
            // Fewer than two arguments select the empty string and so the usage branch, which
            // guarantees that args[1] exists below. Level names match case-sensitively, so error
            // also gives usage.
            switch (args.Length >= 2 ? args[0] : String.Empty)
            {
                case "Error":
                    level = MessageLevel.Error;
                    break;
                case "Warning":
                    level = MessageLevel.Warning;
                    break;
                case "Information":
                    level = MessageLevel.Information;
                    break;
                default:
                    Console.Error.WriteLine("usage: LoggerExample server | LoggerExample <Error|Warning|Information> <source> <text>...");
                    return 1;
            }

            // Every argument after the source becomes a text word: Error db disk full gives source
            // db and text {disk, full}, and Warning db gives an empty array.
            string[] text = new string[args.Length - 2];
            Array.Copy(args, 2, text, 0, text.Length);
            LoggerClient.Log.WriteLine(level, args[1], text);
            LoggerClient.Log.Dispose();
            return 0;
        }

        private static void RunServer()
        {
            using (LoggerServer server = new LoggerServer())
            {
                server.LogPacketReceived += (sender, e) =>
                    Console.WriteLine(e.SenderId + " " + e.Packet.Level + " " + e.Packet.Source + ": " + e.Packet.Text);
                server.Start();
                Console.WriteLine("Listening on port " + Common.GetLoggerServerPort() + ", writing to " + Common.GetLogFileFolder());
                Console.WriteLine("Press Enter to stop.");
                Console.ReadLine();
                server.Stop();
            }
        }
    }
}
