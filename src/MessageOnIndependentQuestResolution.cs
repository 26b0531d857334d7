/*
 * Message carrying the independent civilization whose quest was resolved, queued with a false base
 * flag.
 */
using Backend.Core;
using Backend.Civilizations;

public class MessageOnIndependentQuestResolution : MessageQueueable
{
    public IndependentCivilization independentCiv;
    
    public MessageOnIndependentQuestResolution(IndependentCivilization civ) : base(false)
    {
        independentCiv = civ;
    }
}
