using System;
using System.Collections.Generic;

namespace PeldeBex.TeamStash
{
    // The client's link to the team stash. It says hello to the server,
    // waits for its answer, and submits a change only while it holds the lease.
    internal sealed class StashClient
    {
        /// <summary>
        /// A heartbeat goes out only when nothing has been sent for this long while holding. A
        /// submit also resets the clock, so steady changes delay the heartbeat.
        /// </summary>
        public const double HeartbeatSeconds = 5.0;

        // Past this a request, or a hello that never drew an answer, is
        // given up and may be asked again.
        public const double RequestTimeoutSeconds = 10.0;

        private readonly Action<byte[]> _send;
        private readonly IClientHost _host;
        private readonly Action<string> _debug;

        // Handshake: this client shows nothing until the server has answered.
        private int _token;
        private int _helloToken;
        private bool _helloSent;
        private double _helloAt;
        private double _nextHelloAt;
        private long _helloLast;
        private bool _openWhenSynced;

        // Reconnect: what the server last said it had applied for this
        // player, and what the saved character last reported to it.
        private long _serverLastDeposit;
        private long _reportedMark;

        public ClientState State { get; private set; } = ClientState.Idle;
        public StashModel View { get; private set; } = new StashModel();
        public StashModel Known { get; private set; } = new StashModel();

        public long LeaseId { get; private set; }

        /// <summary>The server's answer to this client's hello has been applied.</summary>
        public bool Synced { get; private set; }

        /// <summary>Something arrived that cannot be handed over safely. Nothing more is
        /// received or opened until a reset.</summary>
        public bool Blocked { get; private set; }

        public string HeldBy { get; private set; } = "";
        public string LastError { get; private set; } = "";


        /// <summary>Changes sent to the server and not yet answered for.</summary>
        public int PendingOps => _pending.Count;

        /// <summary>Withdrawals addressed to this player that have arrived but not yet
        /// been handed over.</summary>
        public int DeferredWithdrawals => _deferred.Count;

        /// <summary>True while this client holds the lease: the only state that may change the stash.</summary>
        public bool Holding => State == ClientState.Holding;


        /// <summary>
        /// Why handing back this player's records by hand is refused right now,
        /// or null if it may be done.
        /// </summary>
        public string ReclaimRefusal
        {
            get
            {
                if (_pending.Count > 0)
                    return "Not now: a deposit is on its way to the server. Wait for its answer.";
                if (_helloSent && !Synced)
                    return "Not now: the server is settling your records. Wait a moment and look again with teamstash pending.";
                if (Synced)
                    return ConnectedRefusal;
                return null;
            }
        }

        // Changes not yet answered for, by the same key the server uses.
        internal List<PendingOp> PendingSnapshot()
        {
            var r = new List<PendingOp>();
            foreach (var kv in _pending)
                r.Add(new PendingOp
                {
                    LeaseId = kv.Key.Key, Seq = kv.Key.Value,
                    Deposit = kv.Value.Deposit, Removes = kv.Value.Removes, Adds = kv.Value.Adds,
                });
            return r;
        }

        /// <summary>
        /// Keyed by (lease, seq) because seq restarts at 1 with every grant. A result for an older
        /// lease therefore never matches a newer change. Close leaves entries here, so answers that
        /// arrive after the window shuts are still settled.
        /// </summary>
        private readonly Dictionary<KeyValuePair<long, int>, Pending> _pending =
            new Dictionary<KeyValuePair<long, int>, Pending>();
        private readonly List<PartMsg> _parts = new List<PartMsg>();

        /// <summary>
        /// Withdrawals wait here until the host can take them. Only the front entry is handed over,
        /// and only when its number is exactly one past the character's last withdrawal.
        /// </summary>
        private readonly List<Deferred> _deferred = new List<Deferred>();
        /// <summary>
        /// Deposit numbers sent in the current hello, in ascending order. The welcome's Applied
        /// list answers them position by position.
        /// </summary>
        private readonly List<long> _helloReported = new List<long>();
        /// <summary>
        /// Only ever raised: past the server's last deposit and past every number the character
        /// reported. A new deposit can then never reuse a number the server may already have
        /// applied.
        /// </summary>
        private long _nextDeposit = 1;
        /// <summary>
        /// -1 means no save has been seen since the last reset, so CanHello does not compare it
        /// with the character.
        /// </summary>
        private long _savedMark = -1;
        private int _nextSeq = 1;
        private int _partsExpected;
        private int _width;
        private int _height;
        private double _lastSent;
        private double _requestedAt;

