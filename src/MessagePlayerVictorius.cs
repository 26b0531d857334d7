/*
 * Queues a message holding the winning civilization's ID and the victory type. The base is built
 * with false.
 */
using Backend.Civilizations;
using Backend.Core;

public class MessagePlayerVictorius : MessageQueueable
{
    public int CivID;
    public Universe.VictoryType victoryType;

    public MessagePlayerVictorius(Civilization winner, Universe.VictoryType type):base(false)
    {
        this.CivID = winner.ID;
        this.victoryType = type;
    }
}
