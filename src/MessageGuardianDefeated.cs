/*
 * Queued notice that a guardian was defeated, carrying the destroying civilization's ID and the
 * reward technology key.
 */
using Backend.Core;
using Backend.Civilizations;

public class MessageGuardianDefeated : MessageQueueable
{
    public int destroyerID;
    public string rewardTechKey;

    public MessageGuardianDefeated(int civID, string rewardTechKey) : base(true)
    {
        destroyerID = civID;
        this.rewardTechKey = rewardTechKey;
    }
}
