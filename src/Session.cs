using System;
using System.Collections.Generic;
using UnityEngine;
using PeldeBex.Core;

namespace PeldeBex.TeamStash;

/// <summary>
/// The whole client side of the team stash. There is one instance.
///
/// The window is a real game chest, built from a throwaway container and shown through the game's own
/// InventoryGui. While it is open, the window and the player's inventory are measured against what was
/// agreed before, and only the changes in between are sent on: what was taken out is asked of the
/// server, what was put in is recorded, and anything that cannot be checked ends the session.
///
/// Everything that crosses the network goes through <see cref="Client"/>. This class only reads the
/// game, moves items between the two inventories, and builds or tears down the window.
/// </summary>
internal static class Session
{
    private const string ViewName = "Team Stash";

    public static Inventory? View { get; private set; }
    public static string LastError { get; private set; } = "";

    /// <summary>False until the server has confirmed this mod is installed there.</summary>
    public static bool ClientEnabled;

    private static StashClient? _client;
    public static StashClient Client => _client ??= new StashClient(data => Net.SendToServer(data), TheHost, Log.Debug);
    public static bool HasClient => _client != null;

    private static GameObject? _viewObject;        // holds the Container behind the window

    private static Dictionary<string, int> _windowBase = new(StringComparer.Ordinal);
    private static Dictionary<string, int> _playerBase = new(StringComparer.Ordinal);
    private static Vector3 _openAt;
    private static bool _dirty;
    private static bool _ending;
    private static bool _reconciling;
    private static GameObject? _toDestroy;
    private static float _destroyAt;

    // What the view was built for, whatever the configuration says now. Reopening with a different
    // size on the same connection must keep measuring against the window that is actually there.
    private static int _viewWidth;
    private static int _viewHeight;
    private static float _lastLook;
    private static int _tickErrors;
    private static float _nextTickErrorLog;

    /// <summary>
    /// True when the game can show a team stash right now: the connection is live and checked,
    /// the server allows it, and this player asked for it.
    /// </summary>
    public static bool Usable =>
        Plugin.Active && ClientEnabled && Plugin.Window is { Applied: true }
        && VersionHandshake.SessionActive && Plugin.Cfg.StashEnabled.Value;

    /// <summary>True while <paramref name="inventory"/> is the open team stash window.</summary>
    public static bool IsView(Inventory? inventory) => View != null && inventory == View;

    /// <summary>True when <paramref name="container"/> is the one behind a team stash window.</summary>
    public static bool IsViewContainer(Container? container) =>
        container != null && container.GetComponent<StashViewMarker>() != null;

    /// <summary>True while the team stash window is open.</summary>
    public static bool WindowOpen => View != null && _client is { Holding: true };

    /// <summary>Operations still awaiting the server's answer.</summary>
    public static int PendingOps => _client?.PendingOps ?? 0;

    private static void MarkDirty() => _dirty = true;

    /// <summary>
    /// Ask the server for the stash and show it as a chest, here where it can be stood in front of.
    /// </summary>
    public static bool Open(Vector3 at)
    {
        Player player = Player.m_localPlayer;
        if (!Usable || player == null || View != null || _ending) return false;
        if (InventoryGui.instance == null || InventoryGui.IsVisible()) return false;
        if (player.IsDead() || player.IsTeleporting()) return false;
        _openAt = at;
        LastError = "";
        // True only means the request went out. The window is built later, when the server answers
        // through ShowStash.
        return Client.Open(Time.unscaledTime);
    }

    public static bool Busy => _client != null && _client.State != ClientState.Idle;

    /// <summary>Closes the window, or drops an agreement that has not shown one yet.</summary>
    public static void Close()
    {
        if (View != null) EndSession(null, hide: true);
        else if (_client != null && _client.State != ClientState.Idle) _client.Close();
    }

    // --- Ending a session ---

    /// <summary>
    /// Closes the window, reconciles what happened in it, drops out of the stash, and says why if a
    /// reason was given. Safe to call from anywhere, more than once.
    /// </summary>
    public static void EndSession(string? reason, bool hide)
    {
        // _ending blocks re-entry. Hide raises OnHiding, and a failed Reconcile calls EndSession,
        // so both would otherwise end the session again from inside this call.
        if (View == null || _ending) return;
        _ending = true;
        try
        {
            // Runs before the client is closed, while the stash is still held, so the last moves
            // are sent instead of being undone.
            Reconcile(force: true);
            if (_client != null && _client.State != ClientState.Idle) _client.Close();
            if (!string.IsNullOrEmpty(reason)) Say(reason);
            Teardown(hide);
        }
        catch (Exception e)
        {
            Log.Error("Could not close the team stash window cleanly: " + e);
            // Without hiding, so a half-closed GUI is not driven again from inside the failure.
            Teardown(hide: false);
        }
        finally
        {
            _ending = false;
        }
    }

