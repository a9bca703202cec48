/*
 * Covers the server side. Reconciler turns before and after counts of the window and the player's
 * inventory into credited withdrawals and deposits. LeaseManager hands out one window lease at a
 * time with a timeout, and RateLimiter keeps a token bucket per key. StashServer answers hello,
 * acquire, operation and release packets and a timer tick. StashServerRules runs it with a
 * recorded send function and a clock the tests move by hand; sender n verifies as player n+1000,
 * and unclaimed mail is returned after one minute.
 */
using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace PeldeBex.TeamStash.Tests;

public class ReconcilerRules
{
    /// <summary>
    /// A count of 0 leaves the key out of the map instead of storing 0.
    /// </summary>
    static Dictionary<string, int> M(int n) => n == 0 ? new() : new() { ["k"] = n };

    [Theory]
    [InlineData(0, 5, 3, 0, 3, 0, true)]   // window down 5, inventory up 3
    [InlineData(0, 5, 8, 0, 5, 0, false)]  // up more than the window gave
    [InlineData(0, 5, 0, 2, 0, 0, true)]   // inventory fell
    [InlineData(4, 0, 0, 6, 0, 4, false)]  // window up 4, inventory down 6
    [InlineData(4, 0, 0, 1, 0, 1, true)]
    [InlineData(4, 0, 9, 5, 0, 0, true)]   // inventory rose
    [InlineData(3, 3, 10, 0, 0, 0, false)] // window untouched
    public void Counts_are_matched_against_the_inventory(int wNow, int wBase, int pNow, int pBase, int withdrawn, int deposited, bool anomaly)
    {
        // The arguments are window now, window before, inventory now and inventory before. Only
        // the smaller of the window's change and the opposite inventory change is credited, and
        // Anomaly is set when the inventory backs less than the window moved.
        var d = Reconciler.Compute(M(wNow), M(wBase), M(pNow), M(pBase));
        Assert.Equal(withdrawn, d.Withdrawn.GetValueOrDefault("k"));
        Assert.Equal(deposited, d.Deposited.GetValueOrDefault("k"));
        Assert.Equal(anomaly, d.Anomaly);
    }

    [Fact]
    public void Only_keys_the_window_saw_count_each_on_its_own()
    {
        // For a, the window goes from 5 to 2 and the inventory from 0 to 3, giving withdrawn 3.
        // For b, the window goes from 1 to 6 and the inventory from 5 to 0, giving deposited 5. x
        // and y never appear in the window and are ignored.
        var d = Reconciler.Compute(new Dictionary<string, int> { ["a"] = 2, ["b"] = 6 }, new Dictionary<string, int> { ["a"] = 5, ["b"] = 1 },
            new Dictionary<string, int> { ["a"] = 3, ["x"] = 50 }, new Dictionary<string, int> { ["b"] = 5, ["y"] = 9 });
        Assert.Equal(new Dictionary<string, int> { ["a"] = 3 }, d.Withdrawn);
        Assert.Equal(new Dictionary<string, int> { ["b"] = 5 }, d.Deposited);
        Assert.False(d.Anomaly);
    }
}

public class LeaseManagerRules
{
    [Fact]
    public void A_lease_is_live_at_exactly_the_timeout_and_stale_after()
    {
        // 30 is the timeout, in the same units as the times passed below.
        var m = new LeaseManager(30);
        var l = m.Acquire(1, "A", 100).Lease;
        // Acquired at 100, the lease still matches at 130 and no longer matches at 130.1.
        Assert.Same(l, m.Check(1, l.Id, 130));
        Assert.Null(m.Check(1, l.Id, 130.1));
        Assert.Same(l, m.Current); // a stale check leaves it in place
        // Expire uses the same boundary, so at 130 it removes nothing.
        Assert.Null(m.Expire(130));
        // Touch renews the deadline to 160, 30 after the touch.
        Assert.Same(l, m.Touch(1, l.Id, 130));
        Assert.Same(l, m.Check(1, l.Id, 160));
        // A touch after the deadline fails and does not revive the lease; Expire then returns it
        // and clears Current.
        Assert.Null(m.Touch(1, l.Id, 160.1));
        Assert.Same(l, m.Expire(160.1));
        Assert.Null(m.Current);
    }

