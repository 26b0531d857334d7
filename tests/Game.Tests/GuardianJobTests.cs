using System;
using System.Linq;
using Backend.Civilizations;
using Backend.Core;
using Backend.Fleets;
using Backend.Galaxy;
using Backend.Research;
using Xunit;

// The Orion guardian destroyed on one quick match: the player's warships beside it, its attack simulated from the combat
// screen, then the guardian's stage (its reward popup) and the reward tech's research complete screen.
public class GuardianJobTests : IClassFixture<FrontEndMatch>
{
	static MajorCivilization Civ { get { return PlayerMatch.Civ; } }

	[Fact]
	public void DestroyedGuardianRewardsItsTechThroughItsStage()
	{
		lock (FrontEnd.Errors) FrontEnd.Errors.Clear();
		// past the first turn (on turn 0 the research stage shows no completed tech)
		FrontEnd.EndTurn();
		Fleet guardian = PlayerMatch.Universe.Civilizations.OfType<OrionCivilization>().Single().fleets.Single(f => f.Ships.Count > 0);
		Fleet mine = Civ.fleets.First(f => f.GetMilitaryShips().Count > 0);
		// set-ups made in the server's universe and the player's (a fight won by play takes a fleet of tens of turns): the
		// guardian's hull worn down to its last and its weapons silenced, and the warships' own jump beside it (Fleet.Teleport)
		PlayerMatch.InBoth(u =>
		{
			foreach (Ship ship in u.GetObject<Fleet>(guardian.ID).Ships)
			{
				ship.hullIntegrity = 0.01f;
				ship.blueprint.weapons.Clear();
			}
			u.GetObject<Fleet>(mine.ID).Teleport(u.GetObject<NavigationNode>(guardian.orbiting.ID), u.GetObject<NavigationNode>(mine.orbiting.ID));
		});
		FleetJobTests.Galaxy();
		Assert.True(mine.orbiting == guardian.orbiting && mine.CanAttackFleet(), "the warships are not beside the guardian");

		// the fleet control's attack; the combat simulated from its screen (a warning accepted)
		SWFCombatFleet combat = CombatJobTests.Attack(mine);
		int ends = FrontEnd.Calls(combat, "OnCombatEnded").Count;
		combat.CheckAttackPopup("OnSimulateClick");
		if (FrontEnd.Top is UIStatePopup)
			CombatJobTests.Confirm("Yes");
		FleetJobTests.Until(() => FrontEnd.Calls(combat, "OnCombatEnded").Count > ends, "the combat did not end, on top: " + FrontEnd.Top.GetType().Name + ", calls: " + string.Join(",", combat.GetRoot().Calls.Select(c => c.Key)), 150);
		combat.OnBackClick();

		// the guardian's stage once the combat screen is closed: its reward popup's done button, then the reward tech's
		// research complete screen and its back button
		Technology reward = Technology.Get("technode_orion_reward");
		FleetJobTests.Until(() => GameStage.Ref.CurrentStage is StageGuardianView && FrontEnd.Top is UIStatePopup, "the guardian's stage did not open");
		Assert.Contains(reward.Name, (string)FrontEnd.Calls(CombatJobTests.Confirm("OnPopupDone"), "SetData").Last()[1]);
		SWFResearchComplete complete = FrontEnd.Open<SWFResearchComplete>(() => FrontEnd.Top is UIStateResearch);
		complete.OnBackButton();
		Assert.True(FrontEnd.RunUntil(FrontEnd.InGame), "not back on the map, on top: " + FrontEnd.Top.GetType().Name);
		Assert.Contains(reward, Civ.research.completedResearch);
		Assert.True(guardian.IsDeleted(), "the guardian stands");

		int turn = FrontEnd.Turn;
		FrontEnd.EndTurn();
		Assert.Equal(turn + 1, FrontEnd.Turn);
		Assert.True(FrontEnd.Errors.Count == 0, string.Join("\n", FrontEnd.Errors));
	}
}
