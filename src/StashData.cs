using System;
using System.Collections.Generic;

namespace PeldeBex.TeamStash
{
    /// <summary>
    /// On the server, what is recorded for one player: the last withdrawal
    /// reported and the deposits already applied.
    /// </summary>
    internal sealed class PlayerRecord
    {
        /// <summary>The highest withdrawal number reported.</summary>
        public long LastWithdrawal;

        /// <summary>The last deposit number applied, for the welcome.</summary>
        public long LastDeposit;

        /// <summary>How many applied numbers are kept.</summary>
        public const int MaxApplied = 32;

        public bool WasApplied(long number)
        {
            // Only the last MaxApplied numbers are kept. An older number that has fallen out reads
            // as not applied.
            return Applied.Contains(number);
        }

        public void MarkApplied(long number)
        {
            Applied.Add(number);
            // Set to the most recent number marked, not the highest one.
            LastDeposit = number;
            // The oldest entries are dropped first. Example: the 33rd mark drops the first.
            while (Applied.Count > MaxApplied)
                Applied.RemoveAt(0);
        }

        public PlayerRecord Clone()
        {
            var r = new PlayerRecord { LastWithdrawal = LastWithdrawal, LastDeposit = LastDeposit };
            // A new list, so marking the copy leaves the original's numbers as they were.
            r.Applied.AddRange(Applied);
            return r;
        }

        /// <summary>
        /// In the order marked, at most MaxApplied entries.
        /// </summary>
        public readonly List<long> Applied = new List<long>();
    }

    /// <summary>A parked package for one player, kept on the server.</summary>
    internal sealed class MailEntry
    {
        public long Player;
        public long Number;
        public List<StashEntry> Items;

        public MailEntry(long player, long number, List<StashEntry> items)
        {
            Player = player;
            Number = number;
            Items = items;
        }

        public long TotalItems
        {
            get
            {
                // A long sum, so large counts across lines do not overflow an int.
                long t = 0;
                foreach (var e in Items)
                    t += e.Count;
                return t;
            }
        }
    }

    /// <summary>
    /// Everything the server keeps: the stash, each player's record,
    /// and the parked packages.
    /// </summary>
    internal sealed class StashData
    {
        public StashModel Model = new StashModel();

        /// <summary>Per player; sorted by player, so a save writes the same bytes every time.</summary>
        public readonly SortedDictionary<long, PlayerRecord> Players = new SortedDictionary<long, PlayerRecord>();

        /// <summary>Parked packages, sorted by player, then by number.</summary>
        public readonly List<MailEntry> Mail = new List<MailEntry>();

        public StashData()
        {
        }

        public StashData(StashModel model)
        {
            Model = model ?? new StashModel();
        }

        public StashData Clone()
        {
            // Records and item lists are new. Changes to the copy's lists do not reach the
            // original.
            var c = new StashData(Model.Clone());
            foreach (var kv in Players)
                c.Players[kv.Key] = kv.Value.Clone();
            foreach (var m in Mail)
                c.Mail.Add(new MailEntry(m.Player, m.Number, new List<StashEntry>(m.Items)));
            return c;
        }

        /// <summary>A player's record, or null if there is none.</summary>
        public PlayerRecord Find(long player)
        {
            PlayerRecord r;
            return Players.TryGetValue(player, out r) ? r : null;
        }

        /// <summary>
        /// A player's record, made if there is none. Null once the number of
        /// records is at its limit: the caller must then write none of it.
        /// </summary>
        public PlayerRecord Record(long player)
        {
            PlayerRecord r;
            if (Players.TryGetValue(player, out r))
                return r;
            // At 4096 players no new record is made. Existing players still get theirs.
            if (Players.Count >= 4096)
                return null;
            r = new PlayerRecord();
            Players[player] = r;
            return r;
        }

        /// <summary>Packages for one player, in number order.</summary>
        public List<MailEntry> EntriesOf(long player)
        {
            var r = new List<MailEntry>();
            // Number order holds only because AddMail keeps Mail sorted.
            foreach (var e in Mail)
                if (e.Player == player)
                    r.Add(e);
            return r;
        }

        /// <summary>How many item lines all packages hold together.</summary>
        public int MailLines
        {
            get
            {
                int n = 0;
                foreach (var e in Mail)
                    n += e.Items.Count;
                return n;
            }
        }

        public long MailCountOf(string key)
        {
            long n = 0;
            foreach (var m in Mail)
                foreach (var e in m.Items)
                    if (e.Key == key)
                        n += e.Count;
            return n;
        }

        public long MailItems
        {
            get
            {
                long n = 0;
                foreach (var e in Mail)
                    n += e.TotalItems;
                return n;
            }
        }

        public void AddMail(long player, long number, List<StashEntry> items)
        {
            // Kept in its place: by player, then by number.
            int at = Mail.Count;
            // The scan runs from the end, so an equal player and number lands after the existing
            // one. Example: with (1,1),(1,3),(2,1), adding (1,2) goes in at index 1.
            while (at > 0 && (Mail[at - 1].Player > player
                              || (Mail[at - 1].Player == player && Mail[at - 1].Number > number)))
                at--;
            Mail.Insert(at, new MailEntry(player, number, items));
        }

        public void RemoveMail(MailEntry entry)
        {
            // MailEntry has no equality of its own, so this removes that exact instance.
            Mail.Remove(entry);
        }

        /// <summary>Players who own at least one package, in player order.</summary>
        public List<long> PlayersWithMail()
        {
            var r = new List<long>();
            // Player order follows the sort AddMail keeps.
            foreach (var e in Mail)
                if (!r.Contains(e.Player))
                    r.Add(e.Player);
            return r;
        }
    }

    /// <summary>A deposit the local character has recorded and the server has not yet settled.</summary>
    internal sealed class PendingDeposit
    {
        public long Number;
        public List<StashEntry> Entries;

        public PendingDeposit(long number, List<StashEntry> entries)
        {
            Number = number;
            Entries = entries;
        }
    }

    /// <summary>The outcome of loading the saved stash.</summary>
    internal sealed class LoadResult
    {
        public LoadStatus Status;
        public StashModel Model;
        public StashData Data;
        public string Error;
        public string MovedTo;
    }

}
