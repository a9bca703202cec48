/*
 * Declares every setting of the mod and binds them all in the constructor. Three General entries
 * go through the BepInEx config file and six Stash entries through the SyncedConfig instance, and
 * Width, Height and UnclaimedReturnMinutes carry an AcceptableValueRange. Plugin.Awake builds it
 * right after the SyncedConfig and before Log.Init, so logging can read DebugLogging from its
 * first call.
 */
using BepInEx.Configuration;
using PeldeBex.Core;

namespace PeldeBex.TeamStash
{
    // Every setting the mod has, with its range and what it changes.
    //
    // The General settings are local; the Stash settings go through SyncedConfig.
    internal sealed class ModConfig
    {
        /// <summary>
        /// Read in Plugin.Start: when false, Start returns before any patch group is applied, and
        /// Active stays false.
        /// </summary>
        public ConfigEntry<bool> Enabled;
        /// <summary>
        /// Passed to Log.Init as a lambda in Plugin.Awake, so the value is read when the lambda
        /// runs, not copied once at startup.
        /// </summary>
        public ConfigEntry<bool> DebugLogging;

        // Ask the game to save the character soon after a deposit or withdrawal.
        public ConfigEntry<bool> SaveAfterChange;

        // Team stash
        public SyncedEntry<bool> StashEnabled;
        public SyncedEntry<int> Width;
        public SyncedEntry<int> Height;
        public SyncedEntry<bool> AllowNonTeleportable;
        public SyncedEntry<bool> AnyStation;
        /// <summary>
        /// Bound with the range 0 to 10080, which is seven days in minutes; 0 switches the
        /// automatic return off.
        /// </summary>
        public SyncedEntry<int> UnclaimedReturnMinutes;

        /// <summary>
        /// Both sources must exist before this runs, because every entry is bound here, once, in
        /// the order written.
        /// </summary>
        public ModConfig(ConfigFile file, SyncedConfig synced)
        {
            Enabled = file.Bind("General", "Enabled", true,
                "Master switch. When false the mod applies no patches and registers no RPCs. " +
                "Needs a restart. A server with the mod on refuses clients that have it off.");
            // The key in the file differs from the field name; the entry is found by its section
            // and key strings, not by the field.
            SaveAfterChange = file.Bind("General", "SaveCharacterAfterStashChange", true,
                "Ask the game to save your character a moment after you deposit to or withdraw from the " +
                "team stash (at most once every ten seconds). The stash can only forget an item in flight " +
                "once your character is saved, so this keeps the time an item is unconfirmed to seconds " +
                "instead of the game's 30 minute autosave. Turn it off if saves hitch on your machine; " +
                "nothing is lost either way.");
            DebugLogging = file.Bind("General", "DebugLogging", false,
                "Write detailed lines to the BepInEx log.");

            // Shares the key Enabled with the General master switch; the two stay apart only
            // because their sections differ, one read locally and one bound through SyncedConfig.
            StashEnabled = synced.Bind("Stash", "Enabled", true,
                "Server switch: the team stash on or off for everyone. Turning it off keeps everything stored.");
            // The 8 by 4 default lies inside both ranges, so a fresh config starts with a stash of
            // 32 slots.
            Width = synced.Bind("Stash", "Width", 8,
                "Slots across (1 to 8). A smaller stash never deletes anything: " +
                "it keeps what it holds and takes nothing new until it fits.",
                new AcceptableValueRange<int>(1, 8));
            Height = synced.Bind("Stash", "Height", 4,
                "Slots down (1 to 20). A smaller stash never deletes anything: " +
                "it keeps what it holds and takes nothing new until it fits.",
                new AcceptableValueRange<int>(1, 20));
            AllowNonTeleportable = synced.Bind("Stash", "AllowNonTeleportable", false,
                "Let the stash take items the game does not let through portals (ore, metals, and the " +
                "like). Off by default: a stash you can open at any workbench would otherwise carry " +
                "ore anywhere. Worlds that already allow everything through portals allow it here too.");
            // The description is built by joining string pieces, so the range in the text has to
            // be kept in step with the AcceptableValueRange below by hand.
            UnclaimedReturnMinutes = synced.Bind("Stash", "UnclaimedReturnMinutes", 30,
                "Minutes a player may stay disconnected before the server returns the items of their " +
                "unconfirmed withdrawals to the stash on its own (0 to 10080" +
                "; 0 never does, and the items wait for the player to reconnect). " +
                "If the player's character did save the items after all, they exist twice: once in the " +
                "stash and once with the player. The server log records it.",
                new AcceptableValueRange<int>(0, 10080));
            AnyStation = synced.Bind("Stash", "AnyStation", false,
                "Open the stash at any crafting station, not only the workbench.");
        }
    }
}
