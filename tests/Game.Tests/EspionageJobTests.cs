using System;
using System.Linq;
using Backend.Cheats;
using Backend.Civilizations;
using Backend.Core;
using Backend.Espionage;
using Backend.Research;
using Backend.Settlements;
using Xunit;

// The espionage screen and the training of agents, on one quick match: the spy academy is researched with the
// single-player research cheat (Alt+E) and bought on the planet screen.
[TestCaseOrderer("WrittenOrder", "Game.Tests")]
public class EspionageJobTests : IClassFixture<FrontEndMatch>
{
	public EspionageJobTests() { lock (FrontEnd.Errors) FrontEnd.Errors.Clear(); }

	static MajorCivilization Civ { get { return PlayerMatch.Civ; } }

	// The espionage screen, from the top bar.
	static SWFEspionage EspionageScreen()
	{
		FleetJobTests.Galaxy();
		FrontEnd.Screen<SWFEmpireTopBar>().OnEspionageClick();
		return FrontEnd.Open<SWFEspionage>(() => FrontEnd.Top is UIStateEspionage);
	}

	// The spy academy: its research learned with the cheat, then queued and bought in the capital.
	static void SpyCenter()
	{
		if (Civ.GetSpyCenterLocation() != null)
			return;
		Technology economics = Technology.Get("technode_economics");
		PlayerMatch.FocusOnResearch();
		// the research screen's choice (that screen's own job)
		PlayerMatch.Send(new ActionResearch(economics, -1, Civ.ID, false), () => Civ.research.CurrentResearch == economics || Civ.research.FutureResearch == economics);
		for (int turn = 0; turn < 10 && !Civ.research.completedResearch.Contains(economics); turn++)
		{
			Client.Send(new CheatResearch(Civ.ID));
			FrontEnd.EndTurn();
		}
		Assert.Contains(economics, Civ.research.completedResearch);
		Colony capital = Civ.CapitalColony;
		FleetJobTests.Galaxy();
		GameStage.Ref.GetStage<StageGalaxyView>().ChangeToPlanetView(capital.ColonizedPlanet.ID);
		SWFPlanet planet = FrontEnd.Open<SWFPlanet>(() => FrontEnd.Top is UIStatePlanet);
		planet.OpenBuildPopup();
		FrontEnd.Open<SWFBuildPopup>(() => ((UIStatePlanet)FrontEnd.Top).isBuildPopupOpen()).OnBuildItem((int)SWFBuildPopup.BuildTypes.STRUCTURE, "structure_spy_center");
		FleetJobTests.Until(() => capital.ProductionQueue.Any(q => q.Buildable.GetIdentifierAsString() == "structure_spy_center"), "not queued");
		FrontEnd.Top.OnEscape();
		if (capital.ProductionQueue[0].Buildable.GetIdentifierAsString() != "structure_spy_center")
			planet.MoveItemOnQueue(capital.ProductionQueue.Length - 1, 0);
		FleetJobTests.Until(() => capital.ProductionQueue[0].Buildable.GetIdentifierAsString() == "structure_spy_center", "not first");
		// the single-player credits cheat (Alt+C), so the academy can be bought
		float credits = Civ.billionCredits;
		Client.Send(new CheatCredits(Civ.ID));
		FleetJobTests.Until(() => Civ.billionCredits > credits, "no credits");
		planet.OnItemBought();
		FleetJobTests.Until(() => capital.ProductionQueue[0].queueItem.IsBought, "not bought");
		FleetJobTests.EndTurnsUntil(() => Civ.GetSpyCenterLocation() != null, "no spy academy", 2);
	}

	[Fact]
	public void EspionageScreenOpensAndCloses()
	{
		SWFEspionage screen = EspionageScreen();
		FleetJobTests.Until(() => screen.GetRoot() != null, "the screen is not loaded");
		Assert.NotEmpty(FrontEnd.Calls(screen, "FillGeneralInfo"));
		screen.OnBtnBackClicked();
		Assert.True(FrontEnd.RunUntil(FrontEnd.InGame), "the espionage screen stays open");
		Assert.Empty(FrontEnd.Errors);
	}

	[Fact]
	public void SpyTrainingIsPaidCancelledAndCompleted()
	{
		SpyCenter();
		int agents = Civ.GetAgentCount(), cost = Civ.GetAgentTrainingCost();
		float credits = Civ.billionCredits;
		SWFEspionage screen = EspionageScreen();
		screen.OnTrainSpyClicked();
		FleetJobTests.Until(() => Civ.IsTrainingAgent(), "no training");
		Assert.Equal(credits - cost, Civ.billionCredits);
		screen.OnCancelTrainingClicked();
		FleetJobTests.Until(() => !Civ.IsTrainingAgent(), "the training goes on");
		Assert.Equal(credits - cost, Civ.billionCredits);

		screen.OnTrainSpyClicked();
		FleetJobTests.Until(() => Civ.IsTrainingAgent(), "no training");
		FleetJobTests.EndTurnsUntil(() => Civ.GetAgentCount() > agents, "no agent trained", 20);
		Assert.Equal(agents + 1, Civ.GetAgentCount());

		// the advisor tells of the new agent (the advices shown before it closed by their done button), with its action
		// button, which opens the espionage screen
		FleetJobTests.Galaxy();
		SWFTutorial advisor = null;
		FleetJobTests.Until(() =>
		{
			advisor = FrontEnd.Screen<SWFTutorial>();
			if (advisor == null || advisor.GetRoot() == null || !UIManager.Get().IsShowingTutorial())
				return false;
			if (advisor.tutorial.key == "advice_spy_ready")
				return true;
			advisor.MarkAdvisorClosed(false);
			return false;
		}, "no advice on the new agent");
		string[] shown = ((string)FrontEnd.Calls(advisor, "ShowTutorial").Last()[0]).Split('|');
		Assert.Equal("True", shown[5]);
		Assert.Equal("Open espionage", shown[6]);
		advisor.OnActionClicked();
		FrontEnd.Open<SWFEspionage>(() => FrontEnd.Top is UIStateEspionage);
		FleetJobTests.Galaxy();
		Assert.Empty(FrontEnd.Errors);
	}

	[Fact]
	public void AgentPutToSleepAtHomeIsGivenAMissionThere()
	{
		// the agent trained above (on counter-espionage at home), held from the screen: it sleeps, its progress given up
		SpyAgent agent = Civ.GetSpyAgents().FirstOrDefault();
		Assert.True(agent != null, "no agent (the test above trains it)");
		SWFEspionage screen = EspionageScreen();
		screen.OnSpySelected(agent.ID);
		screen.OnHoldClicked();
		FrontEnd.Open<SWFPopup>(() => FrontEnd.Top is UIStatePopup).OnPopupButtonClicked("OnPopupOk");
		FleetJobTests.Until(() => agent.GetAgentState() == SpyState.Sleeping, "the agent does not sleep");

		// counter-espionage chosen again, at home: the agent wakes and works on it
		screen.OnMissionSelected("counter_espionage");
		screen.OnStartMissionClicked();
		FleetJobTests.Until(() => agent.CurrentAssignment != null, "no mission");
		Assert.Equal(SpyState.Active, agent.GetAgentState());
		Assert.Contains(agent, agent.CurrentAssignment.assignedAgents);
		FleetJobTests.Galaxy();
		Assert.Empty(FrontEnd.Errors);
	}
}
