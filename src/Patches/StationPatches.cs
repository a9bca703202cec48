using System;
using HarmonyLib;
using UnityEngine;
using PeldeBex.Core;

namespace PeldeBex.TeamStash.Patches;

internal static class StationPatches {
    public static Type[] All => new[] { typeof(OpenStash), typeof(HoverText) };

    // Shared gate: the stash must be usable, a local player must exist, and the station must be a
    // workbench unless AnyStation allows every station.
    private static bool Eligible(CraftingStation station) =>
        Session.Usable && Player.m_localPlayer != null &&
        (Plugin.Cfg.AnyStation.Value || station.m_name == "$piece_workbench");

    // === Opening the stash from a station. ====================================================================
    // `repeat` is true while the key is held, so only the first alt-press opens the stash.
    [HarmonyPatch(typeof(CraftingStation), nameof(CraftingStation.Interact))]
    internal static class OpenStash {
        private static bool Prefix(CraftingStation __instance, Humanoid user, bool repeat, bool alt, ref bool __result) {
            try {
                // Returning true lets the original Interact run, so plain use, repeats and other
                // users keep the normal station behaviour.
                if (repeat || !alt || user == null || user != Player.m_localPlayer || !Eligible(__instance)) return true;
                if (!__instance.InUseDistance(user)) return true;
                // The original is skipped and Interact reports false.
                __result = false;
                Session.Open(__instance.transform.position);
                return false;
            }
            catch (Exception ex) {
                Log.Debug("Station hook failed: " + ex.Message);
                // On a throw the original Interact still runs.
                return true;
            }
        }
    }

    [HarmonyPatch(typeof(CraftingStation), nameof(CraftingStation.GetHoverText))]
    internal static class HoverText {
        private static string _classicLine;
        private static string _altKeysLine;
        private static float _rebuildAt;

        private static string Line(bool altKeys) {
            float now = Time.unscaledTime;
            // Both cached lines are cleared together every 3 seconds.
            if (now >= _rebuildAt) {
                _classicLine = null;
                _altKeysLine = null;
                _rebuildAt = now + 3f;
            }
            // Each line is localized once and rebuilt every 3 seconds, so rebound keys show up.
            if (altKeys) return _altKeysLine ??= Localization.instance.Localize("\n[<color=yellow><b>$KEY_AltKeys + $KEY_Use</b></color>] Team stash");
            return _classicLine ??= Localization.instance.Localize("\n[<color=yellow><b>$KEY_AltPlace + $KEY_Use</b></color>] Team stash");
        }

        private static void Postfix(CraftingStation __instance, ref string __result) {
            try {
                // The hint appears only where the alt-press in OpenStash would actually open the
                // stash.
                if (!Eligible(__instance) || !__instance.InUseDistance(Player.m_localPlayer)) return;
                // A gamepad on the non-classic layout is shown the AltKeys prompt; everything else
                // gets AltPlace.
                bool altKeys = ZInput.IsNonClassicFunctionality() && ZInput.IsGamepadActive();
                __result += Line(altKeys);
            }
            catch (Exception ex) {
                Log.Debug("Hover hook failed: " + ex.Message);
            }
        }
    }
}
