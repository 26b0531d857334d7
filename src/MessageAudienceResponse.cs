/*
 * Queueable message pairing a boolean answer with the audience frontend message it answers.
 */
using UnityEngine;

using Backend.Diplomacy;

using Backend.Core;

public class MessageAudienceResponse : MessageQueueable
{
    public bool response;
    public MessageAudienceFrontend audienceMessage;

	public MessageAudienceResponse(bool response, MessageAudienceFrontend audienceMessage) : base(true)
	{
        this.response = response;
        this.audienceMessage = audienceMessage;
    }
}