    private static void Teardown(bool hide)
    {
        Player player = Player.m_localPlayer;
        if (player != null) player.GetInventory().m_onChanged -= MarkDirty;
        if (View != null) View.m_onChanged = null;
        InventoryGui inventoryGui = InventoryGui.instance;
        if (hide && inventoryGui != null && inventoryGui.IsContainerOpen()) inventoryGui.Hide();
        View = null;
        _windowBase = new Dictionary<string, int>();
        _playerBase = new Dictionary<string, int>();
        _dirty = false;
        if (_viewObject != null)
        {
            // The container is kept for about one more second, and Tick destroys it. Anything
            // still pointing at it during this frame's hide then does not touch a destroyed
            // object.
            _toDestroy = _viewObject;
            _destroyAt = Time.unscaledTime + 1f;
            _viewObject = null;
        }
    }

    /// <summary>Full reset for a new world or character.</summary>
    public static void Reset()
    {
        if (_client != null)
        {
            // Returns how many operations had no answer yet.
            int unanswered = _client.Reset();
            if (unanswered > 0)
                Log.Info("Left the world with " + unanswered +
                    " team stash operation(s) unanswered. Deposits stay as records on the character and withdrawals in the server's mailbox; the next connection settles both.");
        }
        Settles.Clear();

        _savedSnapshot = -1;
        _saveWanted = false;
        _nextOwed = 0f;
        _saveAt = 0f;
        _lastForcedSave = -100f;
        _tickErrors = 0;
        _nextTickErrorLog = 0f;
        Player player = Player.m_localPlayer;
        if (player != null) player.GetInventory().m_onChanged -= MarkDirty;
        if (View != null) View.m_onChanged = null;
        View = null;
        _windowBase = new Dictionary<string, int>();
        _playerBase = new Dictionary<string, int>();
        _dirty = false;
        _ending = false;
        _reconciling = false;
        // Unlike Teardown, a reset destroys at once, with no delay.
        if (_viewObject != null) UnityEngine.Object.Destroy(_viewObject);
        _viewObject = null;
        if (_toDestroy != null) UnityEngine.Object.Destroy(_toDestroy);
        _toDestroy = null;
        _client = null;
    }

    // --- Showing the window ---

    /// <summary>
    /// Called by the client once the server has answered with the stash. Builds a window of the
    /// agreed dimensions out of the agreed items and shows it through the game's chest UI.
    /// </summary>
    private static void BuildAndShow(int width, int height, IReadOnlyList<StashEntry> entries)
    {
        Player player = Player.m_localPlayer;
        InventoryGui? inventoryGui = InventoryGui.instance;
        // No window can be shown now, so the agreement is dropped instead of kept open without
        // one.
        if (player == null || inventoryGui == null || InventoryGui.IsVisible() || View != null || !Usable)
        {
            _client?.Close();
            return;
        }

        var items = new List<ItemDrop.ItemData>();
        foreach (StashEntry entry in entries)
        {
            List<ItemDrop.ItemData>? made = ItemCodec.Stacks(entry, entry.Count);
            // Only the entry that cannot be made is left out. The rest of the stash is still
            // shown.
            if (made == null)
            {
                Log.Warning("The stash holds " + entry.Count + " x " + entry.Name +
                    ", which this game cannot make. It stays in the stash and is not shown.");
                continue;
            }
            items.AddRange(made);
        }
        // The grid grows past the agreed height when more stacks were made than fit. Width 8,
        // height 4 and 37 stacks give max(4, (37 + 7) / 8) = 5 rows. The agreed height is still
        // what is kept in _viewHeight.
        int rows = Math.Max(height, (items.Count + width - 1) / width);

        var inventory = new Inventory(ViewName, null, width, rows);
        for (int i = 0; i < items.Count; i++)
        {
            // Laid out row by row. Stack 9 with width 8 sits at (1, 1).
            items[i].m_gridPos = new Vector2i(i % width, i / width);
            inventory.m_inventory.Add(items[i]);
        }
        inventory.m_onChanged = MarkDirty;

        var go = new GameObject("DraverelTeamStashView");
        // Deactivated before any component is added, so Unity does not run their Awake while the
        // object only backs the window.
        go.SetActive(false);
        go.transform.position = _openAt; // inactive: it only backs the window
        go.AddComponent<StashViewMarker>();
        var container = go.AddComponent<Container>();
        container.m_name = ViewName;
        container.m_width = width;
        container.m_height = rows;
        container.m_inventory = inventory;
        _viewObject = go;
        View = inventory;
        _viewWidth = width;
        _viewHeight = height;

        // Both bases are taken after the grid is filled and before MarkDirty is subscribed, so
        // building the window is never counted as a move.
        _windowBase = ItemCodec.Counts(inventory);
        _playerBase = ItemCodec.Counts(player.GetInventory());
        _dirty = false;
        player.GetInventory().m_onChanged += MarkDirty;
        inventoryGui.Show(container, 1);
    }

    /// <summary>
    /// More items are in the stash than the window was built to hold. The window is not grown
    /// mid-session: taking something out frees a slot.
    /// </summary>
    public static bool OverCapacity => _client != null && _client.View.SlotsUsed > _viewWidth * _viewHeight;

