using System;
using System.Collections.Generic;
using System.Linq;
using System.Diagnostics;
using Backend.Civilizations;
using Backend.Core;
using Backend.Fleets;
using Backend.Galaxy;
using Backend.Settlements;


namespace AI
{
[GameData]
public partial class FleetManager
{
	public AIPlayer player;
	public Dictionary<NavigationNode, float>		firepowerByNode = new Dictionary<NavigationNode, float>();
	public Dictionary<NavigationNode, float>		hostilesByNode = new Dictionary<NavigationNode, float>();
	public Dictionary<NavigationNode, float>		deltaHostilesByNode = new Dictionary<NavigationNode, float>();
	public Dictionary<NavigationNode, ShipList>		shipsByNode = new Dictionary<NavigationNode, ShipList>();
	public Dictionary<Backend.Galaxy.Star, ShipList>		shipsByStar = new Dictionary<Backend.Galaxy.Star, ShipList>();
	public Dictionary<NavigationNode, ShipList>		shipsByDestination = new Dictionary<NavigationNode, ShipList>();
	private Dictionary<MoveType, int>				priorities;

	// Cache with: Fleet -> destination node -> eta value
	[NonSerialized] private Dictionary<Backend.Fleets.Fleet, Dictionary<NavigationNode, int>> ETACache =
		new Dictionary<Backend.Fleets.Fleet, Dictionary<NavigationNode, int>>();

	public FleetManager()
	{
	}

	public FleetManager(AIPlayer player)
	{
		this.player = player;

		// Initialize priorities
		InitializeMoveCommandPriorities();
	}


	// **********************************
	// Sorting
	// **********************************

	private void SortCheapest(ref List<ShipBlueprint> list)
	{
		list.Sort(delegate(ShipBlueprint b1, ShipBlueprint b2)
		{
			float p1 = b1.GetProductionCost(player.civilization.universe);
			float p2 = b2.GetProductionCost(player.civilization.universe);

			if (p1 < p2)
			{
				return -1;
			}
			else if (p1 > p2)
			{
				return 1;
			}
			return 0;
		});
	}

	private void SortByFirepower(ref List<ShipBlueprint> list)
	{
		list.Sort(delegate(ShipBlueprint b1, ShipBlueprint b2)
		          {
			          float fp1 = b1.GetTotalAttackDamage();
			          float fp2 = b2.GetTotalAttackDamage();

			          if (fp1 > fp2)
			          {
				          return -1;
			          }
			          else if (fp1 < fp2)
			          {
				          return 1;
			          }
			          return 0;
		          });
	}

	// *** Get blueprints for ***
	public List<ShipBlueprint> GetBlueprintsFor(ShipUsage usage)
	{
		List<ShipBlueprint> meta = new List<ShipBlueprint>();

		switch (usage)
		{
			case ShipUsage.Exploration:
				// Do not filter by obsoletion
				meta.AddRange(player.civilization.knownBlueprints);

				// Sort cheapest
				SortCheapest(ref meta);
				break;

			case ShipUsage.Colonization:
				foreach (ShipBlueprint blueprint in player.civilization.knownBlueprints)
				{
					// Can't build obsolete outposts
					if (blueprint.IsObsolete())
					{
						continue;
					}

					if (!blueprint.CanColonize())
					{
						continue;
					}

					meta.Add(blueprint);
				}

				// Sort cheapest
				SortCheapest(ref meta);
				break;

			case ShipUsage.Military:
				foreach (ShipBlueprint blueprint in player.civilization.knownBlueprints)
				{
					// No point in building obsolete warships
					if (blueprint.IsObsolete())
					{
						continue;
					}

					if (!blueprint.CanAttack())
					{
						continue;
					}

					meta.Add(blueprint);
				}

				// Sort - first bombards, then by firepower
				meta = meta.OrderByDescending(m => m.CanBombard(Backend.Fleets.ColonyAttackType.AnyBomb))
				           .ThenByDescending(m => m.GetTotalAttackDamage()).ToList();
				break;

			case ShipUsage.Invade:
				foreach (ShipBlueprint blueprint in player.civilization.knownBlueprints)
				{
					// Can't build obsolete transports
					if (blueprint.IsObsolete())
					{
						continue;
					}

					if (!blueprint.CanInvade())
					{
						continue;
					}

					meta.Add(blueprint);
				}

				// Sort cheapest
				SortCheapest(ref meta);
				break;
		}

		return meta;
	}


	// **********************************
	// Update
	// **********************************

	public void PreUpdate()
	{
		Stopwatch timingHandler = Client.UCPStartTimer();

		// Initialize ship data
		InitializeAIShips();

		// Acquire Node -> Ships mapping data.
		AcquireShipsByNode();

		// Acquire Destination -> Ships mapping data.
		AcquireShipsByDestination();

		// Build the Firepower map for our ships
		firepowerByNode.Clear();
		// Our own firepower is computed only where we have ships or a settlement.
		// GetFirepowerAtNode returns the cached value when one exists, so this map must be cleared
		// first.
		foreach (NavigationNode node in shipsByNode.Keys)
		{
			if (!firepowerByNode.ContainsKey(node))
			{
				// Must run after AcquireShipsByNode, because GetFirepowerAtNode reads shipsByNode.
				firepowerByNode[node] = GetFirepowerAtNode(node);
			}
		}

		// Build the Firepower map for settlements
		foreach (KnownSettlementData tmpSettlement in player.civilization.GetKnownSettlements())
		{
			if (tmpSettlement.owner != this.player.civilization)
			{
				continue;
			}
			NavigationNode node = tmpSettlement.knownNode.NodeBase;
			if (!firepowerByNode.ContainsKey(node))
			{
				firepowerByNode[node] = GetFirepowerAtNode(node);
			}
		}

		// Build the Firepower map for the enemies
		RefreshHostilesFirepowerMap();

		// Clear ETA cache
		if (player.state == Backend.AI.AIState.Start)
		{
			ETACache.Clear();
		}

		Client.UCPEndTimer(timingHandler, "FleetManager::PreUpdate()::" + player.civilization.Name, "BasicTimings");
	}

