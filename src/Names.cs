using System.Collections.Generic;
using System.Globalization;
using PeldeBex.Core;

namespace PeldeBex.TeamStash
{
    // Every name this mod registers in the game, in one place.
    internal static class Names
    {
        public const string ToServerRpc = "ToServer";
        public const string ToClientRpc = "ToClient";

        public const string NetworkGroup = "Network";

        // The patches on the crafting station window.
        public const string StationGroup = "Station";

        // The patches on the stash window.
        public const string WindowGroup = "Window";

        /// <summary>
        /// Every stored key begins with this prefix, which keeps it apart from any other key.
        /// </summary>
        private const string KeyPrefix = "PeldeBex.TeamStash/";

        // Keys for one world's records. The id is written in hex.
        public static string WithdrawalKey(long world)
        {
            // Hex of the raw long: world 255 gives "PeldeBex.TeamStash/ff/withdrawal". A negative id
            // prints as sixteen hex digits of its two's complement.
            return KeyPrefix + world.ToString("x", CultureInfo.InvariantCulture) + "/withdrawal";
        }

        public static string DepositsKey(long world)
        {
            return KeyPrefix + world.ToString("x", CultureInfo.InvariantCulture) + "/deposits";
        }

        public static string OwedKey(long world)
        {
            return KeyPrefix + world.ToString("x", CultureInfo.InvariantCulture) + "/owed";
        }

        /// <summary>
        /// Each RPC name and Harmony id this mod registers, with group names passed through
        /// ModInfo.
        /// </summary>
        public static IEnumerable<string> All(ModInfo mod)
        {
            yield return mod.RpcName(ToServerRpc);
            yield return mod.RpcName(ToClientRpc);
            yield return mod.HarmonyId(NetworkGroup);
            yield return mod.HarmonyId(StationGroup);
            yield return mod.HarmonyId(WindowGroup);
        }
    }
}