    /// <summary>
    /// Whether an item may be moved into the window: one already in it always may, anything else only
    /// while the stash is held, has room, and the item can be stored and is allowed.
    /// </summary>
    public static bool AcceptsIntoView(ItemDrop.ItemData? item)
    {
        if (View == null || item == null) return false;
        // Moving an item that is already inside the window is always allowed.
        if (View.ContainsItem(item)) return true;
        if (_client == null || !_client.Holding || OverCapacity) return false;
        return ItemCodec.Storable(item) &&
               ItemCodec.Allowed(item, Plugin.Cfg.AllowNonTeleportable.Value);
    }

    /// <summary>
    /// The same question asked by prefab name, for callers that have no item at hand.
    /// </summary>
    public static bool AcceptsPrefab(string prefabName)
    {
        if (View == null || _client == null || !_client.Holding || OverCapacity) return false;
        GameObject? prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(prefabName) : null;
        ItemDrop? drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        return drop != null && ItemCodec.Allowed(drop.m_itemData, Plugin.Cfg.AllowNonTeleportable.Value);
    }

    /// <summary>
    /// Runs once per GUI frame, after the inventory screen has done its own work. Ends the session
    /// if the container screen has closed, and reconciles what moved between the two inventories.
    /// </summary>
    public static void AfterGuiUpdate()
    {
        if (View == null || _ending) return;
        InventoryGui? inventoryGui = InventoryGui.instance;
        if (inventoryGui != null && !inventoryGui.IsContainerOpen())
        {
            EndSession(null, hide: false);
            return;
        }
        float now = Time.unscaledTime;
        // At most every 0.25 s a full comparison runs even when no change was reported, so moves
        // that raised no m_onChanged are still caught.
        bool periodic = now - _lastLook > 0.25f;
        if (periodic) _lastLook = now;
        Reconcile(periodic);
    }

    /// <summary>InventoryGui.Hide was called: the window is closing, for whatever reason.</summary>
    public static void OnHiding()
    {
        if (View != null && !_ending) EndSession(null, hide: false);
    }

    // --- Time, answers and the safety net ---

    /// <summary>
    /// Called every frame: drives the client, hands over what is waiting, saves when asked, and ends
    /// the session when the player or the agreement is gone.
    /// </summary>
    public static void Tick(float now)
    {
        try
        {
            Player player = Player.m_localPlayer;
            // The client is only created when usable with a player. Once it exists it is always
            // ticked, so answers keep being handled.
            if (_client != null || (Usable && player != null)) Client.Tick(now);
            if (_toDestroy != null && now >= _destroyAt)
            {
                UnityEngine.Object.Destroy(_toDestroy);
                _toDestroy = null;
            }
            if (Settles.Count > 0 && player != null) DrainSettles(player);
            if (player != null) DeliverOwed(player, now);
            MaybeSave(now);

            if (View == null) return;
            if (player == null || player.IsDead() || player.IsTeleporting())
            {
                EndSession(null, hide: true);
                return;
            }
            if (_client == null || _client.State == ClientState.Idle)
            {
                // The agreement went away without telling this code.
                EndSession(null, hide: true);
            }
        }
        catch (Exception e)
        {
            // A half-torn-down last frame must not be able to stop the next one.
            _tickErrors++;
            // The first failure is logged with its stack trace. After that only a running count
            // goes out, at most once every 30 s.
            if (_tickErrors == 1)
            {
                Log.Error("The team stash failed this frame: " + e);
                _nextTickErrorLog = now + 30f;
            }
            else if (now >= _nextTickErrorLog)
            {
                Log.Error("The team stash failed " + _tickErrors + " frame(s) so far. Last error: " + e.Message);
                _nextTickErrorLog = now + 30f;
            }
        }
    }

    public static void OnServerMessage(byte[] data, float now)
    {
        if (_client == null) return;
        _client.Handle(data, now);
    }

    // --- What the player did in the window ---

    /// <summary>
    /// Accounts for everything that moved between the stash and the player since the last look.
    /// It runs when the game says something changed, or when forced. Because the game re-sorts the
    /// grid, the comparison runs on counts and never on where anything sits.
    /// </summary>
    public static void Reconcile(bool force)
    {
        // _reconciling stops the EndSession raised inside ReconcileNow, and any inventory handler,
        // from starting a second reconciliation.
        if (View == null || _reconciling) return;
        if (!_dirty && !force) return;
        // Cleared before the work. Removals made while reconciling set the flag again, and the
        // next look then finds an empty delta against the updated bases.
        _dirty = false;
        Player player = Player.m_localPlayer;
        if (player == null) return;
        _reconciling = true;
        try
        {
            ReconcileNow(player);
        }
        catch (Exception e)
        {
            Log.Error("Could not reconcile the team stash window: " + e);
            if (!_ending) EndSession("The team stash closed: something went wrong.", hide: true);
        }
        finally
        {
            _reconciling = false;
        }
    }

