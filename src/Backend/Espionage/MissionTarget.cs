/*
 * Whom a mission may target; the final member counts the real targets.
 */
namespace Backend.Espionage {
    public enum MissionTarget {
        Everyone,
        Self,
        Others,
        Allies,
        Enemies,
        Neutrals,

        MissionTargetCount
    }
}
