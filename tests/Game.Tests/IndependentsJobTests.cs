using System.Linq;
using Backend.Civilizations;
using Backend.Core;
using Backend.Fleets;
using Backend.Galaxy;
using Xunit;

// An independent planet met, settled beside and invested in through the map and its popup, on a quick match: the
// production it adds to the protector's colony in its system.
public class IndependentsJobTests : IClassFixture<FrontEndMatch>
{
	// the test checks the errors logged on its own path
	public IndependentsJobTests() { lock (FrontEnd.Errors) FrontEnd.Errors.Clear(); }

	static MajorCivilization Civ { get { return PlayerMatch.Civ; } }

	const string Production = "system_colonies_production";

	static StageGalaxyView Map { get { return GameStage.Ref.GetStage<StageGalaxyView>(); } }

	// The independent planet clicked on the map, once the planet screens are closed and the news and popups answered: its popup's data (level,
	// can invest, ..., invest button on: fields 7, 9, 13).
	static string[] Popup(IndependentCivilization minor)
	{
		bool idle = FrontEnd.RunUntil(() => { Answer(); return FrontEnd.InGame() && !VelnotoGame.Get().synchronizator.HasPendingMessages(); });
		Assert.True(idle, "the turn's news held on, on top: " + FrontEnd.Top.GetType().Name);
		Map.ChangeToPlanetView(minor.homePlanet.ID);
		SWFIndependentPlanet popup = FrontEnd.Open<SWFIndependentPlanet>(() => FrontEnd.Top is UIStateIndependentPlanet);
		FleetJobTests.Until(() => FrontEnd.Calls(popup, "SetData").Any(), "the popup shows nothing");
		return ((string)FrontEnd.Calls(popup, "SetData").Last()[0]).Split('|');
	}

	// The planet screens closed (the game may open the independent planet's over a planet's), the rest answered.
	static void Answer()
	{
		if (FrontEnd.Top is UIStatePlanet || FrontEnd.Top is UIStateIndependentPlanet)
			FrontEnd.Top.OnEscape();
		FrontEnd.Answer();
	}

	// The ship sent from the fleet control and the map.
	static void Move(Ship ship, NavigationNode to)
	{
		FleetJobTests.Select(ship);
		Map.fleetIcons2D.TryMoveFleetsToDestiny(to);
	}

	// Every colony on auto-build (the first choice after the default) from the empire screen, so none lies idle.
	static void AutoBuild()
	{
		FleetJobTests.Galaxy();
		FrontEnd.Screen<SWFEmpireTopBar>().OnEmpireClick();
		SWFEmpireManagement empire = FrontEnd.Open<SWFEmpireManagement>(() => FrontEnd.Top is UIStateEmpireManagement);
		for (int index = 0; index < Civ.Colonies.Count; index++)
		{
			empire.OnColonyBuildKeyChanged(index, 1);
			empire.OnAutoBuildClicked(index, true);
		}
		FleetJobTests.Until(() => Civ.colonies.All(c => c.Autobuild), "no auto-build");
		FleetJobTests.Galaxy();
	}

	[Fact]
	public void ProtectorInvestsFromTheIndependentPlanetsPopup()
	{
		// a free planet to settle in the system of a minor civilization whose protection adds production (a new quick match
		// while the map has none)
		Planet site = null;
		for (int match = 0; match < 20 && site == null; match++)
		{
			if (match > 0)
				FrontEnd.QuickMatch();
			site = PlayerMatch.Universe.IndependentCivilizations.Where(m => m.GetBonusValue(Production) > 0).SelectMany(m => m.homePlanet.GetStar().planets)
				.Where(p => p.Settlement == null && p.IsColonizable(Civ)).OrderBy(p => (p.GetStar().position - Civ.homeStar.position).Length()).FirstOrDefault();
		}
		Assert.True(site != null, "no producing minor civilization with a free planet in its system");
		Ship colonyShip = Civ.fleets.Select(f => f.GetColonyShip()).First(s => s != null);
		AutoBuild();
		IndependentCivilization minor = site.GetStar().GetCivilizations().OfType<IndependentCivilization>().First();
		// the colony ship put at the minor civilization's planet (a set-up: the fleet's own jump, Fleet.Teleport, made in the
		// server's universe and the player's as the game makes a move in both; the flight there is the fleet tests' job): it
		// meets the minor civilization there, its first contact's popup answered in the end of the turn
		Fleet fleet = colonyShip.GetFleet();
		PlayerMatch.InBoth(u => u.GetObject<Fleet>(fleet.ID).Teleport(u.GetObject<NavigationNode>(minor.homePlanet.ID), u.GetObject<NavigationNode>(fleet.orbiting.ID)));
		FleetJobTests.Galaxy();
		FrontEnd.EndTurn(Answer);
		Assert.True(Civ.HasMinorRelationshipWith(minor), "the minor civilization was not met");
		Assert.Equal("False", Popup(minor)[9]);
		// the colony ship settles a free planet of its system from the planet's screen
		Move(colonyShip, site);
		FleetJobTests.EndTurnsUntil(() => colonyShip.GetFleet().orbiting == site, "the colony ship did not arrive", 10, Answer);
		FleetJobTests.Galaxy();
		Map.ChangeToPlanetView(site.ID);
		FrontEnd.Open<SWFUncolonizedPlanet>(() => FrontEnd.Top is UIStatePlanet).OnColonizeClicked();
		FleetJobTests.Until(() => site.Colony != null, "no colony");
		AutoBuild();
		FleetJobTests.EndTurnsUntil(() => minor.IsProtector(Civ), "not the protector", 10, Answer);
		// the protected minor civilization adds production to the protector's colony in its system
		float bonus = site.Colony.GetProductionFromIndependentAllies();
		Assert.True(bonus > 0, "no production from the protected minor civilization");

		// invested from the popup once the credits pay for it; the popup shows the next level
		float cost = minor.GetInvestRequiredCredits();
		FleetJobTests.EndTurnsUntil(() => Civ.billionCredits >= cost, "too few credits", 40, Answer);
		string[] before = Popup(minor);
		Assert.Equal(new[] { "1", "True", "True" }, new[] { before[7], before[9], before[13] });
		float credits = Civ.billionCredits;
		FrontEnd.Screen<SWFIndependentPlanet>().OnInvestClicked();
		FleetJobTests.Until(() => minor.CurrentInvestLevel == 1, "nothing invested");
		Assert.Equal(credits - cost, Civ.billionCredits);
		FrontEnd.Screen<SWFIndependentPlanet>().OnBtnBackClicked();
		Assert.Equal("2", Popup(minor)[7]);
		Assert.True(site.Colony.GetProductionFromIndependentAllies() > bonus, "the investment added no production");
		FleetJobTests.Galaxy();
		Assert.Empty(FrontEnd.Errors);
	}
}
