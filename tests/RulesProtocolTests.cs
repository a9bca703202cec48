/*
 * Checks the bounds of the Wire codec. Every message round-trips, and each decoder rejects a wrong
 * header, a packet one byte short or long, and fields outside their ranges. Raw writes a packet by
 * hand as a version byte, a type byte and the given fields in order, so the tests can build
 * packets the encoders would never produce. The limits shown include 8 pending numbers or welcome
 * flags, 64 lines per list, 64 characters of holder text, 2048 bytes of item data, and parts of at
 * most 32000 bytes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

namespace PeldeBex.TeamStash.Tests;

public class WireRules
{
    // int, long, byte, string and byte[] (with a ushort length)
    internal static byte[] Raw(MsgType type, params object[] fields)
    {
        var s = new MemoryStream();
        var w = new BinaryWriter(s);
        w.Write(Wire.Version); w.Write((byte)type);
        foreach (object f in fields)
            switch (f)
            {
                case int i: w.Write(i); break;
                case long l: w.Write(l); break;
                case byte b: w.Write(b); break;
                // Strings are written as UTF-8 with the byte count as the prefix, so each 'é'
                // takes two of those bytes.
                case string t: var u = Encoding.UTF8.GetBytes(t); w.Write((ushort)u.Length); w.Write(u); break;
                case byte[] d: w.Write((ushort)d.Length); w.Write(d); break;
            }
        return s.ToArray();
    }

    /// <summary>
    /// A minimal entry: the key doubles as the name, the shared name is the key with a leading $,
    /// and the data is one byte.
    /// </summary>
    internal static StashEntry E(string key, int count, int stack = 50) => new(key, key, "$" + key, new byte[] { 1 }, count, stack);

    static byte[] Hello(int player, long last, params long[] pending)
    {
        // Fields in wire order are token 1, the player as a long, the last withdrawal mark, the
        // count, then the numbers.
        var f = new List<object> { 1, (long)player, last, pending.Length };
        f.AddRange(pending.Cast<object>());
        return Raw(MsgType.Hello, f.ToArray());
    }

    [Fact]
    public void Header_refuses_wrong_version_type_and_size()
    {
        byte[] ok = Wire.EncodeAcquire(new AcquireMsg { Token = 3 });
        Assert.True(Wire.TryDecodeAcquire(ok, out var a) && a.Token == 3);
        // Any version byte other than Wire.Version is refused.
        byte[] v = (byte[])ok.Clone(); v[0] = 1;
        Assert.False(Wire.TryDecodeAcquire(v, out _));
        // Type bytes 0 and 15 are refused, and a one-byte packet has no type at all.
        Assert.False(Wire.TryPeekType(new byte[] { Wire.Version, 0 }, out _));
        Assert.False(Wire.TryPeekType(new byte[] { Wire.Version, 15 }, out _));
        Assert.False(Wire.TryPeekType(new byte[] { Wire.Version }, out _));
        // 65537 bytes is over the size cap, even behind a valid header.
        var big = new byte[65537]; big[0] = Wire.Version; big[1] = (byte)MsgType.Acquire;
        Assert.False(Wire.TryPeekType(big, out _));
        Assert.False(Wire.TryDecodeGrant(ok, out _)); // another type's packet
        // Lease-ref decoding checks the packet against the type it is asked for, and Acquire is
        // not accepted as a lease-ref type at all.
        Assert.False(Wire.TryDecodeLeaseRef(Wire.EncodeRelease(5), MsgType.Heartbeat, out _));
        Assert.False(Wire.TryDecodeLeaseRef(ok, MsgType.Acquire, out _));
    }

    [Fact]
    public void Every_decoder_refuses_a_short_packet_and_trailing_bytes()
    {
        var e = new List<StashEntry> { E("k", 2) };
        var cases = new List<(byte[] b, Func<byte[], bool> d)>
        {
            (Wire.EncodeAcquire(new AcquireMsg { Token = 1 }), b => Wire.TryDecodeAcquire(b, out _)),
            (Wire.EncodeHello(new HelloMsg { Token = 1, Player = 9, Pending = { 1, 2 } }), b => Wire.TryDecodeHello(b, out _)),
            (Wire.EncodeSaved(new SavedMsg { Token = 1, LastWithdrawal = 4 }), b => Wire.TryDecodeSaved(b, out _)),
            (Wire.EncodeWelcome(new WelcomeMsg { Token = 1, Applied = { true, false } }), b => Wire.TryDecodeWelcome(b, out _)),
            (Wire.EncodePendingRecords(new[] { new PendingDeposit(1, e) }), b => Wire.TryDecodePendingRecords(b, out _)),
            (Wire.EncodeRelease(7), b => Wire.TryDecodeLeaseRef(b, MsgType.Release, out _)),
            (Wire.EncodeHeartbeat(7), b => Wire.TryDecodeLeaseRef(b, MsgType.Heartbeat, out _)),
            (Wire.EncodeOp(new OpMsg { LeaseId = 1, Seq = 1, Deposit = 1, Removes = { new ItemRef("k", 1) }, Adds = e }), b => Wire.TryDecodeOp(b, out _)),
            (Wire.EncodeGrant(new GrantMsg { Token = 1, LeaseId = 1, Width = 8, Height = 20, Parts = 1024 }), b => Wire.TryDecodeGrant(b, out _)),
            (Wire.EncodeBusy(new BusyMsg { Token = 1, Holder = "Astrid" }), b => Wire.TryDecodeBusy(b, out _)),
            (Wire.EncodeDenied(new DeniedMsg { Token = 1, Reason = Reject.StorageFailed }), b => Wire.TryDecodeDenied(b, out _)),
            (Wire.EncodeParts(1, e)[0], b => Wire.TryDecodePart(b, out _)),
            (Wire.EncodeResult(new ResultMsg { LeaseId = 1, Seq = 1, Withdrawal = 2, Withdrawn = e }), b => Wire.TryDecodeResult(b, out _)),
            (Wire.EncodeClosed(new ClosedMsg { LeaseId = 1, Reason = CloseReason.Disabled }), b => Wire.TryDecodeClosed(b, out _)),
        };
        // Each encoded packet must decode, and must fail once a zero byte is appended or its last
        // byte is dropped, so a decoder has to consume exactly the whole packet.
        foreach (var (b, d) in cases)
        {
            Assert.True(d(b));
            Assert.False(d(b.Concat(new byte[] { 0 }).ToArray()));
            Assert.False(d(b.Take(b.Length - 1).ToArray()));
        }
    }

    [Fact]
    public void Hello_refuses_player_zero_negative_mark_and_bad_pending_lists()
    {
        // Eight pending numbers is the most a hello may carry.
        Assert.True(Wire.TryDecodeHello(Hello(9, 0, 1, 2, 3, 4, 5, 6, 7, 8), out var h) && h.Pending.Count == 8);
        Assert.False(Wire.TryDecodeHello(Hello(0, 0), out _));
        Assert.False(Wire.TryDecodeHello(Hello(9, -1), out _));
        Assert.False(Wire.TryDecodeHello(Hello(9, 0, 1, 2, 3, 4, 5, 6, 7, 8, 9), out _));
        // A count of -1 is refused even with nothing after it.
        Assert.False(Wire.TryDecodeHello(Raw(MsgType.Hello, 1, 9L, 0L, -1), out _));
        // Pending numbers must be positive and strictly rising: 0, the repeated 3 and the drop
        // from 5 to 4 all fail.
        Assert.False(Wire.TryDecodeHello(Hello(9, 0, 0), out _));
        Assert.False(Wire.TryDecodeHello(Hello(9, 0, 3, 3), out _));
        Assert.False(Wire.TryDecodeHello(Hello(9, 0, 5, 4), out _));
        Assert.False(Wire.TryDecodeSaved(Raw(MsgType.Saved, 1, -1L), out _));
    }

    [Fact]
    public void Welcome_refuses_more_than_eight_flags_a_flag_above_one_and_negatives()
    {
        byte[] W(int n) => Wire.EncodeWelcome(new WelcomeMsg { Applied = Enumerable.Repeat(true, n).ToList() });
        Assert.True(Wire.TryDecodeWelcome(W(8), out var w) && w.Applied.Count == 8);
        Assert.False(Wire.TryDecodeWelcome(W(9), out _));
        // Fields are token, last deposit, returned items, flag count, then one byte per flag; a
        // byte of 2 is not a flag.
        Assert.False(Wire.TryDecodeWelcome(Raw(MsgType.Welcome, 1, 0L, 0, 1, (byte)2), out _));
        Assert.False(Wire.TryDecodeWelcome(Raw(MsgType.Welcome, 1, -1L, 0, 0), out _));
        Assert.False(Wire.TryDecodeWelcome(Raw(MsgType.Welcome, 1, 0L, -1, 0), out _));
    }

    [Fact]
    public void Pending_records_refuse_bad_counts_numbers_and_entries()
    {
        bool P(params object[] f) => Wire.TryDecodePendingRecords(Raw(MsgType.Pending, f), out _);
        byte[] d = { 1 };
        bool Lines(int n) => Wire.TryDecodePendingRecords(Wire.EncodePendingRecords(new[] { new PendingDeposit(1, Enumerable.Range(0, n).Select(i => E("k" + i, 1)).ToList()) }), out _);
        // Fields are record count, deposit number, line count, then key, name, data and count for
        // each line; 1,000,000 is the highest count accepted.
        Assert.True(P(1, 4L, 1, "k", "K", d, 1_000_000) && Lines(64));
        Assert.False(Lines(65));
        // A bare record count of 9 with no records behind it is refused.
        Assert.False(P(9));
        Assert.False(P(1, 4L, 0));
        Assert.False(P(1, 0L, 1, "k", "K", d, 1));
        // Two records may not share deposit number 4.
        Assert.False(P(2, 4L, 1, "k", "K", d, 1, 4L, 1, "k", "K", d, 1));
        // An empty key, empty data or a zero count each make the line fail.
        Assert.False(P(1, 4L, 1, "", "K", d, 1));
        Assert.False(P(1, 4L, 1, "k", "K", new byte[0], 1));
        Assert.False(P(1, 4L, 1, "k", "K", d, 0));
        Assert.False(P(1, 4L, 1, "k", "K", d, 1_000_001));
    }

    [Fact]
    public void Op_refuses_too_many_lines_an_empty_remove_key_and_a_negative_deposit()
    {
        OpMsg Op(int removes, int adds, long deposit = 1, string key = "k")
        {
            var m = new OpMsg { LeaseId = 1, Seq = 1, Deposit = deposit };
            for (int i = 0; i < removes; i++) m.Removes.Add(new ItemRef(key, 1));
            for (int i = 0; i < adds; i++) m.Adds.Add(E("a" + i, 1));
            return m;
        }
        // One op can carry at most 64 removes and 64 adds; one more on either side fails.
        Assert.True(Wire.TryDecodeOp(Wire.EncodeOp(Op(64, 64)), out var op) && op.Removes.Count == 64 && op.Adds.Count == 64);
        Assert.False(Wire.TryDecodeOp(Wire.EncodeOp(Op(65, 0)), out _));
        Assert.False(Wire.TryDecodeOp(Wire.EncodeOp(Op(0, 65)), out _));
        Assert.False(Wire.TryDecodeOp(Wire.EncodeOp(Op(0, 1, -1)), out _));
        // A removed line with an empty key is refused.
        Assert.False(Wire.TryDecodeOp(Wire.EncodeOp(Op(1, 0, 0, "")), out _));
    }

    [Theory]
    [InlineData(1, 1, 1, true)]
    [InlineData(8, 20, 1024, true)]
    [InlineData(0, 4, 1, false)]
    [InlineData(9, 4, 1, false)]
    [InlineData(8, 0, 1, false)]
    [InlineData(8, 21, 1, false)]
    [InlineData(8, 4, 0, false)]
    [InlineData(8, 4, 1025, false)]
    public void Grant_accepts_only_the_window_and_part_ranges(int width, int height, int parts, bool ok)
    {
        // Width runs from 1 to 8, height from 1 to 20 and parts from 1 to 1024, inclusive.
        Assert.Equal(ok, Wire.TryDecodeGrant(Wire.EncodeGrant(new GrantMsg { Token = 1, LeaseId = 2, Width = width, Height = height, Parts = parts }), out _));
    }

    [Fact]
    public void Undefined_reject_and_close_bytes_are_refused()
    {
        Assert.False(Wire.TryDecodeDenied(Raw(MsgType.Denied, 1, (byte)12), out _));
        // Result fields are lease, seq, status byte, withdrawal number and withdrawn line count;
        // 11 is the highest status byte accepted.
        Assert.False(Wire.TryDecodeResult(Raw(MsgType.Result, 1L, 1, (byte)12, 0L, 0), out _));
        Assert.True(Wire.TryDecodeResult(Raw(MsgType.Result, 1L, 1, (byte)11, 0L, 0), out var r) && r.Status == Reject.StorageFailed);
        // A negative withdrawal number or 65 withdrawn lines also fail.
        Assert.False(Wire.TryDecodeResult(Raw(MsgType.Result, 1L, 1, (byte)0, -1L, 0), out _));
        Assert.False(Wire.TryDecodeResult(Raw(MsgType.Result, 1L, 1, (byte)0, 0L, 65), out _));
        // A close reason byte of 5 is refused.
        Assert.False(Wire.TryDecodeClosed(Raw(MsgType.Closed, 1L, (byte)5), out _));
    }

    [Fact]
    public void Text_is_bounded_by_characters_and_must_be_utf8_and_data_by_2048_bytes()
    {
        // Sixty-four 'é' are 128 bytes yet pass, while 65 'a' fail, so the limit counts
        // characters.
        Assert.True(Wire.TryDecodeBusy(Raw(MsgType.Busy, 1, new string('é', 64)), out var b) && b.Holder.Length == 64);
        Assert.False(Wire.TryDecodeBusy(Raw(MsgType.Busy, 1, new string('a', 65)), out _));
        // 0xC3 followed by 0x28 is not valid UTF-8 and is refused.
        Assert.False(Wire.TryDecodeBusy(Raw(MsgType.Busy, 1, new byte[] { 0xC3, 0x28 }), out _));
        // Part fields are lease, index, line count, then key, name, shared name, max stack, data
        // and count for each line.
        Assert.True(Wire.TryDecodePart(Raw(MsgType.Part, 1L, 0, 1, "k", "n", "s", 50, new byte[2048], 1), out _));
        Assert.False(Wire.TryDecodePart(Raw(MsgType.Part, 1L, 0, 1, "k", "n", "s", 50, new byte[2049], 1), out _));
        // A name of 129 characters is refused.
        Assert.False(Wire.TryDecodePart(Raw(MsgType.Part, 1L, 0, 1, "k", new string('n', 129), "s", 50, new byte[1], 1), out _));
        // A negative index and a line count of 1025 are refused.
        Assert.False(Wire.TryDecodePart(Raw(MsgType.Part, 1L, -1, 0), out _));
        Assert.False(Wire.TryDecodePart(Raw(MsgType.Part, 1L, 0, 1025), out _));
    }

    [Fact]
    public void Parts_split_near_30000_bytes_in_order_and_empty_contents_give_one_part()
    {
        var entries = new List<StashEntry>();
        // Forty entries of 1500 data bytes come to about 60000 bytes, which cannot fit in one
        // part.
        for (int i = 0; i < 40; i++) entries.Add(new StashEntry("k" + i.ToString("D2"), "n", "s", new byte[1500], i + 1, 50));
        var parts = Wire.EncodeParts(9, entries);
        Assert.True(parts.Count > 1);
        var back = new List<StashEntry>();
        for (int i = 0; i < parts.Count; i++)
        {
            // Each part stays at or under 32000 bytes, carries at least one entry, and has an
            // index counting up from 0.
            Assert.True(parts[i].Length <= 32000);
            Assert.True(Wire.TryDecodePart(parts[i], out var p) && p.Index == i && p.LeaseId == 9 && p.Entries.Count > 0);
            back.AddRange(p.Entries);
        }
        // Joining the parts in index order gives back the entries in their original order.
        Assert.Equal(entries.Select(e => e.Key + e.Count), back.Select(e => e.Key + e.Count));
        var none = Wire.EncodeParts(9, new List<StashEntry>());
        // An empty entry list still yields exactly one part, with no entries in it.
        Assert.True(none.Count == 1 && Wire.TryDecodePart(none[0], out var empty) && empty.Entries.Count == 0);
    }
}
