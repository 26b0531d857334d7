using System;
using System.Collections.Generic;
using System.Linq;
using Backend;
using Backend.Civilizations;
using Backend.Core;
using Backend.Fleets;
using Backend.Galaxy;
using Galaxy;
using Backend.Settlements;
using GameCore.Utils;
using Xunit;
using Xunit.Abstractions;

public class FleetAndColonyJobTests : IClassFixture<PlayerMatch>
{
	readonly ITestOutputHelper o;
	public FleetAndColonyJobTests(ITestOutputHelper o) { this.o = o; }

	static MajorCivilization Civ { get { return PlayerMatch.Civ; } }

	// The free planet nearest to the fleet: in the home system on most maps, else some turns away.
	static Planet FreePlanetNear(Fleet fleet)
	{
		return PlayerMatch.Universe.stars.SelectMany(s => s.planets).Where(p => p.IsColonizable(Civ) && p.Settlement == null && fleet.CanTravelTo(p, true)).OrderBy(p => fleet.GetTotalETA(fleet.PlotPath(p, false, false, true))).First();
	}

	// A ship of the hull at the home planet with no standing order.
	static Ship HomeShip(string hull)
	{
		Ship ship = Civ.fleets.Where(f => f.orbiting == Civ.homePlanet).SelectMany(f => f.Ships).FirstOrDefault(s => s.blueprint.hull.key == hull && (s.GetStatus() & (FleetStatus.Sleep | FleetStatus.Guard | FleetStatus.AutoExplore)) == 0);
		Assert.True(ship != null, string.Join(",", Civ.fleets.SelectMany(f => f.Ships).Select(s => s.blueprint.hull.key + "@" + s.GetFleet().orbiting + ":" + s.GetStatus())));
		return ship;
	}

	static List<ShipInfo> Selection(Ship ship) { return new List<ShipInfo> { new ShipInfo(ship) }; }

	[Fact]
	public void EndTurnRunsTheAIsAndTheSimulation()
	{
		int turn = PlayerMatch.Universe.turn;
		float credits = Civ.billionCredits;
		Dictionary<MajorCivilization, int> learned = PlayerMatch.Universe.MajorCivilizations.Where(c => c != Civ).ToDictionary(c => c, c => c.research.completedResearch.Count);
		PlayerMatch.EndTurn();
		Assert.Equal(turn + 1, PlayerMatch.Universe.turn);
		Assert.Empty(PlayerMatch.Errors);
		Assert.NotEqual(credits, Civ.billionCredits);
		// each AI chose a research (one the simulation completed is replaced on the AI's next turn)
		Assert.All(learned, p => Assert.True(p.Key.research.CurrentResearch != null || p.Key.research.completedResearch.Count > p.Value, p.Key.Name));
	}

	[Fact]
	public void MoveAllFleetsMovesTheFleetsUnderWay()
	{
		Ship scout = HomeShip("hull_scout");
		Fleet home = scout.GetFleet();
		Func<Star, int> eta = s => home.GetTotalETA(home.PlotPath(s, false, false, true));
		Star dest = PlayerMatch.Universe.stars.Where(s => home.CanTravelTo(s, true)).OrderByDescending(eta).First();
		Assert.True(eta(dest) >= 2, "no star two turns away");
		PlayerMatch.Send(new ActionFleetMoveShips(home, dest, Selection(scout), true), () => scout.GetFleet() != home);
		Fleet fleet = scout.GetFleet();
		PlayerMatch.EndTurn();
		Assert.True(fleet.HasPendingOrders());
		Vec3 position = fleet.Position;
		PlayerMatch.Send(new ForceFleetMovement(Civ.ID), () => fleet.Position != position);
		Assert.True(fleet.CheckStatusAny(FleetStatus.AlreadyMoved));
	}

