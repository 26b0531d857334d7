/*
 * Packs the settings of a quick tactical battle into a game action: the colony by ID, both
 * civilizations and the scenario by name, a simulation flag, two ship model indices and a seed
 * offset. TacticalScenarioDebug.StartScenario reads these fields, matching the civilization
 * strings against Name and the scenario against its design key.
 */
using Backend.Settlements;
using Backend.Galaxy;
using Backend.Core;
using Backend.Civilizations;

namespace Backend.Fleets
{
    [GameData]
    public class ActionTacticalQuickBattle : GameAction
    {
        public int battleColony;
        public string attackerCiv;
        public string enemyCiv;
        public string scenario;
        public bool isSimulatedBattle;
        public int attackerShipModelIdx;
        public int defenderShipModelIdx;
        public int seedOffset;

        public ActionTacticalQuickBattle()
        {

        }

        /// <summary>
        /// StartScenario uses attackerShipModelIdx for left-side factions and defenderShipModelIdx
        /// for the others, and passes seedOffset on to the Battlefield.
        /// </summary>
        public ActionTacticalQuickBattle(Colony battleColony, string attackerCiv, string enemyCiv, string scenario,
                                         bool isSimulatedBattle = false, int attackerShipModelIdx = 0, int defenderShipModelIdx = 0, int seedOffset = 0) :
                                            base(ActionType.TacticalQuickBattle, 0)
        {
            // A null colony is stored as ID -1 instead of throwing.
            this.battleColony = ((battleColony != null)? battleColony.ID : -1 );
            this.attackerCiv = attackerCiv;
            this.enemyCiv = enemyCiv;
            this.scenario = scenario;
            this.isSimulatedBattle = isSimulatedBattle;
            this.attackerShipModelIdx = attackerShipModelIdx;
            this.defenderShipModelIdx = defenderShipModelIdx;
            this.seedOffset = seedOffset;
        }
    }
}
