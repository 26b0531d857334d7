/*
 * War event record of one bombardment. It holds nuclear and biological bomb hits, misses and usage
 * counts, the amounts of citizens, marines, structures and armors destroyed, whether the
 * settlement fell, and a string-keyed count of attacker ships.
 */
using System.Collections.Generic;
using Backend.Galaxy;
using Backend.Civilizations;

namespace Backend.Diplomacy
{
	[GameData()]
	public class BombardmentInfo : WarEventInfo
	{
		public int nuclearBombsHits;
		public int nuclearBombsMisses;
		public int biologicalBombsHits;
		public int biologicalBombsMisses;
		public float destroyedCitizens = 0;
		public float destroyedMarines = 0;
		public float destroyedStructures = 0;
		public bool destroyedSettlement;
		public int nuclearBombsUsed;
		public int biologicalBombsUsed;
		public float destroyedArmors = 0;

		public Dictionary<string, int> attackerShips = new Dictionary<string, int>();

		public BombardmentInfo() : base() { }
		
		public BombardmentInfo(int turn, NavigationNode location, Civilization attacker, Civilization defender) : base(turn, location, attacker, defender) { }

		public override string ToString()
		{
			// Gives text such as "[12] A DESTROYED B's colony at ..." when the settlement fell,
			// and "bombarded" otherwise.
			return "[" + turn + "] " + attacker.Name + (destroyedSettlement ? " DESTROYED " : " bombarded ") + defender.Name + "'s colony at " + location.ToStringShort();
		}

		public int GetBiologicalBombsUsed()
		{
			return biologicalBombsUsed;
		}

		/// <summary>
		/// True once at least one biological bomb has been used.
		/// </summary>
		public bool UseBiologicalBomb()
		{
			return GetBiologicalBombsUsed() > 0;
		}
	}
}
