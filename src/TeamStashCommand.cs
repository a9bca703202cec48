/*
 * Registers the "teamstash" console command. "mailbox" runs only on the host or server and lists
 * pending withdrawals or forces them back through StashServer.ReturnAll. "pending" lists or
 * reclaims this character's unsettled deposits through Session. Each destructive form warns and
 * does nothing unless it ends with the exact word "confirm".
 */
using System;

namespace PeldeBex.TeamStash
{
    // Console commands: "mailbox" is the host's operator view of unconfirmed
    // withdrawals; "pending" shows this character's own unsettled deposits.
    internal static class TeamStashCommand
    {
        public const string Name = "teamstash";
        private const string Confirm = "confirm";
        private const string Usage = "Usage: teamstash mailbox | teamstash mailbox return <player id> confirm | teamstash pending | teamstash pending reclaim confirm";

        /// <summary>
        /// If registration throws, the error is logged and the game goes on without the command.
        /// </summary>
        internal static void Register()
        {
            try
            {
                new Terminal.ConsoleCommand(Name, "mailbox lists unconfirmed withdrawals (host only); pending shows this character's unsettled deposits",
                    new Terminal.ConsoleEventFailable(args => Run(args)), false, false, false, false, false, false,
                    (Terminal.ConsoleOptionsFetcher)null, false, false, false);
            }
            catch (Exception e)
            {
                PeldeBex.Core.Log.Error("Could not add the teamstash command: " + e);
            }
        }

        private static object Run(Terminal.ConsoleEventArgs args)
        {
            if (!Plugin.Active) return "Team Stash is not running.";
            if (args.Length < 2) return Usage;
            // The subcommand is matched without regard to case; anything else returns the usage
            // text.
            switch (args[1].ToLowerInvariant())
            {
                case "mailbox": return Mailbox(args);
                case "pending": return Pending(args);
                default: return Usage;
            }
        }

        private static object Mailbox(Terminal.ConsoleEventArgs args)
        {
            var zn = ZNet.instance;
            if (zn == null || !zn.IsServer()) return "Only the host or server can use this.";
            if (!ServerState.EnsureLoaded() || ServerState.Server == null) return "The world is not loaded yet.";
            var server = ServerState.Server;

            // Two words only lists; each mailbox line goes to the console, and true is returned.
            if (args.Length == 2)
            {
                var lines = server.DescribeMailboxes();
                if (lines.Count == 0) args.Context?.AddString("No unconfirmed withdrawals.");
                foreach (var line in lines) args.Context?.AddString(line);
                return true;
            }

            // Four or five words: teamstash mailbox return <player id> [confirm].
            if (!string.Equals(args[2], "return", StringComparison.OrdinalIgnoreCase)
                || args.Length < 4 || args.Length > 5 || !long.TryParse(args[3], out var player))
                return Usage;
            // "confirm" is compared ordinally, so "Confirm" only brings back the warning and
            // nothing changes.
            if (args.Length < 5 || !string.Equals(args[4], Confirm, StringComparison.Ordinal))
                return "Only if that player is never coming back. If their character did save the items, this duplicates them." +
                    $" Type: teamstash mailbox return {player} confirm";
            // The Forced reason is not kept for duplicate reports, unlike timer returns.
            if (!server.ReturnAll(player, ReturnReason.Forced))
                return "Nothing was returned: that player has no unconfirmed withdrawals, or the stash file could not be saved.";
            Core.Log.Info($"An operator returned the unconfirmed withdrawals of player {player} to the stash by console command.");
            args.Context?.AddString("Returned to the stash.");
            return true;
        }

        // A character's own deposits that no server has confirmed.
        private static object Pending(Terminal.ConsoleEventArgs args)
        {
            // Only a character in a world has deposits to show.
            if (Player.m_localPlayer == null) return "You are not in a world.";

            if (args.Length == 2)
            {
                var lines = Session.DescribePending();
                if (lines.Count == 0) args.Context?.AddString("No unsettled deposits on this character.");
                foreach (var line in lines) args.Context?.AddString(line);
                return true;
            }
            // Three or four words: teamstash pending reclaim [confirm].
            if (!string.Equals(args[2], "reclaim", StringComparison.OrdinalIgnoreCase) || args.Length > 4)
                return Usage;
            // Three words, or a fourth word other than "confirm", gives the warning.
            if (args.Length < 4 || !string.Equals(args[3], Confirm, StringComparison.Ordinal))
                return "Only if that server is gone for good. If it did store the items, this duplicates them." +
                    " Type: teamstash pending reclaim confirm";
            // A non-null refusal from Session is shown as is and nothing is reclaimed.
            var refusal = Session.ReclaimRefusal();
            if (refusal != null) return refusal;
            var moved = Session.ReclaimPending();
            // Reports how many deposits ReclaimPending gave back, or that none were.
            args.Context?.AddString(moved == 0 ? "Nothing was given back." : $"Gave back {moved} deposit(s) to your inventory.");
            return true;
        }
    }
}
