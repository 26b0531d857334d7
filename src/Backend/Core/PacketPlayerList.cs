/*
 * Sends the player table keyed by int player ID, plus a flag telling receivers whether the
 * configuration changed. Both constructors leave players null.
 */
using System.Collections.Generic;

namespace Backend.Core
{
    [GameDataAttribute]
    public class PacketPlayerList : Packet
    {
        public Dictionary<int, Player> players;
		public bool bNotifyConfigChanged;
        public PacketPlayerList() : base (PacketType.PlayerList)
        {
            bNotifyConfigChanged = false;
        }

        public PacketPlayerList(bool bNotifyConfigChanged) : base(PacketType.PlayerList)
        {
            this.bNotifyConfigChanged = bNotifyConfigChanged;
        }
    }
}
