/*
 * Holds one seat in a game, human or AI, with its network link, readiness and lifecycle flags, and
 * decides whether game actions are forwarded to that seat through the server. Fields marked
 * NonSerialized stay local and are left out of the serialized game data.
 */
using System;
using System.Collections.Generic;
using Backend.Fleets;

namespace Backend.Core
{
	[GameDataAttribute]
	public class Player
	{
		public PlayerType type;
		public PlayerStatus status;
		/// <summary>
		/// Keeps -1 when the parameterless constructor is used, because only the typed constructor
		/// assigns an ID.
		/// </summary>
		public int playerID = -1;
		public string name;
		public string raceKey;
		public int civilizationID = -1;
		public bool ready = false;
		public bool alive = true;
		public bool turnComplete = false;
		public bool spectating = false;
		public ulong onlineUserID;
		public string tcpAddress;
		public bool isHost = false;
		public int latency = 0;
		public bool left = false;
		
		public float loadProgress = -1f; // from 0 to 1 when loading game
		[NonSerialized]
		public bool automaticPlay = false;
		
		
		[NonSerialized]
		public int connectionID = -1;
		[NonSerialized]
		public List<string> skipRaceKeys = null;

		/// <summary>
		/// Counter shared by all instances: each typed constructor takes the current value and then
		/// increments it, so IDs start at 1 and rise in creation order within the process.
		/// </summary>
		static int GlobalPlayerID = 1;

		public Player() {}

		public Player(PlayerType type)
		{
			this.playerID = GlobalPlayerID;
            GlobalPlayerID++;
            this.type = type;
		}

		public void Replicate(GameAction action)
		{
			// Disconnected players receive nothing, and AI players are skipped too; only
			// PlayerType.Player goes over the network.
			if(status == PlayerStatus.Disconnected)
			{
				return;
			}
			if(type == PlayerType.Player)
			{
				Server.Get().SendTo(connectionID, action);
			}
		}

		public bool IsPlaying()
		{
			// All four conditions must hold, so a connected spectator or a player who left returns
			// false.
			return status == PlayerStatus.Connected && !spectating && alive && !left;
		}
		
		public bool IsAIPlayer()
		{
			// automaticPlay makes a human-typed player count as AI too.
			return type == PlayerType.AI || automaticPlay;
		}
		
		public override string ToString ()
		{
			return string.Format ("{0} {1} ({2})", type, name, raceKey);
		}
	}
}
