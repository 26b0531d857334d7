/*
 * A Contact leader event whose owner is the contacting civilization instead of the leader's owner.
 */
using Backend.Leaders;

namespace Backend.Civilizations
{
    public class MessageOnLeaderContacted : MessageOnLeaderEvent
    {
        public MessageOnLeaderContacted(Civilization civilization, Leader contacted)
            : base (contacted, MessageOnLeaderEvent.Type.Contact)
        {
			this.owner = civilization;
        }
    }
}
