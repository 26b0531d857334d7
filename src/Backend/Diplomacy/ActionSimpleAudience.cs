/*
 * Game action that snapshots an audience event for display between two major civilizations. The
 * constructor copies the event, type and context keys and the race names out of the audience event
 * data and its text context, and the getters only hand back those stored values.
 */
using Backend.Core;

namespace Backend.Diplomacy
{
    [GameData( )]
    public class ActionSimpleAudience : GameAction 
    {
        public ActionSimpleAudience() 
        {
        }

        public ActionSimpleAudience(Relationship relationship, AudienceEvent.AudienceEventData audienceEventData, bool closeAudienceViewOnFinish = false)
            : base(ActionType.ActionSimpleAudience, relationship.ID) 
        {
            eventKey = audienceEventData.GetEventKey();
            typeKey = audienceEventData.GetTypeKey();
            contextKey = audienceEventData.GetContextKey();
            raceFileName = audienceEventData.GetTextContext().GetRaceFileName();
            raceLocalizatedName = audienceEventData.GetTextContext().GetLocalizatedRaceName();
            othersLocalizatedRaceName = audienceEventData.GetTextContext().GetLocalizatedOthersRaceName();
            // Sender is the relationship's owner and receiver its target, so the direction follows
            // the relationship passed in.
            majorCivilizationSenderID = relationship.owner.ID;
            majorCivilizationReceiverID = relationship.target.ID;
            this.closeAudienceViewOnFinish = closeAudienceViewOnFinish;
        }

        public int GetMajorCivilizationSenderID() {
            return majorCivilizationSenderID;
        }

        public int GetMajorCivilizationReceiverID() {
            return majorCivilizationReceiverID;
        }

        public AudienceEvent.EventKey GetEventKey() {
            return eventKey;
        }

        public AudienceEvent.TypeKey GetTypeKey() {
            return typeKey;
        }

        public AudienceEvent.ContextKey GetContextKey() {
            return contextKey;
        }

        public string GetRaceFileName() {
            return raceFileName;
        }

        /// <summary>
        /// Returns the localized race name, not a file name.
        /// </summary>
        public string GetLocalizatedRaceFileName() {
            return raceLocalizatedName;
        }

        public string[] GetLocalizatedOthersRaceName() {
            return othersLocalizatedRaceName;
        }

        public bool CloseAudienceStageWhenFinish() {
            return closeAudienceViewOnFinish;
        }

        /// <summary>
        /// Values left when the parameterless constructor is used: a cancel event of friendly type,
        /// empty race strings, a null name array and -1 for both civilization IDs.
        /// </summary>
        private AudienceEvent.EventKey eventKey = AudienceEvent.EventKey.AUDIENCE_CANCEL;
        private AudienceEvent.TypeKey typeKey = AudienceEvent.TypeKey.FRIENDLY;
        private AudienceEvent.ContextKey contextKey;
        private string raceFileName = string.Empty;
        private  string raceLocalizatedName = string.Empty;
        private string[] othersLocalizatedRaceName;
        private int majorCivilizationSenderID = -1;
        private int majorCivilizationReceiverID = -1;
        private bool closeAudienceViewOnFinish = false;

    };
}
