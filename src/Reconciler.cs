using System;
using System.Collections.Generic;

namespace PeldeBex.TeamStash
{
    // What one closing of the stash window changed.
    internal sealed class Delta
    {
        // key to count the client asks the server to give up. Only ever a withdrawal.
        public readonly Dictionary<string, int> Withdrawn = new Dictionary<string, int>(StringComparer.Ordinal);

        // key to count the client offers back. Only ever a deposit.
        public readonly Dictionary<string, int> Deposited = new Dictionary<string, int>(StringComparer.Ordinal);

        // Some change in the window was not matched by the opposite change in the inventory.
        public bool Anomaly;

        /// <summary>
        /// Empty can be true while Anomaly is set: a change that matched nothing is not sent at
        /// all.
        /// </summary>
        public bool Empty
        {
            get { return Withdrawn.Count == 0 && Deposited.Count == 0; }
        }
    }

    // Turns the window's and the character inventory's item counts, each at two moments, into
    // the counts that travel to the server.
    //
    // Pure data: no game types, so the rule is checked without a game.
    //
    //   window fell, inventory rose:  a withdrawal, of at most what the inventory gained.
    //   window rose, inventory fell:  a deposit, of at most what the inventory lost.
    //   any part not matched so:      not sent, and the delta is marked as an anomaly.
    internal static class Reconciler
    {
        public static Delta Compute(
            IDictionary<string, int> windowNow, IDictionary<string, int> windowBase,
            IDictionary<string, int> playerNow, IDictionary<string, int> playerBase)
        {
            Delta delta = new Delta();

            // Only keys the window saw are considered; inventory changes to anything else are
            // ignored.
            HashSet<string> keys = new HashSet<string>(StringComparer.Ordinal);
            foreach (string key in windowNow.Keys) keys.Add(key);
            foreach (string key in windowBase.Keys) keys.Add(key);

            foreach (string key in keys)
            {
                int window = Get(windowNow, key) - Get(windowBase, key);
                if (window == 0) continue; // never touched in the window

                int player = Get(playerNow, key) - Get(playerBase, key);

                if (window < 0)
                {
                    // Window down 5, inventory up 3: 3 are withdrawn and the delta is an anomaly.
                    // If the inventory did not rise, nothing is withdrawn.
                    int amount = Math.Min(-window, Math.Max(player, 0));
                    if (amount > 0) delta.Withdrawn[key] = amount;
                    if (amount < -window) delta.Anomaly = true;
                }
                else
                {
                    // Window up 4, inventory down 6: 4 are deposited and there is no anomaly.
                    // Window up 4, inventory unchanged: nothing is deposited and the delta is an
                    // anomaly.
                    int amount = Math.Min(window, Math.Max(-player, 0));
                    if (amount > 0) delta.Deposited[key] = amount;
                    if (amount < window) delta.Anomaly = true;
                }
            }

            return delta;
        }

        private static int Get(IDictionary<string, int> map, string key)
        {
            int value;
            // A key missing from a map counts as 0.
            return map.TryGetValue(key, out value) ? value : 0;
        }
    }
}