        internal const string ConnectedRefusal =
            "Not now: you are connected to a server that keeps the team stash. It settles these records itself, and giving them back by hand could duplicate the items.";

        public StashClient(Action<byte[]> send, IClientHost host, Action<string> debug = null)
        {
            _send = send;
            _host = host;
            _debug = debug ?? delegate { };
        }

        /// <summary>True while nothing here is still in flight and the saved record is the live one.</summary>
        public bool CanHello => !Blocked
            && _host.PlayerId != 0
            && _pending.Count == 0
            && _deferred.Count == 0
            && (_savedMark < 0 || _host.LastWithdrawal == _savedMark);

        private void TrySendHello(double now)
        {
            if (Synced || Blocked)
                return;
            // One at a time, and only where nothing could be double-counted.
            if (_helloSent && now - _helloAt <= RequestTimeoutSeconds)
                return;
            if (now < _nextHelloAt || !CanHello)
                return;
            long player = _host.PlayerId;
            if (player == 0)
                return;
            // The reported list is fixed here, at send time. The welcome is matched against this
            // snapshot, not against the mailbox as it is when the answer arrives.
            _helloReported.Clear();
            var reported = new List<PendingDeposit>(_host.PendingDeposits);
            reported.Sort((x, y) => x.Number.CompareTo(y.Number));
            foreach (var dep in reported)
                _helloReported.Add(dep.Number);
            // Captured now because it becomes the saved and reported mark once the welcome is
            // accepted.
            _helloLast = _host.LastWithdrawal;
            _helloToken++;
            _helloSent = true;
            _helloAt = now;
            var hello = new HelloMsg { Token = _helloToken, Player = player, LastWithdrawal = _helloLast };
            hello.Pending.AddRange(_helloReported);
            _send(Wire.EncodeHello(hello));
        }

        private void OnWelcome(byte[] data, double now)
        {
            WelcomeMsg w;
            if (!Wire.TryDecodeWelcome(data, out w))
            {
                _debug("Dropped a malformed welcome.");
                return;
            }
            if (Synced || !_helloSent || w.Token != _helloToken)
                return; // a late or repeated answer to an old hello
            // Cleared even when the welcome is rejected below, so the retry is not held back
            // waiting for this answer to time out.
            _helloSent = false;
            // Applied must have exactly one flag per reported deposit. On a mismatch nothing is
            // settled, and the next hello waits one timeout.
            if (w.Applied.Count != _helloReported.Count)
            {
                _nextHelloAt = now + RequestTimeoutSeconds;
                _debug("The welcome did not match the hello.");
                return;
            }
            _serverLastDeposit = w.LastDeposit;
            // Example: server last deposit 7, reported 8 and 9, so the next deposit is 10.
            RaiseNextDeposit(w.LastDeposit);
            foreach (var n in _helloReported)
                RaiseNextDeposit(n);
            // A true flag means the server never applied that deposit, so it goes back to the
            // player. A false flag means the stash kept it.
            for (int i = 0; i < _helloReported.Count; i++)
                _host.SettleDeposit(_helloReported[i], !w.Applied[i]);
            // The settlement is saved at once, so a crash cannot bring the settled deposits back
            // into the mailbox.
            if (_helloReported.Count > 0)
                _host.RequestSave();
            _helloReported.Clear();
            _savedMark = _helloLast;
            _reportedMark = _helloLast;
            Synced = true;
            if (w.ReturnedItems > 0)
                _host.Notify("The team stash took back " + w.ReturnedItems + " item(s) you did not receive.");
            // An open that waited for this answer goes ahead now.
            if (_openWhenSynced)
            {
                _openWhenSynced = false;
                if (State == ClientState.Requesting)
                    SendAcquire();
            }
        }

        private void RaiseNextDeposit(long seen)
        {
            // Never lowers: with seen 9 and next 5, next becomes 10; with seen 3 and next 5, next
            // stays 5.
            if (seen + 1 > _nextDeposit)
                _nextDeposit = seen + 1;
        }

