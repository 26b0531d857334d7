/*
 * Base network message that carries a packet type and the sender's connection and player IDs,
 * where a player ID of -1 means it is not set.
 */
using Newtonsoft.Json;

namespace Backend.Core
{
    [GameData]
    public class Packet
    {
        public PacketType packetType;
        public int senderConnectionID;
        public int senderPlayerID = -1;

        public Packet()
        {
        }

        public Packet(PacketType pt)
        {
            this.packetType = pt;
        }

        public override string ToString()
        {
            return "" + packetType;
        }
    }
}
