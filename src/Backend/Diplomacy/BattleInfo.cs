/*
 * War event recording one battle: the base class holds turn, location and the two civilizations,
 * and this class adds an integer result, each side's firepower and destroyed firepower, and ship
 * counts by string key.
 */
using System.Collections.Generic;
using Backend.Civilizations;
using Backend.Galaxy;

namespace Backend.Diplomacy
{
	[GameData]
	public class BattleInfo : WarEventInfo
	{
		public BattleInfo()
		{
		}

		public BattleInfo(int turn, NavigationNode location, Civilization attacker, Civilization defender)
			: base(turn, location, attacker, defender)
		{
		}

		public override string ToString()
		{
			// Produces text such as "[12] A attacked B at X", where X comes from the location's
			// ToStringShort.
			return string.Concat(new object[]
			{
				"[",
				turn,
				"] ",
				attacker.Name,
				" attacked ",
				defender.Name,
				" at ",
				location.ToStringShort()
			});
		}

		public int result;

		public float attackerShipsFirepower;

		public float defenderShipsFirepower;

		public float destroyedAttackerShipsFirepower;

		public float destroyedDefenderShipsFirepower;

		/// <summary>
		/// The four count dictionaries start empty, so a side with no ships is an empty dictionary
		/// rather than null.
		/// </summary>
		public Dictionary<string, int> attackerShips = new Dictionary<string, int>();

		public Dictionary<string, int> defenderShips = new Dictionary<string, int>();

		public Dictionary<string, int> destroyedAttackerShips = new Dictionary<string, int>();

		public Dictionary<string, int> destroyedDefenderShips = new Dictionary<string, int>();
	}
}
