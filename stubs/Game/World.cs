// STAND-IN for the game's player, character profile, chests, crafting stations, inventory screen,
// console, texts, input, messages and world keys, which cannot be had here. A character's custom data
// and inventory are really saved to and loaded from its profile file; the console really runs the
// commands registered with it. Only the members the plug-in, its patches and the host use.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using UnityEngine;

public class Character : MonoBehaviour
{
    public bool IsDead() => false;
}

public class Humanoid : Character
{
    public Inventory m_inventory = new Inventory("Inventory", null, 8, 4);
    public Inventory GetInventory() => m_inventory;
}

public sealed class Player : Humanoid
{
    public static Player m_localPlayer;
    public Dictionary<string, string> m_customData = new Dictionary<string, string>();
    private long m_playerID;
    private string m_playerName = "";

    public long GetPlayerID() => m_playerID;
    public string GetPlayerName() => m_playerName;
    /// <summary>
    /// Always false here; the game's player reports true while a teleport is under way.
    /// </summary>
    public bool IsTeleporting() => false;

    public void SetPlayerID(long playerID, string name)
    {
        m_playerID = playerID;
        m_playerName = name;
    }

    /// <summary>
    /// Writes the localized text to the console instead of showing it on screen as the game's
    /// message display does, and ignores the amount and the icon.
    /// </summary>
    public void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null) =>
        Console.WriteLine("[Message " + type + "] " + Localization.instance.Localize(msg));

    /// <summary>
    /// Only the custom data and the inventory are kept here; the game's player save also begins
    /// with a version number and holds much more, such as skills and position.
    /// </summary>
    public void Save(ZPackage pkg)
    {
        pkg.Write(m_customData.Count);
        foreach (KeyValuePair<string, string> pair in m_customData)
        {
            pkg.Write(pair.Key);
            pkg.Write(pair.Value);
        }
        m_inventory.Save(pkg);
    }

    public void Load(ZPackage pkg)
    {
        m_customData.Clear();
        int count = pkg.ReadInt();
        for (int i = 0; i < count; i++) m_customData[pkg.ReadString()] = pkg.ReadString();
        m_inventory.Load(pkg);
    }
}

/// <summary>A character as the game keeps it between sessions: one file under characters/.</summary>
public sealed class PlayerProfile
{
    private readonly string m_path;
    private readonly string m_playerName;
    private readonly long m_playerID;
    private byte[] m_playerData;

    public PlayerProfile(string path, string name, long playerID)
    {
        m_path = path;
        m_playerName = name;
        m_playerID = playerID;
    }

    public string GetName() => m_playerName;
    public long GetPlayerID() => m_playerID;

    public bool Load()
    {
        if (!File.Exists(m_path)) return false;
        var pkg = new ZPackage(File.ReadAllBytes(m_path));
        m_playerData = pkg.ReadByteArray();
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SavePlayerData(Player player)
    {
        var pkg = new ZPackage();
        player.Save(pkg);
        m_playerData = pkg.GetArray();
    }

    public void LoadPlayerData(Player player)
    {
        player.SetPlayerID(m_playerID, m_playerName);
        if (m_playerData != null) player.Load(new ZPackage(m_playerData));
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Save()
    {
        var pkg = new ZPackage();
        pkg.Write(m_playerData ?? new byte[0]);
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(m_path)));
        string temp = m_path + ".new";
        File.WriteAllBytes(temp, pkg.GetArray());
        File.Copy(temp, m_path, true);
        File.Delete(temp);
        return true;
    }
}

public sealed class Game : MonoBehaviour
{
    public static Game instance;
    public PlayerProfile m_playerProfile;

    private void Awake() => instance = this;

    public PlayerProfile GetPlayerProfile() => m_playerProfile;

