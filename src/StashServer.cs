/*
 * Serves a shared item stash to connected clients: Handle decodes each incoming message and routes
 * it by type, while Tick expires idle leases and returns unclaimed withdrawals. A client must
 * first send a hello that binds its sender id to a player before it can take a lease and send
 * numbered operations under it. Every change is made on a clone of Data, passed to the persist
 * callback, and adopted only if that save succeeds. Items a client takes become mail entries
 * numbered per player. They stay until a hello or saved report shows the character kept them;
 * otherwise a hello, the timer or an operator puts them back in the stash. The sender/player maps,
 * per-lease states and per-sender rate limiters are shared by all handlers.
 */
using System;
using System.Collections.Generic;

namespace PeldeBex.TeamStash
{
    // The host's side of the stash. It never reads a clock: every call carries
    // the time.
    internal sealed class StashServer
    {
        /// <summary>
        /// Per-lease sequencing: NextSeq is the operation number expected next, and Answers keeps
        /// the encoded reply for each applied number so a retried operation gets the same bytes
        /// back. A fresh instance is made on every grant and dropped in Ended.
        /// </summary>
        private sealed class LeaseState
        {
            public int NextSeq = 1;
            public readonly Dictionary<int, byte[]> Answers = new Dictionary<int, byte[]>();
        }

        private readonly ServerOptions _options;
        /// <summary>
        /// Passed to Model.TryApply as the per-entry validator.
        /// </summary>
        private readonly Func<StashEntry, StashEntry> _validate;
        /// <summary>
        /// Returns whether the write succeeded; Save also treats a thrown exception as failure.
        /// </summary>
        private readonly Func<StashData, bool> _persist;
        private readonly Action<long, byte[]> _send;
        private readonly Func<long, string> _nameOf;
        private readonly LeaseManager _leases;
        /// <summary>
        /// Keyed by lease id; an operation whose lease id has no entry here is answered with
        /// NoLease.
        /// </summary>
        private readonly Dictionary<long, LeaseState> _states = new Dictionary<long, LeaseState>();
        /// <summary>
        /// Each limiter is keyed by sender and cleared for that sender in Disconnect.
        /// </summary>
        private readonly RateLimiter _acquireLimit = new RateLimiter(burst: 5, perSecond: 0.5);
        private readonly RateLimiter _opLimit = new RateLimiter(burst: 30, perSecond: 15);
        private readonly RateLimiter _beatLimit = new RateLimiter(burst: 10, perSecond: 2);
        private readonly RateLimiter _helloLimit = new RateLimiter(burst: 5, perSecond: 0.2);
        private readonly RateLimiter _savedLimit = new RateLimiter(burst: 10, perSecond: 0.5);
        /// <summary>
        /// Sender to player. It is filled together with _senderOf in OnHello and cleared by Unbind
        /// or EndSessionsFor.
        /// </summary>
        private readonly Dictionary<long, long> _playerOf = new Dictionary<long, long>();
        /// <summary>
        /// Player to their current sender; its presence is what counts as online for
        /// ReturnUnclaimed and DescribeMailboxes.
        /// </summary>
        private readonly Dictionary<long, long> _senderOf = new Dictionary<long, long>();
        /// <summary>
        /// When each player went offline, in the caller's time units; the timer window for
        /// returning their mail is counted from here.
        /// </summary>
        private readonly Dictionary<long, double> _goneSince = new Dictionary<long, double>();
        // Withdrawals the timer returned, per player, kept for the run so a later
        // hello can tell whether the character had saved them after all.
        private readonly Dictionary<long, List<MailEntry>> _timed = new Dictionary<long, List<MailEntry>>();
        /// <summary>
        /// Highest hello token accepted per sender: a later hello must carry a larger one, and a
        /// saved report must carry exactly this one.
        /// </summary>
        private readonly Dictionary<long, int> _helloToken = new Dictionary<long, int>();
        /// <summary>
        /// Last time given to Handle or Tick; Unbind uses it because Disconnect receives no time.
        /// </summary>
        private double _clock;

