using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using PeldeBex.Core;

namespace PeldeBex.TeamStash
{
    // Turns a game item into the bytes the stash keeps, and the bytes back into an item.
    //
    // The item is saved the way the game saves an inventory: as a small inventory holding that
    // one item, and loaded back the same way.
    internal static class ItemCodec
    {
        // World levels above this are refused.
        private const int MAX_LEVEL = 255;

        // Qualities above this are refused.
        private const int MAX_QUALITY = 65535;

        // Durability beyond this is not a real item and is refused.
        private const float SANE_DURABILITY = 10000000f;

        // An item is kept when it is one the game knows by its prefab and that fits the bounds
        // below. Everything else is refused rather than guessed at.
        public static bool Storable(ItemDrop.ItemData item)
        {
            ItemDrop.ItemData.SharedData s = item == null ? null : item.m_shared;
            if (s == null || item.m_dropPrefab == null) return false;
            // Quest items and tool tiers of 1000 or more are refused here as well as in Allowed,
            // so Validate refuses them even before the portal rule.
            if (s.m_questItem || s.m_toolTier >= 1000) return false;
            if (s.m_maxStackSize < 1 || s.m_maxStackSize > 1000) return false;
            if (item.m_worldLevel < 0 || item.m_worldLevel > MAX_LEVEL) return false;
            if (item.m_quality < 1 || item.m_quality > MAX_QUALITY) return false;
            float durability = item.m_durability;
            // NaN fails every comparison, so the Abs bound alone would let it through. That is why
            // NaN and infinity are tested first.
            if (float.IsNaN(durability) || float.IsInfinity(durability) || Math.Abs(durability) > SANE_DURABILITY)
                return false;

            // The two names the record carries, each bounded in length.
            string prefab = item.m_dropPrefab.name;
            // Both names go into the key and the record, so each is held to at most 128
            // characters.
            if (string.IsNullOrEmpty(prefab) || prefab.Length > 128) return false;
            if (s.m_name == null || s.m_name.Length > 128) return false;
            return true;
        }

        // True when the item may go into the stash: never quest items, and items that cannot go
        // through a portal only when allowed by configuration or by the world itself.
        public static bool Allowed(ItemDrop.ItemData item, bool allowNonTeleportable)
        {
            ItemDrop.ItemData.SharedData s = item.m_shared;
            if (s.m_questItem || s.m_toolTier >= 1000) return false;
            if (s.m_teleportable || allowNonTeleportable) return true;

            // A world that lets anything through a portal lets it into the stash too.
            ZoneSystem zones = ZoneSystem.instance;
            return zones != null && zones.GetGlobalKey(GlobalKeys.TeleportAll);
        }