    private static void ReconcileNow(Player player)
    {
        if (View == null) return;
        Inventory playerInventory = player.GetInventory();
        Dictionary<string, int> window = ItemCodec.Counts(View);
        Dictionary<string, int> pockets = ItemCodec.Counts(playerInventory);

        Delta delta = Reconciler.Compute(window, _windowBase, pockets, _playerBase);
        // Nothing moved, only positions changed. The bases simply move forward.
        if (delta.Empty && !delta.Anomaly)
        {
            _windowBase = window;
            _playerBase = pockets;
            return;
        }

        StashClient client = Client;
        // Without a held stash nothing can be sent. Withdrawals go back out of the player and
        // deposits come back out of the window.
        if (!client.Holding)
        {
            // The stash is no longer held. Undo whatever actually happened on the two sides.
            foreach (KeyValuePair<string, int> g in delta.Withdrawn) RemoveFromPlayer(player, g.Key, g.Value);
            foreach (KeyValuePair<string, int> d in delta.Deposited) UndoDeposit(player, d.Key, d.Value);
            _windowBase = ItemCodec.Counts(View);
            _playerBase = ItemCodec.Counts(playerInventory);
            return;
        }

        // Take the withdrawn items out of the player's inventory, describe the deposited ones, and
        // send both lists to the server.
        var asked = new List<ItemRef>();
        var put = new List<StashEntry>();
        foreach (KeyValuePair<string, int> gone in delta.Withdrawn)
        {
            int took = RemoveFromPlayer(player, gone.Key, gone.Value);
            // The server is asked only for what the stash is known to hold.
            int shown = Math.Min(took, client.View.CountOf(gone.Key));
            // Flagged when the player's inventory held fewer than the window lost, or the stash
            // held fewer than the player took.
            if (took < gone.Value || shown < took) delta.Anomaly = true;
            if (shown > 0) asked.Add(new ItemRef(gone.Key, shown));
        }
        foreach (KeyValuePair<string, int> added in delta.Deposited)
        {
            // The first stack with this key is used as the template to describe the whole
            // deposited count.
            ItemDrop.ItemData? made = FindInView(added.Key);
            StashEntry? entry = made != null ? ItemCodec.Describe(made, added.Value) : null;
            if (entry == null)
            {
                // The item cannot be described: give it back rather than guess.
                UndoDeposit(player, added.Key, added.Value);
                delta.Anomaly = true;
                continue;
            }
            put.Add(entry);
        }

        // Sent in pieces the protocol accepts. Anything that cannot be sent is given back and the
        // window is closed, rather than left half-registered on one side.
        int taking = 0;
        int giving = 0;
        while (taking < asked.Count || giving < put.Count)
        {
            var takeNow = new List<ItemRef>();
            var putNow = new List<StashEntry>();
            while (taking < asked.Count && takeNow.Count < Wire.MaxEntries) takeNow.Add(asked[taking++]);
            while (giving < put.Count && putNow.Count < Wire.MaxEntries) putNow.Add(put[giving++]);
            if (!client.Submit(takeNow, putNow, Time.unscaledTime))
            {
                // Only the deposits of the failed round are undone here. Both bases are
                // re-measured below, so these moves are not seen again on the next look.
                foreach (StashEntry entry in putNow) UndoDeposit(player, entry.Key, entry.Count);
                delta.Anomaly = true;
            }
        }

        // Re-measured after removals and undos, so the next look compares against what is really
        // there now.
        _windowBase = ItemCodec.Counts(View);
        _playerBase = ItemCodec.Counts(playerInventory);
        if (delta.Anomaly && !_ending)
            EndSession("The team stash closed: something changed that could not be checked.", hide: true);
    }

    /// <summary>The item in the window that has the given ItemCodec canonical key, or null.</summary>
    private static ItemDrop.ItemData? FindInView(string key)
    {
        if (View == null) return null;
        foreach (ItemDrop.ItemData item in View.GetAllItems())
            if (ItemCodec.KeyOf(item) == key) return item;
        return null;
    }

    /// <summary>Takes, from the player's unequipped items, up to <paramref name="count"/>.</summary>
    private static int RemoveFromPlayer(Player player, string key, int count)
    {
        Inventory inventory = player.GetInventory();
        int left = count;
        // Iterates a copy because RemoveItem changes the inventory's list.
        foreach (ItemDrop.ItemData item in new List<ItemDrop.ItemData>(inventory.GetAllItems()))
        {
            if (left <= 0) break;
            // Equipped items are never taken, so the return value can be lower than count.
            if (item.m_equipped || ItemCodec.KeyOf(item) != key) continue;
            int take = Math.Min(left, item.m_stack);
            if (take >= item.m_stack) inventory.RemoveItem(item);
            else inventory.RemoveItem(item, take);
            left -= take;
        }
        return count - left;
    }

    /// <summary>
    /// Takes items that were put into the window and could not be recorded back out of it and hands
    /// them to the player: into the inventory, as owed, or dropped at their feet.
    /// </summary>
    private static void UndoDeposit(Player player, string key, int count)
    {
        // Each removal starts from a copy; what can be described goes through GiveOrOwe, the rest
        // is handed over directly.
        int left = count;
        var made = new List<Made>();
        foreach (ItemDrop.ItemData item in new List<ItemDrop.ItemData>(View!.GetAllItems()))
        {
            if (left <= 0) break;
            if (ItemCodec.KeyOf(item) != key) continue;
            int take = Math.Min(left, item.m_stack);
            // The clone is taken before the removal and given exactly the removed amount.
            var back = item.Clone();
            back.m_stack = take;
            if (take >= item.m_stack) View.RemoveItem(item);
            else View.RemoveItem(item, take);
            StashEntry? handedBack = ItemCodec.Describe(back, take);
            if (handedBack == null) GiveItem(player, back);
            else made.Add(new Made { Entry = handedBack, Stacks = new List<ItemDrop.ItemData> { back } });
            left -= take;
        }
        if (made.Count > 0) GiveOrOwe(player, CharacterStore.WorldId, made);
    }

