using System;
using System.Collections.Generic;

namespace PeldeBex.TeamStash
{
    /// <summary>
    /// What the stash holds: one entry per key, kept in ordinal key order, so the same contents
    /// always list, send and save the same way.
    /// </summary>
    internal sealed class StashModel
    {
        // The most of one key that the stash and the mail may hold together: the bound the wire uses.
        public const int MaxCount = 1000000;

        // The most kinds plus mail lines the server keeps.
        public const int MaxLines = 1024;

        private List<StashEntry> _entries = new List<StashEntry>();

        public IReadOnlyList<StashEntry> Entries => _entries.AsReadOnly();

        /// <summary>Entries never change, so the copy shares them; its list is its own.</summary>
        public StashModel Clone()
        {
            return new StashModel { _entries = new List<StashEntry>(_entries) };
        }

        public int KindCount => _entries.Count;

        public long TotalItems
        {
            get
            {
                long total = 0;
                foreach (var e in _entries)
                    total += e.Count;
                return total;
            }
        }

        /// <summary>
        /// The slots the entries fill at their stack size: 120 at stack 50 fill 3.
        /// </summary>
        public int SlotsUsed => Slots(_entries);

        public int CountOf(string key)
        {
            int at = Find(_entries, key);
            return at >= 0 ? _entries[at].Count : 0;
        }

        /// <summary>All entries with this shared name together, whatever their quality or level.</summary>
        public int CountByShared(string sharedName)
        {
            long total = 0;
            foreach (var e in _entries)
                if (e.Shared == sharedName)
                    total += e.Count;
            return (int)Math.Min(total, int.MaxValue);
        }

        /// <summary>
        /// The client's view of a change: each remove takes what is there, up to its count, and each
        /// add merges into the entry of its key. False, with nothing changed, when an entry is not
        /// one the stash can hold or a count would no longer fit.
        /// </summary>
        public bool ApplyLoose(IList<ItemRef> removes, IList<StashEntry> adds)
        {
            var next = new List<StashEntry>(_entries);
            foreach (var r in removes)
            {
                if (r == null || string.IsNullOrEmpty(r.Key) || r.Count < 1)
                    return false;
                Take(next, r.Key, r.Count);
            }
            foreach (var a in adds)
            {
                if (a == null || string.IsNullOrEmpty(a.Key) || a.Count < 1 || a.MaxStack < 1)
                    return false;
                if (!Merge(next, a))
                    return false;
            }
            _entries = next;
            return true;
        }

        /// <summary>
        /// The server's rule for a change. Removes come first and take only what is held; taken is
        /// what they took, as full entries, one per key. Every add must pass validate, and the
        /// validated entry is the one stored. A change with adds is refused unless, after it, the
        /// entries fit capacity slots, each added key stays within the bound together with what the
        /// mail holds of it, and kinds plus mail lines stay within the server's limit: so a later
        /// return of all the mail cannot overflow. A change that only removes is always allowed.
        /// A refusal leaves the model as it was.
        /// </summary>
        public Reject TryApply(IList<ItemRef> removes, IList<StashEntry> adds, int capacity,
            Func<StashEntry, StashEntry> validate, out List<StashEntry> taken, int mailLines,
            Func<string, long> mailCountOf)
        {
            taken = new List<StashEntry>();
            var next = new List<StashEntry>(_entries);
            var took = new List<StashEntry>();
            foreach (var r in removes)
            {
                if (r == null || string.IsNullOrEmpty(r.Key) || r.Count < 1)
                    return Reject.Invalid;
                int at = Find(next, r.Key);
                if (at < 0)
                    continue;
                var held = next[at];
                int n = Math.Min(r.Count, held.Count);
                Take(next, r.Key, n);
                Merge(took, held.WithCount(n));
            }

            var added = new List<string>();
            foreach (var add in adds)
            {
                var entry = validate(add);
                if (entry == null || string.IsNullOrEmpty(entry.Key) || entry.Count < 1 || entry.Count > MaxCount
                    || entry.MaxStack < 1)
                    return Reject.Invalid;
                if (!Merge(next, entry))
                    return Reject.Full;
                if (!added.Contains(entry.Key))
                    added.Add(entry.Key);
            }

            if (added.Count > 0)
            {
                // What the removes took goes into the mail, so it still counts against the bound.
                foreach (var key in added)
                {
                    int inTook = Find(took, key);
                    long total = (long)next[Find(next, key)].Count
                                 + (inTook >= 0 ? took[inTook].Count : 0)
                                 + mailCountOf(key);
                    if (total > MaxCount)
                        return Reject.Full;
                }
                if ((long)next.Count + mailLines > MaxLines)
                    return Reject.Full;
                if (Slots(next) > capacity)
                    return Reject.Full;
            }

            _entries = next;
            taken = took;
            return Reject.None;
        }