	public void Update()
	{
		Stopwatch timingHandler = Client.UCPStartTimer();

		// Apply moves
		ApplyMoves();

		// Apply blockades
		RunGuard();
		Client.UCPEndTimer(timingHandler, "FleetManager::Update()::" + player.civilization.Name, "BasicTimings");
	}

	public void Finish()
	{
		// Squash move commands but preserve stealls
		int thisTurn = player.civilization.universe.turn;
		foreach (Fleet tmpFleet in player.civilization.fleets)
		{
			if (tmpFleet.IsDeleted() || tmpFleet.orbiting == null)
			{
				continue;
			}

			foreach (Ship tmpShip in tmpFleet.Ships)
			{
				if (tmpShip.IsDeleted())
				{
					continue;
				}

				if (tmpShip.aiship == null)
				{
					continue;
				}

				Move lastCommand = tmpShip.aiship.lastMoveCommand;
				// Only destinations that came from this turn's command survive; older ones are
				// dropped so the next turn does not count ships as still heading somewhere.
				if (lastCommand == null || lastCommand.turn < thisTurn)
				{
					tmpShip.aiship.destination = null;
				}
			}
		}
	}


	// **********************************
	// Build Node -> Ships mapping data
	// **********************************

	private void AcquireShipsByNode()
	{
		shipsByNode.Clear();
		shipsByStar.Clear();

		foreach (Fleet tmpFleet in player.civilization.fleets)
		{
			// Only look for fleets in orbit
			if (tmpFleet.IsDeleted() || tmpFleet.orbiting == null)
			{
				continue;
			}

			NavigationNode node = tmpFleet.orbiting;

			// Skip anomalies : they can contain a mix of wierds ships code (more than one AI owner ship)
			if (node is Anomaly)
			{
				continue;
			}

			// Create list for node
			ShipList list;
			if (!shipsByNode.TryGetValue(node, out list))
			{
				list = new ShipList();
				shipsByNode.Add(node, list);
			}

			// The whole fleet's ships are added; CleanUpAndSort below trims the lists.
			list.Add(tmpFleet.Ships);

			// Create list for star
			Backend.Galaxy.Star star = node.GetStar();
			if (star != null)
			{
				ShipList allShips;
				if (!shipsByStar.TryGetValue(star, out allShips))
				{
					allShips = new ShipList();
					shipsByStar.Add(star, allShips);
				}

				allShips.Add(tmpFleet.Ships);
			}
		}

		// Sort and trim ships by node
		foreach (ShipList tmpShipList in shipsByNode.Values)
		{
			tmpShipList.CleanUpAndSort();
		}

		// Sort and trim ships by star
		foreach (ShipList tmpShipList in shipsByStar.Values)
		{
			tmpShipList.CleanUpAndSort();
		}
	}


	// **********************************
	// Build Destination -> Ships mapping data
	// **********************************

	private void AcquireShipsByDestination()
	{
		shipsByDestination.Clear();

		foreach (Fleet tmpFleet in player.civilization.fleets)
		{
			if (tmpFleet.IsDeleted())
			{
				continue;
			}

			foreach (Ship tmpShip in tmpFleet.Ships)
			{
				// Dereferences aiship without a null check; this depends on InitializeAIShips
				// running first in PreUpdate.
				if (tmpShip.IsDeleted() || tmpShip.aiship.destination == null)
				{
					continue;
				}

				NavigationNode node = tmpShip.aiship.destination;

				// Create list for destination
				ShipList list;
				if (!shipsByDestination.TryGetValue(node, out list))
				{
					list = new ShipList();
					shipsByDestination.Add(node, list);
				}

				list.Add(tmpShip);
			}
		}

		// Sort and trim ships by node
		foreach (ShipList tmpShipList in shipsByDestination.Values)
		{
			tmpShipList.CleanUpAndSort();
		}
	}


	// **********************************
	// AI Ships
	// **********************************

	public void InitializeMoveCommandPriorities()
	{
		// This dict links move commands to priorities, lower priorities take precedence
		// Military ships cannot have a higher priority than their state dictates

		priorities = new Dictionary<MoveType, int>();

		// Lower numbers win. CanMove refuses a new command when the current command's number is
		// higher than the new one's, so a retreat (10) always outranks an invasion (41).
		priorities[MoveType.Retreat]                 = 10;
		priorities[MoveType.MilitaryRetreat]         = 14;
		priorities[MoveType.Cover]                   = 15;
		priorities[MoveType.Join]                    = 16;
		priorities[MoveType.Explore]                 = 20;
		priorities[MoveType.ExplorePriorityNodes]    = 21;
		priorities[MoveType.VisitAnomaly]            = 27;
		priorities[MoveType.ExploreMilitary]         = 28;
		priorities[MoveType.MoveToProtect]           = 29;

		// Blockade, Bombard and both Engage types share 34, so any of them can replace another.
		priorities[MoveType.Blockade]                = 34;
		priorities[MoveType.Bombard]                 = 34;
		priorities[MoveType.EngageOffensive]         = 34;

		priorities[MoveType.Gather]                  = 36;
		priorities[MoveType.BombardPriority]         = 37;
		priorities[MoveType.Regroup]                 = 40;
		priorities[MoveType.Invade]                  = 41;

		priorities[MoveType.EngageDefensive]         = 34;

		priorities[MoveType.Migrate]                 = 30;
		priorities[MoveType.Colonize]                = 31;
		priorities[MoveType.Build]                   = 32;
		priorities[MoveType.Assist]                  = 33;
	}

