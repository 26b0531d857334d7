using System;
using System.Collections.Generic;
using System.Linq;
using Backend;
using Backend.Cheats;
using Backend.Civilizations;
using Backend.Core;
using Backend.Fleets;
using Backend.Galaxy;
using Backend.Tactical;
using Xunit;
using Xunit.Abstractions;

// The combat screens on one quick match: the player's frigates flown with the map's handlers to an AI fleet and
// engaged from the fleet control.
[TestCaseOrderer("WrittenOrder", "Game.Tests")]
public class CombatJobTests : IClassFixture<FrontEndMatch>
{
	readonly ITestOutputHelper log;

	public CombatJobTests(ITestOutputHelper log) { this.log = log; lock (FrontEnd.Errors) FrontEnd.Errors.Clear(); }

	static MajorCivilization Civ { get { return PlayerMatch.Civ; } }

	static StageGalaxyView Map { get { return GameStage.Ref.GetStage<StageGalaxyView>(); } }

	// The player's frigates put beside an AI fleet (a set-up: the fleet's own jump, made in the server's universe and
	// the player's as the game makes it in both); returns the frigates' fleet.
	static Fleet ReachAIFleet()
	{
		Fleet mine = Civ.fleets.First(f => f.Ships.Any(s => s.blueprint.hull.key == "hull_frigate"));
		for (int turn = 0; turn < 3 && !mine.CanAttackFleet(); turn++)
		{
			Teleport(mine);
			// the first contact's audience and the news, answered in the end of the turn
			FrontEnd.EndTurn();
		}
		Assert.True(mine.CanAttackFleet(), "no AI fleet to attack");
		return mine;
	}

	static void Teleport(Fleet mine)
	{
		Fleet target = PlayerMatch.Universe.MajorCivilizations.Where(c => c != Civ).SelectMany(c => c.fleets).First(f => f.orbiting != null && !f.InTransit() && f.Ships.Count > 0);
		Action<Universe> jump = u => u.GetObject<Fleet>(mine.ID).Teleport(u.GetObject<NavigationNode>(target.orbiting.ID), u.GetObject<NavigationNode>(mine.orbiting.ID));
		Client.LockServer();
		try { jump(Server.GetUniverse()); }
		finally { Client.UnlockServer(); }
		jump(PlayerMatch.Universe);
	}

	[Fact]
	public void TacticalBattleStartedFromTheCombatScreenRunsToItsEnd()
	{
		Fleet mine = ReachAIFleet();
		FleetJobTests.Galaxy();
		Map.UnselectFleet();
		Map.FocusCameraOnFleetAndSelect(mine);
		SWFFleetControl control = FrontEnd.Screen<SWFFleetControl>();
		FleetJobTests.Until(() => Map.fleetIcons2D.IsAnyFleetSelected() && control.Visible && FrontEnd.Calls(control, "Initialize").Count > 0, "no fleet control");
		control.OnMouseUpEngageCombat();
		SWFCombatFleet combat = FrontEnd.Open<SWFCombatFleet>(() => FrontEnd.Top is UIStateCombat);
		log.WriteLine("combat screen; precombat " + combat.IsPreCombat);
		combat.CheckAttackPopup("OnTacticalClick");
		if (FrontEnd.Top is UIStatePopup)
		{
			SWFPopup popup = FrontEnd.Open<SWFPopup>(() => FrontEnd.Top is UIStatePopup);
			FleetJobTests.Until(() => popup.GetRoot() != null, "no popup");
			log.WriteLine(string.Join(" / ", FrontEnd.Calls(popup, "SetData").Last()));
			popup.OnPopupButtonClicked("Yes");
		}
		// the first battle's preferences: the player commands the squadrons
		FrontEnd.Open<SWFTacticalPreferencesPopup>(() => FrontEnd.Top is UIStateTacticalPreferencesPopup).OnDoneClicked(1, true);
		FleetJobTests.Until(() => FrontEnd.Top is UIStateTactical, "no tactical");
		var stage = GameStage.Ref.GetStage<StageTacticalView>();
		SWFTactical hud = FrontEnd.Screen<SWFTactical>();
		FleetJobTests.Until(() => stage.State == StageTacticalView.GameState.Intro || stage.State == StageTacticalView.GameState.Game, "no intro");
		log.WriteLine("state " + stage.State);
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
		// the battle left through the options (escape): the server fights the rest out, the combat screen shows the end
		FrontEnd.Top.OnEscape();
		FrontEnd.Open<SWFInGameOptions>(() => FrontEnd.Top is UIStateInGameOptions).OnExitTactical();
		SWFPopup confirm = FrontEnd.Open<SWFPopup>(() => FrontEnd.Top is UIStatePopup);
		FleetJobTests.Until(() => confirm.GetRoot() != null, "no confirmation");
		confirm.OnPopupButtonClicked("OnPopupOk");
		combat = FrontEnd.Open<SWFCombatFleet>(() => FrontEnd.Top is UIStateCombat);
		FleetJobTests.Until(() => FrontEnd.Calls(combat, "OnCombatEnded").Count > 0, "the battle did not end", 120);
		log.WriteLine("end: " + string.Join(" / ", FrontEnd.Calls(combat, "OnCombatEnded").Last()));
		Assert.True(combat.combatResult.combatEnded);
		log.WriteLine("movies " + string.Join(",", UIManager.Get().GetSFManager().GetMovieList().Select(m => m.GetType().Name)));
		combat.OnBackClick();
		log.WriteLine("movies " + string.Join(",", UIManager.Get().GetSFManager().GetMovieList().Select(m => m.GetType().Name)) + " top " + FrontEnd.Top.GetType().Name);
		FleetJobTests.Galaxy();
		log.WriteLine("movies " + string.Join(",", UIManager.Get().GetSFManager().GetMovieList().Select(m => m.GetType().Name)) + " top " + FrontEnd.Top.GetType().Name);
		int turn = FrontEnd.Turn;
		FrontEnd.EndTurn();
		Assert.Equal(turn + 1, FrontEnd.Turn);
		foreach (string e in FrontEnd.Errors) log.WriteLine(e);
		Assert.Empty(FrontEnd.Errors);
	}
}
