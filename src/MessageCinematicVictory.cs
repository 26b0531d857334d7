/*
 * Queues a blocking message that names the winning civilization by ID and the victory type. The
 * base is built with false, and the constructor then sets blocking. victoryType defaults to
 * Military but is always overwritten.
 */
using Backend.Core;
using Backend.Civilizations;

public class MessageCinematicVictory : MessageQueueable
{
    public int winnerCivilizationID = -1;
    public Universe.VictoryType victoryType= Universe.VictoryType.Military;

    public MessageCinematicVictory(Civilization winner, Universe.VictoryType victoryType)
      : base(false)
    {
        winnerCivilizationID = winner.ID;
        this.victoryType = victoryType;
        blocking = true;
    }

    public int GetWinnerCivilizationID() {
        return this.winnerCivilizationID;
    }

    public Universe.VictoryType GetVictoryType() {
        return this.victoryType;
    }
}
