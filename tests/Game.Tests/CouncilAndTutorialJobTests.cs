/*
 * Drives one shared player match through advisor, guided-tutorial, cheat and rename actions, then
 * checks both the client's objects and the server's copies. Actions go out either through
 * Client.Send, whose effect on the client is asserted on the very next line, or through
 * PlayerMatch.Send with a condition on client state that the action is expected to make true. The
 * server side is read separately through Server.GetUniverse and compared. The PlayerMatch fixture
 * is shared by every test in the class, and the WrittenOrder orderer fixes their order, so each
 * test starts from whatever the earlier ones left behind, such as spent cheats, a cleared
 * production queue or a renamed home system.
 */
using System.Linq;
using Backend.Cheats;
using Backend.Civilizations;
using Backend.Core;
using Backend.Fleets;
using Backend.Galaxy;
using Backend.Research;
using Backend.Settlements;
using Backend.Tutorials;
using Xunit;

[TestCaseOrderer("WrittenOrder", "Game.Tests")]
public class CouncilAndTutorialJobTests : IClassFixture<PlayerMatch>
{
	/// <summary>
	/// Fetched through Server.GetUniverse on every use, so these reads see the server's objects
	/// rather than the client's PlayerMatch.Universe.
	/// </summary>
	static Universe ServerUniverse { get { return Server.GetUniverse(); } }

	[Fact]
	public void AdviceIsQueuedClosedForGoodAndCleared()
	{
		TutorialManager tutorials = PlayerMatch.Civ.tutorials;
		int civ = PlayerMatch.Civ.ID;
		Client.Send(new ActionShowTutorial(civ, true, "advice_taxes"));
		Client.Send(new ActionShowTutorial(civ, true, "advice_diplomacy"));
		// The second advice is looked for in the history, not the queue, because the server check
		// at the end expects the history to keep it after ActionCloseAndClearTutorial has emptied
		// the queue.
		Assert.Contains(tutorials.queuedTutorials, q => q.tutorialKey == "advice_taxes");
		Assert.Contains("advice_diplomacy", tutorials.tutorialHistory);

		// the advisor's close button, "don't show again" ticked
		Client.Send(new ActionTutorialShowAgain(true, false, "advice_taxes", civ));
		Assert.DoesNotContain(tutorials.queuedTutorials, q => q.tutorialKey == "advice_taxes");
		Assert.False(tutorials.ShouldShowAgain("advice_taxes"));

		// next turn button: the advice still queued is cleared
		Client.Send(new ActionCloseAndClearTutorial(civ));
		Assert.Empty(tutorials.queuedTutorials);
		TutorialManager server = ServerUniverse.GetCivilizationByID(civ).tutorials;
		// The server's copy is not asserted at once but polled through RunUntil, which returns
		// false if the condition never holds; the message then names the mismatch.
		Assert.True(PlayerMatch.RunUntil(() => server.queuedTutorials.Count == 0 && server.tutorialHistory.Contains("advice_diplomacy")), "the server's advisor differs");
		Assert.False(server.ShouldShowAgain("advice_taxes"));
	}

	[Fact]
	public void FinishedGuidedTutorialStopsIt()
	{
		// Both flags are set by hand, so the finish action has a running guided tutorial to stop
		// on each side; the condition waits for the client's flag to clear before the server's is
		// checked.
		PlayerMatch.Universe.runningGuidedTutorial = ServerUniverse.runningGuidedTutorial = true;
		PlayerMatch.Send(new GameAction(ActionType.ActionFinishGuidedTutorial, 0), () => !PlayerMatch.Universe.runningGuidedTutorial);
		Assert.False(ServerUniverse.runningGuidedTutorial);
	}

	[Fact]
	public void CheatsGiveCreditsResearchSightProductionAndLife()
	{
		MajorCivilization civ = PlayerMatch.Civ;
		float credits = civ.billionCredits;
		// The cheat must add exactly 1000, for example 250 before gives 1250 expected; exact float
		// equality works only while the sum stays a whole number a float can hold exactly.
		PlayerMatch.Send(new CheatCredits(civ.ID), () => civ.billionCredits == credits + 1000);

		// the planet screen's Alt+P and Alt+L on the capital, building its dearest structure
		Colony colony = civ.homePlanet.Colony;
		int population = colony.Population;
		// First throws if the capital has no available structure, which fails the test here.
		ColonyStructureType structure = colony.GetAvailableStructures().OrderByDescending(t => t.GetProductionCost(PlayerMatch.Universe)).First();
		// Emptying the queue first puts the new structure at index 0, so the length check of
		// exactly 1 can hold.
		if (colony.ProductionQueue.Length > 0)
			Client.Send(new ClearQueue(colony));
		PlayerMatch.Send(new QueueStructure(colony, structure), () => colony.ProductionQueue.Length == 1);
		Client.Send(new CheatLife(colony));
		// The stockpile of the first queue item must equal the structure's full cost, which is
		// what lets it finish at the EndTurn below.
		PlayerMatch.Send(new CheatProduction(colony), () => colony.ProductionQueue[0].queueItem.Stockpile == colony.GetProductionCost(structure));

		// Branched nodes are skipped, and First throws if every available technology is one.
		Technology tech = civ.research.availableTechnologies.First(t => !t.technology.IsBranchedNode()).technology;
		PlayerMatch.Send(new ActionResearch(tech, -1, civ.ID, false), () => civ.research.CurrentResearch == tech);
		PlayerMatch.Send(new CheatResearch(civ.ID), () => civ.research.stockPoints >= civ.research.GetCurrentResearchCost());

		PlayerMatch.Send(new CheatVisitAll(civ.ID), () => civ.IsOmniscient());
		Assert.All(PlayerMatch.Universe.stars, s => Assert.True(s.WasExploredBy(civ), s.Name));
		// A single turn end has to complete the research, build the structure and add the one
		// population from CheatLife, for example 5 becomes 6.
		PlayerMatch.EndTurn();
		Assert.Contains(tech, civ.research.completedResearch);
		Assert.Contains(structure, colony.structures);
		Assert.Equal(population + 1, colony.Population);
		Assert.Empty(PlayerMatch.Errors);
	}

	[Fact]
	public void SystemIsRenamed()
	{
		Star home = PlayerMatch.Civ.homeStar;
		// The server copy is then looked up by the same ID, and every planet's name must start
		// with the new system name followed by a space.
		PlayerMatch.Send(new ActionRenameSystem("Nova Prime", home.ID), () => home.Name == "Nova Prime");
		Assert.Equal("Nova Prime", ((Star)ServerUniverse.GetObject(home.ID)).Name);
		Assert.All(home.planets, planet => Assert.StartsWith("Nova Prime ", planet.Name));
	}
}
