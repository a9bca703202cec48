/*
 * BepInEx entry point that builds the shared mod state and switches the mod on in stages. Awake
 * creates the ModInfo, SyncedConfig and ModConfig and starts logging; Start applies the handshake
 * and network patch groups, then the window and station groups on a process with graphics, and
 * stops at the first required group that fails. Only a Start that reaches its end sets Active, and
 * from then on Update ticks the synced config and TeamStashControl each frame.
 */
using System;
using BepInEx;
using PeldeBex.Core;
using PeldeBex.TeamStash.Patches;

namespace PeldeBex.TeamStash
{
    // A shared stash for this world, shared by every player on it.
    [BepInPlugin("com.garletor.peldebex.teamstash", "PeldeBex Team Stash", "1.0.0")]
    public sealed class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Set in Awake and read by the rest of the mod, including Net, so nothing may use them
        /// before Awake runs.
        /// </summary>
        internal static ModInfo Mod;
        internal static ModConfig Cfg;
        internal static SyncedConfig Synced;

        // One per patch group.
        internal static PatchGroup Handshake;
        internal static PatchGroup Network;
        internal static PatchGroup Station;
        internal static PatchGroup Window;

        /// <summary>
        /// Set only at the end of Start; Update and both RPC handlers in Net do nothing until then,
        /// so a Start that stops early leaves the mod idle.
        /// </summary>
        internal static bool Active;

        private void Awake()
        {
            // The id, name and version repeat the BepInPlugin attribute by hand.
            Mod = new ModInfo("com.garletor.peldebex.teamstash", "PeldeBex Team Stash", "1.0.0");
            Synced = new SyncedConfig(Mod, Config);
            Cfg = new ModConfig(Config, Synced);
            Log.Init(Logger, () => Cfg.DebugLogging.Value);
        }

        private void Start()
        {
            if (!Cfg.Enabled.Value)
            {
                Log.Info("Disabled in config. No patches, no RPCs.");
                return;
            }

            // The version handshake goes first; without it the mod stays off.
            VersionHandshake.Init(Mod, Synced);
            // Each required group that fails makes Start return before Active is set.
            Handshake = PatchGroup.Apply(Mod, "Handshake", VersionHandshake.PatchClasses);
            if (!Handshake.Applied)
            {
                Log.Error("The version handshake could not be patched. Team Stash stays off, " +
                          "because it is not safe without it.");
                return;
            }

            Network = PatchGroup.Apply(Mod, Names.NetworkGroup, NetworkPatches.All);
            if (!Network.Applied)
            {
                Log.Error("The network patches could not be applied. Team Stash stays off.");
                return;
            }

            // Batch mode or a Null graphics device marks a process without a display, such as a
            // dedicated server; it keeps only the server side.
            bool headless = UnityEngine.Application.isBatchMode
                            || UnityEngine.SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null;
            if (!headless)
            {
                // Only a client with graphics opens the stash window.
                Session.ClientEnabled = true;
                // Both groups are applied before either result is checked, and a station failure
                // is reported only when the window group worked.
                Window = PatchGroup.Apply(Mod, Names.WindowGroup, WindowPatches.All);
                Station = PatchGroup.Apply(Mod, Names.StationGroup, StationPatches.All);

                if (!Window.Applied)
                {
                    Log.Error("The window patches could not be applied. The stash can still be kept by the " +
                              "server, but this client cannot open it.");
                }
                else if (!Station.Applied)
                {
                    Log.Error("The workbench patches could not be applied. The stash cannot be opened at a workbench.");
                }
            }

            // Subscribed only after every required group applied, so a Start that stops early
            // never listens for config changes.
            Synced.Changed += TeamStashControl.OnConfigChanged;

            Active = true;
            Log.Info(Mod.Name + " " + Mod.Version + " loaded" + (headless ? " (headless)." : "."));
        }

        private void Update()
        {
            if (!Active) return;
            // Unscaled time keeps both ticks moving even when the game's time scale is slowed or
            // set to zero.
            Synced.Tick(UnityEngine.Time.unscaledTime);
            TeamStashControl.Tick(UnityEngine.Time.unscaledTime);
        }
    }
}
