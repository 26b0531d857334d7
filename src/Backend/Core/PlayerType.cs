/*
 * Kind of player slot; None is the zero value and so the default.
 */
namespace Backend.Core {
    public enum PlayerType {
        None,
        Player,
        AI
    }
}
