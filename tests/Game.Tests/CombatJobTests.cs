using System;
using System.Collections.Generic;
using System.Linq;
using Backend.Civilizations;
using Backend.Core;
using Backend.Fleets;
using Backend.Galaxy;
using Backend.Tactical;
using UnityEngine;
using Xunit;

// The combat screens on one quick match: the player's frigates beside an AI fleet at a star, engaged from the fleet
// control.
[TestCaseOrderer("WrittenOrder", "Game.Tests")]
public class CombatJobTests : IClassFixture<FrontEndMatch>
{
	public CombatJobTests() { lock (FrontEnd.Errors) FrontEnd.Errors.Clear(); }

	static MajorCivilization Civ { get { return PlayerMatch.Civ; } }

	static StageGalaxyView Map { get { return GameStage.Ref.GetStage<StageGalaxyView>(); } }

	// The frigates and an AI fleet with a warship put at a star that no empire claims and no other empire's fleet holds (a
	// battle's survivors stay where it was fought), away from the planets (a set-up: the fleets' own jump, Fleet.Teleport,
	// made in the server's universe and the player's as the game makes a move in both; reaching one by play takes tens of
	// turns); turns ended while no such fleet is at a star. With an empire not yet met, a turn is ended for the first
	// contact (its audience comes in the next turn's news, answered before the fleet is selected) and the fleets put there
	// again (in its turn the AI may have moved its fleet on). Then, in the same turn, the fleet engaged with the fleet
	// control's button, the warning of war accepted: in a further turn the AI, met or at war, may move its fleet on again
	// or destroy the frigates.
	static SWFCombatFleet Engage()
	{
		Fleet mine = Civ.fleets.First(f => f.Ships.Any(s => s.blueprint.hull.key == "hull_frigate"));
		IEnumerable<Fleet> theirs = PlayerMatch.Universe.MajorCivilizations.Where(c => c != Civ).SelectMany(c => c.fleets);
		Func<Fleet, bool> warship = f => f.orbiting != null && !f.InTransit() && f.Ships.Any(s => !s.blueprint.hull.isUnarmed);
		for (int turn = 0; ; turn++)
		{
			FleetJobTests.EndTurnsUntil(() => theirs.Any(warship), "no AI fleet with a warship at a star", 5);
			Fleet target = theirs.First(warship);
			Star star = PlayerMatch.Universe.stars.First(s => !PlayerMatch.Universe.MajorCivilizations.Any(c => s.ClaimedBy(c)) && !s.IsMonsterSystem() && !PlayerMatch.Universe.Civilizations.Any(c => c != Civ && c.fleets.Any(f => f.orbiting == s)));
			bool met = Civ.HasRelationshipWith(target.owner);
			foreach (Fleet fleet in new[] { target, mine })
				PlayerMatch.InBoth(u => u.GetObject<Fleet>(fleet.ID).Teleport(u.GetObject<NavigationNode>(star.ID), u.GetObject<NavigationNode>(fleet.orbiting.ID)));
			if (met || turn > 0)
				break;
			FrontEnd.EndTurn();
		}
		Assert.True(mine.CanAttackFleet() && mine.orbiting is Star, "no AI fleet to attack at a star");
		return Attack(mine);
	}

	// The fleet selected on the map, once the turn's news has played (the audience of a first contact made in the turn
	// comes up over the map), and its control's attack: the combat screen.
	internal static SWFCombatFleet Attack(Fleet fleet)
	{
		FleetJobTests.Galaxy();
		FrontEnd.NewsPlayed(FrontEnd.Answer);
		Map.UnselectFleet();
		Map.FocusCameraOnFleetAndSelect(fleet);
		SWFFleetControl control = FrontEnd.Screen<SWFFleetControl>();
		FleetJobTests.Until(() => Map.fleetIcons2D.IsAnyFleetSelected() && control.Visible && FrontEnd.Calls(control, "Initialize").Count > 0, "no fleet control");
		control.OnMouseUpEngageCombat();
		SWFCombatFleet combat = FrontEnd.Open<SWFCombatFleet>(() => FrontEnd.Top is UIStateCombat);
		return combat;
	}

