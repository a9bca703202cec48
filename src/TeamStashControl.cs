using System;
using UnityEngine;
using PeldeBex.Core;

namespace PeldeBex.TeamStash;

// The entry point the rest of Draverel's Buildkit touches: the open/close seam for the station patches, the
// status reads, deposit and withdraw seams for other plugins and the console command, the per-frame tick
// and the reaction to config changes. Every member fails safe: a throw is logged and reported as failure.
internal static class TeamStashControl {
    /// <summary>
    /// Earliest unscaled time at which the next tick fault may be logged; it starts at 0, so the
    /// first fault always logs.
    /// </summary>
    private static float _nextFault;

    // === The open/close seam. ============================================================================
    public static bool Open() {
        // Opens at the player's own position rather than at a station; with no local player it
        // reports false without touching the session.
        Player player = Player.m_localPlayer;
        return player != null && Session.Open(player.transform.position);
    }

    public static void Close() {
        Session.Close();
    }

    // Only field reads and one GUI query, so it is cheap enough to read every frame.
    public static bool IsOpen => Session.WindowOpen && InventoryGui.instance != null && InventoryGui.instance.IsContainerOpen();

    // === Status reads. =================================================================================
    // Who holds the stash, as seen from this peer. On the server that is the lease holder; with the window
    // open it is the local player; otherwise the name the client last heard ("" when nobody holds it).
    public static string HeldBy {
        get {
            StashServer local = ServerState.Server;
            // A peer running the server answers from the lease itself, even if it also has a
            // client session.
            if (local != null) return local.HasLease ? local.HolderName : "";
            if (Session.WindowOpen) return Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerName() : "";
            return Session.HasClient ? Session.Client.HeldBy : "";
        }
    }

    // How many items of one shared name this peer can see: the live view while holding the lease,
    // otherwise the last known contents. The server counts against its own model.
    public static int ItemCount(string sharedName) {
        StashServer local = ServerState.Server;
        // The server counts against its own model whether or not this peer also holds the lease.
        if (local != null) return local.Model.CountByShared(sharedName);
        if (!Session.HasClient) return 0;
        // Without the lease only the last known contents are available; while holding it the live
        // view is used.
        if (!Session.Client.Holding) return Session.Client.Known.CountByShared(sharedName);
        return Session.Client.View.CountByShared(sharedName);
    }

    // === The seams other plugins (and the console command) call. ======================================
    public static bool Deposit(string prefabName, int amount) {
        // Any throw becomes false, so callers only ever see success or failure.
        try { return Session.DepositByPrefab(prefabName, amount); }
        catch (Exception ex) { Log.Error("Deposit failed: " + ex); return false; }
    }

    public static bool Withdraw(string sharedName, int amount) {
        try { return Session.WithdrawByShared(sharedName, amount); }
        catch (Exception ex) { Log.Error("Withdraw failed: " + ex); return false; }
    }

    // === Further status reads. =========================================================================
    public static int MailboxCountOnServer => ServerState.Server == null ? 0 : ServerState.Server.MailboxCount;

    public static int PendingDeposits => Session.PendingDeposits;

    public static long LastWithdrawal => Session.LastWithdrawal;

    public static bool SimulateReconnect() {
        try { return Session.SimulateReconnect(); }
        catch (Exception ex) { Log.Error("SimulateReconnect failed: " + ex); return false; }
    }

    public static bool Synced => Session.HasClient && Session.Client.Synced;

    public static int PendingOps => Session.PendingOps;

    /// <summary>
    /// The session's own error takes precedence; the client's error shows only when the session has
    /// none.
    /// </summary>
    public static string LastError => !string.IsNullOrEmpty(Session.LastError) ? Session.LastError : (Session.HasClient ? Session.Client.LastError : "");

    // === Housekeeping. ===================================================================================
    // Drains the network, then advances both roles. A throw is caught and logged, throttled to one per
    // 30 s so a session that fails every frame cannot spam the log.
    public static void Tick(float time) {
        try {
            // While the plugin is inactive nothing is drained, so queued messages wait until it
            // becomes active again.
            if (!Plugin.Active) return;
            // Draining first lets messages received this frame reach both roles before they
            // advance.
            Net.Drain(time);
            ServerState.Tick(time);
            Session.Tick(time);
        }
        catch (Exception ex) { Fault(ex); }
    }

    private static void Fault(Exception ex) {
        // Unscaled time keeps the 30 s throttle running while the game is paused or time-scaled.
        if (Time.unscaledTime < _nextFault) return;
        _nextFault = Time.unscaledTime + 30f;
        Log.Error("Team Stash failed this frame: " + ex);
    }

    // Turning Stash.Enabled off ends any lease on a server and closes a busy session.
    public static void OnConfigChanged() {
        try {
            // Only switching the stash off has an effect here; switching it on is left to the next
            // open.
            if (!Plugin.Active || Plugin.Cfg.StashEnabled.Value) return;
            // The server's lease ends first, so a local holder is closed out before the session
            // itself closes.
            ServerState.Server?.EndLease(CloseReason.Disabled);
            if (Session.Busy) Session.Close();
        }
        catch (Exception ex) { Log.Error("Could not apply a Stash.Enabled change: " + ex); }
    }
}