	[Fact]
	public void FleetOrdersSetTheShipsStatus()
	{
		Ship sleeper = HomeShip("hull_frigate");
		PlayerMatch.Send(new ActionFleetFlags(sleeper.GetFleet(), FleetStatus.Sleep, Selection(sleeper)), () => sleeper.CheckStatus(FleetStatus.Sleep));
		PlayerMatch.Send(new ActionBlockNode(sleeper.GetFleet(), true, Selection(sleeper)), () => sleeper.CheckStatus(FleetStatus.Guard));
		Ship explorer = HomeShip("hull_scout");
		PlayerMatch.Send(new ActionAutoExplore(explorer.GetFleet(), true, Selection(explorer)), () => explorer.CheckStatus(FleetStatus.AutoExplore) && explorer.GetFleet().InTransit());
		Assert.False(sleeper.CheckStatus(FleetStatus.Sleep));
		Assert.Empty(PlayerMatch.Errors);
	}

	[Fact]
	public void ColonizeFromThePlanetScreenFoundsAColony()
	{
		Ship colonyShip = HomeShip("hull_colony_ship");
		Planet planet = FreePlanetNear(colonyShip.GetFleet());
		int colonies = Civ.colonies.Count;
		PlayerMatch.Send(new ActionFlagPlanet(Civ.ID, planet.ID), () => Civ.flaggedPlanets.Contains(planet));
		PlayerMatch.Send(new ActionFleetMoveShips(colonyShip.GetFleet(), planet, Selection(colonyShip), true), () => colonyShip.GetFleet().orbiting == planet || colonyShip.GetFleet().InTransit());
		Assert.True(PlayerMatch.RunUntil(() => { if (colonyShip.GetFleet().orbiting != planet) PlayerMatch.EndTurn(); return colonyShip.GetFleet().orbiting == planet; }, 60), "the colony ship did not arrive");

		// as SWFUncolonizedPlanet.OnColonizeClicked
		List<Fleet> colonyFleets = planet.OrbitingFleets.Where(f => f.owner.ID == Client.GetLocalCivilizationID() && f.GetColonyShip() != null).ToList();
		PlayerMatch.Send(new ActionColonize(colonyFleets[0].GetColonyShip(), planet), () => planet.Colony != null);

		Assert.Equal(Civ, planet.Colony.Owner);
		Assert.Equal(colonies + 1, Civ.colonies.Count);
		Assert.NotNull(planet.productionGrid);
		Assert.True(colonyShip.IsDeleted());
		Assert.DoesNotContain(planet, Civ.flaggedPlanets);
		Assert.Empty(PlayerMatch.Errors);
	}

	static Colony HomeColony { get { return Civ.homePlanet.Colony; } }

	static void EmptyQueue(Colony colony)
	{
		if (colony.ProductionQueue.Length > 0)
			PlayerMatch.Send(new ClearQueue(colony), () => colony.ProductionQueue.Length == 0 && !colony.Autobuild);
	}

	[Fact]
	public void ColonyFocusAndWorkerMovesReassignTheCitizens()
	{
		Colony colony = HomeColony;
		ProductionGrid grid = colony.ColonizedPlanet.productionGrid;
		Func<ProductionSquare.SquareType, int> count = grid.GetCitizenCount;
		int researchers = count(ProductionSquare.SquareType.Research);
		PlayerMatch.Send(new ActionChangeColonyFocus(colony, Colony.FocusType.Research, 0, 0, 0), () => colony.Focus == Colony.FocusType.Research);
		o.WriteLine("R " + researchers + " -> " + count(ProductionSquare.SquareType.Research) + " F " + count(ProductionSquare.SquareType.Food) + " I " + count(ProductionSquare.SquareType.Industry));
		Assert.True(count(ProductionSquare.SquareType.Research) > researchers);

		// SWFPlanet.OnRemoveWorkerFrom then OnMoveWorkerTo: a research worker dropped on industry
		researchers = count(ProductionSquare.SquareType.Research);
		int workers = count(ProductionSquare.SquareType.Industry);
		Client.Send(new ActionUpdateProductionWorkers(colony.ID, ActionUpdateProductionWorkers.Type.Remove, Colony.WorkType.Researcher, researchers - 1, Colony.WorkType.None));
		PlayerMatch.Send(new ActionUpdateProductionWorkers(colony.ID, ActionUpdateProductionWorkers.Type.Move, Colony.WorkType.Researcher, researchers - 1, Colony.WorkType.Worker), () => count(ProductionSquare.SquareType.Industry) == workers + 1);
		Assert.Equal(researchers - 1, count(ProductionSquare.SquareType.Research));
		Assert.Equal(Colony.FocusType.Manual, colony.Focus);

		PlayerMatch.EndTurn();
		Assert.Equal(workers + 1, count(ProductionSquare.SquareType.Industry));
		Assert.Empty(PlayerMatch.Errors);
	}