    [Fact]
    public void Another_client_is_busy_until_the_lease_expires()
    {
        var m = new LeaseManager(30);
        var a = m.Acquire(1, "A", 100).Lease;
        // B asking at 130 is told who holds the lease, and no lease ends.
        var busy = m.Acquire(2, "B", 130);
        Assert.Equal(AcquireKind.Busy, busy.Kind);
        Assert.Same(a, busy.Lease);
        Assert.Null(busy.Ended);
        // From 130.1 the stale lease ends with Timeout and B gets a new id; a null holder name is
        // stored as empty.
        var got = m.Acquire(2, null, 130.1);
        Assert.Equal(AcquireKind.Granted, got.Kind);
        Assert.Same(a, got.Ended);
        Assert.Equal(CloseReason.Timeout, got.EndedReason);
        Assert.Equal("", got.Lease.HolderName);
        Assert.NotEqual(a.Id, got.Lease.Id);
    }

    [Fact]
    public void Asking_again_supersedes_the_own_lease_and_the_old_id_stops_matching()
    {
        var m = new LeaseManager(30);
        var first = m.Acquire(1, "A", 100).Lease;
        // The same client acquiring again ends its own lease with Superseded and gets a new one.
        var again = m.Acquire(1, "A", 110);
        Assert.Equal(AcquireKind.Granted, again.Kind);
        Assert.Same(first, again.Ended);
        Assert.Equal(CloseReason.Superseded, again.EndedReason);
        Assert.Null(m.Check(1, first.Id, 110));
        Assert.False(m.Release(1, first.Id));
    }

    [Fact]
    public void Release_needs_holder_and_id_and_disconnect_only_the_holder()
    {
        var m = new LeaseManager(30);
        var l = m.Acquire(1, "A", 100).Lease;
        // Release needs both the holder and the current id.
        Assert.False(m.Release(2, l.Id));
        Assert.False(m.Release(1, l.Id + 1));
        Assert.True(m.Release(1, l.Id));
        Assert.Null(m.Current);
        l = m.Acquire(1, "A", 200).Lease;
        // Only the holder's disconnect ends the lease, and it returns that lease.
        Assert.Null(m.Disconnect(2));
        Assert.Same(l, m.Disconnect(1));
        Assert.Null(m.Current);
    }
}

public class RateLimiterRules
{
    [Fact]
    public void A_new_key_has_its_burst_and_keys_are_separate()
    {
        // With burst 5 and rate 1, a new key starts full and key 2 has a bucket of its own.
        var r = new RateLimiter(5, 1);
        for (int i = 0; i < 5; i++) Assert.True(r.TryTake(1, 10));
        Assert.False(r.TryTake(1, 10));
        Assert.True(r.TryTake(2, 10));
    }

    [Fact]
    public void Tokens_refill_by_rate_up_to_the_burst_and_not_backwards()
    {
        var r = new RateLimiter(10, 2);
        for (int i = 0; i < 10; i++) r.TryTake(1, 0);
        // A time earlier than the last take adds nothing.
        Assert.False(r.TryTake(1, -5));
        // Three time units at rate 2 refill 6 tokens; by 100 the bucket is capped at the burst of
        // 10.
        Assert.Equal(6, Enumerable.Range(0, 20).Count(_ => r.TryTake(1, 3)));
        Assert.Equal(10, Enumerable.Range(0, 20).Count(_ => r.TryTake(1, 100)));
    }

    [Fact]
    public void Fractions_carry_over_a_refusal()
    {
        var r = new RateLimiter(1, 1);
        Assert.True(r.TryTake(1, 0));
        // At 0.5 the bucket holds 0.5 and the take is refused, but the half is kept: by 1.0 it
        // holds 1 and the take succeeds, and at 1.9 it holds only 0.9.
        Assert.False(r.TryTake(1, 0.5));
        Assert.True(r.TryTake(1, 1.0));
        Assert.False(r.TryTake(1, 1.9));
    }

