/*
 * Carries the ID given to a new player, the race keys they may pick from, and the game's ID. The
 * list is stored by reference, not copied.
 */
using System.Collections.Generic;

namespace Backend.Core
{
    [GameDataAttribute]
    public class PacketCreatePlayer : Packet
    {
        public int newPlayerID;
        public List<string> availableRaces = new List<string>();
        public string gameID = string.Empty;

        public PacketCreatePlayer() { }

        public PacketCreatePlayer(int id, List<string> availableRaces, string gameID) : base(PacketType.CreatePlayer)
        {
            this.newPlayerID = id;
            this.availableRaces = availableRaces;
            this.gameID = gameID;
        }
    }
}
