using System;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;

namespace Logger {
    /// <summary>
    /// Class to keep a chunk of serialized object data in simple language friendly format.
    /// </summary>
    internal class MiniPacket {
        public short MemberId;
        public UInt16 DataLength;
        public byte[] Data;

        public void Deserialize(BinaryReader br) {
            MemberId = br.ReadInt16();
            DataLength = br.ReadUInt16();
            Data = br.ReadBytes(DataLength);
            // ReadBytes returns fewer bytes than asked when the stream ends early, so a short
            // array means the stored length ran past the end of the data.
            if (Data.Length != DataLength) {
                throw new SerializationException("Minipacket length field value (= " + DataLength +
                    ") and data field length (= " + Data.Length +
                    ") do not match.");
            }
        }

        public void Serialize(BinaryWriter bw) {
            bw.Write(MemberId);

            // Data may be shorter than declared or even be null.
            UInt16 bytesToWrite = DataLength;
            // A null Data is written as length 0, whatever DataLength holds.
            if (Data == null) {
                bw.Write((UInt16)0);
            } else {
                // The header carries what is really written, e.g. DataLength 10 with 6 bytes of
                // Data writes length 6, so a reader never waits for bytes that are missing.
                bytesToWrite = (UInt16)Math.Min(DataLength, Data.Length);
                bw.Write(bytesToWrite);
            }
            
            // Write data.
            if (Data != null) { bw.Write(Data, 0, bytesToWrite); }
        }
    }
}
