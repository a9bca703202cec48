using System;
using HarmonyLib;
using UnityEngine;
using PeldeBex.Core;

namespace PeldeBex.TeamStash.Patches;

internal static class WindowPatches {
    public static Type[] All => new[] {
        typeof(GuiUpdate), typeof(GuiHide), typeof(MoveIntoView), typeof(PrefabIntoView),
        typeof(ViewInUse), typeof(ViewOwner), typeof(ProfileData), typeof(ProfileSaved),
    };

    // === The inventory screen. ===============================================================================
    // After the screen has done its own work each frame, the session looks at what moved.
    [HarmonyPatch(typeof(InventoryGui), "Update")]
    internal static class GuiUpdate {
        private static void Postfix() {
            try { Session.AfterGuiUpdate(); }
            catch (Exception ex) { Log.Debug("Window update hook failed: " + ex.Message); }
        }
    }

    // Whatever closes the screen closes the stash window with it.
    [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.Hide))]
    internal static class GuiHide {
        private static void Prefix() {
            try { Session.OnHiding(); }
            catch (Exception ex) { Log.Debug("Window hide hook failed: " + ex.Message); }
        }
    }

    // === What may go into the window. ========================================================================
    // A drag into the window of something the stash may not take is refused, so it stays with the player.
    [HarmonyPatch(typeof(Inventory), nameof(Inventory.MoveItemToThis))]
    internal static class MoveIntoView {
        private static bool Prefix(Inventory __instance, ItemDrop.ItemData item, ref bool __result) {
            try {
                if (!Session.IsView(__instance) || Session.AcceptsIntoView(item)) return true;
                __result = false;
                return false;
            }
            catch (Exception ex) {
                Log.Debug("Window move hook failed: " + ex.Message);
                return true;
            }
        }
    }

    [HarmonyPatch(typeof(Inventory), nameof(Inventory.CanAddItem), typeof(GameObject), typeof(int))]
    internal static class PrefabIntoView {
        private static void Postfix(Inventory __instance, GameObject prefab, ref bool __result) {
            try {
                if (__result && prefab != null && Session.IsView(__instance) && !Session.AcceptsPrefab(prefab.name)) __result = false;
            }
            catch (Exception ex) { Log.Debug("Window prefab hook failed: " + ex.Message); }
        }
    }

    // === The throwaway container behind the window is no networked chest. ===================================
    [HarmonyPatch(typeof(Container), nameof(Container.SetInUse))]
    internal static class ViewInUse {
        private static bool Prefix(Container __instance) {
            try { return !Session.IsViewContainer(__instance); }
            catch (Exception ex) {
                Log.Debug("Window in-use hook failed: " + ex.Message);
                return true;
            }
        }
    }

    // This client always owns the window it built, so the screen keeps it open.
    [HarmonyPatch(typeof(Container), nameof(Container.IsOwner))]
    internal static class ViewOwner {
        private static bool Prefix(Container __instance, ref bool __result) {
            try {
                if (!Session.IsViewContainer(__instance)) return true;
                __result = true;
                return false;
            }
            catch (Exception ex) {
                Log.Debug("Window owner hook failed: " + ex.Message);
                return true;
            }
        }
    }

    // === The character's save. ===============================================================================
    // The withdrawal the profile is about to hold is noted, and reported once the profile is saved.
    [HarmonyPatch(typeof(PlayerProfile), nameof(PlayerProfile.SavePlayerData))]
    internal static class ProfileData {
        private static void Prefix(Player player) {
            try { Session.OnProfileData(player); }
            catch (Exception ex) { Log.Error("Could not note the team stash withdrawal in the save: " + ex); }
        }
    }

    [HarmonyPatch(typeof(PlayerProfile), nameof(PlayerProfile.Save))]
    internal static class ProfileSaved {
        private static void Postfix() {
            try { Session.OnProfileSaved(); }
            catch (Exception ex) { Log.Error("Could not report the team stash withdrawal after the save: " + ex); }
        }
    }
}