	internal static SWFPopup Confirm(string button)
	{
		SWFPopup popup = FrontEnd.Open<SWFPopup>(() => FrontEnd.Top is UIStatePopup);
		popup.OnPopupButtonClicked(button);
		return popup;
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
		// a new quick match (over the match's autosave) when the frigates, or the scouts beside them that the next test
		// commands, were lost in this match's simulated battle
		if (!Civ.fleets.Any(f => f.Ships.Count(s => s.blueprint.hull.key == "hull_frigate") >= 2 && f.Ships.Count(s => s.blueprint.hull.key == "hull_scout") >= 2))
		{
			FrontEnd.MainMenu();
			FrontEnd.Screen<SWFMainMenu>().onSinglePlayerClicked();
			FrontEnd.Open<SWFSinglePlayer>(() => FrontEnd.Top is UIStateSinglePlayer).OnQuickMatchClicked(false);
			Confirm("OnPopupOk");
			FrontEnd.Open<SWFLoadingScreen>(() => FrontEnd.Top is UIStateLoading && !VelnotoGame.IsLoading && Client.GetLocalPlayer().civilizationID != -1).OnKeyPressed();
			FrontEnd.InGameAt(0);
		}
		// the frigates refitted, one with the phasing cloak and one with the cloaking device: a design of each built from
		// theirs with a laser mount fewer for the room, the ships given the designs (a set-up: a refit takes a shipyard)
		ShipBlueprint frigate = Civ.knownBlueprints.First(b => b.hull.key == "hull_frigate" && !b.IsObsolete());
		List<ShipBlueprint> refits = new List<ShipBlueprint>();
		foreach (string cloak in new[] { "shipmodule_phasing_cloak", "shipmodule_cloaking_device" })
		{
			ShipBlueprintData design = frigate.GetData();
			WeaponSlot lasers = design.weapons[0];
			design.weapons[0] = new WeaponSlot { module = lasers.module, facing = lasers.facing, count = lasers.count - 1, enabledMods = lasers.enabledMods };
			design.modules.Add(ShipModule.Get(cloak));
			design.name = ShipModule.Get(cloak).GetName();
			PlayerMatch.Send(new ActionBlueprintEditor(Civ, design, ActionBlueprintEditor.EditorAction.Build), () => Civ.knownBlueprints.Any(b => b.name == design.name));
			refits.Add(Civ.knownBlueprints.First(b => b.name == design.name));
		}
		List<Ship> frigates = Civ.fleets.First(f => f.Ships.Any(s => s.blueprint.hull.key == "hull_frigate")).Ships.Where(s => s.blueprint.hull.key == "hull_frigate").ToList();
		for (int i = 0; i < frigates.Count; i++)
		{
			int ship = frigates[i].ID, refit = refits[i % 2].ID;
			PlayerMatch.InBoth(u => u.GetObject<Ship>(ship).blueprint = u.GetObject<ShipBlueprint>(refit));
		}
		SWFCombatFleet combat = Engage();
		int ends = FrontEnd.Calls(combat, "OnCombatEnded").Count;
		Assert.True(combat.IsPreCombat && combat.IsPlayerAttacker);
		// the enemy silenced: the cloaks charge for the battle's first 10 s, longer than the frigates stand against a fleet
		// like theirs
		Silence(combat);
		StageTacticalView stage = Tactical(combat);
		SWFTactical hud = FrontEnd.Screen<SWFTactical>();
		int endsShown = FrontEnd.Calls(stage.uiStateTactical.SWFTacticalEndAnimation, "ShowAnimation").Count;

		// the frigates hold fire (the cease-fire button): the phasing cloak hides its frigate from the enemy's aim, the
		// cloaking device veils the other; fire resumed, the frigates' shots drop the cloaks
		List<TacticalShip> ships = stage.Battlefield.ships.SelectMany(s => s).ToList();
		TacticalShip phased = ships.First(s => s.phasingCloak), veiled = ships.First(s => s.cloakingField);
		hud.OnHullIconClicked("hull_frigate");
		hud.CeaseFire();
		bool hidden = false, veil = false;
		FleetJobTests.Until(() =>
		{
			hidden |= phased.HasState(TacticalObject.State.Concealed);
			veil |= veiled.HasState(TacticalObject.State.Obscured);
			return hidden && veil;
		}, "the frigates did not cloak");
		hud.CeaseFire();
		bool shown = false, unveiled = false;
		FleetJobTests.Until(() =>
		{
			shown |= !phased.HasState(TacticalObject.State.Concealed);
			unveiled |= !veiled.HasState(TacticalObject.State.Obscured);
			return shown && unveiled;
		}, "the frigates' shots did not drop their cloaks");

		// the player's squadrons of a hull selected on the bar, the one shown turned sniper
		TacticalSquadron first = stage.tacticalSquadronsVisuals.Values.First(v => stage.IsPlayerObject(v)).TacticalSquadron;
		hud.OnHullIconClicked(first.leadShip.blueprint.hull.key);
		TacticalSquadron squadron = stage.tacticalController.SelectedSquadron.TacticalSquadron;
		hud.OnChangeRole("sniper");
		FleetJobTests.Until(() => squadron.currentProfile == TacticalSquadron.Profile.sniper, "the order was not taken");

		// the battle's options (it pauses): the grid turned rectangular, then circular again, each drawn while the camera rests
		hud.OnOptionButtonClicked();
		FrontEnd.Open<SWFInGameOptions>(() => FrontEnd.Top is UIStateInGameOptions).OnOptionClicked(3);
		SWFOptions options = FrontEnd.Open<SWFOptions>(() => FrontEnd.Top is UIStateOptions);
		foreach (bool circle in new[] { false, true })
		{
			options.OnTacticalGridOptionClicked(circle);
			EngineHost.RunFrame();
		}
		options.OnBackClicked();
		FleetJobTests.Until(() => { if (!(FrontEnd.Top is UIStateTactical)) FrontEnd.Top.OnEscape(); return FrontEnd.Top is UIStateTactical; }, "the options do not close");

		FoughtOut(stage, ends, endsShown);
		Assert.True(FrontEnd.Errors.Count == 0, string.Join("\n", FrontEnd.Errors));
	}

