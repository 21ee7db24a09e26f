/*
 * Checks PacketNew serialization: one IO override both writes and reads a packet's fields, so a
 * packet rebuilt from ToBytes must hold the same values. TablePacket touches every field kind once
 * and nests Seat items, Stamp shows how a time offset goes onto the wire, ListPacket checks a list
 * count that runs past the data, and PacketNewLed checks the longer header. Header and fields are
 * big-endian, as the header bytes asserted below show.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Cytanor.Com.Packet;
using Xunit;

namespace Cytanor.Com.Tests
{
    public class PacketNewTests
    {
        public class Seat : IPacketNewItem
        {
            public int no;
            public string player = "";

            /// <summary>
            /// The same calls both write and read, so the field order here is the wire order.
            /// </summary>
            public void IO(PacketNew packet)
            {
                packet.IO(ref no);
                packet.IO(ref player);
            }
        }

        /// <summary>
        /// One field of each kind that PacketNew reads and writes.
        /// </summary>
        public class TablePacket : PacketNew
        {
            /// <summary>
            /// Shared with Stamp, so the offset that TablePacket sends can be checked on its own
            /// there.
            /// </summary>
            public static readonly TimeSpan offset = TimeSpan.FromHours(8);

            public short s; public int i; public uint u; public ushort us; public byte b; public char c;
            public ulong ul; public long l; public float f; public double d;
            public string fixedText = "", utf8Fixed = "", prefixed = "", utf8Prefixed = "";
            public uint[] uints = new uint[2]; public float[] floats = new float[2];
            public byte[] bytes = new byte[3]; public long[] longs = new long[2];
            public List<uint> uintList = new List<uint>(); public List<float> floatList = new List<float>();
            public UID_TOKEN token = new UID_TOKEN();
            public DateTime time, localTime;
            public Seat dealer;
            public List<Seat> seats;
            public Seat[] pair;

            /// <summary>
            /// A packet built from a command is filled in and written; one built from bytes gets
            /// its fields read back through IO.
            /// </summary>
            public TablePacket() : base(0x30001) { }
            public TablePacket(byte[] data) : base(data) { }

            protected override void IO()
            {
                IO(ref s); IO(ref i); IO(ref u); IO(ref us); IO(ref b); IO(ref c);
                IO(ref ul); IO(ref l); IO(ref f); IO(ref d);
                // The fixed-size strings take a byte size, 8 and 12 here; the other two carry no
                // size argument, and UTF8 is chosen only where it is passed.
                IO(ref fixedText, 8); IO(ref utf8Fixed, 12, Encoding.UTF8); IO(ref prefixed); IO(ref utf8Prefixed, Encoding.UTF8);
                // Arrays are read and written with a fixed count, so no count goes onto the wire.
                IO(ref uints, 2); IO(ref floats, 2); IO(ref bytes, 3); IO(ref longs, 2);
                IO(ref uintList); IO(ref floatList);
                IO(ref token); IO(ref time); IO(ref localTime, offset);
                // dealer is one nested item, seats a list of items, and pair an array of exactly
                // two.
                IO(ref dealer); IO(ref seats); IO(ref pair, 2);
            }
        }

        [Fact]
        public void EveryKindOfFieldRoundTripsInNetworkOrder()
        {
            var time = new DateTime(2026, 12, 14, 9, 30, 15);
            var pk = new TablePacket
            {
                s = -2, i = -70000, u = 0xdeadbeef, us = 0xbeef, b = 0xfe, c = 'x',
                ul = 0x0102030405060708, l = -5, f = 1.5f, d = -2.25,
                fixedText = "table", utf8Fixed = "桌子", prefixed = "hello", utf8Prefixed = "百家乐",
                uints = new uint[] { 1, 2 }, floats = new[] { 0.5f, 4f }, bytes = new byte[] { 7, 8, 9 }, longs = new long[] { 3, -3 },
                uintList = new List<uint> { 10, 20, 30 }, floatList = new List<float> { 0.25f },
                time = time, localTime = time,
                dealer = new Seat { no = 0, player = "dealer" },
                seats = new List<Seat> { new Seat { no = 1, player = "ann" }, new Seat { no = 2, player = "bob" } },
                pair = new[] { new Seat { no = 3, player = "cy" }, new Seat { no = 4, player = "di" } },
                seq = 9,
            };
            // The token holds two longs; setting both checks that each one round-trips.
            pk.token.val[0] = 11; pk.token.val[1] = -12;
            var data = pk.ToBytes();

            Assert.Equal((int)pk.size, data.Length);
            // The bytes are cmd 0x30001 as 0,3,0,1, then size with only its low byte set because
            // this packet is under 256 bytes, then seq 9, then s = -2 as 0xff 0xfe.
            Assert.Equal(new byte[] { 0, 3, 0, 1, 0, 0, 0, (byte)pk.size, 0, 0, 0, 9, 0xff, 0xfe }, data.Take(14));
            Assert.Equal("[cmd:0x030001][size:" + pk.size + "][seq:9]", pk.GetHeaderInfo());

            var read = new TablePacket(data);
            Assert.Contains("[prefixed]: hello", read.AsString());
            Assert.Equal(pk.AsString(), read.AsString());
            Assert.Equal((pk.s, pk.i, pk.u, pk.us, pk.b, pk.c, pk.ul, pk.l, pk.f, pk.d), (read.s, read.i, read.u, read.us, read.b, read.c, read.ul, read.l, read.f, read.d));
            Assert.Equal(new[] { "table", "桌子", "hello", "百家乐" }, new[] { read.fixedText, read.utf8Fixed, read.prefixed, read.utf8Prefixed });
            Assert.Equal(pk.uints, read.uints); Assert.Equal(pk.floats, read.floats); Assert.Equal(pk.bytes, read.bytes); Assert.Equal(pk.longs, read.longs);
            Assert.Equal(pk.uintList, read.uintList); Assert.Equal(pk.floatList, read.floatList);
            Assert.Equal(pk.token.val, read.token.val);
            Assert.Equal(time, read.time);
            // Read with the same offset, localTime comes back unchanged; the Stamp test shows that
            // the write side takes the offset off.
            Assert.Equal(time, read.localTime);
            Assert.Equal("dealer", read.dealer.player);
            Assert.Equal(new[] { "ann", "bob" }, read.seats.ConvertAll(x => x.player));
            Assert.Equal(new[] { 3, 4 }, Array.ConvertAll(read.pair, x => x.no));

            // Null strings go out as empty, and the fields after them still line up, as pair[1]
            // shows.
            pk.prefixed = pk.utf8Prefixed = null;
            read = new TablePacket(pk.ToBytes());
            Assert.Equal(("", "", "di"), (read.prefixed, read.utf8Prefixed, read.pair[1].player));
        }

        class Stamp : PacketNew
        {
            public DateTime t;
            public bool shifted;
            public Stamp() : base(0x30002) { }
            public Stamp(byte[] data) : base(data) { }
            protected override void IO()
            {
                // Only the sender sets shifted; a Stamp built from bytes keeps false and reads t
                // plainly, which exposes the value that was on the wire.
                if (shifted) IO(ref t, TablePacket.offset);
                else IO(ref t);
            }
        }

        [Fact]
        public void TimeWithAnOffsetIsSentLessTheOffset()
        {
            var sent = new Stamp { t = new DateTime(2026, 1, 1, 8, 0, 0), shifted = true };
            // 08:00 less the 8-hour offset arrives as 00:00.
            Assert.Equal(new DateTime(2026, 1, 1, 0, 0, 0), new Stamp(sent.ToBytes()).t);
        }

        [Fact]
        public void ListCountPastTheEndOfThePacketThrows()
        {
            var pk = new PK_CLIENT_LOGIN { name = "x", sig = new byte[16], ver = 0x7fffffff };
            var bytes = pk.ToBytes();
            // A List<uint> read at ver's place takes 0x7fffffff as its count.
            Assert.Throws<System.IO.EndOfStreamException>(() => new ListPacket(bytes));
        }

        class ListPacket : PacketNew
        {
            public List<uint> values;
            public ListPacket(byte[] data) : base(data) { }
            protected override void IO()
            {
                string skip = null; byte[] sig = null;
                // 30 and 16 are the byte sizes of the login packet's name and sig (its size is
                // headerSize + 30 + 16 + 4), so values is read where ver lies.
                IO(ref skip, 30); IO(ref sig, 16); IO(ref values);
            }
        }

        [Fact]
        public void LedPacketCarriesSessionAndVersionInALongerHeader()
        {
            var pk = new PacketNewLed(0x40001) { session = 0x0102, ver = 3, seq = 1 };
            var data = pk.ToBytes();
            // The longer header adds four bytes after the base header.
            Assert.Equal((uint)PacketNew.headerSize + 4, pk.size);
            // session 0x0102 and ver 3 follow as big-endian ushorts: 1, 2 and 0, 3.
            Assert.Equal(new byte[] { 1, 2, 0, 3 }, data.Skip(12).Take(4));

            var read = new PacketNewLed(data);
            Assert.Equal((0x40001u, pk.size, 1u, (ushort)0x0102, (ushort)3), (read.cmd, read.size, read.seq, read.session, read.ver));
        }
    }
}