    /// <summary>Makes sure <paramref name="stack"/> leaves this code: into the player's inventory if it fits, dropped at their feet if not.</summary>
    private static void GiveItem(Player player, ItemDrop.ItemData stack)
    {
        if (stack.m_stack <= 0) return;
        // AddItem can place part of a stack. What is still in m_stack afterwards is what gets
        // dropped.
        if (player.GetInventory().AddItem(stack) || stack.m_stack <= 0) return;
        // It did not fit. Dropping it into the world does not lose it: it lies where the player
        // stood until picked up.
        ItemDrop.DropItem(stack, 0, player.transform.position + player.transform.forward + Vector3.up,
            player.transform.rotation);
        player.Message(MessageHud.MessageType.TopLeft,
            "Your inventory is full: dropped " + stack.m_stack + " " +
            Localization.instance.Localize(stack.m_shared.m_name), 0, null);
    }

    private sealed class Made
    {
        public StashEntry Entry = null!;
        public List<ItemDrop.ItemData> Stacks = null!;
    }

    /// <summary>Makes every agreed entry, or none of them.</summary>
    private static List<Made>? MakeAll(IEnumerable<StashEntry> entries)
    {
        var made = new List<Made>();
        foreach (StashEntry entry in entries)
        {
            var stacks = ItemCodec.Stacks(entry, entry.Count);
            if (stacks == null)
            {
                // The item cannot be made in this game. It stays where it is recorded.
                Log.Error("Could not make " + entry.Count + " x " + entry.Name +
                    " for the player. The item is kept where it is (the stash's mailbox or the character's record) and nothing is thrown away.");
                return null;
            }
            made.Add(new Made { Entry = entry, Stacks = stacks });
        }
        return made;
    }

    /// <summary>
    /// Hands the items over. Whatever the player's inventory cannot take is held as a record of owed
    /// items on the character and handed over once there is room; if that record cannot be written,
    /// the rest is dropped at the player's feet.
    /// </summary>
    private static void GiveOrOwe(Player player, long world, List<Made> made)
    {
        var kept = new List<StashEntry>();
        foreach (Made m in made)
        {
            int left = 0;
            foreach (ItemDrop.ItemData stack in m.Stacks)
            {
                if (stack.m_stack <= 0) continue;
                if (player.GetInventory().AddItem(stack)) continue;
                // Only the part still in the stack after AddItem is counted as not fitting.
                if (stack.m_stack > 0) left += stack.m_stack;
            }
            if (left > 0) kept.Add(m.Entry.WithCount(left));
        }
        if (kept.Count == 0) return;

        // A record that cannot be read is left exactly as it is and a fresh one is not written over it.
        if (!CharacterStore.TryReadOwed(player, world, out List<StashEntry>? existing)) existing = null;
        var merged = new List<StashEntry>();
        if (existing != null) merged.AddRange(existing);
        foreach (StashEntry entry in kept)
        {
            int index = merged.FindIndex(e => e.Key == entry.Key);
            if (index >= 0) merged[index] = merged[index].WithCount(
                (int)Math.Min((long)merged[index].Count + entry.Count, StashModel.MaxCount));
            else merged.Add(entry);
        }

        if (existing != null && CharacterStore.WriteOwed(player, world, merged))
        {
            player.Message(MessageHud.MessageType.TopLeft, "Your inventory is full: the rest is waiting for room", 0, null);
            return;
        }
        Log.Error("Could not keep " + kept.Count + " owed item kind(s) on the character. They are dropped at the player's feet.");
        foreach (StashEntry entry in kept)
        {
            var stacks = ItemCodec.Stacks(entry, entry.Count);
            if (stacks != null) foreach (ItemDrop.ItemData stack in stacks) GiveItem(player, stack);
        }
    }

    // --- Deliveries the character still owes ---

    /// <summary>Owed items are retried once a second.</summary>
    private static float _nextOwed;

    private static void DeliverOwed(Player player, float now)
    {
        if (now < _nextOwed) return;
        _nextOwed = now + 1f;
        long world = CharacterStore.WorldId;
        // The key check avoids reading and parsing the record every second when nothing is owed.
        if (world == 0 || !player.m_customData.ContainsKey(Names.OwedKey(world))) return;
        if (!CharacterStore.TryReadOwed(player, world, out List<StashEntry>? owed)) return;

        var keep = new List<StashEntry>();
        bool moved = false;
        foreach (StashEntry entry in owed)
        {
            List<ItemDrop.ItemData>? made = ItemCodec.Stacks(entry, entry.Count);
            // Stays owed untouched.
            if (made == null) { keep.Add(entry); continue; } // cannot be made here: stays owed
            int left = 0;
            foreach (ItemDrop.ItemData stack in made)
            {
                if (stack.m_stack <= 0) continue;
                if (player.GetInventory().AddItem(stack)) continue;
                if (stack.m_stack > 0) left += stack.m_stack;
            }
            // Any change, even a partial one, counts. left equal to the full count means nothing
            // fit.
            if (left != entry.Count) moved = true;
            if (left > 0) keep.Add(entry.WithCount(left));
        }
        // The record is rewritten, and a save is asked for, only when something actually moved.
        if (!moved) return;
        if (CharacterStore.WriteOwed(player, world, keep)) _saveWanted = true;
    }

