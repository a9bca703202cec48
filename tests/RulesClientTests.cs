/*
 * Drives StashClient through a scripted host and a list that captures every outgoing packet,
 * feeding it server packets built with Wire. FakeHost keeps pending deposits in a plain list and
 * logs every settle, hand-over, close and notice, so each test can assert on the exact order of
 * the log. It answers hand-overs from a queue of scripted receipts. The helpers bring the client
 * to a synced state and an open window on lease 7; the tests then submit operations and answer
 * them with results.
 */
using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace PeldeBex.TeamStash.Tests;

internal sealed class FakeHost : IClientHost
{
    public long PlayerId { get; set; } = 1001;
    public long LastWithdrawal { get; set; }
    public List<PendingDeposit> Deposits = new();
    public IReadOnlyList<PendingDeposit> PendingDeposits => Deposits;
    public readonly List<string> Log = new();
    public readonly Queue<Receipt> Receipts = new();
    public bool RecordDeposit(PendingDeposit r) { Deposits.Add(r); return true; }
    public void SettleDeposit(long n, bool back) { Deposits.RemoveAll(d => d.Number == n); Log.Add($"settle {n} {back}"); }
    /// <summary>
    /// With no receipt scripted the answer is Done, and LastWithdrawal moves only on Done, so a
    /// Later or failed hand-over leaves the saved mark where it was.
    /// </summary>
    public Receipt ReceiveWithdrawal(long n, IReadOnlyList<StashEntry> e)
    {
        var r = Receipts.Count > 0 ? Receipts.Dequeue() : Receipt.Done;
        Log.Add($"receive {n} {r}");
        if (r == Receipt.Done) LastWithdrawal = n;
        return r;
    }
    public void RequestSave() { }
    public void ShowStash(int w, int h, IReadOnlyList<StashEntry> e) { }
    public void CloseWindow(string why) => Log.Add("close " + why);
    public void Notify(string text) => Log.Add("notify " + text);
}

public class StashClientRules
{
    readonly List<byte[]> _sent = new();
    readonly FakeHost _h = new();
    readonly StashClient _c;

    public StashClientRules() => _c = new StashClient(_sent.Add, _h);

    /// <summary>
    /// Byte 0 of every packet is the version and byte 1 the message type, so this picks the newest
    /// sent packet of one type.
    /// </summary>
    byte[] Last(MsgType type) => _sent.Last(b => b[1] == (byte)type);

    void Welcome(int token, long lastDeposit = 0, int returned = 0, params bool[] applied)
    {
        _c.Handle(Wire.EncodeWelcome(new() { Token = token, LastDeposit = lastDeposit, ReturnedItems = returned, Applied = applied.ToList() }), 0);
    }

    void Hold()
    {
        // Only the first call syncs: Tick(0) sends the hello with token 1, and this welcome
        // answers it.
        if (!_c.Synced) { _c.Tick(0); Welcome(1); }
        Assert.True(_c.Open(0));
        Assert.True(Wire.TryDecodeAcquire(Last(MsgType.Acquire), out var a));
        _c.Handle(Wire.EncodeGrant(new() { Token = a.Token, LeaseId = 7, Width = 8, Height = 4, Parts = 1 }), 0);
        _c.Handle(Wire.EncodeParts(7, new[] { WireRules.E("a", 10) })[0], 0);
        Assert.True(_c.Holding);
    }

    void Withdrawn(int seq, long number) =>
        _c.Handle(Wire.EncodeResult(new() { LeaseId = 7, Seq = seq, Withdrawal = number, Withdrawn = { WireRules.E("a", 1) } }), 0);

