/*
 * Describes a leader levelling up one bonus, stored as a position in the leader's bonus list. The
 * leader's owner is passed to the base.
 */
namespace Backend.Leaders
{
    [GameDataAttribute]
    public class ActionLeaderBonusLevelUp : ActionLeaderBase
    {
        public int bonusIndex;

        public ActionLeaderBonusLevelUp()
        {

        }

        public ActionLeaderBonusLevelUp(Leader leader, string bonusID) :
            base(leader.Owner, leader, Core.ActionType.LeaderBonusLevelUp)
        {
            // The string overload resolves the bonus ID to an index through the leader, so both
            // constructors store an index.
            bonusIndex = leader.GetBonusIndex(bonusID);
        }

        public ActionLeaderBonusLevelUp(Leader leader, int bonusIndex) :
         base(leader.Owner, leader, Core.ActionType.LeaderBonusLevelUp)
        {
            this.bonusIndex = bonusIndex;
        }
    }
}