    // --- Saving the character ---

    /// <summary>The last withdrawal known to be in the profile being saved, or -1.</summary>
    private static long _savedSnapshot = -1;
    /// <summary>The last save this mod forced, so a burst of requests cannot save in a loop.</summary>
    private static float _lastForcedSave = -100f;

    private static float _saveAt;
    private static bool _saveWanted;

    /// <summary>
    /// Saves the character once a save has been asked for and its time has come.
    /// </summary>
    private static void MaybeSave(float now)
    {
        // Several requests before the time comes produce one save.
        if (!_saveWanted || now < _saveAt) return;
        _saveWanted = false;
        if (!Plugin.Cfg.SaveAfterChange.Value || Player.m_localPlayer == null || Game.instance == null) return;
        _lastForcedSave = now;
        try { Game.instance.SavePlayerProfile(false, false); }
        catch (Exception e) { Log.Error("Could not save the character after a team stash change: " + e.Message); }
    }

    // --- Deposits whose answer comes later ---

    private sealed class SettleLater
    {
        public long Number;
        public bool GiveBack;
    }

    private static readonly List<SettleLater> Settles = new();

    /// <summary>Deposits answered while there was no player: settle them now.</summary>
    private static void DrainSettles(Player player)
    {
        // The queue is copied and cleared before the jobs run.
        SettleLater[] queued = Settles.ToArray();
        Settles.Clear();
        foreach (SettleLater job in queued) Host.SettleNow(player, job.Number, job.GiveBack);
    }

    // --- Handing items over while the window may be open ---

    /// <summary>
    /// Runs before items are handed to the player, so that whatever happened in an open window is
    /// accounted for first.
    /// </summary>
    private static void BeforeHandOver()
    {
        // Pending moves are measured against the old baseline before the hand-over changes the
        // player's inventory.
        if (View != null) Reconcile(force: true);
    }

    private static void AfterHandOver(Player player)
    {
        // The player base is re-measured so items just handed over are not read as moves out of
        // the window.
        if (View != null) _playerBase = ItemCodec.Counts(player.GetInventory());
    }

    public static void OnProfileSaved()
    {
        if (_savedSnapshot >= 0 && _client != null) _client.CharacterSaved(_savedSnapshot);
    }

    /// <summary>
    /// The profile is being written: remember which withdrawal it holds, so the client can be told
    /// once the save is done.
    /// </summary>
    public static void OnProfileData(Player? player)
    {
        long world = CharacterStore.WorldId;
        // -1 when there is no player, world or client. OnProfileSaved then reports nothing.
        _savedSnapshot = player != null && world != 0 && _client != null
            ? CharacterStore.LastWithdrawal(player, world) : -1;
    }

    /// <summary>The last withdrawal whose items are known to be on the character.</summary>
    public static long LastWithdrawal =>
        Player.m_localPlayer != null ? CharacterStore.LastWithdrawal(Player.m_localPlayer, CharacterStore.WorldId) : 0;

    /// <summary>
    /// Runs the settling of this character's records again on the current connection, as it would
    /// happen after a reconnect. A window already open is closed first.
    /// </summary>
    public static bool SimulateReconnect()
    {
        StashClient? client = _client;
        if (client == null || Player.m_localPlayer == null || !Usable) return false;
        if (View != null) EndSession(null, hide: true);
        return client.Resettle(Time.unscaledTime);
    }

    /// <summary>Deposits on the character awaiting an answer.</summary>
    public static int PendingDeposits
    {
        get
        {
            Player? player = Player.m_localPlayer;
            long world = CharacterStore.WorldId;
            return player != null && CharacterStore.TryReadDeposits(player, world, out List<PendingDeposit>? p) ? p.Count : 0;
        }
    }

    /// <summary>One line per pending deposit, and one for owed items.</summary>
    public static List<string> DescribePending()
    {
        var lines = new List<string>();
        Player? player = Player.m_localPlayer;
        if (player == null) return lines;
        if (!CharacterStore.TryReadDeposits(player, CharacterStore.WorldId, out List<PendingDeposit>? deposits))
        {
            lines.Add("The records on this character are damaged and are left untouched.");
            return lines;
        }
        foreach (PendingDeposit deposit in deposits)
        {
            var names = new List<string>();
            foreach (StashEntry entry in deposit.Entries) names.Add(entry.Count + " " + entry.Name);
            lines.Add("deposit " + deposit.Number + ": " + string.Join(", ", names));
        }
        // Items owed to the character that are waiting for room.
        if (CharacterStore.TryReadOwed(player, CharacterStore.WorldId, out List<StashEntry>? owed) && owed.Count > 0)
        {
            var names = new List<string>();
            foreach (StashEntry entry in owed) names.Add(entry.Count + " " + entry.Name);
            lines.Add("owed to you, waiting for room: " + string.Join(", ", names));
        }
        return lines;
    }

