/*
 * Defines two game actions that only carry fields. One holds a fleet's attack on a target fleet,
 * with an AI lock ID, a tactical profile and three tactical flags. The other names an AI lock to
 * release. Each full constructor passes its action type and 0 to GameAction.
 */
using Backend.Core;
using Backend.Civilizations;

namespace Backend.Fleets
{
    [GameData]
    public class ActionFleetAttackResult : GameAction
    {
        public int fleetID = -1;
        /// <summary>
        /// Neither constructor sets colonyID, so it stays -1.
        /// </summary>
        public int colonyID = -1;
        public int targetFleet;
        public int AILockID;

        public bool tacticalCombat;
        public bool tacticalSimulate;
        public bool tacticalRetreat;

        public TacticalProfile tacticalProfile;

        public ActionFleetAttackResult()
        {
        }

        /// <summary>
        /// All three tactical flags default to false, so a caller passing only IDs and a profile
        /// gets a result with every flag off.
        /// </summary>
        public ActionFleetAttackResult(int fleetID, int targetFleetID, int AILockID, TacticalProfile tacticalProfile, bool tacticalCombat = false, bool tacticalSimulate = false, bool tacticalRetreat = false) : base(ActionType.AttackFleetResult, 0)
        {
            this.fleetID = fleetID;

            this.targetFleet = targetFleetID;
            this.AILockID = AILockID;
            this.tacticalCombat = tacticalCombat;
            this.tacticalSimulate = tacticalSimulate;
            this.tacticalRetreat = tacticalRetreat;

            this.tacticalProfile = tacticalProfile;
        }
    }

    [GameData]
    public class ActionReleaseAILock : GameAction
    {
        /// <summary>
        /// Stays -1 after the empty constructor.
        /// </summary>
        public int lockID = -1;

        public ActionReleaseAILock() { }

        public ActionReleaseAILock(int lockID) : base(ActionType.ReleaseAILock, 0)
        {
            this.lockID = lockID;
        }
    }
}
