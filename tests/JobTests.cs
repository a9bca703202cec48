/*
 * Runs the team stash plug-in end to end and checks what players and operators see. An
 * InProcessHost runs a game host inside the test process and returns the console text each typed
 * line produced. A Remote wraps a host in its own process and polls its output. A Remote made by
 * Client keeps running the in-process server's frames while it waits. Each test works in fresh
 * folders and types actions such as give, use, put, take, wait, skip and config. It then checks
 * host output, config and stash files on disk, Harmony patch owners, and TeamStashControl, which
 * is read statically and so shows the in-process host's side.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;
using static PeldeBex.TeamStash.Tests.Jobs;

namespace PeldeBex.TeamStash.Tests;

/// <summary>One test for each job of JOBS.md, run through the host as a player or an operator does.</summary>
public class JobTests
{
    /// <summary>
    /// Checks start-up in three modes: a listening host with every documented setting and patch, a
    /// headless server, and a separate process with the plug-in switched off.
    /// </summary>
    [Fact]
    public void Job01_Start_LoadsWithEverySettingAndPatch_HeadlessWithoutWindow_DisabledWithout_DebugLinesLive()
    {
        // A fresh folder has no config, so the host writes every setting with its description.
        string dir = Where.NewDir();
        using (var h = InProcessHost.Listen(dir))
        {
            Assert.Contains("PeldeBex Team Stash 1.0.0 loaded.", h.Output);
            string cfg = File.ReadAllText(ConfigFile(dir));
            // Splits the config at the "[Stash]" header: the text before it holds the General keys
            // and the rest holds the Stash keys. If the header is missing, IndexOf gives -1 and
            // Substring throws.
            string general = cfg.Substring(0, cfg.IndexOf("[Stash]")), stash = cfg.Substring(cfg.IndexOf("[Stash]"));
            // Each key must follow a "## " line of at least 21 characters that starts with a
            // non-space, then any number of "# " lines, and then "Key = ".
            foreach (string key in new[] { "Enabled", "SaveCharacterAfterStashChange", "DebugLogging" })
                Assert.Matches(@"## \S.{20,}\n(# .*\n)*" + key + " = ", general);
            foreach (string key in new[] { "Enabled", "Width", "Height", "AllowNonTeleportable", "AnyStation", "UnclaimedReturnMinutes" })
                Assert.Matches(@"## \S.{20,}\n(# .*\n)*" + key + " = ", stash);
            // Each patch group is found by its Harmony owner id, built as Id plus "." plus the
            // group name.
            Assert.All(new[] { "Handshake", "Network", "Window", "Station" }, g => Assert.True(Patched(g), g));

            // DebugLogging is switched at runtime. The 0.3 s wait gives the server's reply time to
            // print its debug lines.
            h.Do("config General DebugLogging true");
            h.Do("give Wood 4");
            h.Do("use workbench alt");
            Assert.Contains("[Debug", h.Do("put Wood 2") + h.Do("wait 0.3"));
            h.Do("config General DebugLogging false");
            // The same put still stores its items, but with logging switched off no "[Debug" line
            // appears, so the setting takes effect without a restart.
            string quiet = h.Do("put Wood 2") + h.Do("wait 0.3");
            Assert.Contains("stored 2 Wood", quiet);
            Assert.DoesNotContain("[Debug", quiet);
        }
        // A --server --batchmode host is headless: it patches the handshake and network only,
        // never the window or station.
        using (var h = new InProcessHost("--server", "--world", "Midgard", "--port", Where.FreePort().ToString(), "--batchmode", "--dir", Where.NewDir()))
        {
            Assert.Contains("PeldeBex Team Stash 1.0.0 loaded (headless).", h.Output);
            Assert.True(Patched("Handshake") && Patched("Network"));
            Assert.False(Patched("Window") || Patched("Station"));
        }
        // A process of its own: a plug-in that stays off must not inherit a loaded one's state.
        using var off = new Remote(HostProcess.Server(Where.FreePort(), DirWithConfig("[General]\nEnabled = false\n"), "--name", "Astrid", "--id", "1001"));
        // With Enabled = false nothing is registered, so the hover shows no stash entry and the
        // console does not know "teamstash".
        off.Do("hover workbench", "teamstash");
        Assert.Contains("Disabled in config. No patches, no RPCs.", off.Output);
        Assert.DoesNotContain("loaded", off.Output);
        Assert.DoesNotContain("Team stash", off.Output);
        Assert.Contains("Unknown command: teamstash", off.Output);
    }

    /// <summary>
    /// Checks that the server admits a client with the same plug-in version and refuses one with no
    /// mods or with the plug-in off.
    /// </summary>
    [Fact]
    public void Job02_VersionHandshake_LetsTheSameVersionIn_RefusesNoModsAndSwitchedOff()
    {
        using var h = InProcessHost.Listen();
        using var bjorn = Client(h, "Bjorn", 1002);
        // A --no-mods client and a switched-off client both send no version.
        using var vanilla = Client(h, "Vanilla", 1003, null, "--no-mods");
        using var off = Client(h, "Off", 1004, DirWithConfig("[General]\nEnabled = false\n"));
        Entered(bjorn);
        foreach (Remote refused in new[] { vanilla, off })
        {
            // Both refused clients must be disconnected with ErrorVersion and must never enter the
            // world.
            refused.Until(() => refused.Output.Contains("Left the world: ErrorVersion"));
            Assert.DoesNotContain("entered world", refused.Output);
        }
        Assert.Contains("Disabled in config. No patches, no RPCs.", off.Output);
        // The server logs the missing-version line once for each refused client, so the count is
        // exactly 2.
        Assert.Equal(2, Count(h.Output, "it sent no PeldeBex Team Stash version (the mod is missing or switched off)"));
        Assert.Contains("Validated connection", h.Output);

        // A deposit from the admitted client goes through the server and shows in the default 8x4
        // window.
        Assert.Contains("window 8x4: Wood x5", bjorn.Do("give Wood 5", "use workbench alt", "put Wood 5", "window"));
        bjorn.Until(() => h.Output.Contains("Bjorn: stored 5 Wood."));
    }

    /// <summary>
    /// Checks that settings synced from the server override the client's own config and that
    /// runtime changes reach the client.
    /// </summary>
    [Fact]
    public void Job03_SyncedSettings_ServerValuesRuleClients_ChangesReachThem_DisablingClosesAndKeepsItems()
    {
        // The server and client configs disagree on purpose. The window must be 5x2 rather than
        // 3x6, and the forge and ore must be allowed, because the server's values win.
        using var h = InProcessHost.Listen(DirWithConfig("[Stash]\nAnyStation = true\nAllowNonTeleportable = true\nWidth = 5\nHeight = 2\n"));
        using var bjorn = Client(h, "Bjorn", 1002, DirWithConfig("[Stash]\nAnyStation = false\nAllowNonTeleportable = false\nWidth = 3\nHeight = 6\n"));
        Entered(bjorn);
        string first = bjorn.Do("give CopperOre 10", "use forge alt", "put CopperOre 10", "wait 0.3", "window");
        Assert.Contains("put 10 CopperOre", first);
        Assert.Contains("window 5x2: CopperOre x10", first);

        // A setting changed on the server while the client is connected is pushed to it and logged
        // there.
        h.Do("config Stash Width 6");
        bjorn.Until(() => bjorn.Output.Contains("Stash.Width follows the server: 6"));
        // Switching the stash off closes the open window, refuses new opens and frees the lease,
        // so HeldBy on the server becomes empty.
        h.Do("config Stash Enabled false");
        bjorn.Until(() => bjorn.Output.Contains("Stash.Enabled follows the server: False"));
        Assert.Contains("window: none", bjorn.Do("window"));
        string shut = bjorn.Do("use workbench alt", "window", "close");
        Assert.Contains("window: none", shut);
        Assert.Equal("", TeamStashControl.HeldBy);

        // Items survive the off and on cycle: CopperOre x10 is still there, and the Width of 6 set
        // earlier now applies.
        h.Do("config Stash Enabled true");
        bjorn.Until(() => bjorn.Output.Contains("Stash.Enabled follows the server: True"));
        Assert.Contains("window 6x2: CopperOre x10", bjorn.Do("use workbench alt", "window"));
    }

    /// <summary>
    /// Checks how the stash is opened: alt-use at a workbench, plain use kept for crafting, and the
    /// forge only with AnyStation.
    /// </summary>
    [Fact]
    public void Job04_OpenAtWorkbench_AltUseOpensWidthByHeightWindow_PlainUseIsTheStations_ForgeOnlyWithAnyStation()
    {
        using var h = InProcessHost.Listen();
        // The hover text lists a team stash entry at the workbench but not at the forge.
        Assert.Contains("] Team stash", h.Do("hover workbench"));
        Assert.DoesNotContain("Team stash", h.Do("hover forge"));
        h.Do("give Wood 10");
        h.Do("use workbench alt");
        h.Do("put Wood 10");
        h.Do("close");

        // Plain use keeps the station's own crafting window and opens no stash.
        Assert.Contains("Crafting at Workbench", h.Do("use workbench"));
        Assert.Contains("window: none", h.Do("window"));
        h.Do("close");
        h.Do("use workbench alt");
        Assert.Contains("window 8x4: Wood x10", h.Do("window"));
        h.Do("close");
        // With AnyStation false, alt-use at the forge falls through to the forge's crafting.
        Assert.Contains("Crafting at Forge", h.Do("use forge alt"));
        Assert.Contains("window: none", h.Do("window"));
        h.Do("close");

        // Settings changed live on this host apply at once: the forge offers the stash and the
        // window becomes 4x2.
        h.Do("config Stash AnyStation true");
        h.Do("config Stash Width 4");
        h.Do("config Stash Height 2");
        Assert.Contains("] Team stash", h.Do("hover forge"));
        h.Do("use forge alt");
        Assert.Contains("window 4x2: Wood x10", h.Do("window"));
    }

    /// <summary>
    /// Checks deposits: the server stores them and writes the world's stash file, the character
    /// keeps a record until the server confirms, and refused items stay in the inventory.
    /// </summary>
    [Fact]
    public void Job05_Deposit_IsStoredByServerAndSavedInTheWorldsFile_RecordedUntilConfirmed_RefusedItemsStayOut()
    {
        string dir = Where.NewDir();
        using var h = InProcessHost.Listen(dir);
        foreach (string give in new[] { "Wood 20", "CopperOre 5", "OldKey 1", "SwordBronze 1", "Stone 5" }) h.Do("give " + give);
        h.Do("use workbench alt");
        // The deposit is recorded on the character as deposit 1. After the 0.3 s wait the server
        // confirms it and the record is cleared.
        Assert.Contains("put 15 Wood", h.Do("put Wood 15"));
        Assert.Contains("deposit 1: 15 Wood", h.Do("teamstash pending"));
        Assert.Contains("Astrid: stored 15 Wood.", h.Do("wait 0.3"));
        Assert.Contains("No unsettled deposits on this character.", h.Do("teamstash pending"));

        // CopperOre and OldKey are refused while non-teleportable items are not allowed, and the
        // window reports them as refused.
        Assert.Contains("put 0 CopperOre (5 refused", h.Do("put CopperOre 5"));
        Assert.Contains("put 0 OldKey (1 refused", h.Do("put OldKey 1"));
        // The TeleportAll global key makes ore teleportable, so the same CopperOre put now
        // succeeds. OldKey is not tried again.
        h.Do("globalkey TeleportAll");
        Assert.Contains("put 5 CopperOre", h.Do("put CopperOre 5"));
        h.Do("put SwordBronze 1");
        h.Do("wait 0.3");
        h.Do("close");

        // Three kinds stored and room for two: the window shows them all, and takes nothing more.
        h.Do("config Stash Width 2");
        // The stash is set to 2x1, but three kinds are already stored. The window grows to 2x2 so
        // it can show them all, and a fourth kind, Stone, is refused.
        h.Do("config Stash Height 1");
        h.Do("use workbench alt");
        string window = h.Do("window");
        Assert.All(new[] { "window 2x2: ", "Wood x15", "CopperOre x5", "SwordBronze x1" }, part => Assert.Contains(part, window));
        Assert.Contains("put 0 Stone (5 refused", h.Do("put Stone 5"));
        // The inventory keeps everything that stayed out: 5 of the 20 Wood, plus the OldKey and
        // all the Stone.
        Assert.Contains("inventory: Wood x5, OldKey x1, Stone x5", h.Do("wait 0.3") + h.Do("inv"));

        // The stash file is read back through StashFile.TryRead and counted by shared name: stored
        // kinds have their amounts and the refused kinds are 0.
        StashModel onDisk = ReadStash(dir).Model;
        Assert.Equal(new[] { 15, 5, 1, 0, 0 }, new[] { "$item_wood", "$item_copperore", "$item_sword_bronze", "$item_stone", "$item_questkey" }.Select(onDisk.CountByShared));
    }

    /// <summary>
    /// Checks withdrawals: the items go to the player, and the server's mailbox keeps each one
    /// until the character save confirms it.
    /// </summary>
    [Fact]
    public void Job06_Withdraw_ItemsAreThePlayers_MailboxHoldsThemUntilTheCharacterSaves()
    {
        using var h = InProcessHost.Listen();
        // Automatic saving is off, so the withdrawal stays in the mailbox until the explicit save
        // below.
        h.Do("config General SaveCharacterAfterStashChange false");
        Stored(h, "Wood", 20);
        Assert.Contains("take 5 Wood", h.Do("take Wood 5"));
        Assert.Contains("Astrid: took 5 $item_wood.", h.Do("wait 0.3"));
        Assert.Contains("inventory: Wood x5", h.Do("inv"));
        Assert.Contains("window 8x4: Wood x15", h.Do("window"));
        // The server lists player 1001's withdrawal as unconfirmed while that player is still
        // connected.
        Assert.Contains("player 1001 (connected): 1 pending withdrawal(s), 5 item(s)", h.Do("teamstash mailbox"));
        // The character save reports the withdrawal mark, which clears the mailbox. The stash
        // still holds 15, so confirming does not put items back.
        h.Do("save");
        h.Do("wait 0.3");
        Assert.Contains("No unconfirmed withdrawals.", h.Do("teamstash mailbox"));
        Assert.Equal(15, TeamStashControl.ItemCount("$item_wood"));
    }

    /// <summary>
    /// Checks the single lease: only one player holds the stash at a time, others are told who
    /// holds it, and the lease ends on close, timeout or disconnect.
    /// </summary>
    [Fact]
    public void Job07_OneHolderAtATime_OthersAreTold_LeaseEndsOnCloseTimeoutAndDisconnect()
    {
        using var h = InProcessHost.Listen();
        using var bjorn = Client(h, "Bjorn", 1002);
        Entered(bjorn);
        Assert.Contains("window 8x4", bjorn.Do("use workbench alt", "window"));
        // The host's player is refused while the client holds the lease, with a message naming the
        // holder.
        Assert.Contains("[Message Center] The team stash is in use by Bjorn.", h.Do("use workbench alt"));

        bjorn.Do("close");
        // Closing frees the lease on the server. The test waits for that, since the close travels
        // over the network.
        bjorn.Until(() => TeamStashControl.HeldBy == "");
        h.Do("use workbench alt");
        Assert.Equal("Astrid", TeamStashControl.HeldBy);
        Assert.Contains("The team stash is in use by Astrid.", bjorn.Do("use workbench alt"));

        // No heartbeat for 30 s: the server ends the lease and closes the window.
        Assert.Contains("The team stash closed: you were away too long.", h.Do("skip 31") + h.Do("wait 0.3"));
        Assert.Contains("window: none", h.Do("window"));
        Assert.Contains("window 8x4", bjorn.Do("use workbench alt", "window"));
        Assert.Equal("Bjorn", TeamStashControl.HeldBy);

        // Killing the client process ends its lease through the disconnect, without any close.
        bjorn.P.Kill();
        bjorn.Until(() => TeamStashControl.HeldBy == "");
        h.Do("use workbench alt");
        Assert.Contains("window 8x4", h.Do("window"));
    }

    /// <summary>
    /// Checks that the stash file survives a restart, that a damaged file is moved aside, and that
    /// the stash stays shut if the move fails.
    /// </summary>
    [Fact]
    public void Job08_Persistence_StashIsThereAfterARestart_DamagedFileMovedAside_OrStashStaysShut()
    {
        string dir = Where.NewDir();
        // The port is kept so the restart below uses a known, free address.
        int port = Where.FreePort();
        using (var h = InProcessHost.Listen(dir))
        {
            // Disposing the host after the deposit leaves the world's stash file on disk.
            Stored(h, "Wood", 15);
        }
        Assert.True(File.Exists(StashFile(dir)));
        // A separate process loads the same folder and logs how many kinds and items it found.
        using (var again = new Remote(HostProcess.Server(port, dir, "--name", "Astrid", "--id", "1001")))
        {
            Assert.Contains("window 8x4: Wood x15", again.Do("use workbench alt", "window"));
            Assert.Contains("Loaded the team stash for world 'Midgard': 1 kinds of item, 15 items", again.Output);
        }

        // Overwriting the stash file with text it cannot parse makes it damaged.
        File.WriteAllText(StashFile(dir), "not a stash");
        using (var h = InProcessHost.Listen(dir))
        {
            h.Do("wait 0.2");
            Assert.Contains("is damaged", h.Output);
            Assert.Contains("and the world starts with an empty stash", h.Output);
            h.Do("use workbench alt");
            Assert.Contains("window 8x4: empty", h.Do("window"));
        }
        // Exactly one moved copy exists, named with a ".damaged-" suffix.
        Assert.Single(Directory.GetFiles(Path.GetDirectoryName(StashFile(dir)), "Midgard.stash.damaged-*"));

        // Where the damaged file would be moved to is taken: it stays, and so does the stash's door.
        File.WriteAllText(StashFile(dir), "not a stash");
        // Creates a directory at every name from 2 s before to 59 s after now, in yyyyMMddHHmmss
        // form. The move target is then taken at whichever second the host tries it, as long as
        // the host starts within that span.
        for (int s = -2; s < 60; s++)
        {
            string movedTo = StashFile(dir) + ".damaged-" + DateTime.UtcNow.AddSeconds(s).ToString("yyyyMMddHHmmss");
            if (!File.Exists(movedTo)) Directory.CreateDirectory(movedTo);
        }
        using (var h = InProcessHost.Listen(dir))
        {
            h.Do("wait 0.2");
            // When the move fails, the file is left exactly as it was and no window opens.
            Assert.Contains("It could not be moved, so the stash stays shut until it is fixed.", h.Output);
            h.Do("use workbench alt");
            Assert.Contains("window: none", h.Do("window"));
        }
        Assert.Equal("not a stash", File.ReadAllText(StashFile(dir)));
    }

    /// <summary>
    /// Checks settling when a character connects: an applied deposit is cleared, an unsent deposit
    /// is given back, and a withdrawal that was never saved goes back to the stash.
    /// </summary>
    [Fact]
    public void Job09_SettlingOnConnect_AppliedDepositCleared_UnappliedGivenBack_UnsavedWithdrawalReturned()
    {
        using var h = InProcessHost.Listen();
        h.Do("config General SaveCharacterAfterStashChange false");
        Stored(h, "Wood", 20);
        // This makes withdrawal 1 (5 Wood) on the server, and it stays in the mailbox because
        // automatic saving is off.
        h.Do("take Wood 5");
        h.Do("wait 0.3");
        h.Do("close");

        // The character as its last save had it: deposit 1 (applied) and 2 (never sent) unsettled, withdrawal 1 not on it.
        Player player = Player.m_localPlayer;
        long world = CharacterStore.WorldId;
        CharacterStore.SetLastWithdrawal(player, world, 0);
        CharacterStore.WriteDeposits(player, world, new List<PendingDeposit>
        {
            new PendingDeposit(1, new List<StashEntry> { Entry("Wood", 20) }),
            new PendingDeposit(2, new List<StashEntry> { Entry("Stone", 7) }),
        });
        // The reconnect settles the records. The 5 Wood go back to the stash (15 becomes 20), the
        // 7 Stone return to the inventory, and both the pending list and the mailbox end empty.
        Assert.True(TeamStashControl.SimulateReconnect());
        string said = h.Do("wait 0.3");
        Assert.Contains("[Message Center] The team stash took back 5 item(s) you did not receive.", said);
        Assert.Contains("inventory: Wood x5, Stone x7", h.Do("inv"));
        Assert.Contains("No unsettled deposits on this character.", h.Do("teamstash pending"));
        Assert.Equal(20, TeamStashControl.ItemCount("$item_wood"));
        Assert.Equal(0, TeamStashControl.MailboxCountOnServer);
    }

    /// <summary>
    /// Checks that a killed client's unconfirmed withdrawals return to the stash after
    /// UnclaimedReturnMinutes, and that a later save showing them is logged as items existing
    /// twice.
    /// </summary>
    [Fact]
    public void Job10_UnclaimedReturn_WithdrawalsOfAKilledClientGoBackAfterTheMinutes_SavedOnesAreLoggedAsTwice()
    {
        string hostDir = Where.NewDir(), bjornDir = Where.NewDir();
        using var h = InProcessHost.Listen(hostDir);
        using (var bjorn = Client(h, "Bjorn", 1002, bjornDir))
        {
            Entered(bjorn);
            // The client deposits 20 and takes 5 with saving off, so the withdrawal is never
            // confirmed.
            bjorn.Do("config General SaveCharacterAfterStashChange false", "give Wood 20", "use workbench alt", "put Wood 20", "wait 0.3", "take Wood 5");
            bjorn.Until(() => h.Output.Contains("Bjorn: took 5 $item_wood."));
            bjorn.P.Kill();
            // After the kill, the mailbox lists player 1002 as away.
            bjorn.Until(() => h.Do("teamstash mailbox").Contains("player 1002 (away): 1 pending withdrawal(s), 5 item(s)"));
        }
        // 1700 skipped seconds is not enough, but 120 more (1820 in all) is: the return falls
        // between the two. The 1.2 s waits let the timer run.
        Assert.DoesNotContain("Returned", h.Do("skip 1700") + h.Do("wait 1.2"));
        Assert.Contains("Returned 5 item(s) from 1 unconfirmed withdrawal(s) of player 1002 to the stash (Timer)", h.Do("skip 120") + h.Do("wait 1.2"));
        Assert.Equal(20, TeamStashControl.ItemCount("$item_wood"));

        // Its character did save withdrawal 1 before it died: the items now exist twice.
        SaveCharacterWithMark(bjornDir, "Bjorn", WorldIdIn(hostDir), 1);
        using var back = Client(h, "Bjorn", 1002, bjornDir);
        back.Until(() => h.Output.Contains("The items now exist twice: 5 $item_wood"));
    }

    /// <summary>
    /// Checks the console: usage text, the host-only mailbox commands that need confirm, and a
    /// pending reclaim allowed only once the server no longer keeps a stash.
    /// </summary>
    [Fact]
    public void Job11_Console_UsageMailboxReturnAndPendingReclaim()
    {
        int port = Where.FreePort();
        string serverDir = Where.NewDir(), bjornDir = Where.NewDir();
        // The client runs in this process and the server runs as its own process on the chosen
        // port.
        string[] bjornArgs = { "--connect", "127.0.0.1:" + port, "--name", "Bjorn", "--id", "1002", "--dir", bjornDir };
        using (var server = new Remote(HostProcess.Server(port, serverDir, "--batchmode")))
        using (var b = server.P.WaitFor("listening") ? new InProcessHost(bjornArgs) : null)
        {
            // Runs client frames until the player exists and the settings have synced.
            server.Until(() => { b.Do("wait 0.05"); return Player.m_localPlayer != null && TeamStashControl.Synced; });
            Assert.Contains("Usage: teamstash mailbox | teamstash mailbox return <player id> confirm", b.Do("teamstash"));
            // A client cannot read the mailbox: only the host or server can.
            Assert.Contains("Only the host or server can use this.", b.Do("teamstash mailbox"));

            b.Do("config General SaveCharacterAfterStashChange false");
            b.Do("give Wood 20");
            b.Do("use workbench alt");
            b.Do("put Wood 20");
            b.Do("wait 0.3");
            b.Do("take Wood 5");
            b.Do("wait 0.3");
            Assert.Contains("player 1002 (connected): 1 pending withdrawal(s), 5 item(s)", server.Do("teamstash mailbox"));
            // Without "confirm" only a warning is printed, and the withdrawal is still listed.
            Assert.Contains("Only if that player is never coming back.", server.Do("teamstash mailbox return 1002"));
            Assert.Contains("player 1002", server.Do("teamstash mailbox"));
            Assert.Contains("Returned to the stash.", server.Do("teamstash mailbox return 1002 confirm"));
            Assert.Contains("No unconfirmed withdrawals.", server.Do("teamstash mailbox"));
            Assert.Contains("operator returned the unconfirmed withdrawals of player 1002", server.Output);

            // Puts an unsettled deposit 7 onto the client's character directly.
            CharacterStore.WriteDeposits(Player.m_localPlayer, CharacterStore.WorldId,
                new List<PendingDeposit> { new PendingDeposit(7, new List<StashEntry> { Entry("Stone", 3) }) });
            Assert.Contains("deposit 7: 3 Stone", b.Do("teamstash pending"));
            Assert.Contains("Only if that server is gone for good.", b.Do("teamstash pending reclaim"));
            // Reclaiming is refused while the connected server keeps the team stash.
            Assert.Contains("Not now: you are connected to a server that keeps the team stash.", b.Do("teamstash pending reclaim confirm"));
            // Killing the server ends the client's session. The wait runs until the client host
            // reports Ended.
            server.P.Kill();
            server.Until(() => { b.Do("wait 0.05"); return b.Host.Ended; });
        }
        // The same world, its server now without the stash: the deposit comes back on request.
        using (var server = new Remote(HostProcess.Server(port, serverDir, "--batchmode", "--no-mods")))
        using (var b = server.P.WaitFor("listening") ? new InProcessHost(bjornArgs) : null)
        {
            server.Until(() => { b.Do("wait 0.05"); return Player.m_localPlayer != null; });
            Assert.Contains("deposit 7: 3 Stone", b.Do("teamstash pending"));
            Assert.Contains("Gave back 1 deposit(s) to your inventory.", b.Do("teamstash pending reclaim confirm"));
            Assert.Contains("Stone x3", b.Do("inv"));
        }
    }

    /// <summary>
    /// Checks owed items: whatever does not fit in the inventory is recorded and handed over once
    /// there is room.
    /// </summary>
    [Fact]
    public void Job12_OwedItems_WhatDoesNotFitIsRecordedAndHandedOverOnceThereIsRoom()
    {
        using var h = InProcessHost.Listen();
        Stored(h, "Wood", 50);
        // 1600 Stone fill the inventory, so all 20 withdrawn Wood become owed.
        h.Do("give Stone 1600");
        Assert.True(TeamStashControl.Withdraw("$item_wood", 20));
        Assert.Contains("Your inventory is full: the rest is waiting for room", h.Do("wait 0.3"));
        Assert.Contains("inventory: Stone x1600", h.Do("inv"));
        Assert.Contains("owed to you, waiting for room: 20 Wood", h.Do("teamstash pending"));

        // Depositing 50 Stone frees space, leaving 1550. Within the 1.2 s wait the owed Wood is
        // handed over and the owed line disappears.
        h.Do("put Stone 50");
        h.Do("wait 1.2");
        Assert.Contains("inventory: Stone x1550, Wood x20", h.Do("inv"));
        Assert.DoesNotContain("owed", h.Do("teamstash pending"));
    }

    /// <summary>
    /// Checks save timing: a character save about 1.5 s after a stash change, and at most one save
    /// in any 10 seconds.
    /// </summary>
    [Fact]
    public void Job13_CharacterSave_AboutASecondAndAHalfAfterAChange_AtMostOnceInTenSeconds_MarkReported()
    {
        using var h = InProcessHost.Listen();
        h.Do("give Wood 50");
        h.Do("use workbench alt");
        h.Do("put Wood 50");
        // No save within 0.5 s of the deposit, but a save by 2.0 s.
        Assert.DoesNotContain("Saved the character", h.Do("wait 0.5"));
        Assert.Contains("Saved the character Astrid.", h.Do("wait 1.5"));

        // The withdrawal comes about 2 s after the first save. The next 3 s bring no save because
        // of the 10 s spacing, and the skip of 7 moves past it. That save confirms withdrawal #1
        // and empties the mailbox.
        h.Do("take Wood 5");
        Assert.DoesNotContain("Saved the character", h.Do("wait 3"));
        Assert.Contains("player 1001 (connected): 1 pending withdrawal(s), 5 item(s): #1: 5 $item_wood", h.Do("teamstash mailbox"));
        Assert.Contains("Saved the character Astrid.", h.Do("skip 7") + h.Do("wait 0.2"));
        Assert.Contains("No unconfirmed withdrawals.", h.Do("teamstash mailbox"));
    }

    /// <summary>
    /// Checks that TeamStashControl reads and drives the stash of the running in-process host.
    /// </summary>
    [Fact]
    public void Job14_TeamStashControl_AnswersFromARunningHost()
    {
        using var h = InProcessHost.Listen();
        h.Do("give Wood 50");
        h.Do("wait 0.2");
        Assert.True(TeamStashControl.Synced);
        Assert.True(TeamStashControl.Open());
        h.Do("wait 0.3");
        Assert.True(TeamStashControl.IsOpen);
        Assert.Equal("Astrid", TeamStashControl.HeldBy);

        // A deposit is queued as one operation and one pending deposit until the server answers.
        // After that both are 0 and 30 Wood are stored.
        Assert.True(TeamStashControl.Deposit("Wood", 30));
        Assert.Equal((1, 1), (TeamStashControl.PendingOps, TeamStashControl.PendingDeposits));
        h.Do("wait 0.3");
        Assert.Equal((0, 0, 30), (TeamStashControl.PendingOps, TeamStashControl.PendingDeposits, TeamStashControl.ItemCount("$item_wood")));
        // OldKey is refused here as well, so Deposit returns false.
        Assert.False(TeamStashControl.Deposit("OldKey", 1));

        Assert.True(TeamStashControl.Withdraw("$item_wood", 4));
        h.Do("wait 0.3");
        // Withdrawing 4 sets LastWithdrawal to 1, puts one entry in the mailbox and leaves 26 in
        // the stash. A request for 400 is more than is stored and is refused.
        Assert.Equal((1, 1L, 26), (TeamStashControl.MailboxCountOnServer, TeamStashControl.LastWithdrawal, TeamStashControl.ItemCount("$item_wood")));
        Assert.Contains("window 8x4: Wood x26", h.Do("window"));
        Assert.False(TeamStashControl.Withdraw("$item_wood", 400));

        h.Do("skip 31");
        // After the heartbeat timeout the window is closed, nobody holds the lease, and LastError
        // carries the message the player saw.
        Assert.Equal((false, "", "The team stash closed: you were away too long."), (TeamStashControl.IsOpen, TeamStashControl.HeldBy, TeamStashControl.LastError));
        Assert.True(TeamStashControl.Open());
        h.Do("wait 0.3");
        // Opening again succeeds and clears LastError.
        Assert.Equal((true, ""), (TeamStashControl.IsOpen, TeamStashControl.LastError));
        TeamStashControl.Close();
        h.Do("wait 0.3");
        // After Close, nobody holds the lease and the mailbox count is 0.
        Assert.Equal((false, "", 0), (TeamStashControl.IsOpen, TeamStashControl.HeldBy, TeamStashControl.MailboxCountOnServer));
        Assert.True(TeamStashControl.SimulateReconnect());
        h.Do("wait 0.3");
        Assert.True(TeamStashControl.Synced);
    }

    /// <summary>
    /// Checks that leaving the world ends the session quietly, resets the client and host alike,
    /// and lets the next world start clean.
    /// </summary>
    [Fact]
    public void Job15_LeavingTheWorld_QuitEndsTheSessionSilently_ResetsBothRoles_NextWorldStartsClean()
    {
        string dir = Where.NewDir();
        using (var h = InProcessHost.Listen(dir))
        {
            using var bjorn = Client(h, "Bjorn", 1002);
            Entered(bjorn);
            bjorn.Do("give Wood 5", "use workbench alt", "put Wood 5");
            bjorn.Until(() => h.Output.Contains("Bjorn: stored 5 Wood."));
            // The client quits. The server frees its lease, and the client shows no message-center
            // line.
            bjorn.P.Send("quit");
            bjorn.Until(() => bjorn.Output.Contains("[Host] Quit.") && TeamStashControl.HeldBy == "");
            Assert.DoesNotContain("[Message", bjorn.Output);

            h.Do("use workbench alt");
            Assert.Equal("Astrid", TeamStashControl.HeldBy);
            // Quitting the host resets the static state: nobody holds the lease, nothing is
            // synced, no operations are pending and no items are counted.
            string left = h.Do("quit");
            Assert.DoesNotContain("[Message", left);
            Assert.Equal(("", false, 0, 0), (TeamStashControl.HeldBy, TeamStashControl.Synced, TeamStashControl.PendingOps, TeamStashControl.ItemCount("$item_wood")));
        }
        // A new host on the same folder numbers its leases from 1 again and still has the client's
        // 5 Wood from disk.
        using (var h = InProcessHost.Listen(dir))
        {
            Assert.Contains("Astrid opened the team stash (lease 1).", h.Do("use workbench alt"));
            Assert.Contains("window 8x4: Wood x5", h.Do("window"));
        }
    }
}