        public StashData Data { get; private set; }
        public StashModel Model => Data.Model;
        /// <summary>
        /// Zero or empty while no lease exists.
        /// </summary>
        public long HolderId => _leases.Current?.Holder ?? 0;
        public string HolderName => _leases.Current?.HolderName ?? "";
        public bool HasLease => _leases.Current != null;
        public long LeaseId => _leases.Current?.Id ?? 0;
        /// <summary>
        /// Returns a copy of the keys, so callers can enumerate it while bindings change.
        /// </summary>
        public IReadOnlyCollection<long> BoundSenders => new List<long>(_playerOf.Keys);
        public long PlayerOf(long sender) => _playerOf.TryGetValue(sender, out var pid) ? pid : 0;
        public int MailboxCount => Data.Mail.Count;

        public StashServer(StashData data, ServerOptions options,
            Func<StashEntry, StashEntry> validate, Func<StashData, bool> persist,
            Action<long, byte[]> send, Func<long, string> nameOf)
        {
            Data = data ?? new StashData();
            _options = options ?? new ServerOptions();
            _validate = validate;
            // Without a persist callback every save counts as successful.
            _persist = persist ?? (_ => true);
            _send = send;
            _nameOf = nameOf ?? (_ => "player");
            _leases = new LeaseManager(_options.LeaseTimeoutSeconds);
        }

        /// <summary>
        /// Clamped width times clamped height, used as the size limit in Apply; for example a
        /// clamped 8 by 4 gives 32.
        /// </summary>
        public int Capacity => StashLimits.ClampWidth(_options.Width()) * StashLimits.ClampHeight(_options.Height());

        /// <summary>
        /// Any exception from decoding or a handler is logged and the message dropped, so nothing
        /// is thrown back to the transport.
        /// </summary>
        public void Handle(long sender, byte[] data, double now)
        {
            try
            {
                _clock = now;
                if (!Wire.TryPeekType(data, out var type))
                {
                    _options.Debug($"Dropped an unreadable message from {sender}.");
                    return;
                }

                switch (type)
                {
                    case MsgType.Hello: OnHello(sender, data, now); break;
                    case MsgType.Saved: OnSaved(sender, data, now); break;
                    case MsgType.Acquire: OnAcquire(sender, data, now); break;
                    case MsgType.Release: OnRelease(sender, data); break;
                    case MsgType.Heartbeat: OnHeartbeat(sender, data, now); break;
                    case MsgType.Op: OnOp(sender, data, now); break;
                    // Message types meant for clients are dropped here.
                    default: _options.Debug($"Dropped a {type} message from {sender}: not a client message."); break;
                }
            }
            catch (Exception e)
            {
                _options.Debug($"Dropped a message from {sender}: {e.Message}");
            }
        }

        /// <summary>
        /// A lease that timed out is closed with a Closed message to its holder before unclaimed
        /// mail is checked.
        /// </summary>
        public void Tick(double now)
        {
            try
            {
                _clock = now;
                var expired = _leases.Expire(now);
                if (expired != null) Ended(expired, CloseReason.Timeout, notify: true);
                ReturnUnclaimed(now);
            }
            catch (Exception e)
            {
                _options.Debug($"Tick failed: {e.Message}");
            }
        }

        // Returns the mail of players who have been away longer than the configured
        // window, counted from when they left. A failed save is retried a minute later.
        private void ReturnUnclaimed(double now)
        {
            // The window is clamped to 0 through 10080 minutes; zero or less turns the timer off.
            var minutes = Math.Max(0, Math.Min(10080, _options.UnclaimedReturnMinutes()));
            if (minutes <= 0 || Data.Mail.Count == 0) return;
            foreach (var pid in Data.PlayersWithMail())
            {
                if (_senderOf.ContainsKey(pid)) continue; // back online, reconnect handles it
                // A player with mail but no recorded departure, for example after Data was loaded
                // with mail already present, starts counting from now.
                if (!_goneSince.TryGetValue(pid, out var since)) { _goneSince[pid] = now; continue; }
                // With a 30 minute window, mail is returned once more than 1800 seconds have
                // passed since the departure.
                if (now - since <= minutes * 60.0) continue;
                if (!ReturnAll(pid, ReturnReason.Timer))
                    _goneSince[pid] = now - minutes * 60.0 + 60; // could not save; retry soon
            }
        }

