/*
 * Bomb kinds as bit flags; All is Nuclear | Biological, that is 1 | 2 = 3.
 */
using System;

namespace Backend.Fleets {
    [Flags]
    public enum BombType {
        None = 0,
        Nuclear = 1,
        Biological = 2,
        All = 3,
    }
}