	public void InitializeAIShips()
	{
		foreach (Fleet tmpFleet in player.civilization.fleets)
		{
			if (tmpFleet.IsDeleted())
			{
				continue;
			}

			// Initialize all fleets
			foreach (Ship tmpShip in tmpFleet.Ships)
			{
				if (tmpShip.IsDeleted())
				{
					continue;
				}
				if (tmpShip.aiship == null)
				{
					tmpShip.aiship = new AIShip(tmpShip);
				}

				tmpShip.aiship.Reset();
			}
		}
	}

	public void Reset()
	{
		foreach (Backend.Fleets.Fleet tmpFleet in player.civilization.fleets)
		{
			foreach (Ship tmpShip in tmpFleet.Ships)
			{
				if (tmpShip.aiship == null)
				{
					tmpShip.aiship = new AIShip(tmpShip);
				}

				tmpShip.aiship.Reset();
			}
		}
	}

	// Firepower map for enemies
	private void RefreshHostilesFirepowerMap()
	{
		hostilesByNode.Clear();
		// Build firepower for hostile fleets
		foreach (Fleet tmpFleet in player.civilization.universe.Fleets)
		{
			if (tmpFleet.IsDeleted())
			{
				continue;
			}

			if (!tmpFleet.owner.IsHostileTo(this.player.civilization))
			{
				continue;
			}

			// Hostile fleets are placed at their predicted position, not where they are now;
			// fleets at stars we never explored are ignored.
			NavigationNode node = tmpFleet.PredictedPosition;
			if (node == null)
			{
				continue;
			}

			Backend.Galaxy.Star star = node.GetStar();
			if (star == null)
			{
				continue;
			}

			if (!star.WasExploredBy(this.player.civilization))
			{
				continue;
			}

			if (!hostilesByNode.ContainsKey(node))
			{
				hostilesByNode[node] = GetHostileFirepowerAtNode(node);
			}
		}

		// Build firepower for hostile settlements
		foreach (KnownSettlementData tmpSettlement in player.civilization.GetKnownSettlements())
		{
			if (tmpSettlement.owner == null ||
			    !tmpSettlement.owner.IsAlive ||
			    !tmpSettlement.owner.IsHostileTo(this.player.civilization))
			{
				continue;
			}

			NavigationNode node = tmpSettlement.knownNode.NodeBase;

			Backend.Galaxy.Star star = node.GetStar();
			if (star == null)
			{
				continue;
			}

			if (!star.WasExploredBy(this.player.civilization))
			{
				continue;
			}

			if (!hostilesByNode.ContainsKey(node))
			{
				hostilesByNode[node] = GetHostileFirepowerAtNode(node);
			}
		}


		// Build hostilesFPDeltaMap

		deltaHostilesByNode.Clear();
		foreach (NavigationNode node in hostilesByNode.Keys)
		{
			float x = GetPredictedDeltaFirepower(node);
			if (x > 0)
			{
				deltaHostilesByNode.Add(node, x);
			}
		}
	}

	internal void RequestAssistance(float hostilesFP, NavigationNode orbiting, bool bHighPriority = false)
	{
		if (orbiting == null)
		{
			return;
		}

		int bestETA = int.MaxValue;
		ShipList assistanceShips = null;

		SelectFlags selectFlags = SelectFlags.EngageShips;
		if (!bHighPriority)
		{
			selectFlags |= SelectFlags.OffensiveOnly;
		}

		foreach (Fleet tmpFleet in player.civilization.fleets)
		{
			// Deleted?
			if (tmpFleet.IsDeleted())
			{
				continue;
			}

			// Do not move fleets which are in our back
			Backend.Galaxy.Star star = tmpFleet.PredictedPosition.GetStar();
			if (star == null || !player.awareness.extendedEmpire.Contains(star))
			{
				continue;
			}

			// Military fleet
			float fp = FleetCombatHelper.GetFleetMilitaryFirepower(tmpFleet);
			// Only fleets that can match the hostiles alone are considered; several weaker fleets
			// are never combined here.
			if (fp < hostilesFP)
			{
				continue;
			}

			// Select valid ships
			ShipList candidates = GetSelectedShips(tmpFleet.Ships, MoveType.Assist, selectFlags, true);
			if (candidates == null)
			{
				continue;
			}

			// Check ETA
			int eta = GetCachedETA(tmpFleet, orbiting);
			// Ties keep the first fleet found. Fleets with a negative ETA (no route) are skipped.
			if (eta >= 0 && eta < bestETA)
			{
				bestETA = eta;
				assistanceShips = candidates;
			}
		}

		if (assistanceShips != null)
		{
			// Send at most about twice the hostile firepower. Example: hostiles at 40 keep roughly
			// 80 firepower of ships and leave the rest free.
			assistanceShips = assistanceShips.Trim(hostilesFP * 2);
			Move(assistanceShips, orbiting, MoveType.Assist);
		}
	}


	// **********************************
	// Actions
	// **********************************

	// Can move?
	public bool CanMove(Ship s, MoveType type)
	{
		// If we've moved or it's colonization, nope
		if (s.aiship.HasMoved())
		{
			return false;
		}

		// New move is of an inferior type and can be overwritten
		if (s.aiship.moveCommand != null && s.aiship.moveCommand.priority > priorities[type])
		{
			return false;
		}

		return true;
	}

	public bool IsLocationSafe(NavigationNode location, bool bConsiderOurStaticFP)
	{
		// No danger? Move on
		float hostileFirepower = player.awareness.GetPredictedHostileFirepower(location, false);
		// Exactly zero means no known threat; any positive amount needs a firepower comparison.
		if (hostileFirepower == 0f)
		{
			return true;
		}

		// Calculate defensive value
		float ourFP = 0f;
		if (bConsiderOurStaticFP)
		{
			ourFP = GetFirepowerAtNode(location);
		}
		else
		{
			List<Fleet> fleetList = location.GetOrbitingFleets(this.player.civilization);
			if (fleetList.Count > 0)
			{
				ourFP = FleetCombatHelper.GetFleetsMilitaryFirepower(fleetList);
			}
		}

		return ourFP >= hostileFirepower;
	}