        // Takes every unconfirmed withdrawal of a player back into the shared stash.
        // A save failure leaves everything untouched.
        public bool ReturnAll(long player, ReturnReason why)
        {
            // False means nothing was done; the console command reports it that way.
            var entries = Data.EntriesOf(player);
            if (entries.Count == 0) return false;

            var next = Data.Clone();
            foreach (var mail in entries)
            {
                // The entries come from the current Data, so each is matched to its copy inside
                // the clone before the clone is changed.
                var live = FindMail(next, mail);
                next.Model.AddReturned(live.Items);
                next.RemoveMail(live);
            }
            if (!Save(next)) return false;

            Data = next;
            // Reporting only happens after the save, so a failed save leaves no notices behind.
            foreach (var mail in entries)
            {
                _options.Returned(player, mail.Number, mail.Items, why);
                // Timer returns are remembered so a later hello can report a duplicate if the
                // character had saved them; forced and reconnect returns are not kept.
                if (why == ReturnReason.Timer)
                {
                    if (!_timed.TryGetValue(player, out var notes)) _timed[player] = notes = new List<MailEntry>();
                    notes.Add(mail);
                }
            }
            _options.Info($"Returned {CountItems(entries)} item(s) from {entries.Count} unconfirmed withdrawal(s) of player {player} to the stash ({why}): {DescribeEntries(entries)}");
            return true;
        }

        /// <summary>
        /// Matches on player and withdrawal number; if there is no match the given entry itself is
        /// returned.
        /// </summary>
        private static MailEntry FindMail(StashData data, MailEntry like)
        {
            foreach (var mail in data.Mail)
                if (mail.Player == like.Player && mail.Number == like.Number) return mail;
            return like;
        }

        private static long CountItems(IEnumerable<MailEntry> entries)
        {
            long total = 0;
            foreach (var mail in entries) total += mail.TotalItems;
            return total;
        }

        private static string DescribeEntries(IEnumerable<MailEntry> entries)
        {
            var pieces = new List<string>();
            // Describe with an empty verb gives " 3 wood, 2 stone. ", which the trim turns into "3
            // wood, 2 stone.".
            foreach (var mail in entries) pieces.Add($"#{mail.Number}: {Describe("", mail.Items).Trim()}");
            return string.Join(" ", pieces);
        }

        // Operator view of pending mail.
        public List<string> DescribeMailboxes()
        {
            var lines = new List<string>();
            foreach (var pid in Data.PlayersWithMail())
            {
                var entries = Data.EntriesOf(pid);
                var state = _senderOf.ContainsKey(pid) ? "connected" : "away";
                lines.Add($"player {pid} ({state}): {entries.Count} pending withdrawal(s), {CountItems(entries)} item(s): {DescribeEntries(entries)}");
            }
            return lines;
        }

        private bool Save(StashData next)
        {
            try { return _persist(next); }
            catch (Exception e) { _options.Debug($"Saving failed: {e.Message}"); return false; }
        }

        /// <summary>
        /// The departing client's lease ends without a Closed message. Its bindings, limiter
        /// buckets and hello token are all dropped, so a new connection under the same id starts
        /// over.
        /// </summary>
        public void Disconnect(long client)
        {
            var lease = _leases.Disconnect(client);
            if (lease != null) Ended(lease, CloseReason.Released, notify: false);
            Unbind(client);
            _helloLimit.Forget(client);
            _savedLimit.Forget(client);
            _helloToken.Remove(client);
            _acquireLimit.Forget(client);
            _opLimit.Forget(client);
            _beatLimit.Forget(client);
        }

        /// <summary>
        /// Ends whatever lease is current, whoever holds it, and tells the holder why.
        /// </summary>
        public void EndLease(CloseReason reason)
        {
            var lease = _leases.Clear();
            if (lease != null) Ended(lease, reason, notify: true);
        }

        /// <summary>
        /// The player's sender mapping is cleared only if it still points at this sender, so a
        /// newer session of the same player is left bound. Clearing it starts the timer window for
        /// their mail.
        /// </summary>
        private void Unbind(long sender)
        {
            if (!_playerOf.TryGetValue(sender, out var player)) return;
            _playerOf.Remove(sender);
            if (_senderOf.TryGetValue(player, out var current) && current == sender)
            {
                _senderOf.Remove(player);
                _goneSince[player] = _clock;
            }
        }