        /// <summary>
        /// Called when the character has been saved with the given last withdrawal.
        /// Once synced, a newer mark is reported to the server.
        /// </summary>
        public void CharacterSaved(long lastWithdrawal)
        {
            // Recorded even before sync, because CanHello compares it with the character's last
            // withdrawal.
            _savedMark = lastWithdrawal;
            // Only a mark newer than the last one reported is sent. Repeated or older saves send
            // nothing.
            if (!Synced || Blocked || lastWithdrawal <= _reportedMark)
                return;
            _reportedMark = lastWithdrawal;
            _send(Wire.EncodeSaved(new SavedMsg { Token = _helloToken, LastWithdrawal = lastWithdrawal }));
        }

        /// <summary>
        /// Settles this player's records again from the character as it stands,
        /// without a login: closes the stash and sends a new hello. Refused while
        /// not synced or while something is still in flight.
        /// </summary>
        public bool Resettle(double now)
        {
            // Same conditions as a hello. With something still in flight, settling again could
            // count it twice.
            if (!Synced || !CanHello)
                return false;
            // The lease is given up first so no window stays open across the new hello.
            if (State != ClientState.Idle)
                Close();
            Synced = false;
            _helloSent = false;
            // Zero lets the new hello go out at once, ignoring any retry delay left from before.
            _nextHelloAt = 0;
            TrySendHello(now);
            return true;
        }

        private void SendAcquire()
        {
            // Each acquire gets a fresh token. A grant, busy or denied carrying an older token
            // belongs to a given-up request.
            _send(Wire.EncodeAcquire(new AcquireMsg
            {
                Token = ++_token
            }));
        }

        /// <summary>
        /// Asks to open the team stash.
        /// Returns false if a request is already under way or the stash is blocked.
        /// </summary>
        public bool Open(double now)
        {
            if (State != ClientState.Idle)
                return false;
            if (Blocked)
            {
                _host.Notify("The team stash is off until you reconnect.");
                return false;
            }
            // Requesting is set before the hello is sent. Tick's timeout then also covers waiting
            // for the welcome.
            State = ClientState.Requesting;
            _requestedAt = now;
            HeldBy = "";
            if (Synced)
                SendAcquire();
            else
            {
                // The acquire waits for the server's answer to the hello.
                _openWhenSynced = true;
                TrySendHello(now);
            }
            return true;
        }

        /// <summary>Gives up the lease if one is held or being received.</summary>
        public void Close()
        {
            if (State == ClientState.Idle)
                return;
            // Receiving counts because the server has already granted the lease, so it must be
            // released.
            bool wasHolding = State == ClientState.Holding || State == ClientState.Receiving;
            State = ClientState.Idle;
            _openWhenSynced = false; // a pending hello must not open a window being closed
            _parts.Clear();
            // What the player last saw becomes the known stash.
            if (wasHolding)
                Known = View;
            // A request never granted needs no word: the server times it out.
            if (wasHolding)
                _send(Wire.EncodeRelease(LeaseId));
        }

        /// <summary>
        /// Applies a change locally and sends it. Refused if it does not fit the
        /// view, the mailbox is full or the message is too large.
        /// </summary>
        public bool Submit(IList<ItemRef> removes, IList<StashEntry> adds, double now)
        {
            if (State != ClientState.Holding || !Synced || Blocked)
                return false;
            if (removes.Count == 0 && adds.Count == 0)
                return false;
            // A deposit needs a mailbox slot of its own.
            if (adds.Count > 0 && _host.PendingDeposits.Count >= 8)
                return false;
            // The change is tried on a copy, so a refused change leaves View as it was.
            var next = View.Clone();
            if (!next.ApplyLoose(removes, adds))
                return false;
            // Deposit 0 marks a change that only takes items out.
            long deposit = adds.Count > 0 ? _nextDeposit : 0;
            var op = new OpMsg
            {
                LeaseId = LeaseId,
                Seq = _nextSeq,
                Deposit = deposit,
                Removes = new List<ItemRef>(removes),
                Adds = new List<StashEntry>(adds),
            };
            var bytes = Wire.EncodeOp(op);
            // The size check comes before the deposit is recorded, so an oversized change leaves
            // nothing on the character.
            if (bytes.Length > 65536)
                return false;
            // The deposit is recorded on the character and saved before it is sent. After a crash
            // the next hello reports it, and the welcome says whether the server applied it.
            if (deposit != 0 && !_host.RecordDeposit(new PendingDeposit(
                    deposit, new List<StashEntry>(adds))))
                return false;
            if (deposit != 0)
                _host.RequestSave();
            View = next;
            // Seq and deposit numbers advance only after every check has passed, so a refusal uses
            // up no number.
            _nextSeq++;
            if (deposit != 0)
                _nextDeposit++;
            // Stored before the bytes go out, so the answer always finds its entry.
            _pending[new KeyValuePair<long, int>(op.LeaseId, op.Seq)] = new Pending
            {
                Removes = op.Removes,
                Adds = op.Adds,
                Deposit = deposit,
            };
            _lastSent = now;
            _send(bytes);
            return true;
        }