	public bool IsSafeToTravel(float sourceFirepower, NavigationNode origin, NavigationNode destination)
	{
		// Sanity
		if (origin == null)
		{
			return true;
		}

		// We're travelling "locally" OR
		// We will stay
		if (origin == destination)
		{
			return IsLocationSafe(origin, true);
		}

		// Same star?
		bool isLocalDestination = destination.GetStar() == origin.GetStar();

		// Save firepower where we are
		float OLD_hostileFirepower = player.awareness.GetPredictedHostileFirepower(origin, false);
		float OLD_ourFirepower = GetFirepowerAtNode(origin);
		float OLD_delta = OLD_hostileFirepower - OLD_ourFirepower;

		// Save firepower where we're going
		float NEW_hostileFirepower = player.awareness.GetPredictedHostileFirepower(destination, false);
		float NEW_ourFirepower = GetFirepowerAtNode(destination) + sourceFirepower;
		float NEW_delta = NEW_hostileFirepower - NEW_ourFirepower;

		// Hostiles Firepower difference
		float delta = GetHostileFirepowerAtNode(destination) - GetHostileFirepowerAtNode(origin);

		// Early return from star
		if (!isLocalDestination)
		{
			// Fleets orbiting the origin
			List<Fleet> ourShips = origin.AI_GetOrbitingHostileFleets(this.player.civilization);

			// Our departing fleets will effectively clear the node -> safe trip just this time (to include all fleets in one move)
			if (FleetCombatHelper.GetFleetsMilitaryFirepower(ourShips, true) <= NEW_ourFirepower)
			{
				return true;
			}
		}

		// We're trying to feed the enemy?
		if (NEW_delta > 0 && (NEW_delta > OLD_delta || delta > 0))
		{
			return false;
		}

		return true;
	}

	// Get hostile firepower at node
	public float GetHostileFirepowerAtNode(NavigationNode node)
	{
		// Uses the per-turn map when it holds the node; otherwise it counts only visible fleets
		// plus the known hostile settlement's defense.
		if (hostilesByNode.ContainsKey(node))
		{
			return hostilesByNode[node];
		}

		float hostileFirepower = FleetCombatHelper.GetFleetsMilitaryFirepower(node.GetVisibleHostileFleets(player.civilization));

		// Add (estimated) firepower of our local known enemy settlement
		KnownNodeData knownNodeData = player.civilization.GetKnownNode(node.ID);
		if (knownNodeData != null && knownNodeData.KnownSettlement != null)
		{
			Civilization settlementOwner = knownNodeData.KnownSettlement.Owner;
			if (settlementOwner != null && settlementOwner.IsAlive && settlementOwner.IsHostileTo(player.civilization))
			{
				hostileFirepower += knownNodeData.KnownSettlement.GetOrbitalDefenseRating();
			}
		}

		return hostileFirepower;
	}

	private float GetPredictedDeltaFirepower(NavigationNode node)
	{
		float hostileFirepower;
		if (!hostilesByNode.TryGetValue(node, out hostileFirepower))
		{
			hostileFirepower = 0f;
		}
		if (hostileFirepower <= 0)
		{
			return 0;
		}

		float ourFirepower;
		if (!firepowerByNode.TryGetValue(node, out ourFirepower))
		{
			ourFirepower = 0;
		}

		ShipList departingShips;
		if (!shipsByDestination.TryGetValue(node, out departingShips))
		{
			departingShips = new ShipList();
		}
		float departingFirepower = FleetCombatHelper.GetShipMilitaryFirepower(departingShips.ships);

		// Positive means hostiles outweigh our ships there plus the ships already ordered there.
		// Example: 50 - (20 + 10) = 20.
		return hostileFirepower - (ourFirepower + departingFirepower);
	}

	// Get firepower at node
	public float GetFirepowerAtNode(NavigationNode node)
	{
		// The cache is filled before GetFirepowerAtNode is called on a node for the second time
		// this turn; callers before PreUpdate get a fresh sum.
		if (firepowerByNode.ContainsKey(node))
		{
			return firepowerByNode[node];
		}

		float ourFirepower = 0f;

		// Add orbiting fleets
		ShipList floatingShips;
		if (shipsByNode.TryGetValue(node, out floatingShips))
		{
			ourFirepower += FleetCombatHelper.GetShipMilitaryFirepower(floatingShips.ships);
		}

		// Add Orbital Defense for my Settlement, if any
		Settlement mySettlement = node.GetSettlementFrom(this.player.civilization);
		if (mySettlement != null)
		{
			ourFirepower += mySettlement.GetOrbitalDefenseRating();
		}

		return ourFirepower;
	}

	public float GetOwnFirepowerAtNode(NavigationNode node)
	{
		if (!shipsByNode.ContainsKey(node))
		{
			return 0;
		}

		// Get ships at node
		ShipList ourShips = shipsByNode[node];
		if (!ourShips.IsValid())
		{
			return 0;
		}

		// Select ships able to invade garrisons. This loosely implies 1) Light ground warfare capability 2) Weapons 3) Not shields
		ShipList cleanList = GetSelectedShips(ourShips, MoveType.Invade, SelectFlags.EngageShips | SelectFlags.OffensiveOnly);
		if (cleanList == null)
		{
			return 0;
		}

		return FleetCombatHelper.GetShipMilitaryFirepower(cleanList.ships);
	}

