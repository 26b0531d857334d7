/*
 * Outcome of a path check: passable, invalid, or the kind of blocker that stopped it.
 */
namespace Backend.Galaxy {
    public enum PathResult {
        Passable,
        InvalidPath,
        BlockedByAdvancedWarpgate,
        BlockedByShips,
        BlockedByBorder
    }
}