        /// <summary>Keeps the lease alive and gives up a request that was not answered.</summary>
        public void Tick(double now)
        {
            if (!Synced && !Blocked)
                TrySendHello(now);
            // Retries a handover that the host put off earlier.
            if (_deferred.Count > 0)
                DrainDeferred();
            if (State == ClientState.Holding && now - _lastSent >= HeartbeatSeconds)
            {
                _lastSent = now;
                _send(Wire.EncodeHeartbeat(LeaseId));
            }
            else if ((State == ClientState.Requesting || State == ClientState.Receiving)
                     && now - _requestedAt > RequestTimeoutSeconds)
            {
                // A lease granted before the snapshot stalled is given back; an ungranted request
                // is timed out by the server.
                if (State == ClientState.Receiving)
                    _send(Wire.EncodeRelease(LeaseId));
                LastError = "The server did not answer.";
                State = ClientState.Idle;
                _openWhenSynced = false; // a timed-out open must not reopen on a later reconnect
                _parts.Clear();
                _host.Notify("The team stash did not answer.");
            }
        }

        /// <summary>
        /// Drops every request that is still in flight and the answers being
        /// received: used when the host is torn down, so that nothing arriving
        /// later is applied to the world that is gone. Nothing is sent: the
        /// server times the lease out.
        /// Returns how many changes were unanswered.
        /// </summary>
        public int Reset()
        {
            // Counted before the clear, for the caller.
            int unanswered = _pending.Count;
            _pending.Clear();
            _parts.Clear();
            _deferred.Clear();
            _helloReported.Clear();
            State = ClientState.Idle;
            LeaseId = 0;
            _nextSeq = 1;
            Synced = false;
            Blocked = false;
            _helloSent = false;
            _openWhenSynced = false;
            // Tokens and the next deposit number are kept on purpose. Answers to requests made
            // before the reset then match nothing, and deposit numbers never go back.
            _savedMark = -1;
            _reportedMark = 0;
            View = new StashModel();
            Known = new StashModel();
            HeldBy = "";
            return unanswered;
        }

        /// <summary>Handles a message from the server. A bad message is dropped.</summary>
        public void Handle(byte[] data, double now)
        {
            // An exception from a decoder or a handler drops only this message. Changes made
            // before the throw stay.
            try
            {
                MsgType type;
                if (!Wire.TryPeekType(data, out type))
                {
                    _debug("Dropped an unreadable message from the server.");
                    return;
                }
                switch (type)
                {
                    case MsgType.Welcome:
                        OnWelcome(data, now);
                        break;
                    case MsgType.Grant:
                        OnGrant(data, now);
                        break;
                    case MsgType.Part:
                        OnPart(data);
                        break;
                    case MsgType.Busy:
                        OnBusy(data);
                        break;
                    case MsgType.Denied:
                        OnDenied(data, now);
                        break;
                    case MsgType.Result:
                        OnResult(data, now);
                        break;
                    case MsgType.Closed:
                        OnClosed(data);
                        break;
                    default:
                        _debug("Dropped a " + type + " message: not a server message.");
                        break;
                }
            }
            catch (Exception e)
            {
                _debug("Dropped a message from the server: " + e.Message);
            }
        }

