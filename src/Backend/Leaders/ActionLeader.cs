/*
 * Game actions that refer to a leader by ID instead of holding the Leader object. A shared base
 * class carries the leader's ID, and the assignment action also stores the target post's ID. The
 * level-up action takes the acting civilization from the leader's current owner.
 */
using Backend.Civilizations;
using Backend.Core;
using Backend.Fleets;
using Backend.Galaxy;
using Backend.Settlements;
using QiHe.Yaml.Grammar;

namespace Backend.Leaders
{
    [GameData]
    public class ActionLeaderBase : GameAction
    {
        public int leaderID;

        public ActionLeaderBase()
        {
        }

        public ActionLeaderBase(Civilization owner, Leader leader, ActionType actionType)
            : base(actionType, owner.ID)
        {
            leaderID = leader.ID;
        }
    }

    [GameData]
    public class ActionLeaderAssign : GameAction
    {
        /// <summary>
        /// This class derives from GameAction directly rather than ActionLeaderBase, so it declares
        /// its own leaderID field.
        /// </summary>
        public int leaderID = -1;
        public int assignID = -1;

        public ActionLeaderAssign()
        {
        }

        public ActionLeaderAssign(Civilization owner, Leader leader, Leader.IAssignment post)
            : base(ActionType.LeaderAssign, owner.ID)
        {
            leaderID = leader.ID;
            // A null post is stored as -1, which matches the field's default.
            assignID = (post != null) ? post.GetID() : -1;
        }
    }

    [GameData]
    public class ActionLeaderLevelUp : ActionLeaderBase
    {
        public ActionLeaderLevelUp()
        {
        }

        /// <summary>
        /// The leader must have an owner here, because the base constructor reads owner.ID.
        /// </summary>
        public ActionLeaderLevelUp(Leader leader)
            : base(leader.Owner, leader, ActionType.LeaderLevelUp)
        {
        }
    }
}
