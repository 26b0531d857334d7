using System;
using System.Linq;
using Backend.Civilizations;
using Backend.Core;
using Backend.Fleets;
using Backend.Galaxy;
using Backend.Tactical;
using Xunit;

// The combat screens on one quick match: the player's frigates beside an AI fleet, engaged from the fleet control.
[TestCaseOrderer("WrittenOrder", "Game.Tests")]
public class CombatJobTests : IClassFixture<FrontEndMatch>
{
	public CombatJobTests() { lock (FrontEnd.Errors) FrontEnd.Errors.Clear(); }

	static MajorCivilization Civ { get { return PlayerMatch.Civ; } }

	static StageGalaxyView Map { get { return GameStage.Ref.GetStage<StageGalaxyView>(); } }

	// The frigates put beside an AI fleet (a set-up: the fleet's own jump, Fleet.Teleport, made in the server's universe
	// and the player's as the game makes a move in both; reaching one by play takes tens of turns), the first contact's
	// audience and the news answered in the end of a turn; then the fleet engaged with the fleet control's button, the
	// warning of war accepted.
	static SWFCombatFleet Engage()
	{
		Fleet mine = Civ.fleets.First(f => f.Ships.Any(s => s.blueprint.hull.key == "hull_frigate"));
		for (int turn = 0; turn < 3 && !mine.CanAttackFleet(); turn++)
		{
			Fleet target = PlayerMatch.Universe.MajorCivilizations.Where(c => c != Civ).SelectMany(c => c.fleets).First(f => f.orbiting != null && !f.InTransit() && f.Ships.Count > 0);
			PlayerMatch.InBoth(u => u.GetObject<Fleet>(mine.ID).Teleport(u.GetObject<NavigationNode>(target.orbiting.ID), u.GetObject<NavigationNode>(mine.orbiting.ID)));
			FrontEnd.EndTurn();
		}
		Assert.True(mine.CanAttackFleet(), "no AI fleet to attack");
		FleetJobTests.Galaxy();
		Map.UnselectFleet();
		Map.FocusCameraOnFleetAndSelect(mine);
		SWFFleetControl control = FrontEnd.Screen<SWFFleetControl>();
		FleetJobTests.Until(() => Map.fleetIcons2D.IsAnyFleetSelected() && control.Visible && FrontEnd.Calls(control, "Initialize").Count > 0, "no fleet control");
		control.OnMouseUpEngageCombat();
		SWFCombatFleet combat = FrontEnd.Open<SWFCombatFleet>(() => FrontEnd.Top is UIStateCombat);
		FleetJobTests.Until(() => combat.GetRoot() != null, "the combat screen did not load");
		return combat;
	}

	static void Confirm(string button)
	{
		SWFPopup popup = FrontEnd.Open<SWFPopup>(() => FrontEnd.Top is UIStatePopup);
		FleetJobTests.Until(() => popup.GetRoot() != null, "no popup");
		popup.OnPopupButtonClicked(button);
	}

	// The combat screen's result shown (the movie is reused: after the calls it had before), the screen closed, and the
	// next turn.
	static void CloseAfterTheEnd(SWFCombatFleet combat, int endsBefore)
	{
		FleetJobTests.Until(() => FrontEnd.Calls(combat, "OnCombatEnded").Count > endsBefore, "the combat did not end", 120);
		Assert.True(combat.combatResult.combatEnded);
		combat.OnBackClick();
		FleetJobTests.Galaxy();
		int turn = FrontEnd.Turn;
		FrontEnd.EndTurn();
		Assert.Equal(turn + 1, FrontEnd.Turn);
	}

	[Fact]
	public void SimulatedAttackFromTheCombatScreenEnds()
	{
		SWFCombatFleet combat = Engage();
		int ends = FrontEnd.Calls(combat, "OnCombatEnded").Count;
		combat.CheckAttackPopup("OnSimulateClick");
		if (FrontEnd.Top is UIStatePopup)
			Confirm("Yes");
		CloseAfterTheEnd(combat, ends);
		Assert.True(FrontEnd.Errors.Count == 0, string.Join("\n", FrontEnd.Errors));
	}