	// Attempt to put together position guard
	public bool MoveToDefend(ShipList inputShipList, NavigationNode destination, MoveType type, EngageType engageType)
	{
		if (inputShipList == null || inputShipList.ships.Count == 0)
		{
			return false;
		}

		bool tmpbMiscError = false;
		List<ShipList> candidates = inputShipList.SplitByFleet();
		foreach (ShipList tmpSubShiplist in candidates)
		{
			// The fleet containing the current puppet
			Fleet tmpFleet = tmpSubShiplist.GetFleet();

			MoveFlags flags = MoveFlags.None;
			// Within one star the known-data path and the safety check apply. Moving between stars
			// skips self-preservation, because the enemy maps are rebuilt each turn.
			if (tmpFleet.orbiting != null && destination != null && tmpFleet.orbiting.GetStar() == destination.GetStar())
			{
				flags = MoveFlags.UseKnownData;
			}
			else
			{
				// Enemy nodes maps are reset each turn, cannot use them for intra-turn estimates
				flags = MoveFlags.IgnoreSelfPreservation;
			}

			NavigationNode nextNode;
			if (destination == tmpFleet.orbiting)
			{
				nextNode = destination;
			}
			else
			{
				// Cannot travel here
				if (!tmpFleet.AI_CanTravelTo(destination))
				{
					tmpbMiscError = true;
					continue;
				}

				// Find path
				bool bUseKnownData = (flags == MoveFlags.UseKnownData);
				List<NavigationNode> path = tmpFleet.PlotPath(destination, false, false, bUseKnownData);
				// A usable path includes the start node, so fewer than two nodes means there is no
				// next step.
				if (path.Count < 2)
				{
					tmpbMiscError = true;
					continue;
				}
				// Only the first hop is stored as nextNode; ApplyMoves sends the fleet there and
				// later turns go on toward the destination.
				nextNode = path[1];
			}

			if (flags != MoveFlags.IgnoreSelfPreservation && !this.IsSafeToTravel(tmpSubShiplist.GetFP(), tmpFleet.orbiting, nextNode))
			{
				tmpbMiscError = true;
				continue;
			}

			// Create move command
			Move move = new Move(type, priorities[type], destination, nextNode, player.civilization.universe.turn, engageType);

			// Set Move Command for all our ships
			foreach (Ship tmpShip in tmpSubShiplist.ships)
			{
				tmpShip.aiship.SetMoveCommand(move);
			}
		}

		// The return is false if any fleet was left behind, even when other fleets got commands.
		return (!tmpbMiscError);
	}


	// **********************************
	// Ships selection
	// **********************************

	// Select valid ships from a ShipList
	public ShipList GetSelectedShips(ShipList input, MoveType command, SelectFlags flags, bool bIgnoreCanMove = false)
	{
		return GetSelectedShips(input.ships, command, flags, bIgnoreCanMove);
	}

	// Select valid ships from a ShipList
	public ShipList GetSelectedShips(List<Ship> input, MoveType command, SelectFlags flags, bool bIgnoreCanMove = false)
	{
		ShipList selected = new ShipList();
		foreach (Ship ship in input)
		{
			if (SelectShip(ship, command, flags, bIgnoreCanMove))
			{
				selected.Add(ship);
			}
		}

		// Returns null instead of an empty list, so callers test for null.
		if (selected.ships.Count == 0)
		{
			return null;
		}

		return selected;
	}

	// Individual ship select tunnel
	public bool SelectShip(Ship ship, MoveType command, SelectFlags flags, bool bIgnoreCanMove = false)
	{
		// We cannot use invalid ships
		if (!ship.IsValid())
		{
			return false;
		}

		// Can't move? No spiky execution
		if (!bIgnoreCanMove && !CanMove(ship, command))
		{
			return false;
		}

		// No flag
		if (flags == SelectFlags.None)
		{
			return true;
		}

		// Already moving?
		bool onlyMovable = (flags & SelectFlags.OnlyMovable) != 0;
		if (onlyMovable)
		{
			if (ship.CheckStatus(FleetStatus.AlreadyMoved))
			{
				return false;
			}
		}

		// Filter by state
		bool isDefensive = (flags & SelectFlags.DefensiveOnly) != 0;
		// Defensive and offensive filters are opposite tests on the same state flag; setting both
		// rejects every ship.
		bool isOffensive = (flags & SelectFlags.OffensiveOnly) != 0;
		bool yesItIs = ship.aiship.HasState(AIShip.State.Defensive);
		if (isDefensive && !yesItIs)
		{
			return false;
		}
		if (isOffensive && yesItIs)
		{
			return false;
		}

		ShipBlueprint blueprint = ship.blueprint;

		// Do not accept workers if required
		if ((flags & SelectFlags.IgnoreWorkers) != 0 && blueprint.CanBuild())
		{
			return false;
		}

		// Colony ship selector
		if ((flags & SelectFlags.ColonyShips) != 0 && blueprint.CanColonize())
		{
			return true;
		}

		// Military ships selector
		if ((flags & SelectFlags.EngageShips) != 0 && blueprint.CanAttack())
		{
			return true;
		}

		// Civilian ship selector
		if ((flags & SelectFlags.CivilianOnly) != 0 &&
		    !blueprint.CanAttack() && !blueprint.CanBombard(ColonyAttackType.AnyBomb) && !blueprint.CanInvade())
		{
			return true;
		}

		// Bombarding ship selector
		if ((flags & SelectFlags.Bombard) != 0 && blueprint.CanBombard(ColonyAttackType.AnyBomb))
		{
			return true;
		}

		// Invasion ship selector
		if ((flags & SelectFlags.Invade) != 0 && blueprint.CanInvade())
		{
			return true;
		}

		// No selection? No go
		return false;
	}



	// **********************************
	// Move resolution
	// **********************************

