/*
 * Defines the messages the team stash client and server exchange, and the binary codec that turns
 * them into packets and back. Each Encode method creates a Writer, which stamps the version and
 * type bytes, then appends the fields in a fixed order. Each TryDecode method opens a Reader only
 * after TryPeekType accepts that header, reads the same fields in the same order, and returns
 * false with a null result on a short read, an out-of-range field or trailing bytes. Entries
 * travel in a short form or a full form (with shared name and max stack), and each encoder and its
 * decoder must agree on which form they use.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using PeldeBex.Core;

namespace PeldeBex.TeamStash;

// ---------------------------------------------------------------------------------------------------------
// The messages. Entries sent from the client carry no shared name or stack size; entries sent from the
// server carry both.
// ---------------------------------------------------------------------------------------------------------
internal sealed class AcquireMsg { public int Token; }

/// <summary>
/// Release and Heartbeat packets both decode into this one lease id, through TryDecodeLeaseRef.
/// </summary>
internal sealed class LeaseRefMsg { public long LeaseId; }

/// <summary>
/// The decoder accepts a Hello only with a non-zero Player, a non-negative LastWithdrawal and at
/// most 8 pending numbers, which must be positive and strictly ascending.
/// </summary>
internal sealed class HelloMsg {
    public int Token;
    public long Player;
    public long LastWithdrawal;
    /// <summary>
    /// Initialised empty so that encoding a message nobody filled writes a zero count instead of
    /// throwing.
    /// </summary>
    public List<long> Pending = new();
}

internal sealed class SavedMsg {
    public int Token;
    public long LastWithdrawal;
}

/// <summary>
/// Each Applied flag travels as one byte, 0 or 1, and the decoder accepts at most 8 of them.
/// </summary>
internal sealed class WelcomeMsg {
    public int Token;
    public long LastDeposit;
    public int ReturnedItems;
    public List<bool> Applied = new();
}

/// <summary>
/// Removes go on the wire as bare key and count pairs, while Adds are short-form entries; the
/// decoder caps each list at MaxEntries and refuses a negative Deposit.
/// </summary>
internal sealed class OpMsg {
    public long LeaseId;
    public int Seq;
    public long Deposit;
    public List<ItemRef> Removes = new();
    public List<StashEntry> Adds = new();
}

/// <summary>
/// The decoder accepts only Width 1 to 8, Height 1 to 20 and Parts 1 to MaxParts.
/// </summary>
internal sealed class GrantMsg {
    public int Token;
    public long LeaseId;
    public int Width;
    public int Height;
    public int Parts;
}

/// <summary>
/// Holder is clipped to MaxHolderChars when encoded, and a null Holder is sent as an empty string.
/// </summary>
internal sealed class BusyMsg {
    public int Token;
    public string Holder;
}

/// <summary>
/// Reason is sent as one byte, and a decoded code that is not defined in Reject fails the packet.
/// </summary>
internal sealed class DeniedMsg {
    public int Token;
    public Reject Reason;
}

/// <summary>
/// EncodeParts numbers the parts from 0 in the order they are produced.
/// </summary>
internal sealed class PartMsg {
    public long LeaseId;
    public int Index;
    public List<StashEntry> Entries = new();
}

/// <summary>
/// Status is one byte checked against Reject, and Withdrawn holds at most MaxEntries full-form
/// entries.
/// </summary>
internal sealed class ResultMsg {
    public long LeaseId;
    public int Seq;
    public Reject Status;
    public long Withdrawal;
    public List<StashEntry> Withdrawn = new();
}

internal sealed class ClosedMsg {
    public long LeaseId;
    public CloseReason Reason;
}

// ---------------------------------------------------------------------------------------------------------
// The packet format. Packets are written with BinaryWriter and read back by a bounds-checked reader: the
// first byte is the format version, the second the message type, and every decoder refuses a packet whose
// fields are out of range or that does not end exactly after its last field.
// ---------------------------------------------------------------------------------------------------------
internal static class Wire {
    /// <summary>
    /// Every packet starts with this byte, and TryPeekType drops any packet that carries a
    /// different one, so another format version is refused rather than misread.
    /// </summary>
    public const byte Version = 2;
    /// <summary>
    /// Bounds the Busy holder name at both ends: the encoder clips to it and the reader refuses
    /// anything longer.
    /// </summary>
    public const int MaxHolderChars = 64;
    /// <summary>
    /// Bounds the number of entries in Op, Pending records and Result.
    /// </summary>
    public const int MaxEntries = 64;
    /// <summary>
    /// Caps both Grant.Parts and the number of entries inside a single Part packet.
    /// </summary>
    public const int MaxParts = 1024;

    // === Encoders. ========================================================================================
    public static byte[] EncodeAcquire(AcquireMsg m) {
        // An Acquire packet is 6 bytes: the 2 header bytes plus a 4-byte token.
        var w = new Writer(MsgType.Acquire); w.Int(m.Token); return w.Done();
    }

    public static byte[] EncodeHello(HelloMsg m) {
        var w = new Writer(MsgType.Hello);
        // The layout is token, player, last withdrawal, count, then the numbers; with two pending
        // numbers that is 2+4+8+8+4+16 = 42 bytes.
        w.Int(m.Token); w.Long(m.Player); w.Long(m.LastWithdrawal);
        w.Int(m.Pending.Count);
        foreach (long number in m.Pending) w.Long(number);
        return w.Done();
    }

    public static byte[] EncodeSaved(SavedMsg m) {
        var w = new Writer(MsgType.Saved); w.Int(m.Token); w.Long(m.LastWithdrawal); return w.Done();
    }

    public static byte[] EncodeWelcome(WelcomeMsg m) {
        var w = new Writer(MsgType.Welcome);
        w.Int(m.Token); w.Long(m.LastDeposit); w.Int(m.ReturnedItems);
        w.Int(m.Applied.Count);
        // One byte per flag, which TryDecodeWelcome reads back and rejects if the value is above
        // 1.
        foreach (bool applied in m.Applied) w.Byte(applied ? (byte)1 : (byte)0);
        return w.Done();
    }

    /// <summary>
    /// Each record is its number, an entry count and that many short-form entries; the decoder
    /// wants 1 to MaxEntries entries per record and record numbers in ascending order.
    /// </summary>
    public static byte[] EncodePendingRecords(IList<PendingDeposit> records) {
        var w = new Writer(MsgType.Pending);
        w.Int(records.Count);
        foreach (PendingDeposit record in records) {
            w.Long(record.Number);
            w.Int(record.Entries.Count);
            foreach (StashEntry e in record.Entries) w.Entry(e, false);
        }
        return w.Done();
    }

    /// <summary>
    /// Release and Heartbeat share this layout and differ only in the type byte.
    /// </summary>
    public static byte[] EncodeRelease(long leaseId) {
        var w = new Writer(MsgType.Release); w.Long(leaseId); return w.Done();
    }

    public static byte[] EncodeHeartbeat(long leaseId) {
        var w = new Writer(MsgType.Heartbeat); w.Long(leaseId); return w.Done();
    }

    public static byte[] EncodeOp(OpMsg m) {
        var w = new Writer(MsgType.Op);
        w.Long(m.LeaseId); w.Int(m.Seq); w.Long(m.Deposit);
        w.Int(m.Removes.Count);
        // Removals are written inline as key text and count, not as entries.
        foreach (ItemRef r in m.Removes) { w.Text(r.Key); w.Int(r.Count); }
        w.Int(m.Adds.Count);
        foreach (StashEntry e in m.Adds) w.Entry(e, false);
        return w.Done();
    }

    public static byte[] EncodeGrant(GrantMsg m) {
        var w = new Writer(MsgType.Grant);
        w.Int(m.Token); w.Long(m.LeaseId); w.Int(m.Width); w.Int(m.Height); w.Int(m.Parts);
        return w.Done();
    }

    public static byte[] EncodeBusy(BusyMsg m) {
        var w = new Writer(MsgType.Busy); w.Int(m.Token); w.Text(Clip(m.Holder, MaxHolderChars)); return w.Done();
    }

    public static byte[] EncodeDenied(DeniedMsg m) {
        var w = new Writer(MsgType.Denied); w.Int(m.Token); w.Byte((byte)m.Reason); return w.Done();
    }

    // The contents can be large, so they ship as parts of roughly 30 KB of entries each.
    public static List<byte[]> EncodeParts(long leaseId, IReadOnlyList<StashEntry> entries) {
        // Entries are packed greedily into parts by an estimated size, which is the only reason
        // the parts stay near 30000 bytes.
        var packets = new List<byte[]>();
        var current = new List<StashEntry>();
        int currentBytes = 0;

        foreach (StashEntry entry in entries) {
            // The fixed 16 bytes cover three text length prefixes, the data prefix, count and max
            // stack (6+2+4+4); each character is counted as up to 3 UTF-8 bytes. For example, key
            // 10, name 8, shared 8 characters and 100 data bytes give 16+30+24+24+100 = 194.
            int entrySize = 16 + entry.Key.Length * 3 + entry.Name.Length * 3 + entry.Shared.Length * 3 + entry.Data.Length;
            // A part is flushed only if it already holds something, so a single entry larger than
            // the budget still gets a part of its own.
            if (current.Count > 0 && currentBytes + entrySize > 30000) {
                packets.Add(EncodePart(new PartMsg { LeaseId = leaseId, Index = packets.Count, Entries = current }));
                current = new List<StashEntry>();
                currentBytes = 0;
            }
            current.Add(entry);
            currentBytes += entrySize;
        }
        // The last part is always added, so an empty stash still produces one part with zero
        // entries and the part count is never zero.
        packets.Add(EncodePart(new PartMsg { LeaseId = leaseId, Index = packets.Count, Entries = current }));
        return packets;
    }

    private static byte[] EncodePart(PartMsg m) {
        var w = new Writer(MsgType.Part);
        w.Long(m.LeaseId); w.Int(m.Index); w.Int(m.Entries.Count);
        foreach (StashEntry e in m.Entries) w.Entry(e, true);
        return w.Done();
    }

    public static byte[] EncodeResult(ResultMsg m) {
        var w = new Writer(MsgType.Result);
        w.Long(m.LeaseId); w.Int(m.Seq); w.Byte((byte)m.Status); w.Long(m.Withdrawal);
        w.Int(m.Withdrawn.Count);
        foreach (StashEntry e in m.Withdrawn) w.Entry(e, true);
        return w.Done();
    }

    public static byte[] EncodeClosed(ClosedMsg m) {
        var w = new Writer(MsgType.Closed); w.Long(m.LeaseId); w.Byte((byte)m.Reason); return w.Done();
    }

    /// <summary>
    /// Cuts by UTF-16 characters, matching the reader, which counts decoded characters against the
    /// same limit.
    /// </summary>
    private static string Clip(string text, int max) =>
        string.IsNullOrEmpty(text) ? "" : text.Length <= max ? text : text.Substring(0, max);

    // === Decoding. The first byte is the format version; a packet is rejected rather than reinterpreted
    //     when it does not fit the fields exactly. ==========================================================
    public static bool TryPeekType(byte[] data, out MsgType type) {
        type = default;
        // Refuses a packet under 2 bytes or over 65536 bytes before it looks at the type byte.
        if (data == null || data.Length < 2 || data.Length > 65536 || data[0] != Version) return false;
        type = (MsgType)data[1];
        // A type byte that is not a defined MsgType is refused, so an unknown message never
        // reaches a decoder.
        return Enum.IsDefined(typeof(MsgType), type);
    }

    private static Reader Open(byte[] data, MsgType expected) {
        if (!TryPeekType(data, out MsgType actual) || actual != expected) return null;
        // Reading starts at offset 2, just past the version and type bytes.
        return new Reader(data, 2);
    }

    public static bool TryDecodeAcquire(byte[] data, out AcquireMsg m) {
        m = null;
        Reader r = Open(data, MsgType.Acquire);
        if (r == null) return false;
        int token = r.Int();
        // AtEnd makes trailing bytes fail the packet, so a longer packet of the same type is not
        // half-read.
        if (!r.Ok || !r.AtEnd) return false;
        m = new AcquireMsg { Token = token };
        return true;
    }

    public static bool TryDecodeHello(byte[] data, out HelloMsg m) {
        m = null;
        Reader r = Open(data, MsgType.Hello);
        if (r == null) return false;
        // Initialisers run left to right, so the fields are read in wire order; a failed read
        // yields 0 and the Ok check below catches it.
        var hello = new HelloMsg { Token = r.Int(), Player = r.Long(), LastWithdrawal = r.Long() };
        int pending = r.Int();
        if (!r.Ok || hello.Player == 0 || hello.LastWithdrawal < 0 || pending < 0 || pending > 8) return false;
        long lowest = 0;
        for (int i = 0; i < pending; i++) {
            long number = r.Long();
            // Because lowest starts at 0, the first number must be at least 1; for example [3, 5,
            // 9] passes, but [3, 3] and [0] fail.
            if (!r.Ok || number <= lowest) return false; // strictly ascending
            hello.Pending.Add(number);
            lowest = number;
        }
        if (!r.Ok || !r.AtEnd) return false;
        m = hello;
        return true;
    }

    public static bool TryDecodeSaved(byte[] data, out SavedMsg m) {
        m = null;
        Reader r = Open(data, MsgType.Saved);
        if (r == null) return false;
        int token = r.Int();
        long last = r.Long();
        if (!r.Ok || !r.AtEnd || last < 0) return false;
        m = new SavedMsg { Token = token, LastWithdrawal = last };
        return true;
    }

    public static bool TryDecodeWelcome(byte[] data, out WelcomeMsg m) {
        m = null;
        Reader r = Open(data, MsgType.Welcome);
        if (r == null) return false;
        var welcome = new WelcomeMsg { Token = r.Int(), LastDeposit = r.Long(), ReturnedItems = r.Int() };
        int count = r.Int();
        // The count is capped before the loop, so a hostile count cannot cause a long read.
        if (!r.Ok || welcome.LastDeposit < 0 || welcome.ReturnedItems < 0 || count < 0 || count > 8) return false;
        for (int i = 0; i < count; i++) {
            byte bit = r.Byte();
            if (!r.Ok || bit > 1) return false;
            welcome.Applied.Add(bit == 1);
        }
        if (!r.Ok || !r.AtEnd) return false;
        m = welcome;
        return true;
    }

    // Bounded to a handful of records of a few lines each.
    public static bool TryDecodePendingRecords(byte[] data, out List<PendingDeposit> records) {
        records = null;
        Reader r = Open(data, MsgType.Pending);
        if (r == null) return false;
        int count = r.Int();
        if (!r.Ok || count < 0 || count > 8) return false;
        var parsed = new List<PendingDeposit>();
        long lowest = 0;
        for (int i = 0; i < count; i++) {
            long number = r.Long();
            int entries = r.Int();
            if (!r.Ok || number <= lowest || entries < 1 || entries > MaxEntries) return false;
            lowest = number;
            var picked = new List<StashEntry>();
            for (int j = 0; j < entries; j++) {
                StashEntry e = r.Entry(false);
                // A deposited entry needs a non-empty key, a count from 1 to StashModel.MaxCount
                // and at least one data byte; its name may be empty.
                if (!r.Ok || e == null || string.IsNullOrEmpty(e.Key) || e.Count < 1 || e.Count > StashModel.MaxCount || e.Data == null || e.Data.Length < 1) return false;
                picked.Add(e);
            }
            parsed.Add(new PendingDeposit(number, picked));
        }
        if (!r.Ok || !r.AtEnd) return false;
        records = parsed;
        return true;
    }

    public static bool TryDecodeLeaseRef(byte[] data, MsgType type, out LeaseRefMsg m) {
        m = null;
        // Any other type is refused before Open, since only these two types share the lease-only
        // layout.
        if (type != MsgType.Release && type != MsgType.Heartbeat) return false;
        Reader r = Open(data, type);
        if (r == null) return false;
        long lease = r.Long();
        if (!r.Ok || !r.AtEnd) return false;
        m = new LeaseRefMsg { LeaseId = lease };
        return true;
    }

    public static bool TryDecodeOp(byte[] data, out OpMsg m) {
        m = null;
        Reader r = Open(data, MsgType.Op);
        if (r == null) return false;
        var op = new OpMsg { LeaseId = r.Long(), Seq = r.Int(), Deposit = r.Long() };
        int removes = r.Int();
        if (!r.Ok || op.Deposit < 0 || removes < 0 || removes > MaxEntries) return false;
        for (int i = 0; i < removes; i++) {
            // A removal key is bounded like an entry key, at 4096 characters.
            string key = r.Text(4096);
            int amount = r.Int();
            if (!r.Ok || string.IsNullOrEmpty(key)) return false;
            op.Removes.Add(new ItemRef(key, amount));
        }
        int adds = r.Int();
        if (!r.Ok || adds < 0 || adds > MaxEntries) return false;
        for (int i = 0; i < adds; i++) {
            StashEntry e = r.Entry(false);
            if (!r.Ok || e == null) return false;
            op.Adds.Add(e);
        }
        if (!r.Ok || !r.AtEnd) return false;
        m = op;
        return true;
    }

    public static bool TryDecodeGrant(byte[] data, out GrantMsg m) {
        m = null;
        Reader r = Open(data, MsgType.Grant);
        if (r == null) return false;
        var grant = new GrantMsg { Token = r.Int(), LeaseId = r.Long(), Width = r.Int(), Height = r.Int(), Parts = r.Int() };
        if (!r.Ok || !r.AtEnd) return false;
        // Range checks run only after the packet has parsed exactly, so a short packet fails on
        // Ok, not on a zero width.
        if (grant.Width < 1 || grant.Width > 8 || grant.Height < 1 || grant.Height > 20) return false;
        if (grant.Parts < 1 || grant.Parts > MaxParts) return false;
        m = grant;
        return true;
    }

    public static bool TryDecodeBusy(byte[] data, out BusyMsg m) {
        m = null;
        Reader r = Open(data, MsgType.Busy);
        if (r == null) return false;
        int token = r.Int();
        string holder = r.Text(MaxHolderChars);
        if (!r.Ok || !r.AtEnd) return false;
        m = new BusyMsg { Token = token, Holder = holder };
        return true;
    }

    public static bool TryDecodeDenied(byte[] data, out DeniedMsg m) {
        m = null;
        Reader r = Open(data, MsgType.Denied);
        if (r == null) return false;
        int token = r.Int();
        byte code = r.Byte();
        // The reason byte is checked against CloseReason only after the packet has been read to
        // its exact end.
        if (!r.Ok || !r.AtEnd || !Enum.IsDefined(typeof(Reject), code)) return false;
        m = new DeniedMsg { Token = token, Reason = (Reject)code };
        return true;
    }

    public static bool TryDecodePart(byte[] data, out PartMsg m) {
        m = null;
        Reader r = Open(data, MsgType.Part);
        if (r == null) return false;
        var part = new PartMsg { LeaseId = r.Long(), Index = r.Int() };
        int count = r.Int();
        // A part's entry count is bounded by MaxParts, not MaxEntries.
        if (!r.Ok || part.Index < 0 || count < 0 || count > MaxParts) return false;
        for (int i = 0; i < count; i++) {
            StashEntry e = r.Entry(true);
            if (!r.Ok || e == null) return false;
            part.Entries.Add(e);
        }
        if (!r.Ok || !r.AtEnd) return false;
        m = part;
        return true;
    }

    public static bool TryDecodeResult(byte[] data, out ResultMsg m) {
        m = null;
        Reader r = Open(data, MsgType.Result);
        if (r == null) return false;
        var result = new ResultMsg { LeaseId = r.Long(), Seq = r.Int() };
        byte code = r.Byte();
        result.Withdrawal = r.Long();
        int count = r.Int();
        // The status byte is validated before the cast, so Status never holds an undefined Reject
        // value.
        if (!r.Ok || !Enum.IsDefined(typeof(Reject), code) || result.Withdrawal < 0 || count < 0 || count > MaxEntries) return false;
        result.Status = (Reject)code;
        for (int i = 0; i < count; i++) {
            StashEntry e = r.Entry(true);
            if (!r.Ok || e == null) return false;
            result.Withdrawn.Add(e);
        }
        if (!r.Ok || !r.AtEnd) return false;
        m = result;
        return true;
    }

    public static bool TryDecodeClosed(byte[] data, out ClosedMsg m) {
        m = null;
        Reader r = Open(data, MsgType.Closed);
        if (r == null) return false;
        long lease = r.Long();
        byte code = r.Byte();
        if (!r.Ok || !r.AtEnd || !Enum.IsDefined(typeof(CloseReason), code)) return false;
        m = new ClosedMsg { LeaseId = lease, Reason = (CloseReason)code };
        return true;
    }

    // === Raw BinaryWriter and a bounds-checked reader. UTF-8 strings and byte arrays carry a ushort
    //     length prefix; entries from the client omit the shared name and stack size. ======================
    private sealed class Writer {
        private readonly MemoryStream _stream = new();
        private readonly BinaryWriter _w;

        public Writer(MsgType type) {
            // No byte-order mark is written; Text encodes its bytes itself anyway, so this
            // encoding is never used for strings.
            _w = new BinaryWriter(_stream, new UTF8Encoding(false));
            _w.Write(Version);
            _w.Write((byte)type);
        }

        // Little-endian throughout (BinaryWriter). Text writes its own ushort length instead of
        // BinaryWriter.Write(string)'s 7-bit encoded one, so the reader can bound it.
        public void Byte(byte v) => _w.Write(v);

        public void Int(int v) => _w.Write(v);

        public void Long(long v) => _w.Write(v);

        /// <summary>
        /// Null becomes empty, and the prefix counts UTF-8 bytes, not characters.
        /// </summary>
        public void Text(string v) {
            byte[] bytes = Encoding.UTF8.GetBytes(v ?? "");
            _w.Write((ushort)bytes.Length);
            _w.Write(bytes);
        }

        public void Bytes(byte[] v) {
            _w.Write((ushort)v.Length);
            _w.Write(v);
        }

        /// <summary>
        /// Field order: key, name, then shared and max stack only in full form, then data and
        /// count. Reader.Entry must read them in this exact sequence.
        /// </summary>
        public void Entry(StashEntry e, bool full) {
            Text(e.Key);
            Text(e.Name);
            if (full) {
                Text(e.Shared);
                Int(e.MaxStack);
            }
            Bytes(e.Data);
            Int(e.Count);
        }

        public byte[] Done() {
            // Flush pushes any buffered bytes into the stream before ToArray copies it.
            _w.Flush();
            return _stream.ToArray();
        }
    }

    private sealed class Reader {
        private readonly byte[] _data;
        private int _pos;
        /// <summary>
        /// Sticky failure flag: once false it stays false, so decoders can chain several reads and
        /// check once.
        /// </summary>
        public bool Ok = true;

        public Reader(byte[] data, int start) {
            _data = data;
            _pos = start;
        }

        public int Left => _data.Length - _pos;
        public bool AtEnd => _pos == _data.Length;

        // Every read is bounded by `Left`; once a read fails, all later reads fail too.
        private bool Need(int count) {
            // A negative count fails too, so a corrupt length cannot move the position backwards.
            if (!Ok || count < 0 || count > Left) {
                Ok = false;
                return false;
            }
            return true;
        }

        /// <summary>
        /// A failed read returns 0 rather than throwing, and leaves the position unchanged.
        /// </summary>
        public byte Byte() => Need(1) ? _data[_pos++] : (byte)0;

        public int Int() {
            if (!Need(4)) return 0;
            int v = BitConverter.ToInt32(_data, _pos);
            _pos += 4;
            return v;
        }

        public long Long() {
            if (!Need(8)) return 0;
            long v = BitConverter.ToInt64(_data, _pos);
            _pos += 8;
            return v;
        }

        public ushort UShort() {
            if (!Need(2)) return 0;
            ushort v = BitConverter.ToUInt16(_data, _pos);
            _pos += 2;
            return v;
        }

        // UTF-8 needs up to three bytes per character here, so a longer claimed length is refused before
        // GetString. The decoder throws on malformed bytes (where Encoding.UTF8 would substitute silently),
        // which fails the packet instead of accepting altered text.
        public string Text(int maxChars) {
            int length = UShort();
            // The availability check comes first; then a byte length over three bytes per allowed
            // character is refused, e.g. at most 192 bytes for a 64-character holder name.
            if (!Need(length)) return null;
            if (length > maxChars * 3) {
                Ok = false;
                return null;
            }
            string value;
            try {
                value = new UTF8Encoding(false, true).GetString(_data, _pos, length);
            }
            catch (Exception) {
                Ok = false;
                return null;
            }
            _pos += length;
            // The character check runs after decoding; for example, 100 ASCII bytes against a
            // limit of 64 pass the byte bound of 192 but fail here.
            if (value.Length > maxChars) {
                Ok = false;
                return null;
            }
            return value;
        }

        public byte[] Bytes(int maxLength) {
            int length = UShort();
            // A length over maxLength fails before any copy, so at most 2048 bytes are allocated
            // per entry.
            if (length > maxLength || !Need(length)) {
                Ok = false;
                return null;
            }
            var value = new byte[length];
            Buffer.BlockCopy(_data, _pos, value, 0, length);
            _pos += length;
            return value;
        }

        public StashEntry Entry(bool full) {
            string key = Text(4096);
            string name = Text(128);
            // Short-form entries get an empty shared name and a max stack of 1, because those
            // fields are absent on the wire.
            string shared = "";
            int maxStack = 1;
            if (full) {
                shared = Text(128);
                maxStack = Int();
            }
            byte[] data = Bytes(2048);
            int count = Int();
            // Any failed field yields null, and callers check both Ok and null before using the
            // entry.
            if (!Ok) return null;
            return new StashEntry(key, name, shared, data, count, maxStack);
        }
    }
}
