/*
 * Where a mission runs; the final member counts the real location types.
 */
namespace Backend.Espionage {
    public enum MissionLocationType {
        Empire,
        Colony,

        LocationTypeCount
    }
}
