/*
 * Records a diplomacy reply to an audience request as a game action, keyed by the relationship's
 * ID and an accept flag.
 */
using Backend.Core;

namespace Backend.Diplomacy
{
    [GameData]
    public class ActionAnswerAudienceRequest : GameAction
    {
        public bool response; // true if accepted
        public ActionAnswerAudienceRequest() : base() { }
        /// <summary>
        /// Only the relationship's ID reaches the base action, so a null relationship throws here.
        /// </summary>
        public ActionAnswerAudienceRequest(Relationship relationship, bool response) : base(ActionType.AnswerAudienceRequest, relationship.ID)
        {
            this.response = response;
        }
    }
}
