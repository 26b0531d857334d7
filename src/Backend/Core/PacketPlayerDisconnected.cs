/*
 * Carries only the ID of a player who disconnected; the ID constructor tags it PlayerDisconnected.
 */
namespace Backend.Core
{
    [GameDataAttribute]
    public class PacketPlayerDisconnected : Packet
    {
        public int disconnectedPlayerID;

        public PacketPlayerDisconnected() { }

        public PacketPlayerDisconnected(int id) : base(PacketType.PlayerDisconnected)
        {
            this.disconnectedPlayerID = id;
        }
    }
}
