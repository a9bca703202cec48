using System;
using System.Collections.Generic;
using System.Globalization;

namespace PeldeBex.TeamStash
{
    // The stash's records on the character, one set per world, kept in the character's custom data
    // so they are saved with it: the last withdrawal handed over, the deposits the server has not
    // settled, and the items owed that did not fit.
    //
    // Deposits are kept as base64 of Wire.EncodePendingRecords; owed items in the same form, as one
    // record. A record that cannot be read is reported, never rewritten or removed here.
    internal static class CharacterStore
    {
        // The number the owed items are kept under, as their one record.
        private const long OwedRecord = 1;

        /// <summary>The running world's id, 0 when there is none.</summary>
        public static long WorldId => ZNet.World?.m_uid ?? 0;

        /// <summary>0 when nothing is recorded, or when the record cannot be read.</summary>
        public static long LastWithdrawal(Player player, long world)
        {
            string text;
            long number;
            if (!player.m_customData.TryGetValue(Names.WithdrawalKey(world), out text)) return 0;
            return long.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out number) ? number : 0;
        }

        public static void SetLastWithdrawal(Player player, long world, long number)
        {
            player.m_customData[Names.WithdrawalKey(world)] = number.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>An empty list when there is no record; false when it cannot be read.</summary>
        public static bool TryReadDeposits(Player player, long world, out List<PendingDeposit> deposits)
        {
            return TryRead(player, Names.DepositsKey(world), out deposits);
        }

        /// <summary>An empty list removes the record.</summary>
        public static void WriteDeposits(Player player, long world, List<PendingDeposit> deposits)
        {
            string key = Names.DepositsKey(world);
            if (deposits.Count == 0)
                player.m_customData.Remove(key);
            else
                player.m_customData[key] = Convert.ToBase64String(Wire.EncodePendingRecords(deposits));
        }

        /// <summary>An empty list when nothing is owed; false when the record cannot be read.</summary>
        public static bool TryReadOwed(Player player, long world, out List<StashEntry> owed)
        {
            owed = null;
            List<PendingDeposit> records;
            if (!TryRead(player, Names.OwedKey(world), out records)) return false;
            if (records.Count == 0)
            {
                owed = new List<StashEntry>();
                return true;
            }
            if (records.Count != 1 || records[0].Number != OwedRecord) return false;
            owed = records[0].Entries;
            return true;
        }

        /// <summary>
        /// An empty list removes the record. False, with nothing written, when the items do not fit
        /// the bounds a record is read back with.
        /// </summary>
        public static bool WriteOwed(Player player, long world, List<StashEntry> owed)
        {
            string key = Names.OwedKey(world);
            if (owed.Count == 0)
            {
                player.m_customData.Remove(key);
                return true;
            }
            byte[] bytes = Wire.EncodePendingRecords(new List<PendingDeposit> { new PendingDeposit(OwedRecord, owed) });
            List<PendingDeposit> check;
            if (!Wire.TryDecodePendingRecords(bytes, out check)) return false;
            player.m_customData[key] = Convert.ToBase64String(bytes);
            return true;
        }

        private static bool TryRead(Player player, string key, out List<PendingDeposit> records)
        {
            records = null;
            string text;
            if (!player.m_customData.TryGetValue(key, out text))
            {
                records = new List<PendingDeposit>();
                return true;
            }
            byte[] bytes;
            try
            {
                bytes = Convert.FromBase64String(text);
            }
            catch (FormatException)
            {
                return false;
            }
            return Wire.TryDecodePendingRecords(bytes, out records);
        }
    }
}