        /// <summary>
        /// Checks run in order: decode, repeat, rate limit, writable, then player verification;
        /// each refusal except the repeat answers with a Denied carrying the hello's token.
        /// </summary>
        private void OnHello(long sender, byte[] data, double now)
        {
            if (!Wire.TryDecodeHello(data, out var m))
            {
                _options.Debug($"Dropped a malformed hello from {sender}.");
                return;
            }
            if (_helloToken.TryGetValue(sender, out var seen) && m.Token <= seen)
            {
                // A repeat of one already answered; answering again would wipe any lease taken since.
                _options.Debug($"Ignored a repeated hello from {sender}.");
                return;
            }
            // Checked after the repeat filter, so ignored repeats use none of the allowance.
            if (!_helloLimit.TryTake(sender, now))
            {
                Send(sender, Wire.EncodeDenied(new DeniedMsg { Token = m.Token, Reason = Reject.RateLimited }));
                return;
            }
            if (!_options.Writable())
            {
                Send(sender, Wire.EncodeDenied(new DeniedMsg { Token = m.Token, Reason = Reject.NotReady }));
                return;
            }

            bool verified;
            // A verifier that throws counts as a refusal.
            try { verified = _options.VerifyPlayer(sender, m.Player); }
            catch (Exception e) { _options.Debug($"Could not verify player {m.Player}: {e.Message}"); verified = false; }
            if (!verified)
            {
                Send(sender, Wire.EncodeDenied(new DeniedMsg { Token = m.Token, Reason = Reject.NotReady }));
                return;
            }

            // Whoever connects on this player is now them; an older session of either must let go of its lease.
            EndSessionsFor(sender, m.Player);

            var next = Data.Clone();
            var rec = next.Find(m.Player);
            long claimed = m.LastWithdrawal;
            bool changed = false;
            // Record can return null, in which case no record is made and the steps below that
            // need it are skipped.
            if (rec == null && claimed > 0)
            {
                // Unknown here but already numbered elsewhere: start a record so numbering continues.
                rec = next.Record(m.Player);
                if (rec != null) changed = true;
            }
            if (rec != null && rec.LastWithdrawal != claimed)
            {
                // The client's figure is taken; a higher one than the server's is logged.
                if (claimed > rec.LastWithdrawal)
                    _options.Info($"Player {m.Player} reports withdrawal {claimed}, more than the server's {rec.LastWithdrawal}. Accepted; numbering continues from there.");
                // If the server had 5 and the client claims 3, the record becomes 3 and the next
                // withdrawal is numbered 4.
                rec.LastWithdrawal = claimed;
                changed = true;
            }

            // Mail the character saved is cleared; mail beyond its figure goes back to the stash.
            var restored = new List<MailEntry>();
            // Every mail entry of the player is removed; with a claim of 4, entry #3 is just
            // cleared while entry #5 goes back into the stash.
            foreach (var mail in next.EntriesOf(m.Player))
            {
                next.RemoveMail(mail);
                changed = true;
                if (mail.Number > claimed)
                {
                    next.Model.AddReturned(mail.Items);
                    restored.Add(mail);
                }
            }

            var welcome = new WelcomeMsg { Token = m.Token, LastDeposit = rec?.LastDeposit ?? 0 };
            // One flag per pending deposit, in the client's order; all are false when the player
            // has no record.
            foreach (var deposit in m.Pending) welcome.Applied.Add(rec != null && rec.WasApplied(deposit));
            // The total is capped at int.MaxValue instead of overflowing the int field.
            foreach (var mail in restored) welcome.ReturnedItems = (int)Math.Min(welcome.ReturnedItems + mail.TotalItems, int.MaxValue);

            // On a failed save the client gets StorageFailed and stays unbound, since the bindings
            // below are not reached.
            if (changed && !Save(next)) { Send(sender, Wire.EncodeDenied(new DeniedMsg { Token = m.Token, Reason = Reject.StorageFailed })); return; }
            if (changed) Data = next;

            _playerOf[sender] = m.Player;
            _senderOf[m.Player] = sender;
            _helloToken[sender] = m.Token;
            _goneSince.Remove(m.Player);

            foreach (var mail in restored) _options.Returned(m.Player, mail.Number, mail.Items, ReturnReason.Reconnect);
            if (restored.Count > 0)
                _options.Info($"Returned {CountItems(restored)} item(s) from {restored.Count} unconfirmed withdrawal(s) of {_nameOf(sender)} (player {m.Player}) to the stash: {DescribeEntries(restored)}");

            // Timer returns for this player are read once and discarded; those numbered above the
            // claim were not saved by the character, so only the rest are reported as duplicates.
            if (_timed.TryGetValue(m.Player, out var notes))
            {
                _timed.Remove(m.Player);
                foreach (var note in notes)
                {
                    if (note.Number > claimed) continue;
                    // Their character carries these items AND the timer handed them out again.
                    _options.Duplicated(m.Player, note.Number, note.Items);
                    _options.Info($"Duplicate accepted: the timer returned withdrawal {note.Number} of player {m.Player} to the stash, but their character did save it. The items now exist twice: {Describe("", note.Items).Trim()}");
                }
            }

            Send(sender, Wire.EncodeWelcome(welcome));
        }

