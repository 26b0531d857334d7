/*
 * War event record of one invasion attempt: whether the colony was taken and how many transports
 * were used.
 */
using Backend.Galaxy;
using Backend.Civilizations;

namespace Backend.Diplomacy
{
	[GameData()]
	public class InvasionInfo : WarEventInfo
	{
		public bool invadedColony = false;
		public int transportsUsed = 0;

		public InvasionInfo() : base() { }
		
		public InvasionInfo(int turn, NavigationNode location, Civilization attacker, Civilization defender) : base(turn, location, attacker, defender) { }

		public override string ToString()
		{
			// Prints INVADED on success and "failed to invade" otherwise, with the turn and
			// location.
			return "[" + turn + "] " + attacker.Name + (invadedColony ? " INVADED " : " failed to invade ") + defender.Name + "'s colony at " + location.ToStringShort();
		}
		
	}
}