	// The other empires' ships at the combat's star silenced, their designs' weapons taken out (a set-up in both universes,
	// as the guardian's).
	static void Silence(SWFCombatFleet combat)
	{
		foreach (Fleet fleet in PlayerMatch.Universe.Civilizations.Where(c => c != Civ).SelectMany(c => c.fleets).Where(f => f.orbiting == combat.AttackerFleet.orbiting).ToList())
			PlayerMatch.InBoth(u => { foreach (Ship ship in u.GetObject<Fleet>(fleet.ID).Ships) ship.blueprint.weapons.Clear(); });
	}

	// The tactical battle started from the combat screen (a warning accepted; the first battle's preferences, not asked
	// again: the player commands the squadrons), its intro skipped as the player can, while it plays (a second end of the
	// intro would start the battle's clock again), and the battle sped up (the specials charge for its first seconds).
	static StageTacticalView Tactical(SWFCombatFleet combat)
	{
		combat.CheckAttackPopup("OnTacticalClick");
		if (FrontEnd.Top is UIStatePopup)
			Confirm("Yes");
		if (FrontEnd.Top is UIStateTacticalPreferencesPopup)
			FrontEnd.Open<SWFTacticalPreferencesPopup>(() => FrontEnd.Top is UIStateTacticalPreferencesPopup).OnDoneClicked(1, true);
		FleetJobTests.Until(() => FrontEnd.Top is UIStateTactical, "no tactical battle");
		var stage = GameStage.Ref.GetStage<StageTacticalView>();
		SWFTactical hud = FrontEnd.Screen<SWFTactical>();
		FleetJobTests.Until(() => stage.State == StageTacticalView.GameState.Intro || stage.State == StageTacticalView.GameState.Game, "no intro");
		if (stage.State == StageTacticalView.GameState.Intro)
			hud.OnSkipIntroClicked();
		FleetJobTests.Until(() => stage.State == StageTacticalView.GameState.Game, "the intro did not end");
		for (int i = 0; i < 5; i++)
			hud.OnIncreaseClicked();
		return stage;
	}