        // One session per player at a time.
        private void EndSessionsFor(long sender, long player)
        {
            var doomed = new List<long> { sender };
            if (_senderOf.TryGetValue(player, out var other) && other != sender) doomed.Add(other);
            foreach (var id in doomed)
            {
                var lease = _leases.Disconnect(id);
                if (lease != null) Ended(lease, CloseReason.Superseded, notify: true);
                if (_playerOf.TryGetValue(id, out var prev))
                {
                    _playerOf.Remove(id);
                    if (_senderOf.TryGetValue(prev, out var cur) && cur == id) _senderOf.Remove(prev);
                }
            }
        }

        // The client reports the last withdrawal its character saved; mail up to that
        // number is cleared.
        private void OnSaved(long sender, byte[] data, double now)
        {
            // Every failed check drops the report with no reply.
            if (!Wire.TryDecodeSaved(data, out var m)) return;
            if (!_playerOf.TryGetValue(sender, out var player)) return;
            // A report tied to an earlier hello on this connection no longer matches the stored
            // token and is ignored.
            if (!_helloToken.TryGetValue(sender, out var token) || token != m.Token) return;
            if (!_savedLimit.TryTake(sender, now)) return;

            var rec = Data.Find(player);
            if (rec == null) return;

            // Never beyond what the server itself has numbered.
            var upto = Math.Min(m.LastWithdrawal, rec.LastWithdrawal);
            var stale = new List<MailEntry>();
            foreach (var mail in Data.EntriesOf(player))
                if (mail.Number <= upto) stale.Add(mail);
            if (stale.Count == 0) return;

            var next = Data.Clone();
            foreach (var mail in stale)
                next.RemoveMail(FindMail(next, mail));

            // A failed save leaves the mail in place for the next report.
            if (Save(next)) Data = next;
        }

        private void OnAcquire(long sender, byte[] data, double now)
        {
            if (!Wire.TryDecodeAcquire(data, out var m))
            {
                _options.Debug($"Dropped a malformed acquire from {sender}.");
                return;
            }
            // The acquire is refused with the token it carried, so the client can match the denial
            // to its request.
            if (!_acquireLimit.TryTake(sender, now))
            {
                Send(sender, Wire.EncodeDenied(new DeniedMsg { Token = m.Token, Reason = Reject.RateLimited }));
                return;
            }
            if (!_options.Enabled())
            { Send(sender, Wire.EncodeDenied(new DeniedMsg { Token = m.Token, Reason = Reject.Disabled })); return; }
            if (!_options.Writable())
            { Send(sender, Wire.EncodeDenied(new DeniedMsg { Token = m.Token, Reason = Reject.NotReady })); return; }
            if (!_playerOf.ContainsKey(sender))
            { Send(sender, Wire.EncodeDenied(new DeniedMsg { Token = m.Token, Reason = Reject.NotSynced })); return; }

            // Acquiring may end an existing lease, which is reported through result.Ended.
            var result = _leases.Acquire(sender, _nameOf(sender), now);
            if (result.Ended != null)
                Ended(result.Ended, result.EndedReason,
                    notify: result.EndedReason != CloseReason.Superseded || result.Ended.Holder != sender);

            if (result.Kind == AcquireKind.Busy)
            {
                Send(sender, Wire.EncodeBusy(new BusyMsg { Token = m.Token, Holder = result.Lease.HolderName }));
                return;
            }

            var lease = result.Lease;
            // A new state restarts the operation numbering at 1 for this lease.
            _states[lease.Id] = new LeaseState();

            // The grant tells the client how many parts follow, then the parts are sent in order.
            var parts = Wire.EncodeParts(lease.Id, Model.Entries);
            Send(sender, Wire.EncodeGrant(new GrantMsg
            {
                Token = m.Token,
                LeaseId = lease.Id,
                Width = StashLimits.ClampWidth(_options.Width()),
                Height = StashLimits.ClampHeight(_options.Height()),
                Parts = parts.Count,
            }));
            foreach (var part in parts) Send(sender, part);

            _options.Info($"{lease.HolderName} opened the team stash (lease {lease.Id}).");
        }