    [Fact]
    public void At_max_keys_a_new_key_prunes_full_buckets_or_else_starts_over()
    {
        var r = new RateLimiter(2, 1);
        // Every key now holds 1 of its 2 tokens.
        for (long k = 0; k < RateLimiter.MaxKeys; k++) r.TryTake(k, 0);
        for (long k = 0; k < 128; k++) r.TryTake(k, 0); // these are empty, the rest at 1 of 2
        Assert.True(r.TryTake(999, 1)); // the rest are full again by now and go
        // The 128 emptied keys plus key 999 remain once the full buckets are pruned.
        Assert.Equal(129, r.Count);
        Assert.True(r.TryTake(5, 1));
        Assert.False(r.TryTake(5, 1)); // key 5 was kept with its 1 token, not reset to 2

        var s = new RateLimiter(2, 1);
        for (long k = 0; k < RateLimiter.MaxKeys; k++) s.TryTake(k, 0);
        // At 0.5 every bucket holds 1.5 and none is full, so the table is cleared and only key 999
        // remains.
        Assert.True(s.TryTake(999, 0.5));
        Assert.Equal(1, s.Count);
    }
}

public class StashServerRules
{
    readonly List<(long To, byte[] Data)> _sent = new();
    readonly List<string> _events = new();
    /// <summary>
    /// Sender n verifies only as player n+1000, and unclaimed mail is returned after one minute.
    /// </summary>
    readonly ServerOptions _o = new() { VerifyPlayer = (s, p) => p == s + 1000, UnclaimedReturnMinutes = () => 1 };
    StashServer _s;
    double _t;

    static StashEntry E(string key, int count) => WireRules.E(key, count);

    StashServer Start(StashData data = null)
    {
        _o.Returned = (p, n, items, why) => _events.Add($"returned {p}#{n} {why} {items.Sum(i => i.Count)}");
        _o.Duplicated = (p, n, items) => _events.Add($"duplicated {p}#{n} {items.Sum(i => i.Count)}");
        // Unless other data is given, every server starts with 200 of a.
        return _s = new StashServer(data ?? new StashData(StashModelRules.Model(E("a", 200))), _o, e => e, _ => true,
            (to, b) => _sent.Add((to, b)), _ => "Astrid");
    }

    List<byte[]> To(long who, MsgType type) =>
        _sent.Where(m => m.To == who && m.Data[1] == (byte)type).Select(m => m.Data).ToList();

    WelcomeMsg Hello(long sender, int token, long last, params long[] pending)
    {
        int before = To(sender, MsgType.Welcome).Count;
        _s.Handle(sender, Wire.EncodeHello(new() { Token = token, Player = sender + 1000, LastWithdrawal = last, Pending = pending.ToList() }), _t);
        var w = To(sender, MsgType.Welcome);
        // No new welcome means the hello was refused or ignored, and the helper returns null.
        if (w.Count == before) return null;
        Assert.True(Wire.TryDecodeWelcome(w[^1], out var m));
        return m;
    }

    long Lease(long sender)
    {
        _s.Handle(sender, Wire.EncodeAcquire(new() { Token = 1 }), _t);
        Assert.True(Wire.TryDecodeGrant(To(sender, MsgType.Grant).Last(), out var g));
        return g.LeaseId;
    }

    ResultMsg Op(long sender, long lease, int seq, long deposit = 0, int take = 0, params StashEntry[] adds)
    {
        var op = new OpMsg { LeaseId = lease, Seq = seq, Deposit = deposit };
        if (take > 0) op.Removes.Add(new ItemRef("a", take));
        op.Adds.AddRange(adds);
        // Each op moves the clock 0.1 forward, so the ops never share a timestamp.
        _t += 0.1;
        _s.Handle(sender, Wire.EncodeOp(op), _t);
        Assert.True(Wire.TryDecodeResult(To(sender, MsgType.Result).Last(), out var r));
        return r;
    }

    void AssertClosed(long sender, long lease)
    {
        Assert.True(Wire.TryDecodeClosed(To(sender, MsgType.Closed).Last(), out var c));
        Assert.Equal((lease, CloseReason.Rejected), (c.LeaseId, c.Reason));
        Assert.False(_s.HasLease);
    }