        /// <summary>Items coming back from the mail, merged by key. Never refused.</summary>
        public void AddReturned(List<StashEntry> items)
        {
            foreach (var e in items)
            {
                int at = Find(_entries, e.Key);
                if (at >= 0)
                    _entries[at] = _entries[at].WithCount((int)Math.Min((long)_entries[at].Count + e.Count, int.MaxValue));
                else
                    _entries.Insert(~at, e);
            }
        }

        /// <summary>
        /// A model of exactly these entries, in key order, or false with the reason when they cannot
        /// be one.
        /// </summary>
        public static bool TryRestore(IEnumerable<StashEntry> entries, out StashModel model, out string error)
        {
            model = null;
            error = null;
            if (entries == null)
            {
                error = "no entries";
                return false;
            }
            var list = new List<StashEntry>();
            int index = 0;
            foreach (var e in entries)
            {
                if (e == null)
                    error = "entry " + index + " is missing";
                else if (string.IsNullOrEmpty(e.Key))
                    error = "entry " + index + " has no key";
                else if (e.Name == null || e.Shared == null)
                    error = "entry " + index + " has no name";
                else if (e.Data == null || e.Data.Length == 0)
                    error = "entry " + index + " has no item data";
                else if (e.Count < 1 || e.Count > MaxCount)
                    error = "entry " + index + " has count " + e.Count;
                else if (e.MaxStack < 1)
                    error = "entry " + index + " has stack size " + e.MaxStack;
                if (error != null)
                    return false;
                int at = Find(list, e.Key);
                if (at >= 0)
                {
                    error = "entry " + index + " repeats a key";
                    return false;
                }
                list.Insert(~at, e);
                if (list.Count > MaxLines)
                {
                    error = "more than " + MaxLines + " kinds";
                    return false;
                }
                index++;
            }
            model = new StashModel { _entries = list };
            return true;
        }

        private static int Slots(List<StashEntry> entries)
        {
            long slots = 0;
            foreach (var e in entries)
            {
                long stack = Math.Max(1, e.MaxStack);
                slots += (e.Count + stack - 1) / stack;
            }
            return (int)Math.Min(slots, int.MaxValue);
        }

        /// <summary>The index of key in a list kept in key order, or the complement of where it goes.</summary>
        private static int Find(List<StashEntry> list, string key)
        {
            int lo = 0;
            int hi = list.Count - 1;
            while (lo <= hi)
            {
                int mid = lo + (hi - lo) / 2;
                int c = string.CompareOrdinal(list[mid].Key, key);
                if (c == 0)
                    return mid;
                if (c < 0)
                    lo = mid + 1;
                else
                    hi = mid - 1;
            }
            return ~lo;
        }

        // Takes up to count of key; an entry taken to nothing is removed.
        private static void Take(List<StashEntry> list, string key, int count)
        {
            int at = Find(list, key);
            if (at < 0)
                return;
            var held = list[at];
            if (count >= held.Count)
                list.RemoveAt(at);
            else
                list[at] = held.WithCount(held.Count - count);
        }

        // Adds into the entry of the same key, or in its place as a new one. False when the sum
        // would not fit an int.
        private static bool Merge(List<StashEntry> list, StashEntry add)
        {
            int at = Find(list, add.Key);
            if (at < 0)
            {
                list.Insert(~at, add);
                return true;
            }
            long sum = (long)list[at].Count + add.Count;
            if (sum > int.MaxValue)
                return false;
            list[at] = list[at].WithCount((int)sum);
            return true;
        }
    }
}