        private void OnRelease(long sender, byte[] data)
        {
            if (!Wire.TryDecodeLeaseRef(data, MsgType.Release, out var m)) return;
            // Release succeeds only for the holder and lease id given; Ended then needs just the
            // id, so a bare Lease is built and no message is sent.
            if (_leases.Release(sender, m.LeaseId))
                Ended(new Lease(m.LeaseId, sender, "", 0), CloseReason.Released, notify: false);
        }

        /// <summary>
        /// Heartbeats get no reply; one over the rate limit is dropped without refreshing the
        /// lease.
        /// </summary>
        private void OnHeartbeat(long sender, byte[] data, double now)
        {
            if (!Wire.TryDecodeLeaseRef(data, MsgType.Heartbeat, out var m)) return;
            if (!_beatLimit.TryTake(sender, now)) return;
            _leases.Touch(sender, m.LeaseId, now);
        }

        private void OnOp(long sender, byte[] data, double now)
        {
            if (!Wire.TryDecodeOp(data, out var m))
            {
                _options.Debug($"Dropped a malformed operation from {sender}.");
                return;
            }
            if (!_opLimit.TryTake(sender, now)) { Refuse(sender, m, Reject.RateLimited, now); return; }
            if (!_options.Enabled()) { Refuse(sender, m, Reject.Disabled, now); return; }

            // A null result, a missing binding or a missing state all mean there is no usable
            // lease.
            var lease = _leases.Touch(sender, m.LeaseId, now);
            if (lease == null || !_playerOf.TryGetValue(sender, out var player)
                || !_states.TryGetValue(lease.Id, out var state))
            {
                // Running expiry here closes a lapsed lease at once instead of waiting for the
                // next Tick.
                var expired = _leases.Expire(now);
                if (expired != null) Ended(expired, CloseReason.Timeout, notify: true);
                Send(sender, Wire.EncodeResult(new ResultMsg { LeaseId = m.LeaseId, Seq = m.Seq, Status = Reject.NoLease }));
                return;
            }

            if (m.Seq < state.NextSeq)
            {
                // A lost answer being asked for again: the same answer, not a second application.
                if (state.Answers.TryGetValue(m.Seq, out var old)) Send(sender, old);
                else Send(sender, Wire.EncodeResult(new ResultMsg { LeaseId = lease.Id, Seq = m.Seq, Status = Reject.Invalid }));
                return;
            }
            // A skipped number is refused, and Refuse also ends the lease.
            if (m.Seq > state.NextSeq) { Refuse(sender, m, Reject.Gap, now); return; }
            // With a cap of 100, operations 1 through 100 run and the 101st is refused.
            if (state.NextSeq > _options.MaxOpsPerLease) { Refuse(sender, m, Reject.TooManyOps, now); return; }

            var status = Apply(m, player, out var withdrawn, out var withdrawal, out var summary);

            var result = Wire.EncodeResult(new ResultMsg
            {
                LeaseId = lease.Id,
                Seq = m.Seq,
                Status = status,
                Withdrawal = status == Reject.None ? withdrawal : 0,
                Withdrawn = withdrawn ?? new List<StashEntry>(),
            });
            // The number advances and the answer is cached even for refusals, so a retry gets the
            // same refusal.
            state.NextSeq++;
            state.Answers[m.Seq] = result;
            Send(sender, result);

            if (status == Reject.None)
            {
                _options.Info($"{lease.HolderName}: {summary}");
            }
            else
            {
                _options.Debug($"Refused operation {m.Seq} from {lease.HolderName}: {status}.");
                // Any refusal from Apply also releases the lease with a Rejected notice.
                if (_leases.Release(sender, lease.Id)) Ended(lease, CloseReason.Rejected, notify: true);
            }
        }

