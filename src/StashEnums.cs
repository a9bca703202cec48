namespace PeldeBex.TeamStash
{
    /// <summary>
    /// The second byte of every packet. 0 is no message, so a zeroed packet is refused.
    /// </summary>
    internal enum MsgType : byte
    {
        Hello = 1,
        Welcome = 2,
        Saved = 3,
        Acquire = 4,
        Grant = 5,
        Part = 6,
        Busy = 7,
        Denied = 8,
        Release = 9,
        Heartbeat = 10,
        Op = 11,
        Result = 12,
        Closed = 13,
        // Not sent: the form the pending deposits are kept in on the character.
        Pending = 14,
    }

    /// <summary>Why the server refused something. None is no refusal. Travels as a byte.</summary>
    internal enum Reject : byte
    {
        None = 0,
        RateLimited = 1,
        NotReady = 2,
        Disabled = 3,
        NotSynced = 4,
        NoLease = 5,
        Invalid = 6,
        Gap = 7,
        TooManyOps = 8,
        Full = 9,
        MailboxFull = 10,
        StorageFailed = 11,
    }

    /// <summary>Why a lease ended. Travels as a byte.</summary>
    internal enum CloseReason : byte
    {
        Released = 0,
        Timeout = 1,
        Superseded = 2,
        Rejected = 3,
        Disabled = 4,
    }

    internal enum AcquireKind
    {
        Granted,
        Busy,
    }

    /// <summary>Why unconfirmed withdrawals went back into the stash.</summary>
    internal enum ReturnReason
    {
        // The player stayed away longer than UnclaimedReturnMinutes.
        Timer,
        // The player's hello showed the character never saved them.
        Reconnect,
        // An operator returned them by console command.
        Forced,
    }

    /// <summary>How the game took a withdrawal.</summary>
    internal enum Receipt
    {
        Done,
        // Not now: ask again on a later tick.
        Later,
        // The game cannot make the items.
        Impossible,
    }

    internal enum ClientState
    {
        Idle,
        Requesting,
        Receiving,
        Holding,
    }

    internal enum LoadStatus
    {
        Ok,
        // No file yet.
        Missing,
        Corrupt,
    }
}
