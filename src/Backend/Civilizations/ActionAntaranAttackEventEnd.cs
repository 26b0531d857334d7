/*
 * Holds the data of an ActionAntaranAttackEventEnd game action issued under the Antaran
 * civilization's ID. It records the target civilization and colony IDs, the current universe turn,
 * and both the attack result and the previous one, as AttackResult values. The getters only return
 * these; IDs and turn stay -1 when the parameterless constructor is used.
 */
using Backend.AI;
using Backend.Core;

namespace Backend.Civilizations
{
    [GameData]
    public class ActionAntaranAttackEventEnd : GameAction
    {
        /// <summary>
        /// NONE is the first member, so result and previousResult read NONE in an instance built by
        /// the parameterless constructor.
        /// </summary>
        public enum AttackResult
        {
            NONE,
            SUCCESS,
            FAILURE
        }

        private AttackResult result;
        private AttackResult previousResult;

        private int targetCivilizationID = -1;
        private int targetColonyID = -1;
        private int turn = -1;

        public ActionAntaranAttackEventEnd()
        {
        }

        public ActionAntaranAttackEventEnd(AntaranCivilization antaranCivilization, int targetCivilizationID,
            int targetColonyID, AttackResult result, AttackResult previousResult) : base(
            ActionType.ActionAntaranAttackEventEnd, antaranCivilization.ID)
        {
            this.targetCivilizationID = targetCivilizationID;
            this.targetColonyID = targetColonyID;
            // The turn is read from the Antaran civilization's universe at construction, not
            // supplied by the caller.
            this.turn = antaranCivilization.universe.turn;
            this.result = result;
            this.previousResult = previousResult;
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

        public AttackResult GetAntaranAttackResult()
        {
            return result;
        }

        public AttackResult GetAntaranAttackPreviousResult()
        {
            return previousResult;
        }
    }
}
