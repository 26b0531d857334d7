/*
 * Why a structure can or cannot be built, each member with an explicit value.
 */
namespace Backend.Settlements {
    public enum StructureState {
        TECH_LOCK = 0,
        ALREADY_BUILT = 1,
        MINERAL_LOCK = 2,
        AVAILABLE = 3,
    }
}