	[Fact]
	public void ProductionQueueQueuesBuysAndBuilds()
	{
		Colony colony = HomeColony;
		EmptyQueue(colony);
		ColonyStructureType structure = colony.GetAvailableStructures().OrderBy(s => s.GetProductionCost(PlayerMatch.Universe)).First();
		ShipBlueprint scout = Civ.knownBlueprints.First(b => b.hull.key == "hull_scout");
		PlayerMatch.Send(new QueueStructure(colony, structure), () => colony.ProductionQueue.Length == 1);
		PlayerMatch.Send(new QueueShip(colony, scout), () => colony.ProductionQueue.Length == 2);
		PlayerMatch.Send(new QueueProject(colony, ColonyProject.Get("colonyproject_trade_goods")), () => colony.ProductionQueue.Length == 3);
		PlayerMatch.Send(new ReorderProduction(colony, 1, 0), () => colony.ProductionQueue[0].Buildable == scout);
		PlayerMatch.Send(new RepeatProduction(colony, 1, true), () => colony.ProductionQueue[1].repeat);
		PlayerMatch.Send(new CancelProduction(colony, 1), () => colony.ProductionQueue.Length == 2);
		o.WriteLine(string.Join(",", colony.ProductionQueue.Select(q => q.Buildable.GetIdentifierAsString())));

		float credits = Civ.billionCredits, price = colony.GetBuyingPrice(scout);
		o.WriteLine("credits " + credits + " price " + price);
		int ships = Civ.fleets.Sum(f => f.Ships.Count);
		PlayerMatch.Send(new BuyProduction(colony), () => colony.ProductionQueue[0].queueItem.IsBought);
		Assert.Equal(credits - price, Civ.billionCredits);
		PlayerMatch.EndTurn();
		Assert.Equal(ships + 1, Civ.fleets.Sum(f => f.Ships.Count));
		Assert.NotEqual(scout, colony.ProductionQueue[0].Buildable);
		Assert.Empty(PlayerMatch.Errors);
	}

	[Fact]
	public void AutobuildCleanupAndScrapChangeTheColony()
	{
		Colony colony = HomeColony;
		// build key 1 names the first auto-build queue; the data has none, so the governor has nothing to pick
		PlayerMatch.Send(new ActionSetColonyBuildKey(colony, 1), () => colony.buildKey == 1);
		EmptyQueue(colony);
		PlayerMatch.Send(new SetAutobuildStatus(Civ.ID, colony.ID, true), () => colony.Autobuild);
		Assert.Empty(colony.ProductionQueue);
		// the default key: the governor picks the best item
		PlayerMatch.Send(new ActionSetColonyBuildKey(colony, 0), () => colony.ProductionQueue.Length > 0);
		PlayerMatch.Send(new ActionAutoCleanup(colony, true), () => colony.isAutoCleanup);
		float credits = Civ.billionCredits;
		ColonyStructureType barracks = colony.structures.First(s => s.key == "structure_marine_barracks");
		float value = colony.GetScrapValue(barracks);
		PlayerMatch.Send(new ScrapStructure(colony, barracks), () => !colony.structures.Contains(barracks));
		Assert.Equal(credits + value, Civ.billionCredits);
		Assert.Empty(PlayerMatch.Errors);
	}

