using System;
using System.Collections.Generic;

namespace PeldeBex.TeamStash
{
    /// <summary>
    /// What the stash server asks of the world around it. The settings are read through delegates on
    /// every call, so a changed setting applies at once. The defaults are those of ModConfig.
    /// </summary>
    internal sealed class ServerOptions
    {
        public Func<bool> Enabled = () => true;

        // False while the stash must not be changed, such as when its file could not be set aside.
        public Func<bool> Writable = () => true;

        public Func<int> Width = () => 8;
        public Func<int> Height = () => 4;
        public Func<int> UnclaimedReturnMinutes = () => 30;

        // (sender, player): whether that sender really plays that player. No default: without one,
        // every hello is refused.
        public Func<long, long, bool> VerifyPlayer;

        public Action<string> Debug = _ => { };
        public Action<string> Info = _ => { };

        // (player, withdrawal number, items, why): unconfirmed withdrawal went back into the stash.
        public Action<long, long, List<StashEntry>, ReturnReason> Returned = (player, number, items, why) => { };

        // (player, withdrawal number, items): the timer returned a withdrawal that the character had
        // saved after all, so those items now exist twice.
        public Action<long, long, List<StashEntry>> Duplicated = (player, number, items) => { };

        // A lease lives this long without a touch.
        public double LeaseTimeoutSeconds = 30;

        // The operations one lease may apply: with 200, operation 201 is refused.
        public int MaxOpsPerLease = 200;
    }
}
