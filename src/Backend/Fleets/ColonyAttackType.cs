/*
 * Colony attack kinds as bit flags; AnyBomb = 1 | 2 = 3, All = 15, AllButBiologicalBomb = 15
 * without bit 2 = 13.
 */
using System;

namespace Backend.Fleets {
    [Flags]
    public enum ColonyAttackType {
        None = 0,
        NuclearBomb = 1,
        BiologicalBomb = 2,
        TroopTransport = 4,
        MindAttack = 8,
        AnyBomb = 3,
        All = 15,
        AllButBiologicalBomb = 13
    }
}
