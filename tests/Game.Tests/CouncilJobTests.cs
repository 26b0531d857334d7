using System.Linq;
using Backend.Civilizations;
using Backend.Core;
using Xunit;

// The galactic council's session in a quick match, through its screens.
public class CouncilJobTests : IClassFixture<FrontEndMatch>
{
	public CouncilJobTests() { lock (FrontEnd.Errors) FrontEnd.Errors.Clear(); }

	[Fact]
	public void CouncilSessionTakesThePlayersVoteShowsTheResultAndTheTurnGoesOn()
	{
		int earliest = GalacticCouncil.EARLIEST_ALLOWED_COUNCIL, delay = GalacticCouncil.DELAY_AFTER_LAST_CONTACT;
		// the Globals rows that hold the council back (turn 50, every empire met five turns before): due at this turn's end
		GalacticCouncil.EARLIEST_ALLOWED_COUNCIL = GalacticCouncil.DELAY_AFTER_LAST_CONTACT = 0;
		try
		{
			int turn = FrontEnd.Turn;
			FrontEnd.Screen<SWFEmpireBottomBar>().OnBtnNextTurnClick(SWFEmpireBottomBar.TYPE_TURN);
			// the council's founding, told on a popup
			FrontEnd.Open<SWFPopup>(() => FrontEnd.Top is UIStatePopup).OnPopupButtonClicked("Done");
			SWFGalacticCouncil screen = FrontEnd.Open<SWFGalacticCouncil>(() => FrontEnd.Top is UIStateGalacticCouncil);
			Assert.True(FrontEnd.RunUntil(() => FrontEnd.Calls(screen, "ShowRequestVote").Any(), 60), "the player was not asked to vote");

			GalacticCouncil council = Client.GetUniverse().galacticCouncil;
			MajorCivilization choice = council.candidateB;
			screen.VoteRace(choice.ID, council.ID);
			// a second click is not counted
			screen.VoteRace(council.candidateA.ID, council.ID);
			Assert.True(FrontEnd.RunUntil(() => FrontEnd.Calls(screen, "ShowFinalResults").Any()), "no results shown");
			Assert.Equal(choice, council.electionResults[Client.GetLocalPlayerCivilization()].choice);

			screen.OnCloseClicked();
			Assert.True(FrontEnd.RunUntil(() => !(GameStage.Ref.CurrentStage is StageGalacticCouncilView) && FrontEnd.Turn == turn + 1, 60), "the session held the turn");
			Assert.Empty(FrontEnd.Errors);
		}
		finally
		{
			GalacticCouncil.EARLIEST_ALLOWED_COUNCIL = earliest;
			GalacticCouncil.DELAY_AFTER_LAST_CONTACT = delay;
		}
	}
}
