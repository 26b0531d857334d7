/*
 * Snapshot of one turn of a war. It holds fleet and defensive military ratings, plus a war
 * possibility factor, for both the attacker and the defender.
 */
using Backend.Core;
using Backend.Galaxy;
using Backend.Civilizations;

namespace Backend.Diplomacy
{
	[GameData()]
	public class WarTurnInfo
	{
		public int turn;
		public float attackerFleetMilitaryRating;
		public float attackerDefensiveMilitaryRating;
		public float attackerWarPossibilityFactor;
		public float defenderFleetMilitaryRating;
		public float defenderDefensiveMilitaryRating;
		public float defenderWarPossibilityFactor;

		public WarTurnInfo() { }

		public WarTurnInfo(int turn)
		{
			this.turn = turn;
		}
	}
}
