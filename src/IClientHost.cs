using System.Collections.Generic;

namespace PeldeBex.TeamStash
{
    /// <summary>What the stash client asks of the game: the character's records, hand-overs, saves and messages.</summary>
    internal interface IClientHost
    {
        /// <summary>The local character's player id, 0 when there is none.</summary>
        long PlayerId { get; }

        /// <summary>The last withdrawal whose items are on the character.</summary>
        long LastWithdrawal { get; }

        /// <summary>The deposits recorded on the character that the server has not settled.</summary>
        IReadOnlyList<PendingDeposit> PendingDeposits { get; }

        /// <summary>Records a deposit on the character before it is sent. False when it cannot be recorded.</summary>
        bool RecordDeposit(PendingDeposit record);

        /// <summary>Drops a deposit's record; with giveBack, its items go back to the player.</summary>
        void SettleDeposit(long number, bool giveBack);

        /// <summary>Hands a withdrawal's items to the player and makes it the character's last withdrawal.</summary>
        Receipt ReceiveWithdrawal(long number, IReadOnlyList<StashEntry> entries);

        /// <summary>Asks for the character to be saved soon.</summary>
        void RequestSave();

        /// <summary>Shows the stash, granted and received, as a window of width x height.</summary>
        void ShowStash(int width, int height, IReadOnlyList<StashEntry> entries);

        /// <summary>The stash was closed from this side or by the server; reason is for the player.</summary>
        void CloseWindow(string reason);

        /// <summary>Tells the player something.</summary>
        void Notify(string text);
    }
}
