using System;

namespace PeldeBex.TeamStash
{
    // One player has the stash open on this world at a time.
    //
    // A second client that asks while another holds the lease is refused; the holder keeps it by
    // renewing it inside the timeout.
    //
    // Pure data and clock injected, so the handover rules are checked without a game.
    internal sealed class Lease
    {
        /// <summary>
        /// Ids are unique within one manager. Every check compares them, so a client holding an id
        /// from before a re-acquire no longer matches.
        /// </summary>
        public long Id { get; private set; }
        public long Holder { get; private set; }

        // For the log and for whoever is refused: a player's name.
        public string HolderName { get; private set; }
        /// <summary>
        /// Moved forward only by Touch. Staleness is measured from here.
        /// </summary>
        public double LastSeen { get; internal set; }

        public Lease(long id, long holder, string holderName, double now)
        {
            Id = id;
            Holder = holder;
            HolderName = holderName;
            LastSeen = now;
        }
    }

    /// <summary>
    /// Kind is Granted or Busy. Ended can be set in either case.
    /// </summary>
    internal sealed class AcquireResult
    {
        public AcquireKind Kind;

        // The lease when granted, and the lease refusing the request when busy.
        public Lease Lease;

        // The lease that stopped existing because of this call: an expired one, or one the same
        // client held before asking again. Null when nothing ended.
        public Lease Ended;
        public CloseReason EndedReason;
    }

    internal sealed class LeaseManager
    {
        private readonly double _timeout;

        // The one lease.
        public Lease Current { get; private set; }

        /// <summary>
        /// Starts at 1 and only grows, so no id is handed out twice by one manager.
        /// </summary>
        private long _nextId = 1;

        public LeaseManager(double timeoutSeconds)
        {
            if (timeoutSeconds <= 0) throw new ArgumentOutOfRangeException("timeoutSeconds");
            _timeout = timeoutSeconds;
        }

        private bool Stale(Lease lease, double now)
        {
            // Strictly greater, so exactly the timeout still counts as live. With a timeout of 30
            // and LastSeen 100, the lease is live at 130 and stale at 130.1.
            return (now - lease.LastSeen) > _timeout;
        }

        // A lease nobody renewed stops being one. Report it, so the caller can say so.
        public Lease Expire(double now)
        {
            Lease lease = Current;
            if (lease == null || !Stale(lease, now)) return null;
            Current = null;
            return lease;
        }

        // Grant the stash to client, if nobody else holds it. A second request from the same client
        // replaces its own lease.
        public AcquireResult Acquire(long client, string name, double now)
        {
            AcquireResult result = new AcquireResult();

            // Expiring first means a holder who stopped renewing cannot block a new request. The
            // expired lease is reported through Ended.
            Lease expired = Expire(now);
            if (expired != null)
            {
                result.Ended = expired;
                result.EndedReason = CloseReason.Timeout;
            }

            Lease current = Current;
            if (current != null && current.Holder != client)
            {
                result.Kind = AcquireKind.Busy;
                result.Lease = current;
                return result;
            }

            // Only reached when current is live, so this never overwrites a Timeout report: an
            // expired lease has already cleared Current.
            if (current != null)
            {
                result.Ended = current;
                result.EndedReason = CloseReason.Superseded;
            }

            // A null name is kept as an empty string.
            Current = new Lease(_nextId++, client, name ?? "", now);
            result.Kind = AcquireKind.Granted;
            result.Lease = Current;
            return result;
        }

        // The lease as client holds it, or null when it is not the current one or has gone stale.
        public Lease Check(long client, long leaseId, double now)
        {
            Lease lease = Current;
            // A stale lease is refused here but left in place; only Expire, Acquire and the
            // release calls clear it.
            if (lease == null || lease.Id != leaseId || lease.Holder != client || Stale(lease, now))
                return null;
            return lease;
        }

        // Like Check, and the lease stays alive.
        public Lease Touch(long client, long leaseId, double now)
        {
            Lease lease = Check(client, leaseId, now);
            if (lease != null) lease.LastSeen = now;
            return lease;
        }

        // A client gave the stash up. Returns whether it was actually holding it.
        public bool Release(long client, long leaseId)
        {
            Lease lease = Current;
            // No staleness test: a holder may release a lease that has already timed out but not
            // yet been cleared.
            if (lease == null || lease.Id != leaseId || lease.Holder != client) return false;
            Current = null;
            return true;
        }

        // A client left the world. Gives up whatever it held.
        public Lease Disconnect(long client)
        {
            Lease lease = Current;
            // Ends the client's lease whatever its id.
            if (lease == null || lease.Holder != client) return null;
            Current = null;
            return lease;
        }

        // Nobody holds the stash any more.
        public Lease Clear()
        {
            Lease lease = Current;
            Current = null;
            return lease;
        }
    }
}
