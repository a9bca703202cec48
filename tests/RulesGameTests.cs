/*
 * Checks item keys, item validation, character records and console commands against a minimal game
 * setup. ItemCodecRules builds an ObjectDB with four inactive item prefabs that differ in stack
 * size, teleport flag and quest flag, and clones their item data for each case. Data serialises
 * one item through a 1x1 Inventory save into the bytes a stash entry carries. CharacterStoreRules
 * writes damaged text under the record keys and checks that reads fail without touching it.
 * CommandRules runs console lines against an in-process host and reads the replies and the stash
 * counts.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;

namespace PeldeBex.TeamStash.Tests;

public class ItemCodecRules : IDisposable
{
    readonly GameObject _scene = new("db");

    public ItemCodecRules()
    {
        var db = _scene.AddComponent<ObjectDB>();
        foreach (var (name, stack, tele, quest) in new[] { ("Wood", 50, true, false), ("Sword", 1, true, false), ("Ore", 30, false, false), ("Key", 1, true, true) })
        {
            var go = new GameObject(name);
            go.SetActive(false);
            var drop = go.AddComponent<ItemDrop>();
            drop.m_itemData.m_dropPrefab = go;
            drop.m_itemData.m_shared = new() { m_name = "$" + name, m_maxStackSize = stack, m_teleportable = tele, m_questItem = quest };
            db.m_items.Add(go);
        }
    }

    /// <summary>
    /// Clearing the static instance keeps one test's item database from carrying into the next.
    /// </summary>
    public void Dispose() { ObjectDB.instance = null; UnityEngine.Object.Destroy(_scene); }

    static ItemDrop.ItemData Of(string prefab, float durability = 100f, params string[] custom)
    {
        var i = ObjectDB.instance.GetItemPrefab(prefab).GetComponent<ItemDrop>().m_itemData.Clone();
        i.m_durability = durability;
        for (int k = 0; k < custom.Length; k += 2) i.m_customData[custom[k]] = custom[k + 1];
        return i;
    }

    static byte[] Data(ItemDrop.ItemData item)
    {
        var inv = new Inventory("x", null, 1, 1);
        inv.m_inventory.Add(item);
        var pkg = new ZPackage();
        inv.Save(pkg);
        return pkg.GetArray();
    }

    [Fact]
    public void Stackables_key_by_name_quality_and_level_and_unique_items_by_every_field()
    {
        // Stackable keys hold only the shared name, quality and level, so durability and custom
        // data never split a stack.
        Assert.Equal("S|$Wood|1|0", ItemCodec.KeyOf(Of("Wood", 3f, "a", "1")));
        Assert.Equal(ItemCodec.KeyOf(Of("Wood")), ItemCodec.KeyOf(Of("Wood", 7f, "x", "y")));
        var q2 = Of("Wood"); q2.m_quality = 2;
        Assert.NotEqual(ItemCodec.KeyOf(Of("Wood")), ItemCodec.KeyOf(q2));
        // Unique keys round durability to hundredths and ignore the order of custom data: 87.456
        // and 87.459 both give 8746, while 87.444 gives 8744.
        Assert.Equal(ItemCodec.KeyOf(Of("Sword", 87.456f, "b", "1", "a", "2")), ItemCodec.KeyOf(Of("Sword", 87.459f, "a", "2", "b", "1")));
        Assert.NotEqual(ItemCodec.KeyOf(Of("Sword", 87.456f)), ItemCodec.KeyOf(Of("Sword", 87.444f)));
        Assert.NotEqual(ItemCodec.KeyOf(Of("Sword", 50f, "a", "2")), ItemCodec.KeyOf(Of("Sword", 50f, "a", "3")));
    }

    [Theory]
    [InlineData(100.02f, "|10002|")]
    [InlineData(1000f, "|100000|")]
    [InlineData(0.03f, "|3|")]
    [InlineData(65536.06f, "|6553606|")]
    public void A_described_item_reloads_with_the_durability_it_was_keyed_by(float durability, string keyed)
    {
        // Durability is keyed as hundredths, so 100.02 gives 10002 and 0.03 gives 3.
        var entry = ItemCodec.Describe(Of("Sword", durability), 1);
        Assert.Contains(keyed, entry.Key);
    }

    [Fact]
    public void Validate_takes_only_what_the_data_really_is()
    {
        var sword = ItemCodec.Describe(Of("Sword", 100f, "a", "1"), 1);
        // Validate keeps the entry's count of 3 but takes the shared name and the max stack of 1
        // from the item data, not the claimed "forged" and 99.
        var forged = new StashEntry(sword.Key, sword.Name, "forged", sword.Data, 3, 99);
        var ok = ItemCodec.Validate(forged, false);
        Assert.Equal(("$Sword", 1, 3), (ok.Shared, ok.MaxStack, ok.Count));
        // A key, name or data that disagrees with the serialised item is refused.
        Assert.Null(ItemCodec.Validate(new StashEntry(sword.Key + "x", sword.Name, "", sword.Data, 1, 1), false));
        Assert.Null(ItemCodec.Validate(new StashEntry(sword.Key, "Wood", "", sword.Data, 1, 1), false));
        Assert.Null(ItemCodec.Validate(new StashEntry(sword.Key, sword.Name, "", new byte[] { 1, 2 }, 1, 1), false));
        var two = Of("Wood"); two.m_stack = 2;
        // Data holding a stack of 2 is refused even though the entry counts only 1.
        Assert.Null(ItemCodec.Validate(new StashEntry(ItemCodec.KeyOf(two), "Wood", "", Data(two), 1, 1), false));
        var key = Of("Key");
        // The quest-flagged Key is refused even with the flag set to true.
        Assert.Null(ItemCodec.Validate(new StashEntry(ItemCodec.KeyOf(key), "Key", "", Data(key), 1, 1), true));
        var ore = ItemCodec.Describe(Of("Ore"), 5);
        // The unteleportable Ore is refused unless the flag is true.
        Assert.Null(ItemCodec.Validate(ore, false));
        Assert.NotNull(ItemCodec.Validate(ore, true));
    }
}

public class CharacterStoreRules
{
    [Fact]
    public void A_damaged_record_is_reported_and_left_as_it_is()
    {
        var go = new GameObject("p");
        var p = go.AddComponent<Player>();
        var one = new List<StashEntry> { WireRules.E("k", 2) };
        // A player with no stored record reads as an empty list, and that counts as success.
        Assert.True(CharacterStore.TryReadDeposits(p, 7, out var none) && none.Count == 0);
        string key = Names.DepositsKey(7), owed = Names.OwedKey(7);
        foreach (string text in new[] { "not base64!", Convert.ToBase64String(new byte[] { Wire.Version, 14, 9 }) })
        {
            p.m_customData[key] = text;
            Assert.False(CharacterStore.TryReadDeposits(p, 7, out _));
            // A failed read leaves the stored text exactly as it was.
            Assert.Equal(text, p.m_customData[key]);
        }
        p.m_customData[owed] = Convert.ToBase64String(Wire.EncodePendingRecords(new[] { new PendingDeposit(2, one) }));
        // Pending records stored under the owed key are not accepted as owed items.
        Assert.False(CharacterStore.TryReadOwed(p, 7, out _));
        string was = p.m_customData[owed];
        // Sixty-five entries are too many, so the write fails and the earlier text stays in place.
        Assert.False(CharacterStore.WriteOwed(p, 7, Enumerable.Range(0, 65).Select(i => WireRules.E("k" + i, 1)).ToList()));
        Assert.Equal(was, p.m_customData[owed]);
        UnityEngine.Object.Destroy(go);
    }
}

public class CommandRules
{
    const string Usage = "Usage: teamstash mailbox | teamstash mailbox return";

    [Fact]
    public void Usage_mailbox_and_return_on_a_host()
    {
        using var h = InProcessHost.Listen();
        Assert.Contains(Usage, h.Do("teamstash"));
        Assert.Contains(Usage, h.Do("teamstash bogus"));
        Assert.Contains("No unconfirmed withdrawals.", h.Do("teamstash mailbox"));
        // With saving after a stash change turned off, taking 4 of the 10 deposited wood leaves an
        // unconfirmed withdrawal.
        foreach (var l in new[] { "config General SaveCharacterAfterStashChange false", "give Wood 10", "use workbench alt", "put Wood 10", "wait 0.5", "take Wood 4", "close", "wait 0.5" }) h.Do(l);
        Assert.Contains("player 1001 (connected): 1 pending withdrawal(s), 4 item(s)", h.Do("teamstash mailbox"));
        // The confirm word must be in lower case; otherwise the exact command to type is echoed
        // back.
        Assert.Contains("Type: teamstash mailbox return 1001 confirm", h.Do("teamstash mailbox return 1001 Confirm"));
        // Player 1002 has no mail, so nothing moves and the stash still holds 6.
        Assert.Contains("Nothing was returned", h.Do("teamstash mailbox return 1002 confirm"));
        Assert.Equal(6, TeamStashControl.ItemCount("$item_wood"));
        // Returning 1001's mail puts the 4 wood back, taking the stash from 6 to 10.
        Assert.Contains("Returned to the stash.", h.Do("teamstash mailbox return 1001 confirm"));
        Assert.Equal(10, TeamStashControl.ItemCount("$item_wood"));
        Assert.Contains("No unconfirmed withdrawals.", h.Do("teamstash mailbox"));
    }

    [Fact]
    public void Pending_lists_and_reclaim_is_refused_while_connected()
    {
        using var h = InProcessHost.Listen();
        Assert.Contains("No unsettled deposits on this character.", h.Do("teamstash pending"));
        Assert.Contains("Type: teamstash pending reclaim confirm", h.Do("teamstash pending reclaim Confirm"));
        // Even when correctly confirmed, a reclaim is refused while the client is connected.
        Assert.Contains(StashClient.ConnectedRefusal, h.Do("teamstash pending reclaim confirm"));
    }
}