	// The battle fought out: a side's ships destroyed (or gone), the end screen shown once more (its movie serves the
	// battles one after another) and closed (what its movie calls), the combat screen shows the end.
	static void FoughtOut(StageTacticalView stage, int ends, int endsShown, bool fired = true)
	{
		SWFTacticalEndAnimation end = stage.uiStateTactical.SWFTacticalEndAnimation;
		FleetJobTests.Until(() => end.Visible, "the battle did not reach its end screen", 120);
		Assert.True(!fired || stage.Battlefield.combatResult.DamageHistory != null, "no ship was hit");
		Assert.Equal(endsShown + 1, FrontEnd.Calls(end, "ShowAnimation").Count);
		end.EnableClick();
		end.RemoveAnimation();
		SWFCombatFleet combat = FrontEnd.Open<SWFCombatFleet>(() => FrontEnd.Top is UIStateCombat);
		Assert.False(stage.gameObject.activeSelf);
		if (fired)
		{
			// the player's beam accuracy shown with the result ("key@attacker@defender" rows): the share of the shots fired
			// that hit (the enemy, silenced, hit nothing)
			FleetJobTests.Until(() => FrontEnd.Calls(combat, "OnCombatEnded").Count > ends, "the combat did not end", 120);
			Dictionary<string, string> stats = ((string)FrontEnd.Calls(combat, "SetTacticalCombatResult").Last()[0]).Split('^').Last().Split('~').Select(r => r.Split('@')).ToDictionary(r => r[0], r => r[1]);
			float share = stage.Battlefield.combatResult.DamageHistory.Count(d => d.ownerID != Civ.ID) / float.Parse(stats["FE_SHOTS_FIRED"]);
			Assert.Equal((int)(share * 100) + " %", stats["FE_BEAM_ACCURACY"]);
		}
		CloseAfterTheEnd(combat, ends);
	}

	[Fact]
	public void ScoutSquadronsMovedTogetherInATacticalBattleBecomeOne()
	{
		// the match's second tactical battle (before the colony's attack, which scraps an AI's warships), of the start's fleet
		// (the frigates and two scouts) again; the enemy silenced as in the first: the frigates lost, the unarmed scouts and
		// colony ship left could be chased for long
		SWFCombatFleet combat = Engage();
		int ends = FrontEnd.Calls(combat, "OnCombatEnded").Count;
		Silence(combat);
		StageTacticalView stage = Tactical(combat);
		SWFTactical hud = FrontEnd.Screen<SWFTactical>();
		int endsShown = FrontEnd.Calls(stage.uiStateTactical.SWFTacticalEndAnimation, "ShowAnimation").Count;
		// the scouts' two squadrons selected by their hull icon, the move button, a click on the map: one squadron moves
		List<TacticalShip> scouts = stage.Battlefield.ships.SelectMany(s => s).Where(s => stage.IsPlayerObject(s) && s.blueprint.hull.key == "hull_scout").ToList();
		Assert.Equal(2, scouts.Select(s => s.ownerSquadron).Distinct().Count());
		hud.OnHullIconClicked("hull_scout");
		hud.OnMoveClicked();
		EngineHost.SetKey(KeyCode.Mouse0, true);
		EngineHost.RunFrame();
		EngineHost.SetKey(KeyCode.Mouse0, false);
		FleetJobTests.Until(() => scouts[0].ownerSquadron == scouts[1].ownerSquadron && scouts[0].ownerSquadron.currentOrder is TacticalOrderMove, "the scouts were not moved as one squadron");
		// then, unless it has ended by then, the player's squadrons, each hull's selected by its icon, retreat once the
		// retreat is ready (the silenced enemy may keep out of their range for good) and the battle ends
		FleetJobTests.Until(() => stage.Battlefield.HasBattleEnded() || !stage.Battlefield.IsRetreatOnCooldown(), "the retreat was not ready", 60);
		if (!stage.Battlefield.HasBattleEnded())
			foreach (string hull in stage.Battlefield.ships.SelectMany(s => s).Where(s => stage.IsPlayerObject(s)).Select(s => s.blueprint.hull.key).Distinct().ToList())
			{
				hud.OnHullIconClicked(hull);
				hud.OnRetreatClicked();
			}
		FoughtOut(stage, ends, endsShown, false);
		Assert.True(FrontEnd.Errors.Count == 0, string.Join("\n", FrontEnd.Errors));
	}