        // The identity a stored stack has. Two of these are the same item and merge; two that are
        // not the same item never merge.
        //
        // A stackable item is identified by its name, quality and world level. An item that does
        // not stack is compared field for field, including its custom data.
        public static string KeyOf(ItemDrop.ItemData item)
        {
            ItemDrop.ItemData.SharedData s = item == null ? null : item.m_shared;
            if (s == null || item.m_dropPrefab == null) return null;

            // A stackable item's key leaves out durability, variant, crafter and custom data, so
            // stacks that differ only there merge. For example, quality 3 at world level 2 keys as
            // "S|" + name + "|3|2".
            if (s.m_maxStackSize > 1)
            {
                return "S|" + s.m_name + "|" + item.m_quality.ToString() + "|" + item.m_worldLevel.ToString();
            }

            StringBuilder sb = new StringBuilder("U|");
            Field(sb, item.m_dropPrefab.name);
            // Durability is keyed in whole hundredths: 87.456 becomes 8746. Math.Round rounds
            // exact halves to the even neighbour.
            sb.Append((int) Math.Round(item.m_durability * 100.0)).Append('|');
            sb.Append(item.m_quality).Append('|');
            sb.Append(item.m_variant).Append('|');
            sb.Append(item.m_crafterID).Append('|');
            sb.Append(item.m_worldLevel).Append('|');
            // Two flag characters, cheated then picked up. For example "10" means cheated and not
            // picked up.
            sb.Append(item.m_cheated ? '1' : '0').Append(item.m_pickedUp ? '1' : '0').Append('|');
            Field(sb, item.m_crafterName ?? "");

            // The custom data keys are sorted so two equal items always give the same key.
            if (item.m_customData != null && item.m_customData.Count > 0)
            {
                List<string> keys = new List<string>(item.m_customData.Keys);
                // Ordinal sorting keeps the key the same on every machine, whatever its culture.
                keys.Sort(StringComparer.Ordinal);
                foreach (string key in keys)
                {
                    Field(sb, key);
                    Field(sb, item.m_customData[key] ?? "");
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// Writes one field as its length, a colon, the text and a bar. The prefix keeps boundaries
        /// unambiguous when text holds '|': "a|b" becomes "3:a|b|".
        /// </summary>
        private static void Field(StringBuilder sb, string text)
        {
            sb.Append(text.Length).Append(':').Append(text).Append('|');
        }

        // What the stash keeps for one item. Null when the item is not one the mod may store.
        public static StashEntry Describe(ItemDrop.ItemData item, int count)
        {
            try
            {
                if (!Storable(item)) return null;
                string key = KeyOf(item);
                // A key longer than 4096 characters is refused rather than stored.
                if (key == null || key.Length > 4 * 1024) return null;

                // A clone of exactly what the player is holding: its stack, equipped state and place
                // in the grid are reset so the record does not depend on where it happened to be.
                ItemDrop.ItemData piece = item.Clone();
                piece.m_stack = 1;
                piece.m_gridPos = new Vector2i(0, 0);
                piece.m_equipped = false;

                // Durability is snapped to its whole hundredth, so the value that comes back out
                // keys the same as the one that went in. The hundredth is worked out in double, so
                // the float nearest to it is kept even where floats are coarse, as at 65536.06.
                int percent = (int) Math.Round(item.m_durability * 100.0);
                piece.m_durability = (float) (percent / 100.0);

                // A 1×1 inventory holds just the one item, so the game's own Save writes the
                // record.
                Inventory holder = new Inventory("stash", null, 1, 1);
                holder.m_inventory.Add(piece);
                ZPackage package = new ZPackage();
                holder.Save(package);
                byte[] data = package.GetArray();

                // Records outside 1 to 2048 bytes are refused.
                if (data.Length < 1 || data.Length > 2048) return null;

                // What is stored is proven loadable now, not when somebody later withdraws it.
                ItemDrop.ItemData copy = Template(data);
                // A record whose reload keys differently from the item it came from is refused.
                // That way a withdrawal gives back the same identity that was deposited.
                if (copy == null || KeyOf(copy) != key) return null;

                return new StashEntry(key, item.m_dropPrefab.name, item.m_shared.m_name,
                                      data, count, item.m_shared.m_maxStackSize);
            }
            catch (Exception e)
            {
                // Any exception from cloning, saving or loading makes the item unstorable rather
                // than failing the caller.
                Log.Debug("Could not describe an item: " + e.Message);
                return null;
            }
        }

        // The one item a stored record holds, or null when the record does not load as exactly one
        // known item.
        public static ItemDrop.ItemData Template(byte[] data)
        {
            try
            {
                Inventory holder = new Inventory("stash", null, 1, 1);
                holder.Load(new ZPackage(data));
                List<ItemDrop.ItemData> items = holder.GetAllItems();
                // An empty record and one holding more than one item are both refused.
                if (items.Count != 1) return null;
                ItemDrop.ItemData item = items[0];
                if (item.m_dropPrefab == null || item.m_shared == null) return null;
                return item;
            }
            catch (Exception)
            {
                return null;
            }
        }

        // The stacks count items of a stored record make, each at most a full stack.
        public static List<ItemDrop.ItemData> Stacks(StashEntry entry, int count)
        {
            ItemDrop.ItemData template = Template(entry.Data);
            if (template == null) return null;

            // Max(1, ...) keeps the loop moving when the max stack size is 0. Count 250 at max
            // stack 100 gives 100, 100 and 50; a count of 0 or less gives an empty list.
            int maxStack = Math.Max(1, template.m_shared.m_maxStackSize);
            List<ItemDrop.ItemData> stacks = new List<ItemDrop.ItemData>();
            int left = count;
            while (left > 0)
            {
                ItemDrop.ItemData stack = template.Clone();
                stack.m_stack = Math.Min(left, maxStack);
                stack.m_gridPos = new Vector2i(0, 0);
                stack.m_equipped = false;
                left -= stack.m_stack;
                stacks.Add(stack);
            }
            return stacks;
        }

        // A deposit as a client sent it, checked against what its data really loads as. Null when
        // anything about it does not hold.
        public static StashEntry Validate(StashEntry add, bool allowNonTeleportable)
        {
            try
            {
                if (add == null || add.Data == null) return null;

                ItemDrop.ItemData item = Template(add.Data);
                // Describe always writes a stack of 1, so any other stack size did not come from
                // it.
                if (item == null || item.m_stack != 1 || !Storable(item)) return null;
                // The key and prefab name the client claims must equal what its own data loads as.
                if (KeyOf(item) != add.Key || item.m_dropPrefab.name != add.Name) return null;
                if (!Allowed(item, allowNonTeleportable)) return null;

                // The display name and max stack size are taken from the loaded data, not from the
                // message.
                return new StashEntry(add.Key, add.Name, item.m_shared.m_name, add.Data, add.Count,
                                      item.m_shared.m_maxStackSize);
            }
            catch (Exception e)
            {
                Log.Debug("Could not check a deposit: " + e.Message);
                return null;
            }
        }

        // How many of each item key an inventory holds.
        public static Dictionary<string, int> Counts(Inventory inventory)
        {
            Dictionary<string, int> counts = new Dictionary<string, int>(StringComparer.Ordinal);
            foreach (ItemDrop.ItemData item in inventory.GetAllItems())
            {
                string key = KeyOf(item);
                // Items with no key, such as ones without a prefab, are not counted.
                if (key == null) continue;
                int have;
                counts.TryGetValue(key, out have);
                // Stacks of the same key add up: stacks of 20 and 30 give 50.
                counts[key] = have + item.m_stack;
            }
            return counts;
        }
    }
}
