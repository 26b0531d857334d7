/*
 * Message carrying the major civilization that won a council election.
 */
using Backend.Civilizations;

public class MessageCouncilElectionResult : Message
{
    public MajorCivilization electionWinner;

    public MessageCouncilElectionResult(MajorCivilization electionWinner)
    {
        this.electionWinner = electionWinner;
    }
}
