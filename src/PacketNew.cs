/*
 * Turns a packet into big-endian bytes and back, using one set of IO(ref ...) overloads that
 * either read or write depending on mode. ToBytes and FromBytes each create a new writer or reader
 * over a memory stream and set mode. They then run IOHeader for cmd, size and seq, followed by the
 * virtual IO() body hook, so a subclass describes its layout once and gets both directions. Scalar
 * numbers pass through hton/ntoh, while bytes, chars, strings and Int64 arrays go through
 * BinaryWriter/BinaryReader unswapped. Nested IPacketNewItem objects are handed this packet, so
 * they share its stream and mode.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;

namespace Cytanor.Com
{
    /// <summary>
    /// m_bw and m_br are each replaced by a new instance on every ToBytes or FromBytes call, and
    /// Dispose releases only the current ones.
    /// </summary>
    public class PacketNew : IDisposable
    {
        /// <summary>
        /// Set to Write by ToBytes and to Read by FromBytes. Before either runs it holds the enum's
        /// default, Read.
        /// </summary>
        public PacketNew.Mode mode { get; private set; }

        /// <summary>
        /// Computed once by the static constructor: three 4-byte uint header fields give 12.
        /// </summary>
        public static readonly int headerSize;

        /// <summary>
        /// Command identifier, written first at byte offset 0.
        /// </summary>
        public uint cmd;
        /// <summary>
        /// Total packet length in bytes, header included. ToBytes overwrites it with the real
        /// encoded length, and FromBytes loads whatever value the sender stored.
        /// </summary>
        public uint size;
        /// <summary>
        /// Only copied to and from the wire, at offset 8 right after size.
        /// </summary>
        public uint seq;

        /// <summary>
        /// Header-only packet ready for ToBytes, which fills in size itself.
        /// </summary>
        public PacketNew(uint in_cmd)
        {
            this.cmd = in_cmd;
            this.size = 0;
            this.seq = 0;
        }

        /// <summary>
        /// Decodes at once. Because IO() is virtual, a derived override runs here before the
        /// derived constructor's own body, so it cannot rely on state that body sets.
        /// </summary>
        public PacketNew(byte[] bytes)
        {
            this.FromBytes(bytes);
        }

        protected PacketNew()
        {
            this.cmd = 0;
            this.size = 0;
            this.seq = 0;
        }

        /// <summary>
        /// Encodes an empty base packet: the base IO() writes nothing, so the length ToBytes stores
        /// in size is the header alone.
        /// </summary>
        static PacketNew()
        {
            PacketNew tmppkt = new PacketNew(0);
            tmppkt.ToBytes();
            headerSize = (int)tmppkt.size;
        }

        ~PacketNew()
        {
            Dispose(false);
        }

        /// <summary>
        /// Only the managed path disposes the reader and writer, which also closes their memory
        /// streams; the finalizer path has nothing to free.
        /// </summary>
        protected virtual void Dispose(Boolean disposing)
        {
            if (disposing)
            {
                if (m_br != null)
                {
                    m_br.Dispose();
                }
                if (m_bw != null)
                {
                    m_bw.Dispose();
                }
            }
        }

        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Body hook for subclasses, overridden as a sequence of IO(ref field) calls. The same code
        /// runs for reading and writing, so the call order is the wire format and sender and
        /// receiver must use the same order.
        /// </summary>
        protected virtual void IO()
        {

        }

        /// <summary>
        /// Order matters: ToBytes patches the size field at byte offset 4, which lies right after
        /// the 4-byte cmd.
        /// </summary>
        protected virtual void IOHeader()
        {
            this.IO(ref this.cmd);
            this.IO(ref this.size);
            this.IO(ref this.seq);
        }

        /// <summary>
        /// Used directly by the Read and Write methods, so those only act on the stream set up by
        /// the latest ToBytes or FromBytes call.
        /// </summary>
        protected BinaryWriter m_bw;
        protected BinaryReader m_br;

        /// <summary>
        /// Writes the header with a placeholder size, then the body, then seeks back to offset 4
        /// and overwrites the placeholder with the stream length. For example, an 8-byte body gives
        /// 12 + 8 = 20, so bytes 4..7 become 00 00 00 14 and size becomes 20. ToArray returns the
        /// whole buffer whatever the current position is.
        /// </summary>
        public byte[] ToBytes()
        {
            MemoryStream ms = new MemoryStream();
            m_bw = new BinaryWriter(ms, Encoding.ASCII);
            this.mode = Mode.Write;
            m_bw.BaseStream.Position = 0;
            this.IOHeader();
            this.IO();
            uint len = (uint)m_bw.BaseStream.Length;
            m_bw.BaseStream.Position = 4;
            this.Write(len);
            this.size = len;
            return ms.ToArray();
        }

        /// <summary>
        /// Reads the header and then the body from the start of bytes. Reading past the end
        /// surfaces as EndOfStreamException from BinaryReader.
        /// </summary>
        public void FromBytes(byte[] bytes)
        {
            MemoryStream ms = new MemoryStream(bytes);
            m_br = new BinaryReader(ms, Encoding.ASCII);
            this.mode = Mode.Read;
            m_br.BaseStream.Position = 0;
            this.IOHeader();
            this.IO();
        }

        /// <summary>
        /// cmd is shown in hex padded to at least six digits, e.g. cmd 0x1234, size 12, seq 0 gives
        /// "[cmd:0x001234][size:12][seq:0]".
        /// </summary>
        public String GetHeaderInfo()
        {
            return String.Format("[cmd:0x{0:x6}][size:{1}][seq:{2}]", this.cmd, this.size, this.seq);
        }

        public virtual String AsString(int indent=0)
        {
            return SerDes.SerializeFieldsAsString(this, indent, System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.DeclaredOnly);
        }

        #region Static methods
        /// <summary>
        /// On little-endian hosts these reverse the byte order, and on big-endian hosts they return
        /// the value unchanged. Unsigned overloads cast through the signed type of the same width,
        /// which keeps the bits, so hton((uint)1) on little-endian is 0x01000000.
        /// </summary>
        protected static ushort hton(ushort value)
        {
            return (ushort)IPAddress.HostToNetworkOrder((short)value);
        }

        protected static uint hton(uint value)
        {
            return (uint)IPAddress.HostToNetworkOrder((int)value);
        }

        protected static ulong hton(ulong value)
        {
            return (ulong)IPAddress.HostToNetworkOrder((long)value);
        }

        protected static short hton(short value)
        {
            return (IPAddress.HostToNetworkOrder(value));
        }

        protected static int hton(int value)
        {
            return (IPAddress.HostToNetworkOrder(value));
        }

        protected static long hton(long value)
        {
            return (IPAddress.HostToNetworkOrder(value));
        }

        /// <summary>
        /// Reinterprets the float's bits as an int, swaps them and reinterprets them back. The
        /// result is a byte pattern meant for the writer, not a meaningful number.
        /// </summary>
        protected static float hton(float value)
        {
            var bytes = BitConverter.GetBytes(value);
            var num = hton(BitConverter.ToInt32(bytes, 0));
            return BitConverter.ToSingle(BitConverter.GetBytes(num), 0);
        }

        protected static double hton(double value)
        {
            var bytes = BitConverter.GetBytes(value);
            var num = hton(BitConverter.ToInt64(bytes, 0));
            return BitConverter.ToDouble(BitConverter.GetBytes(num), 0);
        }

        /// <summary>
        /// The same swap as hton, so ntoh after hton restores the original value.
        /// </summary>
        protected static ushort ntoh(ushort value)
        {
            return (ushort)IPAddress.NetworkToHostOrder((short)value);
        }

        protected static uint ntoh(uint value)
        {
            return (uint)IPAddress.NetworkToHostOrder((int)value);
        }

        protected static ulong ntoh(ulong value)
        {
            return (ulong)IPAddress.NetworkToHostOrder((long)value);
        }

        protected static short ntoh(short value)
        {
            return (IPAddress.NetworkToHostOrder(value));
        }

        protected static int ntoh(int value)
        {
            return (IPAddress.NetworkToHostOrder(value));
        }

        protected static long ntoh(long value)
        {
            return (IPAddress.NetworkToHostOrder(value));
        }

        protected static float ntoh(float value)
        {
            var bytes = BitConverter.GetBytes(value);
            var num = ntoh(BitConverter.ToInt32(bytes, 0));
            return BitConverter.ToSingle(BitConverter.GetBytes(num), 0);
        }

        protected static double ntoh(double value)
        {
            var bytes = BitConverter.GetBytes(value);
            var num = ntoh(BitConverter.ToInt64(bytes, 0));
            return BitConverter.ToDouble(BitConverter.GetBytes(num), 0);
        }

        /// <summary>
        /// Treats value as whole seconds since the Unix epoch. The result has Unspecified kind, so
        /// no time-zone conversion is applied.
        /// </summary>
        public static DateTime Int64ToDateTime(long value)
        {
            DateTime time = new DateTime(1970, 1, 1);
            return time.AddSeconds(value);
        }

        /// <summary>
        /// Subtraction ignores DateTime.Kind, and the cast truncates toward zero, so 90.9 seconds
        /// after the epoch gives 90 and sub-second precision is lost.
        /// </summary>
        public static long DateTimeToInt64(DateTime dateTime)
        {
            TimeSpan span = dateTime - new DateTime(1970, 1, 1);
            return (long)span.TotalSeconds;
        }
        #endregion

        #region Read/write primitive value types
        /// <summary>
        /// Scalar readers take the raw value from the reader and then undo network order with ntoh.
        /// </summary>
        public void Read(ref short out_value)
        {
            out_value = ntoh(m_br.ReadInt16());
        }

        public void Write(short value)
        {
            m_bw.Write(hton(value));
        }

        /// <summary>
        /// Every switch-based IO overload has this shape: Read assigns through the ref, Write sends
        /// the current value, and any other mode value does nothing.
        /// </summary>
        public void IO(ref short value)
        {
            switch (this.mode)
            {
                case Mode.Read: this.Read(ref value); break;
                case Mode.Write: this.Write(value); break;
                default: break;
            }
        }

        public void Read(ref int out_value)
        {
            out_value = ntoh(m_br.ReadInt32());
        }

        public void Write(int value)
        {
            m_bw.Write(hton(value));
        }

        public void IO(ref int value)
        {
            switch (this.mode)
            {
                case Mode.Read: this.Read(ref value); break;
                case Mode.Write: this.Write(value); break;
                default: break;
            }
        }

        /// <summary>
        /// Reads as Int32 and casts back keeping the bit pattern, so 0xFFFFFFFF survives the round
        /// trip.
        /// </summary>
        public void Read(ref uint out_value)
        {
            out_value =(uint)ntoh(m_br.ReadInt32());
        }

        public void Write(uint value)
        {
            m_bw.Write(hton(value));
        }

        public void IO(ref uint value)
        {
            switch (this.mode)
            {
                case Mode.Read: this.Read(ref value); break;
                case Mode.Write: this.Write(value); break;
                default: break;
            }
        }

        /// <summary>
        /// Fixed-length array with no count prefix: exactly size elements of 4 bytes each in
        /// network order. The reader always allocates a new array.
        /// </summary>
        public void Read(ref uint[] values, Int32 size)
        {
            values = new uint[size];
            for (Int32 i = 0; i < size; ++i)
            {
                this.Read(ref values[i]);
            }
        }

        /// <summary>
        /// values must hold at least size elements.
        /// </summary>
        public void Write(uint[] values, Int32 size)
        {
            for (Int32 i = 0; i < size; ++i)
            {
                this.Write(values[i]);
            }
        }

        public void IO(ref uint[] values, int size)
        {
            switch (this.mode)
            {
                case Mode.Read: this.Read(ref values, size); break;
                case Mode.Write: this.Write(values, size); break;
                default: break;
            }
        }

        /// <summary>
        /// Count-prefixed layout: a 4-byte count, then that many values. On read the count is
        /// checked against the bytes left before allocating, so a corrupt count like 0xFFFFFFFF
        /// with 10 bytes remaining (room for 2 items) throws EndOfStreamException instead of
        /// reserving a huge list.
        /// </summary>
        public void IO(ref List<uint> value)
        {
            if (mode == Mode.Read)
            {
                UInt32 count = 0;
                Read(ref count);
                if (count > (m_br.BaseStream.Length - m_br.BaseStream.Position) / sizeof(uint))
                {
                    throw new EndOfStreamException();
                }
                value = new List<uint>((int)count);
                for (UInt32 i = 0; i < count; ++i)
                {
                    UInt32 item = 0;
                    Read(ref item);
                    value.Add(item);
                }
            }
            else
            {
                Write((UInt32)value.Count);
                Write(value.ToArray(), value.Count);
            }
        }

        public void Read(ref ushort out_value)
        {
            out_value = (ushort)ntoh(m_br.ReadInt16());
        }

        public void Write(ushort value)
        {
            m_bw.Write(hton(value));
        }

        public void IO(ref ushort value)
        {
            switch (this.mode)
            {
                case Mode.Read: this.Read(ref value); break;
                case Mode.Write: this.Write(value); break;
                default: break;
            }
        }

        /// <summary>
        /// Single bytes have no byte order and go straight through.
        /// </summary>
        public void Read(ref byte out_value)
        {
            out_value = m_br.ReadByte();
        }

        public void Write(byte value)
        {
            m_bw.Write(value);
        }

        public void IO(ref byte value)
        {
            switch (this.mode)
            {
                case Mode.Read: this.Read(ref value); break;
                case Mode.Write: this.Write(value); break;
                default: break;
            }
        }

        /// <summary>
        /// Elements come straight from BinaryReader without ntoh, so they are in its little-endian
        /// order, unlike the scalar Int64 overload.
        /// </summary>
        public void Read(ref Int64[] out_values, Int32 size)
        {
            out_values = new long[size];
            for (Int32 i = 0; i < size && i < out_values.Length; ++i)
            {
                out_values[i] = m_br.ReadInt64();
            }
        }

        /// <summary>
        /// Array.Resize works on a copy, so the caller's array is untouched. Missing elements up to
        /// size are written as zero and extras are dropped, in the same unswapped little-endian
        /// order the reader expects.
        /// </summary>
        public void Write(Int64[] values, Int32 size)
        {
            Array.Resize<Int64>(ref values, size);
            for (Int32 i = 0; i < size; ++i)
            {
                m_bw.Write(values[i]);
            }
        }

        public void IO(ref Int64[] values, Int32 size)
        {
            switch (this.mode)
            {
                case Mode.Read: this.Read(ref values, size); break;
                case Mode.Write: this.Write(values, size); break;
                default: break;
            }
        }

        /// <summary>
        /// Chars use the reader's and writer's ASCII encoding, one byte per char. Characters
        /// outside ASCII are written as '?'.
        /// </summary>
        public void Read(ref char out_char)
        {
            out_char = m_br.ReadChar();
        }

        public void Write(char in_char)
        {
            m_bw.Write(in_char);
        }

        public void IO(ref char value)
        {
            switch (this.mode)
            {
                case Mode.Read: this.Read(ref value); break;
                case Mode.Write: this.Write(value); break;
                default: break;
            }
        }

        public void Read(ref char[] out_chars, Int32 size)
        {
            out_chars = m_br.ReadChars(size);
        }

        /// <summary>
        /// Pads with '\0' or truncates to size chars before writing, without touching the caller's
        /// array.
        /// </summary>
        public void Write(char[] chars, Int32 size)
        {
            Array.Resize<char>(ref chars, size);
            m_bw.Write(chars);
        }

        public void IO(ref char[] values, int size)
        {
            switch (this.mode)
            {
                case Mode.Read: this.Read(ref values, size); break;
                case Mode.Write: this.Write(values, size); break;
                default: break;
            }
        }

        public void Read(ref String out_str, Int32 byteSize)
        {
            Read(ref out_str, byteSize, Encoding.ASCII);
        }

        /// <summary>
        /// Consumes byteSize bytes (fewer if the stream ends) and strips trailing NULs, so "abc"
        /// written into 8 bytes reads back as "abc". A zero or negative size reads nothing and
        /// yields an empty string.
        /// </summary>
        public void Read(ref String out_str, Int32 byteSize, Encoding en)
        {
            if (byteSize <= 0)
            {
                out_str = "";
                return;
            }
            Byte[] bytes = m_br.ReadBytes(byteSize);
            out_str = en.GetString(bytes);
            out_str = out_str.TrimEnd(new Char[] { '\0' });
        }

        /// <summary>
        /// The encoded bytes are zero-padded or cut to byteSize, and a cut can split a multi-byte
        /// character. str goes to the encoding as is, so unlike the ASCII overload it must not be
        /// null.
        /// </summary>
        public void Write(String str, Int32 byteSize, Encoding en)
        {
            Byte[] bytes = en.GetBytes(str);
            Array.Resize<Byte>(ref bytes, byteSize);
            m_bw.Write(bytes);
        }

        /// <summary>
        /// A null string is written as byteSize zero bytes.
        /// </summary>
        public void Write(String str, Int32 byteSize)
        {
            Byte[] bytes = Encoding.ASCII.GetBytes(str ?? "");
            Array.Resize<Byte>(ref bytes, byteSize);
            m_bw.Write(bytes);
        }

        public void IO(ref String value, Int32 size, Encoding encoding)
        {
            switch (this.mode)
            {
                case Mode.Read: this.Read(ref value, size, encoding); break;
                case Mode.Write: this.Write(value, size, encoding); break;
                default: break;
            }
        }

        public void IO(ref String value, Int32 size)
        {
            switch (this.mode)
            {
                case Mode.Read: this.Read(ref value, size); break;
                case Mode.Write: this.Write(value, size); break;
                default: break;
            }
        }

        /// <summary>
        /// Length-prefixed ASCII: the prefix is the character count, which equals the byte count
        /// only because ASCII uses one byte per char. Writing "hi" emits 00 00 00 02 68 69. On
        /// read, the size computed from value is overwritten by the prefix from the stream.
        /// </summary>
        public void IO(ref String value)
        {
            UInt32 size = (uint)(value != null ? value.Length : 0);
            this.IO(ref size);
            this.IO(ref value, (Int32)size);
        }

        /// <summary>
        /// Here the prefix is the encoded byte count rather than the character count, so multi-byte
        /// encodings are sized correctly. Null is written as a zero prefix with no data.
        /// </summary>
        public void IO(ref String value, Encoding en)
        {
            switch (this.mode)
            {
                case Mode.Read: { UInt32 size = 0; this.Read(ref size); this.Read(ref value, (Int32)size, en); break; }
                case Mode.Write:
                    {
                        Byte[] valueData = en.GetBytes(value ?? "");
                        UInt32 size = (uint)valueData.Length; this.Write(size); this.Write(valueData, (Int32)size);
                        break;
                    }
                default: break;
            }
        }

        /// <summary>
        /// ReadBytes returns a shorter array instead of throwing when the stream ends early.
        /// </summary>
        public void Read(ref Byte[] out_values, Int32 size)
        {
            out_values = m_br.ReadBytes(size);
        }

        /// <summary>
        /// Writes all of values with no length prefix.
        /// </summary>
        public void Write(Byte[] values)
        {
            m_bw.Write(values);
        }

        public void Write(Byte[] values, Int32 size)
        {
            Array.Resize<Byte>(ref values, size);
            m_bw.Write(values);
        }

        public void IO(ref Byte[] values, Int32 size)
        {
            switch (this.mode)
            {
                case Mode.Read: this.Read(ref values, size); break;
                case Mode.Write: this.Write(values, size); break;
                default: break;
            }
        }

        /// <summary>
        /// The float read here is still the swapped byte pattern, and ntoh restores it.
        /// </summary>
        public void Read(ref float out_value)
        {
            out_value = ntoh(m_br.ReadSingle());
        }

        public void Write(float value)
        {
            m_bw.Write(hton(value));
        }

        public void IO(ref float value)
        {
            switch (this.mode)
            {
                case Mode.Read: this.Read(ref value); break;
                case Mode.Write: this.Write(value); break;
                default: break;
            }
        }

        public void Read(ref float[] out_values, Int32 size)
        {
            out_values = new float[size];
            for (Int32 i = 0; i < size; ++i)
            {
                float value = 0;
                this.Read(ref value);
                out_values[i] = value;
            }
        }

        public void Write(float[] value, Int32 size)
        {
            for (Int32 i = 0; i < size; ++i)
            {
                this.Write(value[i]);
            }
        }

        public void IO(ref float[] value, Int32 size)
        {
            switch (this.mode)
            {
                case Mode.Read: this.Read(ref value, size); break;
                case Mode.Write: this.Write(value, size); break;
                default: break;
            }
        }

        /// <summary>
        /// Same count-prefixed layout and bounds check as the uint list, at 4 bytes per float.
        /// </summary>
        public void IO(ref List<float> value)
        {
            if (mode == Mode.Read)
            {
                UInt32 count = 0;
                Read(ref count);
                if (count > (m_br.BaseStream.Length - m_br.BaseStream.Position) / sizeof(float))
                {
                    throw new EndOfStreamException();
                }
                value = new List<float>((int)count);
                for (UInt32 i = 0; i < count; ++i)
                {
                    float item = 0;
                    Read(ref item);
                    value.Add(item);
                }
            }
            else
            {
                Write((UInt32)value.Count);
                Write(value.ToArray(), value.Count);
            }
        }

        public void Read(ref ulong out_value)
        {
            out_value = ntoh((ulong)m_br.ReadInt64());
        }

        public void Write(ulong value)
        {
            m_bw.Write(hton(value));
        }

        public void IO(ref ulong value)
        {
            switch (this.mode)
            {
                case Mode.Read: this.Read(ref value); break;
                case Mode.Write: this.Write(value); break;
                default: break;
            }
        }

        public void Read(ref Int64 out_value)
        {
            out_value = ntoh(m_br.ReadInt64());
        }

        public void Write(Int64 value)
        {
            m_bw.Write(hton(value));
        }

        public void IO(ref Int64 value)
        {
            switch (this.mode)
            {
                case Mode.Read: this.Read(ref value); break;
                case Mode.Write: this.Write(value); break;
                default: break;
            }
        }

        public void Read(ref Double out_value)
        {
            out_value = ntoh(m_br.ReadDouble());
        }

        public void Write(Double value)
        {
            m_bw.Write(hton(value));
        }

        public void IO(ref Double value)
        {
            switch (this.mode)
            {
                case Mode.Read: this.Read(ref value); break;
                case Mode.Write: this.Write(value); break;
                default: break;
            }
        }

        /// <summary>
        /// Takes 16 bytes: val[0] then val[1], each a 64-bit value in network order.
        /// </summary>
        public void Read(ref UID_TOKEN out_value)
        {
            out_value = new UID_TOKEN();
            out_value.val[0] = ntoh(m_br.ReadInt64());
            out_value.val[1] = ntoh(m_br.ReadInt64());
        }

        public void Write(UID_TOKEN value)
        {
            m_bw.Write(hton(value.val[0]));
            m_bw.Write(hton(value.val[1]));
        }

        public void IO(ref UID_TOKEN value)
        {
            switch (this.mode)
            {
                case Mode.Read: this.Read(ref value); break;
                case Mode.Write: this.Write(value); break;
                default: break;
            }
        }

        /// <summary>
        /// On the wire a DateTime is a 64-bit network-order count of seconds, converted by
        /// Int64ToDateTime and DateTimeToInt64.
        /// </summary>
        public void Read(ref DateTime out_value)
        {
            Int64 value = 0;
            this.Read(ref value);
            out_value = Int64ToDateTime(value);
        }

        public void Write(DateTime value)
        {
            Int64 value_int64 = DateTimeToInt64(value);
            this.Write(value_int64);
        }

        public void IO(ref DateTime value)
        {
            switch (this.mode)
            {
                case Mode.Read: this.Read(ref value); break;
                case Mode.Write: this.Write(value); break;
                default: break;
            }
        }

        /// <summary>
        /// 写入时间戳数据时，自动减除指定时差; 读取时间戳时，自动增加指定时差
        /// </summary>
        /// <param name="timespan">时差</param>
        public void IO(ref DateTime value, TimeSpan timespan)
        {
            // With an eight-hour timespan, writing 12:00 stores 04:00, and reading that adds the
            // eight hours back, so a value survives a round trip that uses the same timespan on
            // both sides.
            switch (this.mode)
            {
                case Mode.Read: this.Read(ref value); value += timespan; break;
                case Mode.Write: this.Write(value - timespan); break;
                default: break;
            }
        }

        /// <summary>
        /// 读写packetNew对象
        /// </summary>
        public void IO<T>(ref T item) where T : IPacketNewItem
        {
            // A null item is replaced by a new instance from T's parameterless constructor, then
            // the item reads or writes itself through this packet. For value types the check never
            // fires.
            if (item == null)
            {
                item = Activator.CreateInstance<T>();
            }
            item.IO(this);
        }

        /// <summary>
        /// 读写packetNew list对象
        /// </summary>
        public void IO<T>(ref List<T> items) where T : IPacketNewItem
        {
            if (items == null)
            {
                items = Activator.CreateInstance<List<T>>();
            }
            // The count is sent first. On read the current Count is replaced by the count from the
            // stream and new items are appended, so a non-empty list passed in keeps its old
            // entries in front.
            UInt32 count = (uint)items.Count;
            this.IO(ref count);
            for (Int32 i = 0; i < count; ++i)
            {
                if (this.mode == Mode.Read)
                {
                    var item = Activator.CreateInstance<T>();
                    item.IO(this);
                    items.Add(item);
                }
                else
                {
                    items[i].IO(this);
                }
            }
        }

        /// <summary>
        /// No count prefix: exactly size items are read or written, so both sides must agree on
        /// size. On read items are appended, and on write items needs at least size entries.
        /// </summary>
        public void IO<T>(ref List<T> items, Int32 size) where T : IPacketNewItem
        {
            if (items == null)
            {
                items = new List<T>(size);
            }
            for (int i = 0; i < size; ++i)
            {
                if (this.mode == Mode.Read)
                {
                    var item = Activator.CreateInstance<T>();
                    item.IO(this);
                    items.Add(item);
                }
                else
                {
                    items[i].IO(this);
                }
            }
        }

        /// <summary>
        /// On read, slots that already hold items are filled in place and null slots get new
        /// instances. A supplied array must have at least num elements.
        /// </summary>
        public void IO<T>(ref T[] items, Int32 num) where T : IPacketNewItem
        {
            if (items == null)
            {
                items = new T[num];
            }
            for (Int32 i = 0; i < num; ++i)
            {
                if (items[i] == null)
                {
                    items[i] = Activator.CreateInstance<T>();
                }
                items[i].IO(this);
            }
        }

        /// <summary>
        /// Read and Write are the only values ToBytes and FromBytes set. The switch-based IO
        /// overloads do nothing for any other value.
        /// </summary>
        public enum Mode
        {
            Read,
            Write,
        }
        #endregion
    }
}
