using System;
using System.Collections.Generic;
using System.Linq;
using Backend;
using Backend.Cheats;
using Backend.Civilizations;
using Backend.Core;
using Backend.Fleets;
using Backend.Tactical;
using GameCore.Utils;
using Xunit;

public class CombatJobTests : IClassFixture<PlayerMatch>
{
	static MajorCivilization Civ { get { return PlayerMatch.Civ; } }

	// The player's frigates fly to an unarmed AI fleet (scout, outpost or colony ship, with no warship of its owner beside
	// it: all its owner's fleets there defend it) and stop beside it. The map is made known first with the single-player
	// cheat (Alt+I, GalaxyViewUserInput), so the paths to the AIs are plotted at once.
	Fleet ReachUnarmedAIFleet(out Fleet target)
	{
		PlayerMatch.Send(new CheatVisitAll(Civ.ID), () => PlayerMatch.Universe.MajorCivilizations.All(c => c.homePlanet.WasDiscovered(Civ)));
		Ship frigate = Civ.fleets.SelectMany(f => f.Ships).First(s => s.blueprint.hull.key == "hull_frigate");
		for (int turn = 0; ; turn++)
		{
			Fleet mine = frigate.GetFleet();
			Func<Fleet, bool> unarmed = f => f.owner is MajorCivilization && f.owner != Civ && f.orbiting != null && f.Ships.Count > 0 && !f.GetFleetGroup().Any(g => g.HasMilitaryShips());
			target = mine.orbiting == null ? null : mine.orbiting.OrbitingFleets.FirstOrDefault(unarmed);
			if (target != null)
				return mine;
			Assert.True(turn < 40, "no unarmed AI fleet reached");
			Func<Fleet, int> eta = f => mine.GetTotalETA(mine.PlotPath(f.orbiting, false, false, true));
			Fleet next = mine.orbiting == null ? null : PlayerMatch.Universe.MajorCivilizations.SelectMany(c => c.fleets).Where(unarmed).Where(f => mine.CanTravelTo(f.orbiting, true)).OrderBy(eta).FirstOrDefault();
			if (next != null && next.orbiting != mine.FinalDestination)
			{
				List<ShipInfo> frigates = mine.Ships.Where(s => s.blueprint.hull.key == "hull_frigate").Select(s => new ShipInfo(s)).ToList();
				// an order the fleet may not take this turn (it fought) is given again the next
				Client.Send(new ActionFleetMoveShips(mine, next.orbiting, frigates, true));
				PlayerMatch.RunUntil(() => frigate.GetFleet().InTransit() || frigate.GetFleet().orbiting == next.orbiting, 10);
				// a move within a star system ends at once: the fleet there is met before it moves on
				if (frigate.GetFleet().orbiting == next.orbiting)
					continue;
			}
			PlayerMatch.EndTurn();
		}
	}

	[Fact]
	public void SimulatedAttackDestroysTheAIFleet()
	{
		Fleet target;
		Fleet mine = ReachUnarmedAIFleet(out target);
		List<Ship> ships = target.Ships.ToList();

		// as SWFCombatFleet.OnSimulateClick for the attacking player
		PlayerMatch.Send(new ActionFleetAttack(mine.GetFleetGroup(), target.GetFleetGroup(), null, true, false, true, false, false), () => ships.All(s => s.IsDeleted()));
		Assert.True(mine.CheckStatusAny(FleetStatus.AlreadyAttackedFleet));
		Assert.True(mine.Ships.Count > 0);
		Assert.Empty(PlayerMatch.Errors);
	}

	static Battlefield ServerBattlefield()
	{
		Client.LockServer();
		try { return Server.GetUniverse().battlefield; }
		finally { Client.UnlockServer(); }
	}

	[Fact]
	public void TacticalBattleIsFoughtAndResolved()
	{
		Fleet target;
		Fleet mine = ReachUnarmedAIFleet(out target);
		List<Ship> ships = target.Ships.ToList();

		// SWFCombatFleet.OnTacticalClick: the server sets the battlefield up, the tactical stage takes it over (a battle
		// that fell back to the old simulation leaves its battlefield behind)
		Battlefield before = ServerBattlefield();
		Client.Send(new ActionFleetAttack(mine.GetFleetGroup(), target.GetFleetGroup(), null, true, false, false, false, false));
		Assert.True(PlayerMatch.RunUntil(() => ServerBattlefield() != null && ServerBattlefield() != before), "no battlefield");
		Battlefield battlefield = ServerBattlefield();
		TaskForce force = battlefield.GetPlayerTaskForce(Client.GetLocalPlayer().playerID);
		Assert.False(battlefield.HasBattleEnded());

		// StageTacticalView.OnDeployEnded, TacticalController at the intro's end
		PlayerMatch.Send(new ActionTacticalDeployEnded(new Dictionary<int, Vec3>()), () => force.isReady);
		PlayerMatch.Send(new ActionTacticalIntroEnded(false), () => battlefield.battleState == Battlefield.BattleState.Fight);
		Assert.Equal(Civ.ID, battlefield.turnOffCaptainIniciativeCivID);

		// SWFTactical.OnAdmiralButtonClick; the stage ticks the battle each frame
		Client.Send(new ActionTacticalUserOrder(new List<int>(), new TacticalOrderToggleAdmiral(force), false));
		Assert.True(PlayerMatch.RunUntil(() => { TacticalRealtime.TickBattles(); return battlefield.turnOffCaptainIniciativeCivID == -1; }), "the admiral was not handed the fleet");

		// StageTacticalView.End by escape: the server simulates the rest and sends the resolution
		PlayerMatch.Send(new ActionTacticalEndSimulated(), () => ships.All(s => s.IsDeleted()), 60);
		Assert.True(battlefield.HasBattleEnded());
		Assert.True(mine.Ships.Count > 0);
		Assert.Empty(PlayerMatch.Errors);
	}
}
