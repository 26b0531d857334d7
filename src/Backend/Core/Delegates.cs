/*
 * Callback signatures for networking events: connection changes, chat from a player, failed joins
 * with a kick reason, received packets with their type, and game start with its configuration.
 */
namespace Backend.Core {
    public delegate void DelegateConnection ( int connectionID );
    public delegate void DelegateOnChat ( string message, Player player );
    public delegate void DelegateOnJoinFailed ( PacketKick.Reason reason, string message );
    public delegate void DelegateOnPacket ( int connectionID, PacketType packetType, Packet packet );
    public delegate void DelegateOnStartGame ( Backend.MatchSetup.ConfigGame config );
}