	[Fact]
	public void TacticalBattleStartedFromTheCombatScreenRunsToItsEnd()
	{
		// a new quick match (over the match's autosave) when the frigates were lost in this match's simulated battle
		if (!Civ.fleets.Any(f => f.Ships.Any(s => s.blueprint.hull.key == "hull_frigate")))
		{
			FrontEnd.MainMenu();
			FrontEnd.Screen<SWFMainMenu>().onSinglePlayerClicked();
			FrontEnd.Open<SWFSinglePlayer>(() => FrontEnd.Top is UIStateSinglePlayer).OnQuickMatchClicked(false);
			Confirm("OnPopupOk");
			FrontEnd.Open<SWFLoadingScreen>(() => FrontEnd.Top is UIStateLoading && !VelnotoGame.IsLoading && Client.GetLocalPlayer().civilizationID != -1).OnKeyPressed();
			FrontEnd.InGameAt(0);
		}
		SWFCombatFleet combat = Engage();
		int ends = FrontEnd.Calls(combat, "OnCombatEnded").Count;
		Assert.True(combat.IsPreCombat && combat.IsPlayerAttacker);
		combat.CheckAttackPopup("OnTacticalClick");
		if (FrontEnd.Top is UIStatePopup)
			Confirm("Yes");
		// the first battle's preferences: the player commands the squadrons
		FrontEnd.Open<SWFTacticalPreferencesPopup>(() => FrontEnd.Top is UIStateTacticalPreferencesPopup).OnDoneClicked(1, true);
		FleetJobTests.Until(() => FrontEnd.Top is UIStateTactical, "no tactical battle");
		var stage = GameStage.Ref.GetStage<StageTacticalView>();
		SWFTactical hud = FrontEnd.Screen<SWFTactical>();
		FleetJobTests.Until(() => stage.State == StageTacticalView.GameState.Intro || stage.State == StageTacticalView.GameState.Game, "no intro");
		hud.OnSkipIntroClicked();
		FleetJobTests.Until(() => stage.State == StageTacticalView.GameState.Game, "the intro did not end");

		// the player's squadrons of a hull selected on the bar, the one shown turned sniper, the battle sped up
		TacticalSquadron first = stage.tacticalSquadronsVisuals.Values.First(v => stage.IsPlayerObject(v)).TacticalSquadron;
		hud.OnHullIconClicked(first.leadShip.blueprint.hull.key);
		TacticalSquadron squadron = stage.tacticalController.SelectedSquadron.TacticalSquadron;
		hud.OnChangeRole("sniper");
		for (int i = 0; i < 5; i++)
			hud.OnIncreaseClicked();
		FleetJobTests.Until(() => squadron.currentProfile == TacticalSquadron.Profile.sniper, "the order was not taken");

		// the battle fought out: a side's ships destroyed, the end screen shown and closed (what its movie calls), the
		// combat screen shows the end
		SWFTacticalEndAnimation end = stage.uiStateTactical.SWFTacticalEndAnimation;
		FleetJobTests.Until(() => end.Visible, "the battle did not reach its end screen", 120);
		Assert.True(stage.Battlefield.combatResult.DamageHistory != null, "no ship was hit");
		Assert.Single(FrontEnd.Calls(end, "ShowAnimation"));
		end.EnableClick();
		end.RemoveAnimation();
		combat = FrontEnd.Open<SWFCombatFleet>(() => FrontEnd.Top is UIStateCombat);
		Assert.False(stage.gameObject.activeSelf);
		CloseAfterTheEnd(combat, ends);
		Assert.True(FrontEnd.Errors.Count == 0, string.Join("\n", FrontEnd.Errors));
	}
}