    /// <summary>
    /// Why this character's deposit records may not be given back by hand now, or null when they may.
    /// </summary>
    public static string? ReclaimRefusal()
    {
        // The client's own reason comes first. Otherwise reclaiming is refused while connected to
        // a stash server.
        if (_client?.ReclaimRefusal is { } busy) return busy;
        return Usable
            ? "Not now: you are connected to a server that keeps the team stash. It settles these records itself, and giving them back by hand could duplicate the items."
            : null;
    }

    /// <summary>
    /// Gives back every deposit this character still holds a record of, when that is allowed.
    /// Returns how many were settled; one that could not be settled stays on the character.
    /// </summary>
    public static int ReclaimPending()
    {
        if (ReclaimRefusal() != null) return 0;
        Player? player = Player.m_localPlayer;
        long world = CharacterStore.WorldId;
        if (player == null || world == 0 || !CharacterStore.TryReadDeposits(player, world, out List<PendingDeposit>? pending)) return 0;
        int done = 0;
        foreach (PendingDeposit deposit in pending)
            if (Host.SettleNow(player, deposit.Number, giveBack: true)) done++;
        return done;
    }

    private static void Say(string text)
    {
        LastError = text;
        Player.m_localPlayer?.Message(MessageHud.MessageType.Center, text, 0, null);
    }

    // --- The same window can be used from the console ---

    /// <summary>
    /// Puts items from the player's unequipped inventory into the open window by prefab name.
    /// Anything that does not fit stays where it was.
    /// </summary>
    public static bool DepositByPrefab(string prefabName, int amount)
    {
        Player? player = Player.m_localPlayer;
        if (!WindowOpen || player == null || amount < 1) return false;
        // Earlier moves are sent first. That can end the session, hence the second check.
        Reconcile(force: true);
        if (!WindowOpen) return false;
        Inventory playerInventory = player.GetInventory();

        var candidates = new List<ItemDrop.ItemData>();
        int available = 0;
        foreach (ItemDrop.ItemData item in playerInventory.GetAllItems())
        {
            if (item.m_equipped || item.m_dropPrefab == null || item.m_dropPrefab.name != prefabName) continue;
            candidates.Add(item);
            available += item.m_stack;
        }
        // Since amount is at least 1, passing the first check means candidates is not empty. Room
        // is checked for the first candidate only.
        if (available < amount || !View!.CanAddItem(candidates[0], amount)) return false;

        int left = amount;
        foreach (ItemDrop.ItemData candidate in candidates)
        {
            if (left <= 0) break;
            int take = Math.Min(left, candidate.m_stack);
            var copy = candidate.Clone();
            copy.m_stack = take;
            bool placed = View.AddItem(copy);
            // Counts what left the copy even when AddItem failed. Take 20 with 5 left in the copy
            // means 15 moved.
            int moved = take - Math.Max(copy.m_stack, 0);
            if (placed) moved = take;
            if (moved > 0)
            {
                if (moved >= candidate.m_stack) playerInventory.RemoveItem(candidate);
                else playerInventory.RemoveItem(candidate, moved);
                left -= moved;
            }
            // Stops at the first stack that did not fully fit, so the rest stays with the player.
            if (!placed) break;
        }
        // The items placed in the window are recognized here and sent as a deposit.
        Reconcile(force: true);
        return left == 0;
    }

    /// <summary>
    /// Takes items out of the open window by shared name and asks the server for them.
    /// </summary>
    public static bool WithdrawByShared(string sharedName, int amount)
    {
        if (!WindowOpen || amount < 1) return false;
        Reconcile(force: true);
        if (!WindowOpen) return false;

        var requested = new Dictionary<string, int>(StringComparer.Ordinal);
        int seen = 0;
        foreach (ItemDrop.ItemData i in View!.GetAllItems())
            if (i.m_shared.m_name == sharedName) seen += i.m_stack;
        if (seen < amount) return false;
        int left = amount;
        foreach (ItemDrop.ItemData item in new List<ItemDrop.ItemData>(View.GetAllItems()))
        {
            if (left <= 0) break;
            if (item.m_shared.m_name != sharedName) continue;
            string? key = ItemCodec.KeyOf(item);
            if (key == null) continue;
            int take = Math.Min(left, item.m_stack);
            if (take >= item.m_stack) View.RemoveItem(item);
            else View.RemoveItem(item, take);
            requested.TryGetValue(key, out int soFar);
            requested[key] = soFar + take;
            left -= take;
        }
        // Only the window base moves. The items are not given to the player here, so the next
        // reconciliation does not read them as withdrawals.
        _windowBase = ItemCodec.Counts(View);

        var refs = new List<ItemRef>();
        foreach (KeyValuePair<string, int> pair in requested)
            refs.Add(new ItemRef(pair.Key, Math.Min(pair.Value, Client.View.CountOf(pair.Key))));
        refs.RemoveAll(r => r.Count < 1);
        if (refs.Count == 0) return false;
        int offset = 0;
        while (offset < refs.Count)
        {
            List<ItemRef> batch = refs.GetRange(offset, Math.Min(Wire.MaxEntries, refs.Count - offset));
            offset += batch.Count;
            if (!Client.Submit(batch, new List<StashEntry>(), Time.unscaledTime)) return false;
        }
        return left == 0;
    }

