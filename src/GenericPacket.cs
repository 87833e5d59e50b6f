/*
 * Holds a packet as a map from short keys to raw byte values and converts it to and from a stream
 * of PacketEntry records; LogMessagePacket builds its typed fields on top of it.
 */
using System.Collections.Generic;

using System.IO;

namespace Logger
{
    public class GenericPacket
    {
        public Dictionary<short, byte[]> Members;

        public GenericPacket()
        {
            Members = new Dictionary<short, byte[]>();
        }

        /// <summary>
        /// Reads entries until the stream ends, reusing one PacketEntry; a repeated key makes
        /// Dictionary.Add throw.
        /// </summary>
        public static GenericPacket Deserialize(BinaryReader br)
        {
            GenericPacket packet;
            PacketEntry item;

            packet = new GenericPacket();
            item = new PacketEntry();
            while (br.BaseStream.Position < br.BaseStream.Length)
            {
                item.Deserialize(br);
                packet.Members.Add(item.Key, item.Value);
            }

            return packet;
        }

        /// <summary>
        /// Members whose value is null, such as null strings, are skipped and never written.
        /// </summary>
        public void Serialize(BinaryWriter bw)
        {
            PacketEntry item = new PacketEntry();

            foreach (short key in Members.Keys)
            {
                Members.TryGetValue(key, out item.Value);
                if(item.Value != null)
                {
                    item.ValueLength = (ushort)item.Value.Length;
                    item.Key = key;
                    item.Serialize(bw);
                }
            }
        }
    }
}
