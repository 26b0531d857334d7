using System;

namespace Backend.Fleets {
    /// <summary>
    /// Bit flags combined per fleet. Single flags use bits 0 to 9; everything after Guard is a
    /// combination of them.
    /// </summary>
    [Flags]
    public enum FleetStatus {
        None = 0,

        // Actions the fleet has already performed in the current turn.
        // It cannot perform them again until next turn
        AlreadyMoved = 1 << 0,
        AlreadyInvaded = 1 << 1,
        AlreadyBombed = 1 << 2,
        AlreadyAttackedFleet = 1 << 3,

        /// <summary>
        /// Sleep is not cleared by end-of-turn actions alone, but it is part of the turn clean mask
        /// below.
        /// </summary>
        Sleep = 1 << 4,

        Skipping = 1 << 5,
        Working = 1 << 6,
        RequestSent = 1 << 7,

        AutoExplore = 1 << 8,

        Guard =         1 << 9,
        /// <summary>
        /// Equal to None, so it sets no bits.
        /// </summary>
        MaskDefaultStatus = 0,
        /// <summary>
        /// Set only when the fleet has both invaded and bombed; testing it with HasFlag needs both
        /// bits.
        /// </summary>
        AlreadyAttackedColony = AlreadyInvaded | AlreadyBombed,
        //Planet AI uses this mask to filter idle stacks when looking for next idle fleet
        MaskNextIdleFleet = Skipping | AlreadyMoved | Sleep | Working | AutoExplore | Guard,
        /// <summary>
        /// Only the per-turn action bits, so a fleet with all four set has no actions left this
        /// turn.
        /// </summary>
        MaskOutOfOrders = AlreadyInvaded | AlreadyBombed | AlreadyMoved | AlreadyAttackedFleet,
        /// <summary>
        /// Leaves out AlreadyMoved and RequestSent, so differing values of those two bits do not
        /// affect this comparison.
        /// </summary>
        MaskAutoMergeCompareStatus = Sleep | Working | Skipping | AutoExplore | Guard | AlreadyAttackedColony | AlreadyAttackedFleet,
                                    
        /// <summary>
        /// The orders that last past the turn change (Fleet.ResetTurnStatus clears every other bit).
        /// </summary>
        MaskTurnCleanStatus = Guard | Sleep | AutoExplore | Working,

        /// <summary>
        /// An alias of RequestSent, so the two names share bit 7.
        /// </summary>
        ServerOnly = RequestSent
    }
}