	[Fact]
	public void RallyPointIsSetAndCleared()
	{
		PlayerMatch.Send(new ActionRallyPoint(Civ.ID, Civ.homePlanet.ID, false), () => Civ.lastPlanetDestination == Civ.homePlanet);
		PlayerMatch.EndTurn();
		Assert.Equal(Civ.homePlanet, Civ.lastPlanetDestination);
		PlayerMatch.Send(new ActionRallyPoint(Civ.ID, -1, false), () => Civ.lastPlanetDestination == null);
		Assert.Empty(PlayerMatch.Errors);
	}

	[Fact]
	public void BuiltWorkerAndColonyShipsBuildAnOutpostAndUnloadTheirCitizen()
	{
		Colony colony = HomeColony;
		EmptyQueue(colony);
		ShipBlueprint outpostShip = Civ.knownBlueprints.First(b => b.hull.key == "hull_outpost_ship");
		ShipBlueprint colonyShip = Civ.knownBlueprints.First(b => b.hull.key == "hull_colony_ship");
		PlayerMatch.Send(new QueueShip(colony, outpostShip), () => colony.ProductionQueue.Length == 1);
		PlayerMatch.Send(new QueueShip(colony, colonyShip), () => colony.ProductionQueue.Length == 2);
		for (int i = 0; i < 40 && colony.ProductionQueue.Any(q => q.Buildable is ShipBlueprint); i++)
			PlayerMatch.EndTurn();
		o.WriteLine("turn " + PlayerMatch.Universe.turn + " " + string.Join(",", Civ.fleets.SelectMany(f => f.Ships).Select(s => s.blueprint.GetName() + "/" + (s.Passenger != null) + "/" + s.blueprint.CanTransportCivilians())) + " queue " + colony.ProductionQueue.Length + " errors " + string.Join("\n", PlayerMatch.Errors));
		Ship worker = Civ.fleets.SelectMany(f => f.Ships).First(s => s.blueprint == outpostShip);
		Ship freighter = Civ.fleets.SelectMany(f => f.Ships).First(s => s.blueprint == colonyShip && s.Passenger != null);

		CelestialBody site = Civ.homePlanet.homeStar.Childs.OfType<CelestialBody>().First(p => p.Settlement == null && p.GetStructuresForWorker(worker)[StructureState.AVAILABLE].Count > 0);
		string structure = site.GetStructuresForWorker(worker)[StructureState.AVAILABLE][0].GetIdentifierAsString();
		o.WriteLine("site " + site.Name + " " + structure);
		PlayerMatch.Send(new ActionFleetMoveShips(worker.GetFleet(), site, Selection(worker), true), () => worker.GetFleet().orbiting == site);
		PlayerMatch.Send(new ActionWorkerBuild(worker, site, structure), () => site.Settlement is NodeDevelopment);
		Assert.Equal(Civ, site.Settlement.Owner);
		Assert.Equal(site.Settlement, worker.workingPlace);

		int population = colony.Population;
		PlayerMatch.Send(new ActionUnshipPopulation(colony, freighter.GetFleet(), freighter), () => freighter.IsDeleted());
		Assert.Equal(population + 1, colony.Population);
		PlayerMatch.EndTurn();
		Assert.Empty(PlayerMatch.Errors);
	}

