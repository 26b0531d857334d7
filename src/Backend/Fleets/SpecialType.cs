/*
 * Category of a special; NotSpecial is zero and so the default.
 */
namespace Backend.Fleets {
    public enum SpecialType {
        NotSpecial = 0,
        Offensive = 1,
        Defensive = 2,
        Miscellaneous = 3,
    }
}
