/*
 * Turns one world's stash data into bytes and back. Serialize writes the magic and version, then
 * the stash entries, the player records and the mail through a BinaryWriter, and appends a SHA-256
 * of all of it. TryRead checks the length, magic and version, and then parses the body with a
 * Reader that is bounded to the span before the hash. It then requires that no bytes are left
 * over, that the hash matches and that serializing the result again gives exactly the same bytes.
 * ReadBody enforces the sort orders and the StashModel and PlayerRecord bounds, so a file is only
 * accepted when its data lies within them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace PeldeBex.TeamStash
{
    // The stash file of one world: everything StashData holds, as bytes.
    //
    //   magic "PBXSTASH", version (int)
    //   entries: count, then each entry
    //   players: count, then each: player, last withdrawal, last deposit, applied count, applied numbers
    //   mail:    count, then each: player, number, item count, then each entry
    //   SHA-256 of everything before it
    //
    // An entry is key, name, shared name (each an int byte length and UTF-8), stack size, data (an int
    // length and the bytes), count. Little-endian throughout. Nothing in it depends on when or where it
    // was written, so the same data always gives the same bytes.
    internal static class StashFile
    {
        /// <summary>
        /// Eight ASCII bytes. TryRead compares them byte by byte against the start of the file
        /// before reading anything else.
        /// </summary>
        private static readonly byte[] Magic = Encoding.ASCII.GetBytes("PBXSTASH");
        private const int Version = 1;
        /// <summary>
        /// The size of a SHA-256 digest. TryRead treats the last 32 bytes of the file as the hash
        /// and the rest as what was hashed.
        /// </summary>
        private const int HashLength = 32;

        // The most player records the server keeps. The count per key and the kinds plus mail
        // lines are read back against StashModel's bounds, the applied numbers against
        // PlayerRecord's.
        private const int MaxPlayers = 4096;

        /// <summary>
        /// Players and mail are written in whatever order StashData enumerates them. TryRead
        /// rejects players that are not strictly ascending and mail that is not sorted, so only
        /// data enumerated in those orders reads back.
        /// </summary>
        public static byte[] Serialize(StashData data)
        {
            var stream = new MemoryStream();
            // Leaving the stream open keeps the MemoryStream usable for ToArray after the writer
            // is disposed at the end of this block. WriteText encodes text itself, so the writer's
            // encoding is never used for these fields.
            using (var w = new BinaryWriter(stream, new UTF8Encoding(false), true))
            {
                w.Write(Magic);
                w.Write(Version);

                var entries = data.Model.Entries;
                w.Write(entries.Count);
                foreach (var e in entries)
                    WriteEntry(w, e);

                w.Write(data.Players.Count);
                foreach (var kv in data.Players)
                {
                    w.Write(kv.Key);
                    w.Write(kv.Value.LastWithdrawal);
                    w.Write(kv.Value.LastDeposit);
                    w.Write(kv.Value.Applied.Count);
                    foreach (long number in kv.Value.Applied)
                        w.Write(number);
                }

                w.Write(data.Mail.Count);
                foreach (var m in data.Mail)
                {
                    w.Write(m.Player);
                    w.Write(m.Number);
                    w.Write(m.Items.Count);
                    foreach (var e in m.Items)
                        WriteEntry(w, e);
                }
            }
            // The body runs from the magic to the last mail entry, and all of it is hashed, header
            // included.
            byte[] body = stream.ToArray();
            byte[] hash;
            using (var sha = SHA256.Create())
                hash = sha.ComputeHash(body);
            // For example, a 100-byte body gives a 132-byte file, with the hash in bytes 100 to
            // 131.
            var all = new byte[body.Length + hash.Length];
            Buffer.BlockCopy(body, 0, all, 0, body.Length);
            Buffer.BlockCopy(hash, 0, all, body.Length, hash.Length);
            return all;
        }

        /// <summary>
        /// The field order must match Reader.Entry exactly (key, name, shared, max stack, data,
        /// count), or every later field shifts.
        /// </summary>
        private static void WriteEntry(BinaryWriter w, StashEntry e)
        {
            WriteText(w, e.Key);
            WriteText(w, e.Name);
            WriteText(w, e.Shared);
            w.Write(e.MaxStack);
            w.Write(e.Data.Length);
            w.Write(e.Data);
            w.Write(e.Count);
        }

        private static void WriteText(BinaryWriter w, string text)
        {
            // The prefix is the UTF-8 byte length, not the character count. For example, "é" is
            // written as length 2 followed by two bytes.
            byte[] bytes = Encoding.UTF8.GetBytes(text);
            w.Write(bytes.Length);
            w.Write(bytes);
        }

        /// <summary>
        /// The data these bytes hold, or false with the reason when they are not a stash file that
        /// reads back exactly.
        /// </summary>
        public static bool TryRead(byte[] bytes, out StashData data, out string error)
        {
            data = null;
            error = null;
            // 44 bytes is the floor: 8 for the magic, 4 for the version and 32 for the hash. A
            // real file is at least 56 bytes, since the body always holds three counts.
            if (bytes == null || bytes.Length < Magic.Length + 4 + HashLength)
            {
                error = "too short to be a stash file";
                return false;
            }
            for (int i = 0; i < Magic.Length; i++)
            {
                if (bytes[i] != Magic[i])
                {
                    error = "not a stash file";
                    return false;
                }
            }
            int version = BitConverter.ToInt32(bytes, Magic.Length);
            if (version != Version)
            {
                error = "version " + version + " is not known";
                return false;
            }

            // The reader covers only the bytes between the version and the hash. A count that
            // overruns this span fails as truncated instead of reading into the hash.
            var r = new Reader(bytes, Magic.Length + 4, bytes.Length - HashLength);
            var result = ReadBody(r, out error);
            if (result == null)
                return false;
            if (!r.AtEnd)
            {
                error = "bytes after the mail";
                return false;
            }

            byte[] hash;
            // The hash covers the magic and version too, matching what Serialize hashed.
            using (var sha = SHA256.Create())
                hash = sha.ComputeHash(bytes, 0, bytes.Length - HashLength);
            for (int i = 0; i < HashLength; i++)
            {
                if (hash[i] != bytes[bytes.Length - HashLength + i])
                {
                    error = "checksum mismatch";
                    return false;
                }
            }

            // Re-serializing catches anything that parsed but would not be written this way. If
            // StashModel or StashData alter, drop or reorder anything on restore, the file fails
            // here rather than loading changed.
            byte[] again = Serialize(result);
            if (again.Length != bytes.Length)
            {
                error = "does not read back exactly";
                return false;
            }
            for (int i = 0; i < again.Length; i++)
            {
                if (again[i] != bytes[i])
                {
                    error = "does not read back exactly";
                    return false;
                }
            }

            data = result;
            return true;
        }

        /// <summary>
        /// Sections are read in Serialize's order. Every read is followed by an Ok check, because
        /// after a failure the Reader returns 0 or null, which could pass as real values.
        /// </summary>
        private static StashData ReadBody(Reader r, out string error)
        {
            error = null;

            int kinds = r.Int();
            if (!r.Ok)
                return Failed(r, out error);
            if (kinds < 0 || kinds > StashModel.MaxLines)
            {
                error = "entry count " + kinds + " out of range";
                return null;
            }
            var entries = new List<StashEntry>();
            for (int i = 0; i < kinds; i++)
            {
                var e = r.Entry();
                if (!r.Ok)
                    return Failed(r, out error);
                // The ordinal comparison must be strictly ascending, so duplicates fail too. For
                // example, "a" then "b" passes, but "b" then "a", or "a" then "a", fails.
                if (i > 0 && string.CompareOrdinal(entries[i - 1].Key, e.Key) >= 0)
                {
                    error = "entry " + i + " out of order";
                    return null;
                }
                entries.Add(e);
            }
            StashModel model;
            string why;
            // The reason from TryRestore is passed on with "stash: " in front.
            if (!StashModel.TryRestore(entries, out model, out why))
            {
                error = "stash: " + why;
                return null;
            }
            var data = new StashData(model);

            int players = r.Int();
            if (!r.Ok)
                return Failed(r, out error);
            if (players < 0 || players > MaxPlayers)
            {
                error = "player count " + players + " out of range";
                return null;
            }
            // Only used from the second record on, so the first player id can be any value, even
            // negative.
            long lastPlayer = 0;
            for (int i = 0; i < players; i++)
            {
                long player = r.Long();
                long lastWithdrawal = r.Long();
                long lastDeposit = r.Long();
                int applied = r.Int();
                if (!r.Ok)
                    return Failed(r, out error);
                if (i > 0 && player <= lastPlayer)
                {
                    error = "player " + player + " out of order";
                    return null;
                }
                lastPlayer = player;
                if (lastWithdrawal < 0 || lastDeposit < 0 || applied < 0 || applied > PlayerRecord.MaxApplied)
                {
                    error = "the record of player " + player + " is out of range";
                    return null;
                }
                var rec = new PlayerRecord { LastWithdrawal = lastWithdrawal, LastDeposit = lastDeposit };
                // The applied count is already bounded by MaxApplied, so this loop never runs
                // longer than that.
                for (int j = 0; j < applied; j++)
                {
                    rec.Applied.Add(r.Long());
                    if (!r.Ok)
                        return Failed(r, out error);
                }
                // The strict order check above means no two records share a player, so this
                // indexer never overwrites one.
                data.Players[player] = rec;
            }

            int mails = r.Int();
            if (!r.Ok)
                return Failed(r, out error);
            if (mails < 0 || mails > StashModel.MaxLines)
            {
                error = "mail count " + mails + " out of range";
                return null;
            }
            int lines = 0;
            for (int i = 0; i < mails; i++)
            {
                long player = r.Long();
                long number = r.Long();
                int count = r.Int();
                if (!r.Ok)
                    return Failed(r, out error);
                // A mail must carry a number of at least 1 and between 1 and MaxLines entries, so
                // a mail with no items is rejected.
                if (number < 1 || count < 1 || count > StashModel.MaxLines)
                {
                    error = "mail " + i + " is out of range";
                    return null;
                }
                if (i > 0)
                {
                    var before = data.Mail[i - 1];
                    // Mail is sorted by player, then by number. For example, (player 5, number 2)
                    // may follow (5, 1) or (4, 9), but not (5, 3).
                    if (player < before.Player || (player == before.Player && number < before.Number))
                    {
                        error = "mail " + i + " out of order";
                        return null;
                    }
                }
                var items = new List<StashEntry>();
                for (int j = 0; j < count; j++)
                {
                    var e = r.Entry();
                    if (!r.Ok)
                        return Failed(r, out error);
                    // Mail entries are checked here, field by field, while stash entries are left
                    // to StashModel.TryRestore.
                    if (string.IsNullOrEmpty(e.Key) || e.Data.Length == 0 || e.Count < 1 || e.Count > StashModel.MaxCount
                        || e.MaxStack < 1)
                    {
                        error = "mail " + i + " holds an entry out of range";
                        return null;
                    }
                    items.Add(e);
                }
                // Counts item lines, not mails. For example, three mails of two items each add 6
                // to the total checked below.
                lines += count;
                data.Mail.Add(new MailEntry(player, number, items));
            }

            // What the server keeps to, so that returning all the mail cannot overflow.
            if (model.KindCount + lines > StashModel.MaxLines)
            {
                error = "more than " + StashModel.MaxLines + " kinds and mail lines";
                return null;
            }
            // Ordinal set of every key in the stash and the mail, so each key is checked once even
            // when it appears in several places.
            var keys = new HashSet<string>(StringComparer.Ordinal);
            foreach (var e in model.Entries)
                keys.Add(e.Key);
            foreach (var m in data.Mail)
                foreach (var e in m.Items)
                    keys.Add(e.Key);
            foreach (var key in keys)
            {
                // The stash count and the mail count are summed per key. For example, 30 in the
                // stash plus 25 in mail means 55 must not exceed MaxCount.
                if (model.CountOf(key) + data.MailCountOf(key) > StashModel.MaxCount)
                {
                    error = "more than " + StashModel.MaxCount + " of one item";
                    return null;
                }
            }
            return data;
        }

        private static StashData Failed(Reader r, out string error)
        {
            error = r.Why;
            return null;
        }

        // Reads between start and end. Once a read fails, Ok is false and every later read fails too.
        private sealed class Reader
        {
            /// <summary>
            /// throwOnInvalidBytes is true, so malformed UTF-8 throws an ArgumentException-derived
            /// exception, which Text catches, instead of being replaced silently.
            /// </summary>
            private static readonly UTF8Encoding Strict = new UTF8Encoding(false, true);

            private readonly byte[] _data;
            private readonly int _end;
            private int _pos;
            public bool Ok = true;
            /// <summary>
            /// Holds the reason for the first failure only, because Need sets it only while Ok is
            /// still true.
            /// </summary>
            public string Why = "";

            public Reader(byte[] data, int start, int end)
            {
                _data = data;
                _pos = start;
                _end = end;
            }

            public bool AtEnd => _pos == _end;

            /// <summary>
            /// Compares against the bytes remaining instead of computing _pos + count, which cannot
            /// overflow. For example, with 3 bytes left, Need(4) fails as "truncated".
            /// </summary>
            private bool Need(int count)
            {
                if (!Ok || count < 0 || count > _end - _pos)
                {
                    if (Ok) Why = count < 0 ? "a negative length" : "truncated";
                    Ok = false;
                    return false;
                }
                return true;
            }

            public int Int()
            {
                // Returns 0 on failure. Because 0 is also a valid value, callers must check Ok
                // rather than the result.
                if (!Need(4)) return 0;
                int v = BitConverter.ToInt32(_data, _pos);
                _pos += 4;
                return v;
            }

            public long Long()
            {
                if (!Need(8)) return 0;
                long v = BitConverter.ToInt64(_data, _pos);
                _pos += 8;
                return v;
            }

            public byte[] Bytes()
            {
                // The length is signed, so a negative one is reported as "a negative length". If
                // Int itself failed, Need sees Ok is false and keeps the earlier reason.
                int length = Int();
                if (!Need(length)) return null;
                var v = new byte[length];
                Buffer.BlockCopy(_data, _pos, v, 0, length);
                _pos += length;
                return v;
            }

            public string Text()
            {
                byte[] bytes = Bytes();
                if (bytes == null) return null;
                try
                {
                    // A zero-length field decodes to an empty string; it is mail-entry keys that
                    // reject empty keys, not this method.
                    return Strict.GetString(bytes);
                }
                catch (ArgumentException)
                {
                    Why = "text that is not UTF-8";
                    Ok = false;
                    return null;
                }
            }

            /// <summary>
            /// All six fields are read even after a failure, and the entry is dropped only at the
            /// end. The constructor takes data, count and max stack in a different order from the
            /// order they are read.
            /// </summary>
            public StashEntry Entry()
            {
                string key = Text();
                string name = Text();
                string shared = Text();
                int maxStack = Int();
                byte[] data = Bytes();
                int count = Int();
                return Ok ? new StashEntry(key, name, shared, data, count, maxStack) : null;
            }
        }
    }
}