        private void Refuse(long sender, OpMsg op, Reject why, double now)
        {
            // The reply is sent even when the sender holds no lease.
            Send(sender, Wire.EncodeResult(new ResultMsg { LeaseId = op.LeaseId, Seq = op.Seq, Status = why }));
            // Only on a lease they actually hold; a flooder must not be able to free anyone else's.
            var lease = _leases.Check(sender, op.LeaseId, now);
            if (lease != null && _leases.Release(sender, lease.Id))
                Ended(lease, CloseReason.Rejected, notify: true);
        }

        // The stored data is copied, changed, written, and only then adopted: a
        // failed write leaves the current stash untouched.
        private Reject Apply(OpMsg op, long player, out List<StashEntry> withdrawn, out long withdrawal, out string summary)
        {
            // These defaults are what every failure path returns.
            withdrawn = null;
            withdrawal = 0;
            summary = "";

            var next = Data.Clone();
            var rec = next.Record(player);
            // A player who cannot get a record is refused as Full.
            if (rec == null) return Reject.Full;

            if (op.Adds.Count > 0)
            {
                // Deposits must be numbered above the last one recorded: with LastDeposit at 7,
                // deposit 8 is accepted and deposit 7 gets Gap.
                if (op.Deposit <= rec.LastDeposit) return Reject.Gap;
            }
            else if (op.Deposit != 0)
            {
                // An operation that adds nothing must carry deposit number 0.
                return Reject.Invalid;
            }

            // taken receives what the operation removed; the mail line count and per-key mail
            // counts are passed in for the model's checks.
            var status = next.Model.TryApply(op.Removes, op.Adds, Capacity, _validate, out List<StashEntry> taken, next.MailLines,
                key => next.MailCountOf(key));
            if (status != Reject.None) return status;

            if (taken.Count > 0)
            {
                // A player may hold at most 128 mail entries, and item kinds plus all mail lines
                // must stay within StashModel.MaxLines.
                if (next.EntriesOf(player).Count >= 128) return Reject.MailboxFull;
                if (next.Model.KindCount + next.MailLines + taken.Count > StashModel.MaxLines) return Reject.MailboxFull;
                // The number is taken on the clone, so a failed save below leaves the stored
                // counter unchanged.
                withdrawal = ++rec.LastWithdrawal;
                next.AddMail(player, withdrawal, taken);
            }
            if (op.Adds.Count > 0) rec.MarkApplied(op.Deposit);

            if (!Save(next)) return Reject.StorageFailed;
            Data = next;
            withdrawn = taken;
            // Produces text such as "took 2 iron. stored 5 wood. ".
            summary = Describe("took", taken) + Describe("stored", op.Adds);
            return Reject.None;
        }

        private static string Describe(string verb, IEnumerable<StashEntry> entries)
        {
            var pieces = new List<string>();
            foreach (var e in entries)
                pieces.Add($"{e.Count} {(string.IsNullOrEmpty(e.Shared) ? e.Name : e.Shared)}");
            return pieces.Count == 0 ? "" : $"{verb} {string.Join(", ", pieces)}. ";
        }

        /// <summary>
        /// Removing the state makes later operations on this lease id get NoLease; with notify set
        /// the holder is sent a Closed message.
        /// </summary>
        private void Ended(Lease lease, CloseReason reason, bool notify)
        {
            _states.Remove(lease.Id);
            if (notify)
                Send(lease.Holder, Wire.EncodeClosed(new ClosedMsg { LeaseId = lease.Id, Reason = reason }));
        }

        private void Send(long client, byte[] data)
        {
            // Exceptions from the transport are logged, not thrown, so one failed send does not
            // stop the handler that made it.
            try { _send(client, data); }
            catch (Exception e) { _options.Debug($"Could not send to {client}: {e.Message}"); }
        }
    }
}