    // The character enters as soon as a world runs.
    private void Update()
    {
        if (m_playerProfile == null || Player.m_localPlayer != null || ZNet.World == null) return;
        var go = new GameObject("Player");
        Player player = go.AddComponent<Player>();
        m_playerProfile.LoadPlayerData(player);
        Player.m_localPlayer = player;
        Console.WriteLine("[Game] " + player.GetPlayerName() + " (" + player.GetPlayerID() + ") entered world '" + ZNet.World.m_name + "'.");
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SavePlayerProfile(bool setLogoutPoint, bool closeSession)
    {
        if (m_playerProfile == null) return;
        if (Player.m_localPlayer != null) m_playerProfile.SavePlayerData(Player.m_localPlayer);
        m_playerProfile.Save();
        Console.WriteLine("[Game] Saved the character " + m_playerProfile.GetName() + ".");
    }

    /// <summary>Leaves the world as the game does: the character is saved, then the network shuts down.</summary>
    public void Logout()
    {
        SavePlayerProfile(true, true);
        ZNet.instance?.Shutdown();
        if (Player.m_localPlayer != null) Destroy(Player.m_localPlayer.gameObject);
        Player.m_localPlayer = null;
    }
}

public sealed class Container : MonoBehaviour
{
    public string m_name = "Chest";
    public int m_width = 3;
    public int m_height = 2;
    public Inventory m_inventory;
    private ZDO m_zdo;
    private static readonly int s_inUse = "InUse".GetHashCode();
    private static readonly int s_owner = "owner".GetHashCode();

    // A real chest is a networked object; its in-use flag and owner live there.
    private void Awake()
    {
        m_zdo = ZDOMan.instance.CreateNewZDO(ZDOMan.GetSessionID());
        m_inventory = new Inventory(m_name, null, m_width, m_height);
    }

    public Inventory GetInventory() => m_inventory;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool IsOwner() => m_zdo.GetLong(s_owner) == ZDOMan.GetSessionID();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetInUse(bool inUse)
    {
        m_zdo.Set(s_owner, ZDOMan.GetSessionID());
        m_zdo.Set(s_inUse, inUse ? 1 : 0);
    }
}

public sealed class CraftingStation : MonoBehaviour
{
    public string m_name = "$piece_workbench";
    public float m_useDistance = 2f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid user, bool repeat, bool alt)
    {
        if (repeat || user != Player.m_localPlayer || InventoryGui.IsVisible()) return false;
        InventoryGui.instance.Show(null, 3);
        Console.WriteLine("[Game] Crafting at " + Localization.instance.Localize(m_name) + ".");
        return false;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText() =>
        Localization.instance.Localize(m_name + "\n[<color=yellow><b>$KEY_Use</b></color>] $piece_use");

    public bool InUseDistance(Humanoid human) =>
        human != null && Vector3.Distance(human.transform.position, transform.position) < m_useDistance;
}

/// <summary>The inventory screen: the player's inventory with a chest beside it, or the crafting screen.</summary>
public sealed class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance;
    public Container m_currentContainer;
    private bool m_visible;

    private void Awake() => instance = this;

    public static bool IsVisible() => instance != null && instance.m_visible;
    public bool IsContainerOpen() => m_currentContainer != null;

    public void Show(Container container, int activeGroup = 1)
    {
        m_visible = true;
        if (container == null) return;
        m_currentContainer = container;
        container.SetInUse(true);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Hide()
    {
        if (!m_visible) return;
        CloseContainer();
        m_visible = false;
    }

    private void CloseContainer()
    {
        if (m_currentContainer == null) return;
        m_currentContainer.SetInUse(false);
        m_currentContainer = null;
    }

    // A chest that another player took over closes.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        if (m_currentContainer != null && !m_currentContainer.IsOwner()) CloseContainer();
    }
}

public class Terminal : MonoBehaviour
{
    public delegate object ConsoleEventFailable(ConsoleEventArgs args);
    public delegate List<string> ConsoleOptionsFetcher();

    public static readonly Dictionary<string, ConsoleCommand> commands = new Dictionary<string, ConsoleCommand>();

    private void Awake() => InitTerminal();

    // Where the game registers its own commands; mods add theirs after it.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void InitTerminal() { }

    public void AddString(string text) => Console.WriteLine(text);

