/*
 * Packet kinds with explicit numeric values, so each member keeps its number even if members are
 * reordered.
 */
namespace Backend.Core {
    public enum PacketType {
        None = 0,
        Connect = 1,
        Disconnect = 2,
        Ping = 3,
        Pong = 4,
        Kick = 5,
        /// <summary>
        /// Game-level packets start at 100, leaving a gap after the connection-level ones below.
        /// </summary>
        StringPacket = 100,
        GamePacket = 101,
        CreatePlayer = 110,
        PlayerList = 111,
        PlayerDisconnected = 112,
        Action = 113,
        ActionList = 114,
        NewTurn = 115,
        Sync = 116,
        LoadingProgress = 117,
        ServerStatus = 118
    }
}
