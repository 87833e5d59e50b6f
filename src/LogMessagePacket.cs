/*
 * Defines the message exchanged between logger client and server. Every field is stored as a byte
 * array in a GenericPacket, keyed by a LogPacketVariable value. The typed properties encode and
 * decode those bytes, strings as UTF-8 and numbers with BitConverter. Serialize wraps the encoded
 * members in a TpktPacket frame and Deserialize unwraps it; since the constructor is private,
 * packets come only from the static factories.
 */
using System;
using System.Text;
using System.IO;
using System.Threading;

// Shared among client and server.
namespace Logger
{	
	public class LogMessagePacket
    {
        protected GenericPacket genericPacket;

        private LogMessagePacket()
        {
            genericPacket = new GenericPacket();
        }

        protected static readonly DateTime unixZeroDateTime = new DateTime(1970, 1, 1);
        protected static readonly short version = 1;
        /// <summary>
        /// Process-wide counter shared by all threads; see CreatePacketForSending.
        /// </summary>
        protected static int nextSequenceNumber = 0;

        public MessageContentType ContentType
        {
            get { return (MessageContentType)GetByte((short)LogPacketVariable.ContentType); }
            set { SetByte((short)LogPacketVariable.ContentType, (byte)value); }
        }

        public MessageLevel Level
        {
            get { return (MessageLevel)GetByte((short)LogPacketVariable.Level); }
            set { SetByte((short)LogPacketVariable.Level, (byte)value); }
        }
        
        public int SequenceNumber
        {
            get { return GetInt32((short)LogPacketVariable.SequenceNumber); }
            set { SetInt32((short)LogPacketVariable.SequenceNumber, value); }
        }

        public int SessionId
        {
            get { return GetInt32((short)LogPacketVariable.SessionId); }
            set { SetInt32((short)LogPacketVariable.SessionId, value); }
        }

        public string Source
        {
            get { return GetString((short)LogPacketVariable.Source); }
            set { SetString((short)LogPacketVariable.Source, value); }
        }

        public string Text
        {
            get { return GetString((short)LogPacketVariable.Text); }
            set { SetString((short)LogPacketVariable.Text, value); }
        }

        public Int64 TimeStamp
        {
            get { return GetInt64((short)LogPacketVariable.TimeStamp); }
            set { SetInt64((short)LogPacketVariable.TimeStamp, value); }
        }

        public bool Trace
        {
            get { return (GetByte((short)LogPacketVariable.Trace) != 0); }
            set { SetByte((short)LogPacketVariable.Trace, (byte)((value) ? 1 : 0)); }
        }

        public string UserName
        {
            get { return GetString((short)LogPacketVariable.UserName); }
            set { SetString((short)LogPacketVariable.UserName, value); }
        }

        /// <summary>
        /// Absent fields read as defaults: 0 for bytes, -1 for Int32 and Int64, null for strings. A
        /// packet without SessionId therefore reports -1.
        /// </summary>
        protected byte GetByte(short key)
        {
            byte[] value = null;
            genericPacket.Members.TryGetValue(key, out value);
            if(value == null)
            {
                return 0;
            }
            return value[0];
        }

        protected int GetInt32(short key)
        {
            byte[] value = null;
            genericPacket.Members.TryGetValue(key, out value);
            if (value == null)
            {
                return -1;
            }
            // Decoded in the machine's byte order, the same order SetInt32 used to encode it.
            return BitConverter.ToInt32(value, 0);
        }

        protected Int64 GetInt64(short key)
        {
            byte[] value = null;
            genericPacket.Members.TryGetValue(key, out value);
            if (value == null)
            {
                return -1;
            }
            return BitConverter.ToInt64(value, 0);
        }

        protected string GetString(short key)
        {
            byte[] value = null;
            genericPacket.Members.TryGetValue(key, out value);
            if (value == null)
            {
                return null;
            }
            return Encoding.UTF8.GetString(value);
        }

        /// <summary>
        /// Each setter removes the old entry and adds a fresh array, never modifying an existing
        /// one. This keeps a copy made by CreateFromMembers independent once either side sets a
        /// field.
        /// </summary>
        protected void SetByte(short key, byte b)
        {
            genericPacket.Members.Remove(key);
            genericPacket.Members.Add(key, new byte[1] { b });
        }

        protected void SetInt32(short key, int i)
        {
            genericPacket.Members.Remove(key);
            genericPacket.Members.Add(key, BitConverter.GetBytes(i));
        }

        protected void SetInt64(short key, Int64 i)
        {
            genericPacket.Members.Remove(key);
            genericPacket.Members.Add(key, BitConverter.GetBytes(i));
        }