    [Fact]
    public void Hello_settles_applied_flags_and_the_mail_around_the_claimed_withdrawal()
    {
        var data = new StashData(StashModelRules.Model(E("a", 10)));
        var rec = data.Record(1001);
        rec.LastWithdrawal = 7; rec.MarkApplied(3); rec.MarkApplied(5);
        data.AddMail(1001, 6, new() { E("a", 2) });
        data.AddMail(1001, 7, new() { E("b", 3) });
        data.AddMail(1002, 1, new() { E("a", 4) });
        Start(data);
        // Pending 3, 4 and 5 against applied 3 and 5 gives the flags true, false, true; the
        // claimed withdrawal 6 confirms mail 6 and returns mail 7.
        var w = Hello(1, 1, 6, 3, 4, 5);
        Assert.Equal(new[] { true, false, true }, w.Applied);
        // LastDeposit reports 5, the highest applied number, and ReturnedItems counts the 3 items
        // sent back.
        Assert.Equal((5L, 3), (w.LastDeposit, w.ReturnedItems));
        // Mail 6 counts as received, so a stays at 10, while mail 7's 3 b go back into the stash.
        Assert.Equal((10, 3), (_s.Model.CountOf("a"), _s.Model.CountOf("b")));
        Assert.Equal(new[] { 1002L }, _s.Data.Mail.Select(m => m.Player));
        // The record's mark moves back from 7 to the claimed 6.
        Assert.Equal(6, _s.Data.Find(1001).LastWithdrawal);
        Assert.Equal(new[] { "returned 1001#7 Reconnect 3" }, _events);
    }

    [Fact]
    public void Hellos_from_the_wrong_player_or_a_shut_stash_or_an_old_token_are_refused()
    {
        Start();
        // Sender 1 claiming player 5 fails the check, because it verifies only as 1001.
        _s.Handle(1, Wire.EncodeHello(new() { Token = 1, Player = 5 }), 0);
        Assert.True(Wire.TryDecodeDenied(To(1, MsgType.Denied).Last(), out var d) && d.Reason == Reject.NotReady);
        // An acquire before any accepted hello is refused as not synced.
        _s.Handle(1, Wire.EncodeAcquire(new() { Token = 1 }), 0);
        Assert.True(Wire.TryDecodeDenied(To(1, MsgType.Denied).Last(), out d) && d.Reason == Reject.NotSynced);
        _o.Writable = () => false;
        // While the stash is not writable, the hello gets no welcome.
        Assert.Null(Hello(1, 2, 0));
        _o.Writable = () => true;
        Assert.NotNull(Hello(1, 3, 0));
        // A reused token 3 gets no second welcome.
        Assert.Null(Hello(1, 3, 0));
        Assert.Equal(3, To(1, MsgType.Denied).Count);
    }

    [Fact]
    public void Operations_run_in_sequence_and_a_resend_gets_the_same_answer_once()
    {
        Start();
        Hello(1, 1, 0);
        long lease = Lease(1);
        Assert.Equal(Reject.None, Op(1, lease, 1, 1, 0, E("b", 5)).Status);
        var first = To(1, MsgType.Result).Last();
        // Resending seq 1 returns the first answer byte for byte and does not add a second 5 of b.
        Op(1, lease, 1, 1, 0, E("b", 5));
        Assert.Equal(first, To(1, MsgType.Result).Last());
        Assert.Equal(5, _s.Model.CountOf("b"));
        var w = Op(1, lease, 2, 0, 3);
        // The withdrawal takes number 1 and is held in the mailbox as an unconfirmed withdrawal.
        Assert.Equal((Reject.None, 1L, 3), (w.Status, w.Withdrawal, w.Withdrawn.Single().Count));
        Assert.Equal(197, _s.Model.CountOf("a"));
        Assert.Equal(1, _s.MailboxCount);
        // Seq 4 skips 3, so the gap is refused and the lease closed; seq 3 then finds no lease.
        Assert.Equal(Reject.Gap, Op(1, lease, 4).Status);
        AssertClosed(1, lease);
        Assert.Equal(Reject.NoLease, Op(1, lease, 3).Status);
    }

