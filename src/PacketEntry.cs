using System;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;

namespace Logger {
    /// <summary>
    /// Class to keep a chunk of serialized object data in simple language friendly format.
    /// </summary>
    internal class PacketEntry {
        public short Key;
        public UInt16 ValueLength;
        public byte[] Value;

        public void Deserialize(BinaryReader br) {
            Key = br.ReadInt16();
            ValueLength = br.ReadUInt16();
            Value = br.ReadBytes(ValueLength);
            // ReadBytes returns fewer bytes than asked when the stream ends early, so a short
            // array means the stored length ran past the end of the data.
            if (Value.Length != ValueLength) {
                throw new SerializationException("PacketEntry length field value (= " + ValueLength +
                    ") and value field length (= " + Value.Length +
                    ") do not match.");
            }
        }

        public void Serialize(BinaryWriter bw) {
            bw.Write(Key);

            // Value may be shorter than declared or even be null.
            UInt16 bytesToWrite = ValueLength;
            // A null Value is written as length 0, whatever ValueLength holds.
            if (Value == null) {
                bw.Write((UInt16)0);
            } else {
                // The header carries what is really written, e.g. ValueLength 10 with 6 bytes of
                // Value writes length 6, so a reader never waits for bytes that are missing.
                bytesToWrite = (UInt16)Math.Min(ValueLength, Value.Length);
                bw.Write(bytesToWrite);
            }
            
            // Write data.
            if (Value != null) { bw.Write(Value, 0, bytesToWrite); }
        }
    }
}
