/*
 * Connection status of a player; Disconnected is the zero value and so the default.
 */
namespace Backend.Core {
    public enum PlayerStatus {
        Disconnected,
        Connected
    }
}
