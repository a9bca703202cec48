/*
 * Tests for the stash model's rules and the stash file's byte format and storage. StashModelRules
 * builds models through TryRestore and drives TryApply through helpers that default the validator
 * to identity and fake the mail line count and the per-key mail amount. StashFileRules builds the
 * same data in two insertion orders to check the bytes, reads damaged or out-of-bounds bytes back,
 * and exercises load and save against a temporary directory.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace PeldeBex.TeamStash.Tests;

public class StashModelRules
{
    /// <summary>
    /// Stack defaults to 50, so the slot arithmetic in the capacity tests assumes 50 items per
    /// slot.
    /// </summary>
    static StashEntry E(string key, int count, int stack = 50) => WireRules.E(key, count, stack);
    /// <summary>
    /// Identity validator, so Apply stores exactly the entries it is sent unless a test passes its
    /// own.
    /// </summary>
    static readonly Func<StashEntry, StashEntry> Same = e => e;

    /// <summary>
    /// Asserting the restore here fails a test at setup instead of later on a null model. It is
    /// internal so StashFileRules can reuse it.
    /// </summary>
    internal static StashModel Model(params StashEntry[] entries)
    {
        Assert.True(StashModel.TryRestore(entries, out var m, out _));
        return m;
    }

    /// <summary>
    /// The mail-amount lookup ignores its key and returns mailOfKey for every item, and the taken
    /// output is discarded.
    /// </summary>
    static Reject Apply(StashModel m, ItemRef[] removes, StashEntry[] adds, int capacity = 32, Func<StashEntry, StashEntry> validate = null,
        int mailLines = 0, long mailOfKey = 0) =>
        m.TryApply(removes, adds, capacity, validate ?? Same, out _, mailLines, _ => mailOfKey);

    /// <summary>
    /// Renders entries in stored order as key:count. Restore sorts by key, so the string is
    /// deterministic.
    /// </summary>
    static string Dump(StashModel m) => string.Join(",", m.Entries.Select(e => e.Key + ":" + e.Count));

    [Fact]
    public void Refused_adds_and_removes_leave_the_model_unchanged()
    {
        var m = Model(E("a", 5));
        // A validator returning null refuses the whole call, and the remove of a:2 in the same
        // call is not applied either, as the final Dump shows.
        Assert.Equal(Reject.Invalid, Apply(m, new[] { new ItemRef("a", 2) }, new[] { E("b", 1) }, validate: _ => null));
        Assert.Equal(Reject.Invalid, Apply(m, new ItemRef[0], new[] { E("b", 0) }));
        // Counts above 1,000,000 are refused, as are a stack of 0, a remove of 0 and an empty key
        // below.
        Assert.Equal(Reject.Invalid, Apply(m, new ItemRef[0], new[] { E("b", 1_000_001) }));
        Assert.Equal(Reject.Invalid, Apply(m, new ItemRef[0], new[] { E("b", 1, 0) }));
        Assert.Equal(Reject.Invalid, Apply(m, new[] { new ItemRef("a", 0) }, new StashEntry[0]));
        Assert.Equal(Reject.Invalid, Apply(m, new[] { new ItemRef("", 1) }, new StashEntry[0]));
        Assert.Equal("a:5", Dump(m));
        // The validated entry is the one stored, not the one sent.
        Assert.Equal(Reject.None, Apply(m, new ItemRef[0], new[] { E("b", 3, 1) }, validate: e => E("b", e.Count, 20)));
        Assert.Equal(20, m.Entries.Single(e => e.Key == "b").MaxStack);
    }

    [Fact]
    public void Removes_take_only_what_is_held()
    {
        var m = Model(E("a", 5), E("c", 9));
        // Each remove is capped at what is held: a takes 5 of the 8 asked, the missing b takes
        // nothing, and c takes 4 of 9. The emptied a then drops out of the model.
        Assert.Equal(Reject.None, m.TryApply(new[] { new ItemRef("a", 8), new ItemRef("b", 3), new ItemRef("c", 4) }, new StashEntry[0], 32, Same, out var taken, 0, _ => 0));
        Assert.Equal("a:5,c:4", string.Join(",", taken.Select(e => e.Key + ":" + e.Count)));
        Assert.Equal("c:5", Dump(m));
    }

    [Fact]
    public void A_smaller_stash_keeps_what_it_holds_takes_nothing_new_and_still_gives()
    {
        // 120 at stack 50 needs ceil(120/50) = 3 slots, already over a capacity of 2.
        var m = Model(E("a", 120)); // 3 slots at stack 50
        Assert.Equal(Reject.Full, Apply(m, new ItemRef[0], new[] { E("b", 1) }, capacity: 2));
        // An equal remove and add is still refused while over capacity.
        Assert.Equal(Reject.Full, Apply(m, new[] { new ItemRef("a", 5) }, new[] { E("a", 5) }, capacity: 2));
        Assert.Equal("a:120", Dump(m));
        // A remove alone passes even though 110 still needs 3 slots.
        Assert.Equal(Reject.None, Apply(m, new[] { new ItemRef("a", 10) }, new StashEntry[0], capacity: 2));
        // 110 + 40 = 150 fills exactly 3 slots, and the next single item would need a fourth.
        Assert.Equal(Reject.None, Apply(m, new ItemRef[0], new[] { E("a", 40) }, capacity: 3));
        Assert.Equal(Reject.Full, Apply(m, new ItemRef[0], new[] { E("a", 1) }, capacity: 3));
        Assert.Equal("a:150", Dump(m));
    }

    [Fact]
    public void Adds_count_the_mail_and_what_the_removes_took_against_the_bounds()
    {
        var m = Model(E("a", 999_995));
        // The remove is not credited back: 999,995 + 6 = 1,000,001 exceeds the per-item bound.
        Assert.Equal(Reject.Full, Apply(m, new[] { new ItemRef("a", 5) }, new[] { E("a", 6) }, capacity: 100_000));
        // Mail counts toward the bound: 999,990 + 11 is over, while + 10 lands exactly on
        // 1,000,000 and passes.
        Assert.Equal(Reject.Full, Apply(m, new ItemRef[0], new[] { E("b", 11) }, capacity: 100_000, mailOfKey: 999_990));
        Assert.Equal(Reject.None, Apply(m, new ItemRef[0], new[] { E("b", 10) }, capacity: 100_000, mailOfKey: 999_990));
        // kinds plus mail lines: 2 kinds now, a third with 1022 lines is one over 1024.
        Assert.Equal(Reject.Full, Apply(m, new ItemRef[0], new[] { E("c", 1) }, capacity: 100_000, mailLines: 1022));
        // 2 kinds + 1 new + 1021 mail lines = 1024, exactly at the limit.
        Assert.Equal(Reject.None, Apply(m, new ItemRef[0], new[] { E("c", 1) }, capacity: 100_000, mailLines: 1021));
        // A pure remove is accepted despite capacity 1 and 5000 mail lines.
        Assert.Equal(Reject.None, Apply(m, new[] { new ItemRef("c", 1) }, new StashEntry[0], capacity: 1, mailLines: 5000));
        Assert.Equal("a:999995,b:10", Dump(m));
    }

    [Fact]
    public void Restore_sorts_by_key_and_refuses_each_broken_entry()
    {
        Assert.Equal("a:1,b:2", Dump(Model(E("b", 2), E("a", 1))));
        byte[] d = { 1 };
        // One broken entry per case: null, empty key, each null string field, an empty byte array,
        // count 0, count over the bound and stack 0.
        var bad = new[] { null, new("", "n", "s", d, 1, 1), new("k", null, "s", d, 1, 1), new("k", "n", null, d, 1, 1),
            new StashEntry("k", "n", "s", new byte[0], 1, 1), E("k", 0), E("k", 1_000_001), E("k", 1, 0) };
        foreach (var e in bad) Assert.False(StashModel.TryRestore(new[] { E("a", 1), e }, out _, out _));
        Assert.False(StashModel.TryRestore(new[] { E("a", 1), E("a", 2) }, out _, out var why));
        Assert.Contains("repeats", why);
        // 1024 distinct kinds restore and 1025 do not.
        Assert.True(StashModel.TryRestore(Enumerable.Range(0, 1024).Select(i => E("k" + i, 1)), out _, out _));
        Assert.False(StashModel.TryRestore(Enumerable.Range(0, 1025).Select(i => E("k" + i, 1)), out _, out _));
    }
}

public class StashFileRules
{
    static StashEntry E(string key, int count) => WireRules.E(key, count);

    /// <summary>
    /// When reversed, the players' record order and the mail insertion order are flipped, so equal
    /// bytes prove the serializer orders them itself.
    /// </summary>
    static StashData Sample(bool reversed)
    {
        var d = new StashData(StashModelRules.Model(E("wood", 40), E("stone", 7)));
        var players = new long[] { 1002, 1001 };
        if (reversed) Array.Reverse(players);
        foreach (long p in players)
        {
            var r = d.Record(p);
            r.LastWithdrawal = p - 990;
            r.MarkApplied(3); r.MarkApplied(5);
        }
        var mail = new List<(long, long)> { (1001, 3), (1002, 1), (1001, 1) };
        if (reversed) mail.Reverse();
        // The mail number doubles as the wood count in each mail, which also carries ore.
        foreach (var (p, n) in mail) d.AddMail(p, n, new() { E("wood", (int)n), E("ore", 2) });
        return d;
    }

    [Fact]
    public void The_same_data_gives_the_same_bytes_and_reads_back()
    {
        byte[] bytes = StashFile.Serialize(Sample(false));
        Assert.Equal(bytes, StashFile.Serialize(Sample(true)));
        Assert.True(StashFile.TryRead(bytes, out var back, out _));
        Assert.Equal(bytes, StashFile.Serialize(back));
        Assert.Equal(new long[] { 3, 5 }, back.Find(1001).Applied);
        // Mail reads back ordered by player, then by number.
        Assert.Equal("1001/1 1001/3 1002/1", string.Join(" ", back.Mail.Select(m => m.Player + "/" + m.Number)));
    }

    [Fact]
    public void Damaged_bytes_and_data_beyond_the_bounds_are_refused()
    {
        byte[] bytes = StashFile.Serialize(Sample(false));
        // A single flipped bit must be refused with a non-empty reason.
        byte[] flipped = (byte[])bytes.Clone(); flipped[20] ^= 1;
        Assert.False(StashFile.TryRead(flipped, out _, out var why));
        Assert.False(string.IsNullOrEmpty(why));
        // Both a truncated file and one with a trailing byte are refused.
        Assert.False(StashFile.TryRead(bytes.Take(bytes.Length - 1).ToArray(), out _, out _));
        Assert.False(StashFile.TryRead(bytes.Concat(new byte[] { 0 }).ToArray(), out _, out _));
        byte[] version = (byte[])bytes.Clone(); version[8] = 2;
        Assert.False(StashFile.TryRead(version, out _, out _));

        // Hashed correctly but beyond what the server keeps to.
        var tooMany = Sample(false); tooMany.AddMail(1003, 1, new() { E("wood", 999_970) });
        Assert.False(StashFile.TryRead(StashFile.Serialize(tooMany), out _, out why));
        Assert.Contains("of one item", why);
        // 2 kinds + 6 existing mail lines + 1020 new lines = 1028, over 1024.
        var lines = Sample(false); lines.AddMail(1003, 1, Enumerable.Range(0, 1020).Select(i => E("x" + i, 1)).ToList());
        Assert.False(StashFile.TryRead(StashFile.Serialize(lines), out _, out _));
        // The 31 numbers are added on top of the two already marked.
        var applied = Sample(false); applied.Find(1001).Applied.AddRange(Enumerable.Range(10, 31).Select(i => (long)i));
        Assert.False(StashFile.TryRead(StashFile.Serialize(applied), out _, out _));
        var unnumbered = Sample(false); unnumbered.AddMail(1003, 0, new() { E("wood", 1) });
        Assert.False(StashFile.TryRead(StashFile.Serialize(unnumbered), out _, out _));
    }

    [Fact]
    public void Load_tells_missing_from_damaged_and_moves_a_damaged_file_aside()
    {
        string dir = Where.NewDir();
        // A name containing a space and ".." still yields a path directly inside dir.
        string path = StashFileStorage.PathFor(dir, "Mid gard/..");
        Assert.Equal(dir, Path.GetDirectoryName(path));
        Assert.Equal(LoadStatus.Missing, StashFileStorage.Load(path, "20240101000000").Status);

        // Save returns null when it succeeds.
        Assert.Null(StashFileStorage.Save(path, StashFile.Serialize(Sample(false))));
        var ok = StashFileStorage.Load(path, "20240101000000");
        Assert.Equal(LoadStatus.Ok, ok.Status);
        Assert.Equal(40, ok.Model.CountOf("wood"));

        File.WriteAllText(path, "not a stash");
        var bad = StashFileStorage.Load(path, "20240101000000");
        Assert.Equal(LoadStatus.Corrupt, bad.Status);
        // The damaged file is renamed with the stamp passed to Load, and its contents are kept.
        Assert.Equal(path + ".damaged-20240101000000", bad.MovedTo);
        Assert.False(File.Exists(path));
        Assert.Equal("not a stash", File.ReadAllText(bad.MovedTo));
        Assert.NotNull(bad.Error);
        Directory.Delete(dir, true);
    }
}