        private void OnGrant(byte[] data, double now)
        {
            GrantMsg g;
            if (!Wire.TryDecodeGrant(data, out g))
            {
                _debug("Dropped a malformed grant.");
                return;
            }
            // Also covers a grant for a token replaced by a newer acquire.
            if (State != ClientState.Requesting || g.Token != _token)
            {
                // A grant we no longer want: give it back rather than leave it to time out.
                _send(Wire.EncodeRelease(g.LeaseId));
                return;
            }
            LeaseId = g.LeaseId;
            _width = g.Width;
            _height = g.Height;
            _partsExpected = g.Parts;
            _parts.Clear();
            // Seq restarts per lease; _pending keys by lease as well.
            _nextSeq = 1;
            // Receiving the snapshot gets its own timeout from this moment.
            _requestedAt = now;
            State = ClientState.Receiving;
        }

        private void OnPart(byte[] data)
        {
            PartMsg p;
            if (!Wire.TryDecodePart(data, out p))
            {
                _debug("Dropped a malformed snapshot part.");
                return;
            }
            // Parts must arrive in index order for the current lease. A missing or reordered part
            // stalls the receive until Tick times it out.
            if (State != ClientState.Receiving || p.LeaseId != LeaseId || p.Index != _parts.Count)
                return;
            _parts.Add(p);
            if (_parts.Count < _partsExpected)
                return;
            var entries = new List<StashEntry>();
            foreach (var part in _parts)
                entries.AddRange(part.Entries);
            _parts.Clear();
            StashModel model;
            string error;
            // A snapshot that cannot be restored is not shown. The lease goes back at once instead
            // of being held until timeout.
            if (!StashModel.TryRestore(entries, out model, out error))
            {
                LastError = "The server sent a stash this client cannot read: " + error;
                _send(Wire.EncodeRelease(LeaseId));
                State = ClientState.Idle;
                _host.Notify("The team stash could not be opened.");
                return;
            }
            View = model;
            Known = model;
            State = ClientState.Holding;
            // The heartbeat clock starts at the grant. Example: grant at 100 and snapshot done at
            // 103 make the first heartbeat due at 105.
            _lastSent = _requestedAt;
            _host.ShowStash(_width, _height, model.Entries);
        }

        private void OnBusy(byte[] data)
        {
            BusyMsg b;
            if (!Wire.TryDecodeBusy(data, out b))
                return;
            // A busy for an older token is ignored.
            if (State != ClientState.Requesting || b.Token != _token)
                return;
            State = ClientState.Idle;
            HeldBy = b.Holder ?? "";
            _host.Notify("The team stash is in use by " + HeldBy + ".");
        }

        private void OnDenied(byte[] data, double now)
        {
            DeniedMsg d;
            if (!Wire.TryDecodeDenied(data, out d))
                return;
            if (_helloSent && d.Token == _helloToken && !Synced)
            {
                _helloSent = false;
                // NotReady and RateLimited are retried after 2 seconds. Any other refusal waits a
                // full timeout.
                _nextHelloAt = now + (d.Reason == Reject.NotReady || d.Reason == Reject.RateLimited
                    ? 2.0 : RequestTimeoutSeconds);
                LastError = "The server refused the hello: " + d.Reason + ".";
                return;
            }
            if (State != ClientState.Requesting || d.Token != _token)
                return;
            State = ClientState.Idle;
            LastError = "The server refused: " + d.Reason + ".";
            // The server no longer holds this client as synced. Dropping Synced lets the next Tick
            // send a new hello at once.
            if (d.Reason == Reject.NotSynced)
            {
                Synced = false;
                _helloSent = false;
                _nextHelloAt = 0;
            }
            _host.Notify(d.Reason == Reject.Disabled
                ? "The team stash is turned off."
                : "The team stash is not available right now.");
        }

