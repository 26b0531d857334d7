/*
 * Records an attack on Antares as a game action whose ID is the Antaran civilization's ID, and
 * stores the IDs of the attacking fleet and of that fleet's owner. Both stay -1 when the
 * parameterless constructor is used.
 */
using Backend.Core;
using Backend.Fleets;


namespace Backend.Civilizations
{
	/// <summary>
	/// Data representation of the action to attack the planet Antares. 
	/// </summary>
	[GameData]
	public class ActionAttackAntares : GameAction
	{
		private int attackerCivilizationID = -1;

		private int attackerFleetID = -1;
		

		public ActionAttackAntares(){}

		public ActionAttackAntares(AntaranCivilization antaranCivilization, Backend.Fleets.Fleet attackerFleet):
			base ( ActionType.ActionAttackAntares, antaranCivilization.ID) {

			Civilization civilization = attackerFleet.owner;
			this.attackerCivilizationID = civilization.ID;
			this.attackerFleetID = attackerFleet.ID;

		}

		public int GetAttackerCivilizationID(){
			return attackerCivilizationID;
		}

		public int GetAttackerFleetID(){
			return attackerFleetID;
		}



	}
}