    [Theory]
    [InlineData(6, 0, "", 6)]   // an add without a key
    [InlineData(5, 0, "b", 7)]  // a deposit number not above the last applied
    [InlineData(7, 1, null, 6)] // a deposit number without adds
    public void A_refused_operation_ends_the_lease(int deposit, int take, string add, int why)
    {
        var data = new StashData(StashModelRules.Model(E("a", 200)));
        // Deposit 5 is already applied for player 1001, so only numbers above 5 are new.
        data.Record(1001).MarkApplied(5);
        Start(data);
        Hello(1, 1, 0);
        long lease = Lease(1);
        // Adds are passed only when add is not null; a refused op changes nothing, not even the
        // take of 1 in the last case.
        var r = Op(1, lease, 1, deposit, take, add == null ? new StashEntry[0] : new[] { E(add, 1) });
        Assert.Equal(((Reject)why, 0L), (r.Status, r.Withdrawal));
        AssertClosed(1, lease);
        Assert.Equal((200, 0), (_s.Model.CountOf("a"), _s.Model.CountOf("b")));
    }

    [Fact]
    public void Operation_201_of_a_lease_is_refused()
    {
        Start();
        Hello(1, 1, 0);
        long lease = Lease(1);
        // Two hundred empty ops all pass.
        for (int seq = 1; seq <= 200; seq++) Assert.Equal(Reject.None, Op(1, lease, seq).Status);
        Assert.Equal(Reject.TooManyOps, Op(1, lease, 201, 0, 1).Status);
        AssertClosed(1, lease);
    }

    [Fact]
    public void A_player_has_at_most_128_unconfirmed_withdrawals_and_the_server_1024_lines()
    {
        var data = new StashData(StashModelRules.Model(E("a", 200)));
        data.AddMail(1003, 1, Enumerable.Range(0, 894).Select(i => E("x" + i, 1)).ToList());
        Start(data);
        Hello(1, 1, 0);
        long lease = Lease(1);
        // Each op withdraws 1 a into a mail entry of its own.
        for (int seq = 1; seq <= 128; seq++) Assert.Equal(Reject.None, Op(1, lease, seq, 0, 1).Status);
        Assert.Equal(Reject.MailboxFull, Op(1, lease, 129, 0, 1).Status);
        AssertClosed(1, lease);
        Hello(2, 1, 0); // 1 kind + 894 + 128 mail lines: one more line fits, not two
        lease = Lease(2);
        Assert.Equal(Reject.None, Op(2, lease, 1, 0, 1).Status);
        Assert.Equal(Reject.MailboxFull, Op(2, lease, 2, 0, 1).Status);
        // 200 less the 128 and 1 taken leaves 71, since the refused ops took nothing.
        Assert.Equal(71, _s.Model.CountOf("a"));
    }

    [Fact]
    public void The_timer_returns_withdrawals_counted_from_departure_and_a_later_saved_claim_is_a_duplicate()
    {
        Start();
        foreach (long sender in new long[] { 1, 2 })
        {
            Hello(sender, 1, 0);
            long lease = Lease(sender);
            // Each player withdraws 2 a as number 1 and then releases the window.
            Assert.Equal(1L, Op(sender, lease, 1, 0, 2).Withdrawal);
            _s.Handle(sender, Wire.EncodeRelease(lease), _t);
        }
        // The disconnects carry no time, and the returns fall due between 70 and 70.5, one minute
        // after the tick at 10.
        _s.Tick(10);
        _s.Disconnect(1);
        _s.Disconnect(2);
        _s.Tick(65);
        _s.Tick(70);
        Assert.Equal(196, _s.Model.CountOf("a"));
        _s.Tick(70.5);
        Assert.Equal(200, _s.Model.CountOf("a"));
        Assert.Equal(0, _s.MailboxCount);
        Assert.Equal(new[] { "returned 1001#1 Timer 2", "returned 1002#1 Timer 2" }, _events);
        _t = 80;
        // Its saved claim of 1 points at mail already returned, so the server reports it as
        // duplicated.
        Hello(1, 1, 1); // its character had saved withdrawal 1
        Hello(2, 1, 0); // it had not
        Assert.Equal("duplicated 1001#1 2", _events.Last());
        // Player 1002 claims 0, which raises no event.
        Assert.Equal(3, _events.Count);
    }
}