    [Fact]
    public void Only_a_welcome_answering_the_hello_with_one_flag_per_deposit_settles()
    {
        _h.LastWithdrawal = 3;
        _h.Deposits.Add(new PendingDeposit(5, new())); _h.Deposits.Add(new PendingDeposit(2, new()));
        _c.Tick(0);
        Assert.True(Wire.TryDecodeHello(Last(MsgType.Hello), out var hello));
        // The pending numbers go out sorted, 2 before 5, not in the order the host holds them.
        Assert.Equal("1 3 2,5", $"{hello.Token} {hello.LastWithdrawal} {string.Join(",", hello.Pending)}");
        // Token 2 matches no hello yet, and the token 1 answer carries one flag for two deposits,
        // so both welcomes are ignored.
        Welcome(2, 0, 0, true, true);
        Welcome(1, 0, 0, true);
        Assert.False(_c.Synced);
        Assert.Empty(_h.Log);
        _c.Tick(5);
        Assert.Single(_sent);
        // There is no resend at 5 but there is one by 10.5; the resend carries token 2, which the
        // next welcome answers.
        _c.Tick(10.5);
        Assert.Equal(2, _sent.Count);
        Welcome(2, 3, 4, true, false);
        Assert.True(_c.Synced);
        // Flags pair with the sorted numbers: 2 was applied and is settled as kept, 5 was not and
        // is settled as handed back.
        Assert.Equal(new[] { "settle 2 False", "settle 5 True", "notify The team stash took back 4 item(s) you did not receive." }, _h.Log);
        Hold();
        Assert.True(_c.Submit(new ItemRef[0], new[] { WireRules.E("b", 1) }, 1));
        // The next deposit number is 6, above the 5 from the pending list, even though the welcome
        // reported 3.
        Assert.True(Wire.TryDecodeOp(Last(MsgType.Op), out var op) && op.Deposit == 6);
    }

    [Fact]
    public void Withdrawals_are_handed_over_in_order_duplicates_dropped_and_later_retried()
    {
        _h.LastWithdrawal = 4;
        Hold();
        for (int i = 0; i < 4; i++) Assert.True(_c.Submit(new[] { new ItemRef("a", 1) }, new StashEntry[0], 1));
        Withdrawn(1, 5);
        // Number 5 arriving again is a duplicate and is not handed over a second time.
        Withdrawn(2, 5);
        _h.Receipts.Enqueue(Receipt.Later);
        Withdrawn(3, 6);
        Assert.Equal(1, _c.DeferredWithdrawals);
        // The tick retries the deferred number 6, which this time gets the default Done.
        _c.Tick(1);
        Withdrawn(4, 7);
        Assert.Equal(new[] { "receive 5 Done", "receive 6 Later", "receive 6 Done", "receive 7 Done" }, _h.Log);
        Assert.Equal((0, 0, false), (_c.DeferredWithdrawals, _c.PendingOps, _c.Blocked));
    }

    [Theory]
    [InlineData(6, 0)] // a gap after 4
    [InlineData(0, 0)] // no number
    [InlineData(5, 2)] // the game cannot make it
    public void A_withdrawal_that_cannot_be_handed_over_blocks_until_reset(long number, int receipt)
    {
        _h.LastWithdrawal = 4;
        Hold();
        _c.Submit(new[] { new ItemRef("a", 1) }, new StashEntry[0], 1);
        _h.Receipts.Enqueue((Receipt)receipt);
        Withdrawn(1, number);
        Assert.True(_c.Blocked);
        Assert.Equal(4, _h.LastWithdrawal);
        Assert.True(Wire.TryDecodeLeaseRef(Last(MsgType.Release), MsgType.Release, out var r) && r.LeaseId == 7);
        Assert.StartsWith("close ", _h.Log.Last());
        // Open runs first and, while the client is blocked, fails and posts the notice checked
        // next.
        Assert.False(_c.Open(2) || _c.CanHello);
        Assert.Equal("notify The team stash is off until you reconnect.", _h.Log.Last());
        _c.Reset();
        Assert.True(_c.CanHello && _c.Open(3));
    }

    [Fact]
    public void A_refused_deposit_goes_back_once_and_closes_the_window()
    {
        Hold();
        Assert.True(_c.Submit(new ItemRef[0], new[] { WireRules.E("b", 1) }, 1));
        var full = Wire.EncodeResult(new() { LeaseId = 7, Seq = 1, Status = Reject.Full });
        // The same refusal arrives twice, but the deposit is handed back and the window closed
        // only once.
        _c.Handle(full, 2);
        _c.Handle(full, 2);
        Assert.Equal(new[] { "settle 1 True", "close The team stash closed: Full." }, _h.Log);
        Assert.False(_c.Holding);
    }
}
