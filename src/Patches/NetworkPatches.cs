using System;
using HarmonyLib;
using PeldeBex.Core;

namespace PeldeBex.TeamStash.Patches;

internal static class NetworkPatches {
    /// <summary>
    /// The patch classes of this file, to be applied as a set.
    /// </summary>
    public static Type[] All => new[] { typeof(RegisterRpcs), typeof(LeaveWorld), typeof(AddCommand) };

    // Registers the console command after the terminal has set up its own commands.
    [HarmonyPatch(typeof(Terminal), "InitTerminal")]
    internal static class AddCommand {
        private static void Postfix() => TeamStashCommand.Register();
    }

    [HarmonyPatch(typeof(ZNet), "Awake")]
    internal static class RegisterRpcs {
        private static void Postfix() {
            // Runs on every ZNet.Awake, so each new network instance gets the RPCs. A failure is
            // logged and the game carries on.
            try { Net.Register(); }
            catch (Exception ex) {
                Log.Error("Could not register the team stash RPCs: " + ex);
            }
        }
    }

    [HarmonyPatch(typeof(ZNet), "Shutdown")]
    internal static class LeaveWorld {
        /// <summary>
        /// As a prefix this runs before ZNet's own shutdown.
        /// </summary>
        private static void Prefix() {
            try {
                if (!Plugin.Active) return;
                // A lease does not survive the world: an open session ends without notifying, and both
                // roles forget their state.
                if (Session.View is not null) Session.EndSession(null, hide: false);
                // Both resets run even when no view was open.
                Session.Reset();
                ServerState.Reset();
            }
            catch (Exception ex) {
                Log.Error("Could not wind down the team stash on shutdown: " + ex);
            }
        }
    }
}