    private static readonly Host TheHost = new();

    /// <summary>What the client asks of the game: the character's records, hand-overs, saves and messages.</summary>
    private sealed class Host : IClientHost
    {
        public long PlayerId => Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerID() : 0L;

        // Read the character's own record rather than keeping a separate copy of it.
        public long LastWithdrawal => LastWithdrawalNow();

        private static long LastWithdrawalNow() => Player.m_localPlayer != null
            ? CharacterStore.LastWithdrawal(Player.m_localPlayer, CharacterStore.WorldId) : 0;

        public IReadOnlyList<PendingDeposit> PendingDeposits
        {
            get
            {
                Player? player = Player.m_localPlayer;
                long world = CharacterStore.WorldId;
                return player != null && CharacterStore.TryReadDeposits(player, world, out List<PendingDeposit>? r)
                    ? r : new List<PendingDeposit>();
            }
        }

        public bool RecordDeposit(PendingDeposit record)
        {
            Player? player = Player.m_localPlayer;
            long world = CharacterStore.WorldId;
            if (player == null || world == 0 || !CharacterStore.TryReadDeposits(player, world, out List<PendingDeposit>? deposits)) return false;
            // The character holds at most eight pending deposits.
            if (deposits.Count >= 8) return false;
            deposits.Add(record);
            // The records must still fit in one message.
            if (Wire.EncodePendingRecords(deposits).Length > 65536) return false;
            CharacterStore.WriteDeposits(player, world, deposits);
            return true;
        }

        public void SettleDeposit(long number, bool giveBack)
        {
            Player? player = Player.m_localPlayer;
            // Queued while no player exists. DrainSettles runs them on the first frame that has
            // one.
            if (player == null) { Settles.Add(new SettleLater { Number = number, GiveBack = giveBack }); return; }
            SettleNow(player, number, giveBack);
        }

        /// <summary>True when the record is settled or was already gone.</summary>
        public static bool SettleNow(Player player, long number, bool giveBack)
        {
            long world = CharacterStore.WorldId;
            if (world == 0 || !CharacterStore.TryReadDeposits(player, world, out List<PendingDeposit>? deposits))
                return false;
            PendingDeposit? found = null;
            // When numbers repeat, the last match is used.
            foreach (PendingDeposit deposit in deposits) if (deposit.Number == number) found = deposit;
            // A record that is already gone counts as settled, so settling the same number twice
            // does nothing more.
            if (found == null) return true;

            List<Made>? made = null;
            if (giveBack)
            {
                // Make the items before the record is removed, so a deposit that cannot be made
                // stays recorded.
                made = MakeAll(found.Entries);
                if (made == null) return false;
            }
            // The record is removed before the items are handed over.
            deposits.Remove(found);
            CharacterStore.WriteDeposits(player, world, deposits);
            if (made != null)
            {
                BeforeHandOver();
                GiveOrOwe(player, world, made);
                AfterHandOver(player);
            }
            return true;
        }

        /// <summary>Gives withdrawn items to the player or records them as owed.</summary>
        public Receipt ReceiveWithdrawal(long number, IReadOnlyList<StashEntry> entries)
        {
            Player? player = Player.m_localPlayer;
            long world = CharacterStore.WorldId;
            // Later without a player or world, so the withdrawal is answered again once there is
            // one.
            if (player == null || world == 0) return Receipt.Later;
            List<Made>? made = MakeAll(entries);
            if (made == null) return Receipt.Impossible;
            BeforeHandOver();
            try { GiveOrOwe(player, world, made); }
            catch (Exception e) { Log.Error("Could not hand over every withdrawn item: " + e); }
            // The withdrawal is remembered whether or not every item fit: what did not is owed.
            finally { CharacterStore.SetLastWithdrawal(player, world, number); }
            AfterHandOver(player);
            return Receipt.Done;
        }

        public void RequestSave()
        {
            _saveWanted = true;
            // The save waits at least 1.5 s, and at least 10 s after the last forced save. A
            // request at 104 after a forced save at 100 gives max(105.5, 110) = 110.
            _saveAt = Math.Max(Time.unscaledTime + 1.5f, _lastForcedSave + 10f);
        }

        public void ShowStash(int width, int height, IReadOnlyList<StashEntry> entries)
        {
            try { BuildAndShow(width, height, entries); }
            catch (Exception e)
            {
                Log.Error("Could not show the team stash: " + e);
                LastError = "Could not show the team stash.";
                if (View != null) EndSession(null, hide: true);
                else _client?.Close();
            }
        }

        public void CloseWindow(string reason)
        {
            if (View != null) EndSession(reason, hide: true);
            else Session.Say(reason);
        }

        public void Notify(string text) => Session.Say(text);
    }
}