        /// <summary>
        /// A null string is stored as a null value, which GenericPacket.Serialize skips, so the
        /// receiver sees the field as absent and reads null.
        /// </summary>
        protected void SetString(short key, string s)
        {
            genericPacket.Members.Remove(key);
            byte[] array = null;

            if (s != null)
            {
                array = Encoding.UTF8.GetBytes(s);
            }

            genericPacket.Members.Add(key, array);
        }

        public static LogMessagePacket CreatePacketForSending()
        {
            LogMessagePacket lmp;

            lmp = new LogMessagePacket();
            // Interlocked.Increment returns the new value, so subtracting one gives the previous
            // one: the first packet gets 0 and the next 1, even across threads.
            lmp.SequenceNumber = Interlocked.Increment(ref nextSequenceNumber) - 1;
            lmp.TimeStamp = CurrentUnixMilliseconds();

            return lmp;
        }

        /// <summary>
        /// Copies the key-to-array map into a new packet; the arrays themselves are shared, not
        /// duplicated.
        /// </summary>
        internal static LogMessagePacket CreateFromMembers(GenericPacket gp)
        {
            LogMessagePacket lmp;

            lmp = new LogMessagePacket();

            foreach (short key in gp.Members.Keys)
            {
                lmp.genericPacket.Members.Add(key, gp.Members[key]);
            }

            return lmp;
        }

        public static LogMessagePacket CreatePacketFrom(LogMessagePacket lmp)
        {
            return LogMessagePacket.CreateFromMembers(lmp.genericPacket);
        }

        /// <summary>
        /// Throws when the frame or its entries cannot be parsed, for example on a duplicate key;
        /// LoggerServer catches this.
        /// </summary>
        public static LogMessagePacket Deserialize(byte[] array)
        {
            LogMessagePacket lmp;
            TpktPacket tp;

            MemoryStream memoryStream;
            BinaryReader br;

            lmp = new LogMessagePacket();
            tp = new TpktPacket();

            tp.Deserialize(array);

            memoryStream = new MemoryStream(tp.DataSegment, false);
            br = new BinaryReader(memoryStream, Encoding.ASCII);

            lmp.genericPacket = GenericPacket.Deserialize(br);

            br.Close();
            memoryStream.Close();

            return lmp;
        }

        /// <summary>
        /// The member bytes are built in a separate buffer first, because the TpktPacket needs the
        /// complete data segment to size the frame. The whole frame is then written to the caller's
        /// writer in one call.
        /// </summary>
        public void Serialize(BinaryWriter stream)
        {
            TpktPacket tp;

            MemoryStream memoryStream;
            BinaryWriter bw;


            tp = new TpktPacket();

            memoryStream = new MemoryStream();
            bw = new BinaryWriter(memoryStream);

            this.genericPacket.Serialize(bw);

            bw.Flush();
            memoryStream.Flush();

            tp.DataSegment = memoryStream.ToArray();

            byte[] array = new byte[tp.PacketLength];

            tp.Serialize(array);

            stream.Write(array);
        }

        public static Int64 CurrentUnixMilliseconds()
        {
            TimeSpan t = DateTime.UtcNow - unixZeroDateTime;

            // Dividing the tick difference by ticks per millisecond truncates any partial
            // millisecond.
            return t.Ticks / TimeSpan.TicksPerMillisecond;
        }

        public static DateTime DateTimeFromUnixMilliseconds(Int64 ms)
        {
            // Inverse of CurrentUnixMilliseconds, with the result converted to local time.
            return new DateTime(ms * TimeSpan.TicksPerMillisecond + unixZeroDateTime.Ticks, DateTimeKind.Utc).ToLocalTime();
        }

        /// <summary>
        /// Only Level and Text appear, each followed by a colon, in ascending key order; all other
        /// members are ignored. Level Error with text disk full yields Error:disk full: when Level
        /// has the lower key.
        /// </summary>
        public override string ToString()
        {
            string result;

            result = "";

            short[] keys = new short[genericPacket.Members.Keys.Count];

            genericPacket.Members.Keys.CopyTo(keys, 0);
            Array.Sort(keys);

            foreach (short key in keys)
            {
                bool dealtWith;

                dealtWith = true;
                switch (key)
                {
                    case (short)LogPacketVariable.Level:
                        result = result + this.Level.ToString();
                        break;
                    case (short)LogPacketVariable.Text:
                        result = result + this.Text;
                        break;
                    default:
                        dealtWith = false;
                        break;
                }
                if (dealtWith)
                {
                    result = result + ":";
                }
            }
            return result;
        }
    }
}