	public void ApplyMoves()
	{
		// Clone fleets to have a fixed iterator in the event of [Technology.ScrapShip] deleting more than one ship in a combat/colony.
		List<Fleet> tmpFleetListData = new List<Fleet>(player.civilization.fleets);

		foreach (Fleet tmpFleet in tmpFleetListData)
		{
			if (tmpFleet.IsDeleted())
			{
				continue;
			}

			// Groups by node
			Dictionary<NavigationNode, ShipList> nodesToShipListDict = new Dictionary<NavigationNode, ShipList>();

			// Generate a list of nodes and assign ships to each node
			foreach (Ship ship in tmpFleet.Ships)
			{
				if ((ship == null) || ship.IsDeleted())
				{
					continue;
				}

				// We know where **to** we must move, but we need extra data on where to GO
				if (ship.aiship.moveCommand == null)
				{
					continue;
				}
				NavigationNode nextNode = ship.aiship.moveCommand.nextNode;

				// Store destination
				ship.aiship.destination = ship.aiship.moveCommand.destination;

				// We cannot have destinations if the ship is not moving or will do it
				if (ship.CheckStatus(FleetStatus.AlreadyMoved | FleetStatus.RequestSent))
				{
					continue;
				}

				ShipList list;
				if (!nodesToShipListDict.TryGetValue(nextNode, out list))
				{
					list = new ShipList();
					nodesToShipListDict.Add(nextNode, list);
				}

				list.Add(ship);
			}

			// Squash move commands but preserve history
			foreach (Ship tmpShip in tmpFleet.Ships)
			{
				if (tmpShip.aiship.moveCommand != null)
				{
					tmpShip.aiship.lastMoveCommand = tmpShip.aiship.moveCommand;
				}

				tmpShip.aiship.moveCommand = null;
			}

			// Move ships to each node
			foreach (KeyValuePair<NavigationNode, ShipList> pair in nodesToShipListDict)
			{
				NavigationNode destinationNode = pair.Key;
				ShipList shipList = pair.Value;

				// Can't move to the same location
				if (tmpFleet.orbiting == null || tmpFleet.orbiting == destinationNode)
				{
					continue;
				}

				List<int> shipIds = shipList.GetShipIDs();

				// Move ships
				player.Send(new ActionFleetMoveShips(tmpFleet, destinationNode, shipIds));

				// We need to recalculate ETA -> now
				ETACache.Remove(tmpFleet);
			}
		}
	}

	// Apply blockades with influence
	private void RunGuard()
	{
		// Guard and blockade moves should only occur in the first iteration of the turn
		if (player.state != Backend.AI.AIState.Start)
		{
			return;
		}

		// Clone fleets to have a fixed iterator in the event of [Technology.ScrapShip] deleting more than one ship in a combat/colony.
		List<Fleet> tmpFleetListData = new List<Fleet>(player.civilization.fleets);

		foreach (Fleet tmpFleet in tmpFleetListData)
		{
			// Deleted?
			if (tmpFleet.IsDeleted())
			{
				continue;
			}

			// In orbit
			if (tmpFleet.orbiting == null)
			{
				continue;
			}

			// Planet
			Backend.Galaxy.Planet tmpPlanet = tmpFleet.orbiting as Backend.Galaxy.Planet;
			if (tmpPlanet == null)
			{
				continue;
			}

			// With a colony
			if (!tmpPlanet.HasColony())
			{
				continue;
			}

			// Non-null, and foreign
			Colony tmpColony = tmpPlanet.Colony;
			if (tmpColony == null || tmpColony.Owner == null || tmpColony.Owner == player.civilization)
			{
				continue;
			}

			// Do we want this?
			if (!player.awareness.ShouldApplyBlockade(tmpColony.Owner))
			{
				continue;
			}

			// Somebody has to do it
			if (tmpColony.blockader != null)
			{
				continue;
			}

			// Fleet is no good
			if (!tmpFleet.HasMilitaryShips())
			{
				continue;
			}

			// Colony is too strong, no go
			if (!tmpColony.CanBeBlockaded(player.civilization))
			{
				continue;
			}

			// Is there a Hold War Declaration?
			if (tmpColony.Owner is Backend.Civilizations.MajorCivilization && player.civilization.GetRelationshipWith(tmpColony.Owner).AttackImpliesWarDeclaration(tmpColony) && player.blackboard.HoldWarDeclaration.Contains(tmpColony.Owner as Backend.Civilizations.MajorCivilization))
			{
				Client.Log("Blockade was halted because of Hold War Declaration against " + tmpColony.Owner);
				continue;
			}

			// Move and blockade
			player.Send(new ActionBlockNode(tmpFleet, true));
		}
	}





	// Get the predicted fleet moving towards the puppet's target
	public Backend.Fleets.Fleet GetFleetMappedToEngageTarget(NavigationNode engagePosition, EngageType engageType)
	{
		foreach (Backend.Fleets.Fleet fleet in player.civilization.fleets)
		{
			if (fleet.IsDeleted())
			{
				continue;
			}

			// Look at ships inside
			foreach (Backend.Fleets.Ship ship in fleet.Ships)
			{
				if (ship.aiship == null)
				{
					continue;
				}

				Move lastMove = ship.aiship.lastMoveCommand;
				if (lastMove == null)
				{
					continue;
				}

				// Match
				if (ship.aiship.destination == engagePosition &&
				    lastMove.destination == engagePosition &&
				    lastMove.engageType == engageType)
				{
					return fleet;
				}
			}
		}

		// No fleet found
		return null;
	}


    // **********************************
    // Cache ETA methods
    // **********************************

	public int GetCachedETA(Backend.Fleets.Fleet f, NavigationNode destination, bool bUseKnownData = false)
	{
		int eta;
		Dictionary<NavigationNode, int> etas;
		// Per fleet, per destination memo. Entries are removed only when the fleet is sent a move
		// in ApplyMoves, or all at once in PreUpdate in the first iteration of the turn. Between those,
		// stale values can be returned.
		if (ETACache.TryGetValue(f, out etas))
		{
			if ( etas.TryGetValue(destination, out eta) )
			{
				return eta;
			}

			// No known destination
			eta = f.AI_GetPredictedETAToNode(destination, bUseKnownData);
			// A negative ETA (no route) is cached too, so an unreachable destination is not
			// recalculated on later calls.
			etas.Add(destination, eta);
		}
		else
		{
			// New fleet
			eta = f.AI_GetPredictedETAToNode(destination, bUseKnownData);
			etas = new Dictionary<NavigationNode, int>();
			etas.Add(destination, eta);
			ETACache.Add(f, etas);
		}

		return eta;
	}





