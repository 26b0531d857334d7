/*
 * Holds the data of an ActionAntaranAttackEventDestroy game action issued under the Antaran
 * civilization's ID. The constructor records the target civilization and colony IDs and takes the
 * turn from that civilization's universe, and the getters return them. An instance made by the
 * parameterless constructor keeps -1 in all three.
 */
using Backend.AI;
using Backend.Core;
using Backend.Fleets;
using Backend.Galaxy;
using GameCore.Utils;

namespace Backend.Civilizations
{
    [GameData]
    public class ActionAntaranAttackEventDestroy : GameAction
    {
        private int targetCivilizationID = -1;
        private int targetColonyID = -1;
        private int turn = -1;

        public ActionAntaranAttackEventDestroy()
        {
        }

        public ActionAntaranAttackEventDestroy(AntaranCivilization antaranCivilization, int targetCivilizationID,
            int targetColonyID) : base(ActionType.ActionAntaranAttackEventDestroy, antaranCivilization.ID)
        {
            this.targetCivilizationID = targetCivilizationID;
            this.targetColonyID = targetColonyID;
            this.turn = antaranCivilization.universe.turn;
        }

        public int GetTargetCivilizationID()
        {
            return targetCivilizationID;
        }

        public int GetTargetColonyID()
        {
            return targetColonyID;
        }

        public int GetTurn()
        {
            return turn;
        }
    }
}
