/*
 * Queued message that carries an audience event's data and the IDs of its target civilizations. It
 * sets itself to blocking after the base constructor runs.
 */
using Backend.Core;
using static Backend.Diplomacy.AudienceEvent;

public class MessageAntaranEventFrontend : MessageQueueable
{
    int[] targetCivilizationsID;
    AudienceEventData audienceEventData;


    public MessageAntaranEventFrontend(int[] targetCivilizationsID, AudienceEventData audienceEventData) : base(false)
    {
        this.targetCivilizationsID = targetCivilizationsID;
        this.audienceEventData = audienceEventData;
        blocking = true;
    }

	public AudienceEventData GetAudienceEventData()
	{
		return audienceEventData;
	}
}