    // Functions for the generalized task assignment problem

    private static bool FindBestFast(float[,] grid, out int bestX, out int bestY, bool[] assignedX, bool[] assignedY)
    {
        // Start below any possible cell value; every allowed cell is at least 1, so the first open
        // non-zero cell always wins the first comparison.
        float best = -1;
        bestX = -1;
        bestY = -1;
        bool foundAny = false;

        int cols = grid.GetLength(1);
        for (int y = 0; y < cols; ++y)
        {
            if (assignedY[y]) continue;

            int rows = grid.GetLength(0);
            for (int x = 0; x < rows; ++x)
            {
                if (assignedX[x]) continue;

                float val = grid[x, y];
                // Zero marks a forbidden or unreachable pair and must never be chosen.
                if (val == 0) continue;

                if (val > best)
                {
                    best = val;
                    bestX = x;
                    bestY = y;
                    foundAny = true;
                }
            }
        }

        return foundAny;
    }

    // Returns the best entry in the grid, with the colSum and rowSum vectors
    private static bool FindBest(float[,] grid, out int bestX, out int bestY, bool[] assignedX, bool[] assignedY, float[] colSum, float[] rowSum, float total)
    {
        int rows = grid.GetLength(0);
        int cols = grid.GetLength(1);

        float best = -1;
        float bestSum = 0;
        bestX = -1;
        bestY = -1;
        bool foundAny = false;

        for (int y = 0; y < cols; ++y)
        {
            if (assignedY[y]) continue;

            for (int x = 0; x < rows; ++x)
            {
                if (assignedX[x]) continue;

                float val = grid[x, y];
                if (val == 0) continue;

                if (val > best)
                {
                    best = val;
                    bestX = x;
                    bestY = y;
                    foundAny = true;

                    // Tie-break score: the total of still-open cells minus this cell's row and
                    // column, i.e. what stays assignable if this pair is taken. Example: total 20,
                    // rowSum 6, colSum 5, val 3 leaves 20 - (6 + 5 - 3) = 12.
                    bestSum = total - (rowSum[y] + colSum[x] - val);
                }
                else if (val == best)
                {
                    float newBestSum = total - (rowSum[y] + colSum[x] - val);
                    if (newBestSum > bestSum)
                    {
                        best = val;
                        bestX = x;
                        bestY = y;
                        foundAny = true;

                        bestSum = newBestSum;
                    }
                }
            }
        }

        return foundAny;
    }

    private static void CalculateSums(float[,] grid, bool[] assignedX, bool[] assignedY, float[] colSum, float[] rowSum, out float total)
    {
        int rows = grid.GetLength(0);   // Width
        int cols = grid.GetLength(1);   // Height

        total = 0;

        // Zero initialize
        for (int x = 0; x < rows; ++x)
            colSum[x] = 0;

        for (int y = 0; y < cols; ++y)
            rowSum[y] = 0;

        // Calculate
        for (int y = 0; y < cols; ++y)
        {
            if (assignedY[y]) continue;

            for (int x = 0; x < rows; ++x)
            {
                if (assignedX[x]) continue;

                float grade = grid[x, y];
                // Cells that are zero or negative are left out of the sums, which matches FindBest
                // skipping zero cells.
                if (grade <= 0) continue;

                total += grade;
                colSum[x] += grade;
                rowSum[y] += grade;
            }
        }
    }

    /// <summary>
    /// Lets AssignTasksStatic take its ETA source from outside the class, so it runs without a
    /// FleetManager or its cache.
    /// </summary>
    public delegate int GetCachedETADelegate(Fleet f, NavigationNode destination, bool bUseKnownData);