	// A warning the screen puts up, accepted with its first button.
	static void Accept()
	{
		if (FrontEnd.RunUntil(() => FrontEnd.Top is UIStatePopup && FrontEnd.Screen<SWFPopup>().GetRoot() != null, 2))
			FrontEnd.Screen<SWFPopup>().OnPopupButtonClicked(((string)FrontEnd.Calls(FrontEnd.Screen<SWFPopup>(), "SetData").Last()[3]).Split('|')[0].Split('^')[1]);
	}

	[Fact]
	public void ForeignColonyBombardedAndInvadedFromTheColonyCombatScreen()
	{
		// an AI met (as the game meets it: a set-up), its audience answered in the turns below
		FleetJobTests.Galaxy();
		MajorCivilization ai = PlayerMatch.Universe.MajorCivilizations.Last(c => c != Civ && c.IsAlive);
		if (!Civ.HasRelationshipWith(ai))
			PlayerMatch.InBoth(u => ((MajorCivilization)u.GetCivilizationByID(Civ.ID)).diplomacy.ContactCivilization((MajorCivilization)u.GetCivilizationByID(ai.ID)));
		// a frigate design with a bomb (the ship design screen's job) and a transport, bought on the home planet's screen
		ShipBlueprint frigate = Civ.knownBlueprints.First(b => b.hull.key == "hull_frigate");
		ShipBlueprintData design = frigate.GetData();
		design.name = "Bomber";
		design.weapons.Add(new WeaponSlot { module = SerializedData<ShipModule>.Get("shipmodule_nuclear_bomb"), count = 2 });
		PlayerMatch.Send(new ActionBlueprintEditor(Civ, design, ActionBlueprintEditor.EditorAction.Build), () => Civ.knownBlueprints.Any(b => b.name == "Bomber"));
		PlayerMatch.Send(new Backend.Cheats.CheatCredits(Civ.ID), () => Civ.billionCredits > 500);
		// the transports' research (the research screen's job), finished with the single-player cheat
		var shipDesign = SerializedData<Backend.Research.Technology>.Get("technode_ship_design");
		PlayerMatch.Send(new ActionResearch(shipDesign, -1, Civ.ID, false), () => Civ.research.CurrentResearch == shipDesign);
		PlayerMatch.Send(new Backend.Cheats.CheatResearch(Civ.ID), () => Civ.research.stockPoints >= Civ.research.GetCurrentResearchCost());
		FleetJobTests.EndTurnsUntil(() => Civ.knownBlueprints.Any(b => b.hull.key == "hull_transport"), "no transport", 2);
		ShipBlueprint bomber = Civ.knownBlueprints.First(b => b.name == "Bomber"), transport = Civ.knownBlueprints.First(b => b.hull.key == "hull_transport");
		foreach (ShipBlueprint ship in new[] { bomber, transport })
		{
			StellarConverterJobTests.Queue(SWFBuildPopup.BuildTypes.SHIP, ship.ID.ToString()).OnItemBought();
			FleetJobTests.Until(() => Civ.homePlanet.Colony.ProductionQueue[0].queueItem.IsBought, "not bought");
			FleetJobTests.EndTurnsUntil(() => Civ.fleets.SelectMany(f => f.Ships).Any(s => s.blueprint == ship), "not built", 2);
		}
		// the home planet's fleets put over the AI's home colony, its guard worn down (set-ups in both universes: the fleets'
		// own jump, an AI fleet brought home if none is there, the guard's ships scrapped but one, an unarmed one if any, its
		// hull at a hundredth), the guard beaten on the combat screen (simulated), then the colony attacked from there
		Ship bombs = Civ.fleets.SelectMany(f => f.Ships).First(s => s.blueprint == bomber);
		Planet home = ai.homePlanet;
		Fleet away = home.Colony.GetDefendingFleets().Count == 0 ? ai.fleets.First(f => f.orbiting != null) : null;
		if (away != null)
			PlayerMatch.InBoth(u => u.GetObject<Fleet>(away.ID).Teleport(u.GetObject<NavigationNode>(home.ID), u.GetObject<NavigationNode>(away.orbiting.ID)));
		foreach (Fleet fleet in Civ.fleets.Where(f => f.orbiting == Civ.homePlanet).ToList())
			PlayerMatch.InBoth(u => u.GetObject<Fleet>(fleet.ID).Teleport(u.GetObject<NavigationNode>(home.ID), u.GetObject<NavigationNode>(fleet.orbiting.ID)));
		Fleet attackers = bombs.GetFleet();
		PlayerMatch.InBoth(u =>
		{
			List<Ship> guards = u.GetObject<Planet>(home.ID).Colony.GetDefendingFleets().SelectMany(f => f.Ships).OrderBy(s => !s.blueprint.hull.isUnarmed).ToList();
			foreach (Ship ship in guards.Skip(1))
				ship.GetFleet().DestroyShip(ship, ship.owner, Fleet.DestroyReason.Scrap);
			guards[0].hullIntegrity = 0.01f;
		});
		Assert.True(attackers.CanAttackFleet(), "no guard to attack");
		SWFCombatFleet guard = Attack(attackers);
		int ends = FrontEnd.Calls(guard, "OnCombatEnded").Count;
		Assert.True(guard.IsPreCombat && guard.IsPlayerAttacker);
		guard.CheckAttackPopup("OnSimulateClick");
		Accept();
		FleetJobTests.Until(() => FrontEnd.Calls(guard, "OnCombatEnded").Count > ends, "the guard's combat did not end", 120);
		Assert.True(attackers.CanAttackSettlement(), "the guard was not beaten");
		guard.OnAttackColonyClick();
		SWFCombatColony combat = FrontEnd.Open<SWFCombatColony>(() => FrontEnd.Top is UIStateCombat && ((UIStateCombat)FrontEnd.Top).SWFCombat is SWFCombatColony);
		// the bombs dropped, then the transport sent down (a warning of war accepted), each played on the screen; closing
		// it sends the attack to the server, and the colony ends as the screen showed
		int steps = FrontEnd.Calls(combat, "OnCombatStep").Count;
		combat.OnBombardStartClick(false, true);
		Accept();
		FleetJobTests.Until(() => FrontEnd.Calls(combat, "OnCombatStep").Count > steps && combat.GetStepsRemaining() == 0, "no bomb fell");
		steps = FrontEnd.Calls(combat, "OnCombatStep").Count;
		combat.OnInvadeClick(1);
		Accept();
		FleetJobTests.Until(() => FrontEnd.Calls(combat, "OnCombatStep").Count > steps && combat.GetStepsRemaining() == 0, "no transport went down");
		ColonyAttackResult shown = combat.combatResult.attackColonyResult;
		Civilization defender = home.Colony.Owner;
		int structures = home.Colony.structures.Count;
		combat.OnBackClick();
		FleetJobTests.Until(() => attackers.GetTroopTransports().Count == shown.troopTransports, "the attack did not take effect");
		Assert.Equal(2, shown.nuclearBombsUsed);
		Assert.Equal(shown.colonyInvaded ? Civ : defender, home.Colony.Owner);
		Assert.Equal(shown.defenderPopulationRemaining, home.Colony.Population);
		if (!shown.colonyInvaded)
			Assert.Equal(shown.defenderInfantryRemaining, (int)home.Colony.MarinesCount);
		Assert.Equal(structures - shown.structuresDestroyed, home.Colony.structures.Count);
		FrontEnd.EndTurn();
		Assert.True(FrontEnd.Errors.Count == 0, string.Join("\n", FrontEnd.Errors));
	}
}