        private void OnResult(byte[] data, double now)
        {
            ResultMsg r;
            if (!Wire.TryDecodeResult(data, out r))
            {
                _debug("Dropped a malformed result.");
                return;
            }
            var key = new KeyValuePair<long, int>(r.LeaseId, r.Seq);
            Pending p;
            // A result with no pending entry is dropped, so a settlement is never done twice.
            if (!_pending.TryGetValue(key, out p))
                return; // an answer that arrived twice
            _pending.Remove(key);
            if (r.Status == Reject.None)
            {
                // False means the stash kept the deposit. It is saved so a later hello does not
                // report it again.
                if (p.Deposit != 0)
                {
                    _host.SettleDeposit(p.Deposit, false);
                    _host.RequestSave();
                    if (p.Deposit > _serverLastDeposit)
                        _serverLastDeposit = p.Deposit;
                }
                // The withdrawal this answer carries is for this player to
                // receive; its items reach them at their next safe stop.
                if (r.Withdrawn.Count > 0)
                    OnWithdrawal(r.Withdrawal, r.Withdrawn);
                return;
            }
            // A refused operation was never applied.
            LastError = "The server refused an operation: " + r.Status + ".";
            if (p.Deposit != 0)
            {
                // Its deposit goes back to the player.
                _host.SettleDeposit(p.Deposit, true);
                _host.RequestSave();
            }
            // View is not rolled back here. The next open replaces it with a fresh snapshot.
            if (State != ClientState.Idle && r.LeaseId == LeaseId)
            {
                State = ClientState.Idle;
                _parts.Clear();
                _host.CloseWindow(r.Status == Reject.MailboxFull
                    ? "The team stash closed: your character has to be saved before you can take more out. Try again later."
                    : "The team stash closed: " + r.Status + ".");
            }
        }

        private void OnWithdrawal(long number, List<StashEntry> items)
        {
            // Numbers start at 1, so a number below that cannot be placed in the handover order.
            if (number < 1)
            {
                Block("A withdrawal arrived without a number.");
                return;
            }
            _deferred.Add(new Deferred { Number = number, Items = items });
            DrainDeferred();
        }

        private void DrainDeferred()
        {
            // Ascending order: the next one is the lowest unsettled number.
            while (_deferred.Count > 0 && !Blocked)
            {
                long player = _host.PlayerId;
                // With no character loaded the queue waits and is tried again on Tick.
                if (player == 0)
                    return;
                var next = _deferred[0];
                long lastW = _host.LastWithdrawal;
                if (next.Number <= lastW)
                {
                    _deferred.RemoveAt(0); // already handed over (a duplicate)
                    continue;
                }
                // A gap would make the character's last withdrawal skip a number. Example: last 4
                // and next 6 blocks, while next 5 is handed over.
                if (next.Number != lastW + 1)
                {
                    Block("A withdrawal arrived out of order (number " + next.Number + " after " + lastW + ").");
                    return;
                }
                var result = _host.ReceiveWithdrawal(next.Number, next.Items);
                // Later leaves the entry at the front for the next Tick.
                if (result == Receipt.Later)
                    return;
                if (result == Receipt.Impossible)
                {
                    Block("The game cannot make a withdrawn item.");
                    return;
                }
                _deferred.RemoveAt(0);
                // Saved after each handover, so the new last withdrawal is stored before the next
                // one.
                _host.RequestSave();
            }
        }

        private void Block(string why)
        {
            // Blocked stays set until Reset. Only the first reason is kept.
            if (Blocked)
                return;
            Blocked = true;
            // Waiting withdrawals are dropped, not handed over.
            _deferred.Clear();
            LastError = why;
            _debug(why);
            if (State != ClientState.Idle)
            {
                bool wasHolding = State == ClientState.Holding || State == ClientState.Receiving;
                State = ClientState.Idle;
                _parts.Clear();
                if (wasHolding)
                    _send(Wire.EncodeRelease(LeaseId));
                _host.CloseWindow("The team stash closed: reconnect to use it again.");
            }
        }

        private void OnClosed(byte[] data)
        {
            ClosedMsg c;
            if (!Wire.TryDecodeClosed(data, out c))
                return;
            // A close for any other lease, or one arriving while idle, is ignored.
            if (State == ClientState.Idle || c.LeaseId != LeaseId)
                return;
            State = ClientState.Idle;
            _parts.Clear();
            Known = View;
            _host.CloseWindow(c.Reason == CloseReason.Timeout
                ? "The team stash closed: you were away too long."
                : "The team stash closed.");
        }

        /// <summary>
        /// Removes and Adds are kept only for PendingSnapshot.
        /// </summary>
        private sealed class Pending
        {
            public List<ItemRef> Removes;
            public List<StashEntry> Adds;
            public long Deposit;
        }

        private sealed class Deferred
        {
            public long Number;
            public List<StashEntry> Items;
        }

        internal sealed class PendingOp
        {
            public long LeaseId;
            public int Seq;
            public long Deposit;
            public IReadOnlyList<ItemRef> Removes;
            public IReadOnlyList<StashEntry> Adds;
        }
    }
}
