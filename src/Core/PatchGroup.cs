using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;

namespace PeldeBex.Core
{
    // A set of Harmony patch classes that is applied whole or not at all.
    public sealed class PatchGroup
    {
        // True when every class of the group patched its target.
        public bool Applied { get; }

        private PatchGroup(bool applied)
        {
            Applied = applied;
        }

        // Patches every class under the group's own Harmony id. If one fails, what the group had
        // already patched is undone and Applied is false.
        public static PatchGroup Apply(ModInfo mod, string name, Type[] patchClasses)
        {
            string id = mod.HarmonyId(name);
            Harmony harmony = new Harmony(id);
            foreach (Type type in patchClasses)
            {
                try
                {
                    List<MethodInfo> patched = harmony.CreateClassProcessor(type).Patch();
                    // Null or empty means the class patched nothing, so the group did not take.
                    if (patched == null || patched.Count == 0)
                    {
                        throw new InvalidOperationException("it patched no method");
                    }
                    Log.Debug("Patched " + type.FullName + " (" + id + ").");
                }
                catch (Exception e)
                {
                    string why = e.InnerException != null ? e.Message + " " + e.InnerException.Message : e.Message;
                    Log.Error("The " + name + " patches could not be applied: " + type.FullName + " failed (" + why +
                              "). The group's patches are undone.");
                    Log.Debug(e.ToString());
                    Undo(harmony);
                    return new PatchGroup(false);
                }
            }
            Log.Debug("Applied the " + name + " patches (" + id + ").");
            return new PatchGroup(true);
        }

        private static void Undo(Harmony harmony)
        {
            try
            {
                // Only this group's id: UnpatchAll without an id would remove every mod's patches.
                harmony.UnpatchAll(harmony.Id);
            }
            catch (Exception e)
            {
                Log.Error("Could not undo the patches of " + harmony.Id + ": " + e.Message);
            }
        }
    }
}
