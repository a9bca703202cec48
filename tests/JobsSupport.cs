using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using HarmonyLib;
using Xunit;

namespace PeldeBex.TeamStash.Tests;

/// <summary>A host process taking typed lines; Do returns once the host has run them.</summary>
internal sealed class Remote : IDisposable
{
    public readonly HostProcess P;
    private readonly Action _pump;
    private int _mark;

    /// <param name="pump">Runs frames of an in-process host while this one is waited for.</param>
    public Remote(HostProcess p, Action pump = null) { P = p; _pump = pump ?? (() => Thread.Sleep(20)); }

    public string Output => P.Output;

    /// <summary>Sends the lines and then an unknown console word, and waits for the console to answer it.</summary>
    public string Do(params string[] lines)
    {
        int from = P.Output.Length;
        string mark = "sync" + ++_mark;
        foreach (string line in lines) P.Send(line);
        P.Send(mark);
        Until(() => P.Output.IndexOf("Unknown command: " + mark, from, StringComparison.Ordinal) >= 0);
        return P.Output.Substring(from);
    }

    /// <summary>Waits, pumping, until done; a timeout fails with this host's output.</summary>
    public void Until(Func<bool> done, double seconds = 20)
    {
        DateTime until = DateTime.UtcNow.AddSeconds(seconds);
        while (!done())
        {
            if (DateTime.UtcNow > until) throw new TimeoutException("Gave up waiting. Host output:\n" + P.Output);
            _pump();
        }
    }

    public void Dispose() => P.Dispose();
}

internal static class Jobs
{
    public const string Id = "com.garletor.peldebex.teamstash";

    public static string ConfigFile(string dir) => Path.Combine(dir, "BepInEx", "config", Id + ".cfg");

    public static string StashFile(string dir) => Path.Combine(dir, "BepInEx", "config", "PeldeBex.TeamStash", "Midgard.stash");

    /// <summary>A fresh folder whose plug-in config file starts with the given text.</summary>
    public static string DirWithConfig(string text)
    {
        string dir = Where.NewDir();
        Directory.CreateDirectory(Path.GetDirectoryName(ConfigFile(dir)));
        File.WriteAllText(ConfigFile(dir), text);
        return dir;
    }

    /// <summary>A client process of this test's in-process server, with that server's frames running while it is waited for.</summary>
    public static Remote Client(InProcessHost server, string name, long id, string dir = null, params string[] extra)
    {
        int port = int.Parse(PortOf(server));
        return new Remote(HostProcess.Client(port, name, id, dir ?? Where.NewDir(), extra), () => server.Do("wait 0.05"));
    }

    public static string PortOf(InProcessHost host)
    {
        string line = host.Output.Split('\n').First(l => l.Contains("listening on 127.0.0.1:"));
        return line.Substring(line.LastIndexOf(':') + 1).Trim();
    }

    /// <summary>Gives the player items, opens the stash at the workbench and puts them in.</summary>
    public static void Stored(InProcessHost h, string prefab, int count)
    {
        h.Do("give " + prefab + " " + count);
        h.Do("use workbench alt");
        h.Do("put " + prefab + " " + count);
        h.Do("wait 0.3");
    }

    public static void Entered(Remote client) => client.Until(() => client.Output.Contains("entered world"));

    /// <summary>Whether any method is patched under the Harmony id of this patch group.</summary>
    public static bool Patched(string group) =>
        Harmony.GetAllPatchedMethods().Any(m => Harmony.GetPatchInfo(m).Owners.Contains(Id + "." + group));

    public static int Count(string text, string part)
    {
        int n = 0;
        for (int i = text.IndexOf(part, StringComparison.Ordinal); i >= 0; i = text.IndexOf(part, i + 1, StringComparison.Ordinal)) n++;
        return n;
    }

    /// <summary>What the game makes of one item of the host's ObjectDB, as the stash describes it.</summary>
    public static StashEntry Entry(string prefab, int count) =>
        ItemCodec.Describe(ObjectDB.instance.GetItemPrefab(prefab).GetComponent<ItemDrop>().m_itemData, count);

    public static long WorldIdIn(string serverDir) => long.Parse(File.ReadAllText(Path.Combine(serverDir, "worlds", "Midgard.fwl")).Trim());

    /// <summary>
    /// Writes a character file as the game saves one (custom data, then the inventory), holding only
    /// the stash's withdrawal mark: a character whose last save did reach the disk.
    /// </summary>
    public static void SaveCharacterWithMark(string dir, string name, long world, long mark)
    {
        var data = new ZPackage();
        data.Write(1);
        data.Write(Names.WithdrawalKey(world));
        data.Write(mark.ToString());
        new Inventory("Inventory", null, 8, 4).Save(data);
        var file = new ZPackage();
        file.Write(data.GetArray());
        Directory.CreateDirectory(Path.Combine(dir, "characters"));
        File.WriteAllBytes(Path.Combine(dir, "characters", name + ".fch"), file.GetArray());
    }

    /// <summary>The world's stash as it is on disk.</summary>
    public static StashData ReadStash(string dir)
    {
        Assert.True(PeldeBex.TeamStash.StashFile.TryRead(File.ReadAllBytes(StashFile(dir)), out StashData data, out string error), error);
        return data;
    }
}