    // Returns a list containing our threats assigned to each destination with order rearranged appropriately
    // Warning: sets the assigned score of engage targets
    public List<Assignment> AssignTasks(List<ShipList> shipLists,
                                        List<Destination> destinations,
                                        bool bUseKnownData = false,
                                        bool bAssignIdle = false)
    {
        string strDebug = "T_Engage::FleetManager::AssignTasks:: shipLists = ";

        List <Assignment> output = new List<Assignment>();
        List<Destination> assignedDestinations = new List<Destination>();
        // Rows index ship lists (x) and columns index destinations (y); grid[x, y] is the value of
        // sending ship list x to destination y, and zero means the pair is not allowed.
        float[,] grid = new float[shipLists.Count, destinations.Count];
        bool[] assignedX = new bool[shipLists.Count];
        bool[] assignedY = new bool[destinations.Count];

        strDebug = strDebug + shipLists.Count.ToString();
        strDebug = strDebug + " destinations = " + destinations.Count.ToString();

        strDebug = strDebug + "\n**** Scores:\n";

        for (int i = 0; i < shipLists.Count; ++i)
        {
            ShipList shipList = shipLists[i];
            strDebug = strDebug + " shipList[" + i.ToString() + "] " + shipList.ships.Count.ToString();

            strDebug = strDebug + "\n";
            for (int j = 0; j < destinations.Count; ++j)
            {
                Destination destination = destinations[j];

                // Are we allowed to use this shipList for this target?
                if (destination.acceptList != null && !destination.acceptList.Contains(shipList))
                {
                    grid[i, j] = 0;
                }
                else
                {
        			int ETA = GetCachedETA(shipList.GetFleet(), destination.node, bUseKnownData);
                    // A negative ETA means no route; the cell is left at zero so FindBest and
                    // CalculateSums skip it.
                    if (ETA < 0)
                    {
                        grid[i, j] = 0;
                    }
                    else
                    {
                        // Allows to reach its destination even with 0 movement
                        if (ETA >= 1 && shipList.GetFleet().CanMoveAll())
                        {
                            ETA--;
                        }

                        // Let it be 1 + S / ETA
                        float value = 1 + destination.score*(1.0f / (ETA + 1));
                        grid[i, j] = value;

                        if (Client.isUCPLogOn())
                        {
                            strDebug = strDebug + destination.node.ToStringShort() + "; GetCachedETA -> " + ETA.ToString() + "; Value -> " + value.ToString() + "\n";
                        }
                    }
                }
            }
        }

        int width = grid.GetLength(0);   // Width
        int height = grid.GetLength(1);   // Height
        
        float[] colSum = new float[width];
        float[] rowSum = new float[height];
        float sum;

        CalculateSums(grid, assignedX, assignedY, colSum, rowSum, out sum);

        int bestX, bestY;

        strDebug = strDebug + "**** Assigned:\n";

        // Greedy matching: each pass takes the best open cell, so every ship list gets at most one
        // destination and every destination at most one ship list. The loop stops when no open
        // cell is above zero.
        while (FindBest(grid, out bestX, out bestY, assignedX, assignedY, colSum, rowSum, sum))
        {
            float val = grid[bestX, bestY];

            // Assigned Score
            EngageTarget eT = destinations[bestY].context as EngageTarget;
            if (eT != null)
            {
                // Records the winning cell value on the target; this is the side effect named in
                // the method's warning.
                eT.assignedScore = val;

                if (Client.isUCPLogOn())
                {
                    strDebug = strDebug + eT.ToString() + "\n";
                }
            }

            // Assign
            output.Add(new Assignment(shipLists[bestX], destinations[bestY].node, destinations[bestY].context));
            assignedDestinations.Add(destinations[bestY]);

            // Mask
            assignedX[bestX] = true;
            assignedY[bestY] = true;

            // Update sum
            sum -= (colSum[bestX] + rowSum[bestY]) - val;

            // Update vectors
            for (int x = 0; x < width; ++x)
            {
                // Only still-open ship lists keep a meaningful column sum; the chosen column is
                // zeroed just below instead.
                if (!assignedX[x])
                    colSum[x] -= grid[x, bestY];
            }
            for (int y = 0; y < height; ++y)
            {
                if (!assignedY[y])
                    rowSum[y] -= grid[bestX, y];
            }
            // The chosen row and column are zeroed last, because the loops above skip them as
            // already assigned.
            colSum[bestX] = 0;
            rowSum[bestY] = 0;
        }

        for (int i = 0; i < shipLists.Count; ++i)
        {
            strDebug = strDebug + " shipList[" + i.ToString();

            if (assignedX[i])
            {
                strDebug = strDebug + "]:true";
            }
            else
            {
                strDebug = strDebug + "]:false ";
                // Unmatched ship lists are all sent to the first destination that was assigned, on
                // top of the ship list already given it.
                if (bAssignIdle)
                {
                    if (assignedDestinations.Count != 0)
                    {
                        int j = 0;

                        output.Add(new Assignment(shipLists[i], assignedDestinations[j].node, assignedDestinations[j].context));

                        // Logs the context when it is an EngageTarget; any other context adds
                        // nothing to the log.
                        strDebug = strDebug + (assignedDestinations[j].context as EngageTarget);
                    }
                }
            }

            strDebug = strDebug + " " + shipLists[i].ToString();

            strDebug = strDebug + "\n";
        }
        Client.UCPDebugLog(strDebug, "T_Engage");

        return output;
    }
    
    /// <summary>
    /// This is a static method in order to be called upon AssignTasks from the UnitTest class.
    /// </summary>
    public static List<Assignment> AssignTasksStatic(List<ShipList> shipLists,
                                        List<Destination> destinations,
                                        bool bUseKnownData,
                                        GetCachedETADelegate GetCachedETAFunction)
    { 
        List <Assignment> output = new List<Assignment>();
        float[,] grid = new float[shipLists.Count, destinations.Count];
        bool[] assignedX = new bool[shipLists.Count];
        bool[] assignedY = new bool[destinations.Count];

        for (int i = 0; i < shipLists.Count; ++i)
        {
            ShipList shipList = shipLists[i];

            for (int j = 0; j < destinations.Count; ++j)
            {
                Destination destination = destinations[j];

                // Are we allowed to use this shipList for this target?
                if (destination.acceptList != null && !destination.acceptList.Contains(shipList))
                {
                    grid[i, j] = 0;
                }
                else
                {
                    // Unlike AssignTasks, this version does not take one turn off the ETA for
                    // fleets that can move all ships, so both can score the same input
                    // differently.
                    int ETA = GetCachedETAFunction.Invoke(shipList.GetFleet(), destination.node, bUseKnownData);
                    if (ETA < 0)
                    {
                        grid[i, j] = 0;
                    }
                    else
                    {
                        // Let it be 1 + S / ETA
                        float value = 1 + destination.score*(1.0f / (ETA + 1));
                        grid[i, j] = value;
                    }
                }
            }
        }

        int width = grid.GetLength(0);   // Width
        int height = grid.GetLength(1);   // Height
        
        float[] colSum = new float[width];
        float[] rowSum = new float[height];
        float sum;

        CalculateSums(grid, assignedX, assignedY, colSum, rowSum, out sum);

        int bestX, bestY;
        while (FindBest(grid, out bestX, out bestY, assignedX, assignedY, colSum, rowSum, sum))
        {
            // Assign
            output.Add(new Assignment(shipLists[bestX], destinations[bestY].node, destinations[bestY].context));

            // Mask
            assignedX[bestX] = true;
            assignedY[bestY] = true;

            // Update sum
            float val = grid[bestX, bestY];
            sum -= (colSum[bestX] + rowSum[bestY]) - val;

            // Update vectors
            for (int x = 0; x < width; ++x)
            {
                if (!assignedX[x])
                    colSum[x] -= grid[x, bestY];
            }
            for (int y = 0; y < height; ++y)
            {
                if (!assignedY[y])
                    rowSum[y] -= grid[bestX, y];
            }
            colSum[bestX] = 0;
            rowSum[bestY] = 0;
        }
        
        return output;
    }
}
}
