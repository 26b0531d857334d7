using System.Collections.Generic;

namespace Backend.Core
{
    [GameDataAttribute]
    public class PacketConnect : Packet
    {
        public int playerID;
        public string raceKey; // Key of the race to use for the joining player
        public List<string> skipRaceKeys; // keys of the races that the joining player does not want to use if possible
        public List<string> activeModIDs;

        public PacketConnect() : base(PacketType.Connect) { }
        
        /// <summary>
        /// The lists are copied, so later changes to the caller's lists do not alter the packet;
        /// null leaves the field null.
        /// </summary>
        public PacketConnect(string raceKey, List<string> skipRaceKeys = null, List<string> activeModIDs = null) : base(PacketType.Connect)
		{
            this.raceKey = raceKey;
            if (skipRaceKeys != null)
                this.skipRaceKeys = new List<string>(skipRaceKeys);
			
            if (activeModIDs != null)
                this.activeModIDs = new List<string>(activeModIDs);
        }

        /// <summary>
        /// Id-only form, leaving raceKey and the lists null.
        /// </summary>
        public PacketConnect(int playerID) : base(PacketType.Connect)
        {
            this.playerID = playerID;
        }
    }
}