	[Fact]
	public void FleetManagementUpgradesAndScrapsShips()
	{
		Ship frigate = HomeShip("hull_frigate");
		ShipBlueprint old = frigate.blueprint;
		ShipBlueprintData design = old.GetData();
		design.name = "Frigate II";
		// the ship design screen's upgrade of the blueprint, which makes the old one obsolete
		PlayerMatch.Send(new ActionBlueprintEditor(Civ, design, ActionBlueprintEditor.EditorAction.Upgrade), () => old.IsObsolete() && old.blueprintUpgradedBy != null);
		float credits = Civ.billionCredits, cost = old.GetUpgradeCost();
		o.WriteLine("credits " + credits + " cost " + cost);
		PlayerMatch.Send(new ActionUpgradeShips(Civ, new List<int> { frigate.ID }, false), () => frigate.blueprint == old.blueprintUpgradedBy);
		Assert.Equal(credits - cost, Civ.billionCredits);

		credits = Civ.billionCredits;
		float value = frigate.blueprint.GetScrapValue();
		PlayerMatch.Send(new ActionScrapShip(Civ, frigate.GetFleet().ID, frigate.blueprint.ID, 1), () => frigate.IsDeleted());
		Assert.Equal(credits + value, Civ.billionCredits);
		Assert.Empty(PlayerMatch.Errors);
	}
}

// Orders the rules refuse, on a match of their own: each is followed by a marker action, which the server runs after it.
public class FleetAndColonyRefusalTests : IClassFixture<PlayerMatch>
{
	static MajorCivilization Civ { get { return PlayerMatch.Civ; } }

	static Colony HomeColony { get { return Civ.homePlanet.Colony; } }

	static Fleet HomeFleet { get { return Civ.fleets.First(f => f.orbiting == Civ.homePlanet); } }

	[Fact]
	public void DuplicateOrUnaffordableProductionIsRefused()
	{
		Colony colony = HomeColony;
		ColonyStructureType structure = colony.GetAvailableStructures().OrderByDescending(s => s.GetProductionCost(PlayerMatch.Universe)).First();
		PlayerMatch.Send(new QueueStructure(colony, structure), () => colony.ProductionQueue.Length == 1);
		float credits = Civ.billionCredits;
		Assert.True(colony.GetBuyingPrice(structure) > credits);

		Client.Send(new QueueStructure(colony, structure));
		Client.Send(new BuyProduction(colony));
		PlayerMatch.Send(new RepeatProduction(colony, 0, true), () => colony.ProductionQueue[0].repeat);
		Assert.Single(colony.ProductionQueue);
		Assert.False(colony.ProductionQueue[0].queueItem.IsBought);
		Assert.Equal(credits, Civ.billionCredits);
	}

	[Fact]
	public void FleetOrdersOutOfReachOrOnATakenPlanetAreRefused()
	{
		Fleet fleet = HomeFleet;
		Ship colonyShip = fleet.GetColonyShip();
		Ship scout = fleet.Ships.First(s => s.blueprint.hull.key == "hull_scout");
		Star unreachable = PlayerMatch.Universe.stars.First(s => !fleet.CanTravelTo(s, true));
		int ships = fleet.Ships.Count, colonies = Civ.colonies.Count;

		Client.Send(new ActionFleetMoveShips(fleet, unreachable, new List<ShipInfo> { new ShipInfo(scout) }, true));
		Client.Send(new ActionScrapShip(Civ, fleet.ID, scout.blueprint.ID, ships + 1));
		Client.Send(new ActionColonize(colonyShip, Civ.homePlanet));
		PlayerMatch.Send(new ActionRallyPoint(Civ.ID, Civ.homePlanet.ID, true), () => Civ.lastFleetDestination == Civ.homePlanet);

		Assert.Equal(ships, fleet.Ships.Count);
		Assert.Equal(Civ.homePlanet, scout.GetFleet().orbiting);
		Assert.False(scout.GetFleet().InTransit());
		Assert.False(colonyShip.IsDeleted());
		Assert.Equal(colonies, Civ.colonies.Count);
		Assert.All(PlayerMatch.Errors, e => Assert.Equal("invalid ship quantity to scrap", e));
	}
}
