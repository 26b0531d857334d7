/*
 * Carries a leader-killed event together with why it happened. The nested LostReason records the
 * leader's last assignment, and each subclass adds the cause from the colony, fleet or capitol
 * that was lost. The outer message passes Type.Killed to its base and keeps the reason in a public
 * field.
 */
namespace Backend.Leaders
{
    using Backend.Fleets;
    using Backend.Settlements;
    using System;

    public class MessageOnLeaderKilled : MessageOnLeaderEvent
    {
        public LostReason reason;

        public MessageOnLeaderKilled(Leader leader, LostReason reason) : base(leader, Type.Killed)
        {
            this.reason = reason;
        }

        public class ColonyLostReason : MessageOnLeaderKilled.LostReason
        {
            private Backend.Settlements.Settlement.LostReason lostReason;

            public ColonyLostReason(Backend.Settlements.Settlement.LostReason reason, Backend.Settlements.Colony lastLocation) : base(lastLocation)
            {
                this.lostReason = reason;
            }
        }

        public class LostReason
        {
            public Backend.Leaders.Leader.IAssignment lastLocation;

            public LostReason(Backend.Leaders.Leader.IAssignment lastLocation)
            {
                this.lastLocation = lastLocation;
            }
        }

        public class ShipLostReason : MessageOnLeaderKilled.LostReason
        {
            private Backend.Fleets.Fleet.DestroyReason lostReason;
            private Backend.Fleets.Fleet lastOwner;

            /// <summary>
            /// The ship is passed to the base as the leader's last assignment, while the fleet is
            /// kept separately as its last owner.
            /// </summary>
            public ShipLostReason(Backend.Fleets.Fleet.DestroyReason reason, Backend.Fleets.Fleet lastOwner, Backend.Fleets.Ship lastLocation) : base(lastLocation)
            {
                this.lostReason = reason;
                this.lastOwner = lastOwner;
            }
        }

        public class CapitolLostReason : MessageOnLeaderKilled.LostReason
        {
            private Backend.Settlements.Settlement.LostReason lostReason;

            /// <summary>
            /// Passes null to the base, so lastLocation is null for this reason.
            /// </summary>
            public CapitolLostReason(Backend.Settlements.Settlement.LostReason reason) : base(null)
            {
                this.lostReason = reason;
            }
        }
    }
}
