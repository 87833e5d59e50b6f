/*
 * Checks that a LogMessagePacket keeps all its fields through serializing and deserializing, and
 * that TPKT and GenericPacket decoding throw SerializationException on malformed bytes.
 */
using System.IO;
using System.Runtime.Serialization;
using Xunit;

namespace Logger.Tests
{
    public class PacketTests
    {
        [Fact]
        public void LogMessagePacketKeepsItsFieldsThroughTheWire()
        {
            LogMessagePacket sent = LogMessagePacket.CreatePacketForSending();
            sent.Level = MessageLevel.Warning;
            sent.Source = "source";
            sent.Text = "text with ü";
            sent.UserName = "user";
            sent.SessionId = 7;

            MemoryStream stream = new MemoryStream();
            sent.Serialize(new BinaryWriter(stream));
            LogMessagePacket received = LogMessagePacket.Deserialize(stream.ToArray());

            Assert.Equal(MessageLevel.Warning, received.Level);
            Assert.Equal("source", received.Source);
            Assert.Equal("text with ü", received.Text);
            Assert.Equal("user", received.UserName);
            Assert.Equal(7, received.SessionId);
            Assert.Equal(sent.SequenceNumber, received.SequenceNumber);
        }

        [Fact]
        public void TpktPacketRefusesWrongVersionAndWrongLength()
        {
            // In the TPKT layout the first byte is the version, 3, and bytes 2 to 3 hold a
            // big-endian length that includes the header. The first array has version 4, and the
            // second declares 9 bytes but holds only 6.
            Assert.Throws<SerializationException>(() => new TpktPacket().Deserialize(new byte[] { 4, 0, 4, 0 }));
            Assert.Throws<SerializationException>(() => new TpktPacket().Deserialize(new byte[] { 3, 0, 9, 0, 1, 2 }));
        }

        [Fact]
        public void GenericPacketRefusesEntryRunningPastTheData()
        {
            // Read little-endian, this is key 10 with a declared length of 5 but only two value
            // bytes, so ReadBytes in PacketEntry.Deserialize comes back short and it throws.
            byte[] data = { 10, 0, 5, 0, (byte)'a', (byte)'b' };

            Assert.Throws<SerializationException>(() => GenericPacket.Deserialize(new BinaryReader(new MemoryStream(data))));
        }

        [Fact]
        public void GenericPacketReadsKeysWhoseBytesAreNoText()
        {
            // The key bytes read as the little-endian short 1001 and are not valid UTF-8. They are
            // followed by length 1 and the single value byte 7.
            byte[] data = { 0xE9, 0x03, 1, 0, 7 };

            GenericPacket packet = GenericPacket.Deserialize(new BinaryReader(new MemoryStream(data)));

            Assert.Equal(new byte[] { 7 }, packet.Members[(short)LogPacketVariable.Hwnd]);
        }
    }
}
