/*
 * Records the start of an Antaran attack event as a game action. The full constructor captures the
 * universe's current turn, the target civilization and colony, a countdown in turns, and a ship
 * count for each of six hull classes; the getters return these values unchanged. The action's own
 * target ID is the Antaran civilization's ID, not the victim's, so the target civilization and
 * colony travel in separate fields. The parameterless constructor leaves the turn and both target
 * IDs at -1 and every count at zero.
 */
using Backend.Core;

namespace Backend.Civilizations
{
    [GameDataAttribute]
    public class ActionAntaranAttackEventStart : GameAction
    {
        /// <summary>
        /// Holds -1 only when the parameterless constructor is used. The full constructor
        /// overwrites it with the turn on which the action was created.
        /// </summary>
        private int turn = -1;
        private int targetCivilizationID = -1;
        private int targetColonyID = -1;
        /// <summary>
        /// The countdown and all six ship counts default to zero, so an instance built without
        /// arguments describes an attack with no ships.
        /// </summary>
        private int turnsToAttack;
        private int destroyersCount;
        private int cruisersCount;
        private int frigatesCount;
        private int battleShipsCount;
        private int titansCount;
        private int doomstarsCount;

        public ActionAntaranAttackEventStart()
        {
        }

        public ActionAntaranAttackEventStart(
          AntaranCivilization antaranCivilization,
          int targetCivilizationID,
          int targetColonyID,
          int turnsToAttack,
          int destroyersCount,
          int cruisersCount,
          int frigatesCount,
          int battleShipsCount,
          int titansCount,
          int doomstarsCount)
          : base(ActionType.ActionAntaranAttackEventStart, antaranCivilization.ID)
        {
            // This reads the Antaran civilization's universe at construction time, so the stored
            // turn is the turn the event was raised, not the turn of the attack.
            this.turn = antaranCivilization.universe.turn;
            this.targetCivilizationID = targetCivilizationID;
            this.targetColonyID = targetColonyID;
            this.turnsToAttack = turnsToAttack;
            this.destroyersCount = destroyersCount;
            this.cruisersCount = cruisersCount;
            this.frigatesCount = frigatesCount;
            this.battleShipsCount = battleShipsCount;
            this.titansCount = titansCount;
            this.doomstarsCount = doomstarsCount;
        }

        public int GetTurn()
        {
            return this.turn;
        }

        public int GetTargetCivilizationID()
        {
            return this.targetCivilizationID;
        }

        public int GetTargetColonyID()
        {
            return this.targetColonyID;
        }

        public int GetTurnsToAttack()
        {
            return this.turnsToAttack;
        }

        public int GetDestroyersCount()
        {
            return this.destroyersCount;
        }

        public int GetCruisersCount()
        {
            return this.cruisersCount;
        }

        public int GetFrigatesCount()
        {
            return this.frigatesCount;
        }

        public int GetBattleShipsCount()
        {
            return this.battleShipsCount;
        }

        public int GetTitansCount()
        {
            return this.titansCount;
        }

        public int GetDoomstarsCount()
        {
            return this.doomstarsCount;
        }
    }
}