    /// <summary>Runs one typed line, as the console does when Enter is pressed.</summary>
    public void TryRunCommand(string text)
    {
        string[] words = text.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 0) return;
        if (!commands.TryGetValue(words[0].ToLowerInvariant(), out ConsoleCommand command))
        {
            AddString("Unknown command: " + words[0]);
            return;
        }
        object result = command.Action(new ConsoleEventArgs(words, this));
        if (result is string error) AddString(error);
    }

    public sealed class ConsoleEventArgs
    {
        public string[] Args;
        public Terminal Context;

        public ConsoleEventArgs(string[] args, Terminal context)
        {
            Args = args;
            Context = context;
        }

        public int Length => Args.Length;
        public string this[int i] => Args[i];
    }

    public sealed class ConsoleCommand
    {
        public string Command;
        public string Description;
        public ConsoleEventFailable Action;

        /// <summary>
        /// The flags after action are ignored, so every registered command runs for anyone; the
        /// game's console checks them and refuses cheat commands while cheats are off.
        /// </summary>
        public ConsoleCommand(string command, string description, ConsoleEventFailable action, bool isCheat = false,
            bool isNetwork = false, bool onlyServer = false, bool isSecret = false, bool allowInDevBuild = false,
            bool allowInDemo = false, ConsoleOptionsFetcher optionsFetcher = null, bool alwaysRefreshTabOptions = false, bool remoteCommand = false,
            bool onlyAdmin = false)
        {
            Command = command.ToLowerInvariant();
            Description = description;
            Action = action;
            commands[Command] = this;
        }
    }
}

public sealed class Localization
{
    private static Localization s_instance;
    public static Localization instance => s_instance ??= new Localization();

    /// <summary>
    /// A small fixed table in place of the game's language files; a token missing from it stays as
    /// written, with its dollar sign.
    /// </summary>
    private static readonly Dictionary<string, string> Words = new Dictionary<string, string>
    {
        ["KEY_Use"] = "E", ["KEY_AltPlace"] = "Left Shift", ["KEY_AltKeys"] = "LB",
        ["piece_workbench"] = "Workbench", ["piece_forge"] = "Forge", ["piece_use"] = "Use",
        ["item_wood"] = "Wood", ["item_stone"] = "Stone", ["item_copperore"] = "Copper ore",
        ["item_sword_bronze"] = "Bronze sword", ["item_questkey"] = "Old key",
    };

    public string Localize(string text) =>
        Regex.Replace(text ?? "", @"\$([A-Za-z0-9_]+)", m => Words.TryGetValue(m.Groups[1].Value, out string w) ? w : m.Value);
}

public static class ZInput
{
    public static bool IsNonClassicFunctionality() => false;
    /// <summary>
    /// Fixed false; the game reports whether a gamepad is in use.
    /// </summary>
    public static bool IsGamepadActive() => false;
}

public sealed class MessageHud
{
    public enum MessageType { TopLeft = 1, Center = 2 }
}

public enum GlobalKeys { PlayerDamage, NoBuildCost, TeleportAll }

/// <summary>The world's keys: kept by the server and sent to every client.</summary>
public sealed class ZoneSystem : MonoBehaviour
{
    public static ZoneSystem instance;
    private readonly HashSet<string> m_globalKeys = new HashSet<string>();

    private void Awake() => instance = this;

    private void Start()
    {
        ZRoutedRpc.instance.Register<string>("GlobalKeys", (sender, keys) =>
        {
            m_globalKeys.Clear();
            foreach (string key in keys.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)) m_globalKeys.Add(key);
        });
        ZRoutedRpc.instance.Register<string>("SetGlobalKey", (sender, key) => SetGlobalKey(key));
    }

    public bool GetGlobalKey(GlobalKeys key) => m_globalKeys.Contains(key.ToString());

    public void SetGlobalKey(string key)
    {
        if (!ZNet.instance.IsServer())
        {
            ZRoutedRpc.instance.InvokeRoutedRPC("SetGlobalKey", key);
            return;
        }
        m_globalKeys.Add(key);
        Console.WriteLine("[Game] Global key set: " + key);
        foreach (ZNetPeer peer in ZNet.instance.GetPeers()) SendGlobalKeys(peer.m_uid);
    }

    internal void SendGlobalKeys(long peer) =>
        ZRoutedRpc.instance.InvokeRoutedRPC(peer, "GlobalKeys", string.Join(",", m_globalKeys));
}
