/*
 * Plans worker construction for an AI player: it keeps a list of worker ships (ships whose
 * blueprint can build), asks production for more when there are too few, and sends them to build
 * structures or projects on chosen nodes. Each node in the player's known empire, plus relic
 * planets when aiming at the Antaran victory, is scored by its best buildable's importance divided
 * by its remaining production cost. Nodes are handled from the highest score down, and each one
 * gets the nearest free worker whose path is free of hostile firepower. Run only acts in the Start
 * state and must call BuildWorkers before dispatching, because that call fills the workerShips
 * list that the dispatch loop reads. When warpgate defenses are enabled, Run first scraps blocking
 * structures at warpgates that the civilization would still claim without them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Backend.Core;
using Backend.Galaxy;
using Backend.Fleets;
using Backend.Civilizations;
using Backend.Settlements;
using UnityEngine;

namespace AI
{

    [GameData]
    public class T_BuildSettlements : Task
    {

        /// <summary>
        /// Assigned from the player's fleet manager and reset at the start of every Run, before any
        /// Move is issued.
        /// </summary>
        [NonSerialized]
        private FleetManager fm; // set in task execution

        // Survey related
        private enum WorkerDevelopmentType
        {
            Nothing, Starbase, Upgrade, Mine, Surveillance, Outpost,
            Harvest, Terraforming
        };

        /// <summary>
        /// Cleared and refilled by BuildWorkers on each Run; the dispatch loop in Run only draws
        /// workers from this list.
        /// </summary>
        [NonSerialized]
        private List<Ship> workerShips = new List<Ship>();

        private WorkerDevelopmentType typeOfDevelopment;

        public override string ToString()
        {
            return "Build Settlements";
        }

        /// <summary>
        /// Returns the first ship in the fleet whose blueprint can build, or null if none can;
        /// BuildWorkers uses the same CanBuild test.
        /// </summary>
        public Ship GetWorkerShip(Fleet f)
        {
            foreach (var s in f.Ships)
            {
                if (s.blueprint.CanBuild())
                    return s;
            }
            return null;
        }

        /// <summary>
        /// Score = importance / remaining cost. For example, a colony project (importance 60)
        /// costing 300 gives 0.2; if 100 points are already stored toward that same buildable here,
        /// the cost drops to 200 and the score rises to 0.3. Nodes held by another owner score 0.
        /// </summary>
        private float EvaluateBuildablePriorityInNode(IBuildable buildable, NavigationNode node)
        {
            // We don't build settlements in systems we are not claiming.
            if (node.GetSettlement() != null && node.GetSettlement().Owner != planner.player.civilization)
                return 0f;

            // Stays 0 for any identifier not matched below, so such buildables never make a node
            // eligible.
            var importance = 0.0f;


            
            // Checked first, so with the Antaran victory target the relic lab's 100 wins over
            // every other branch.
            if (planner.player.blackboard.TargetVictoryCondition == Universe.VictoryType.Antarans && buildable.GetIdentifierAsString() == AntaranCivilization.RELIC_RESEARCH_LAB)
            {
                importance = 100f;
            }
            else if (buildable is ColonyProject)
            {
                // We want to end up settling colonies
                importance = 60f;
            }
            else if (buildable.GetIdentifierAsString() == "structure_jump_gate_orbital")
            {
                // We want to have wormhole connections to everywhere we are settling, this encourages expansion.
                // However, we only want to do this close to home, we want to keep the infrastructure near to us.

                if (node.GetStar().Childs.Any(m => m.HasJumpGate() && m.JumpGateOwner() == planner.player.civilization))
                {
                    // No point to building a jump gate if one already exists.
                    importance = 0.0f;
                }
                else if (node.GetStar().Childs.Any((m) => m != node && m.GetSettlement() != null && m.GetSettlement() is NodeDevelopment && ((NodeDevelopment)m.GetSettlement()).structureInProgress != null && ((NodeDevelopment)m.GetSettlement()).structureInProgress.Buildable.GetIdentifierAsString() == "structure_jump_gate_orbital"))
                {
                    // No point in having N wormhole gates to a sector while only 1 is enough.
                    importance = 0.0f;
                }
                else
                {
                    // Reached only when no child of the star has our own jump gate and no other
                    // child is already building one.
                    importance = 5.0f;
                }
            }
            else if (buildable.GetIdentifierAsString() == "structure_asteroid_mine")
            {
                // Scales with the personality's industrialist value; for example, 0.5 gives 5.
                importance = 10.0f * ((MajorCivilization)planner.player.civilization).personality.industrialist;
            }
            else if (buildable.GetIdentifierAsString() == "structure_asteroid_laboratory")
            {
                // Same scheme as the mine, driven by the technologist value instead.
                importance = 10.0f * ((MajorCivilization)planner.player.civilization).personality.technologist;
            }
            else if (buildable.GetIdentifierAsString() == "structure_superscalar_gas_harvester")
            {
                importance = 5.0f;
            }
            else if (buildable.GetIdentifierAsString() == "structure_military_outpost" || buildable.GetIdentifierAsString() == "structure_advanced_military_outpost")
            {
                // De-prioritize those outsides expansion efforts. That's not the main way to expand.
                if (node.GetStar().ClaimedBy(planner.player.civilization))
                {
                    // If we want to upgrade the outpost, this ought to be pushing today, as we want those sectors to be high strategic importante.
                    if (buildable.GetIdentifierAsString() == "structure_advanced_military_outpost" && node.GetSettlement() != null)
                    {

                        // Inside our own claim, the advanced outpost counts only as an upgrade: 60
                        // when a basic outpost already stands here, otherwise 0.
                        if (node.GetSettlement().structures.Any((m) => m.GetIdentifierAsString() == "structure_military_outpost"))
                        {
                            importance = 60f;
                        }
                        else
                        {
                            importance = 0f;
                        }
                    }
                    else
                    {
                        importance = 0.0f;
                    }
                }
                else
                {
                    // Stays true only if every connected star has us among its major civilizations
                    // and no other; a node with no connections is therefore a leaf.
                    var isLeaf = true;
                    foreach (var nearbyStar in node.GetInterstellarConnections())
                    {
                        var anyOfMine = nearbyStar.GetMajorCivilizations().Any((m) => m == planner.player.civilization);
                        var anyOfOther = nearbyStar.GetMajorCivilizations().Any((m) => m != planner.player.civilization);
                        if (!anyOfMine || anyOfOther)
                        {
                            isLeaf = false;
                        }
                    }

                    if (isLeaf)
                    {
                        importance = 0.0f; // Dont have outposts in leaf sectors. We claim them with military patrols.
                    }
                    else
                    {
                        // The neighbouring star with the highest otherDynamicFP for us serves as
                        // the reference for the firepower difference.
                        var targetStar = node.GetConnectedStars().OrderByDescending((s) => s.aiStar.ByCiv(planner.player.civilization).otherDynamicFP).FirstOrDefault();

                        if (planner.player.civilization.GetWarFrontsCount() > 0)
                        {
                            // Difference clamped at 0 and its bonus capped at 10. Example: 4500
                            // hostile at the target and 500 here gives 4000, so 60 + 4 = 64.
                            var fpDiff = Mathf.Max(targetStar.aiStar.ByCiv(planner.player.civilization).hostilesDynamicFP - node.GetStar().aiStar.ByCiv(planner.player.civilization).hostilesDynamicFP, 0.0f);
                            // We need to expand strategically close to the warfronts.
                            importance = 60.0f + Mathf.Min(fpDiff / 1000.0f, 10.0f); // No more than 70, that will be over other constructions
                        }
                        else
                        {
                            // Peacetime base of 10; a difference of 25000 gives min(25, 10) = 10,
                            // so 20.
                            var fpDiff = Mathf.Max(targetStar.aiStar.ByCiv(planner.player.civilization).otherDynamicFP - node.GetStar().aiStar.ByCiv(planner.player.civilization).otherDynamicFP, 0.0f);
                            importance = 10.0f + Mathf.Min(fpDiff / 1000.0f, 10.0f);
                        }
                        // Adds 20 to the result of either the war or the peace branch.
                        if (buildable.GetIdentifierAsString() == "structure_advanced_military_outpost")
                        {
                            importance += 20.0f;
                        }
                    }
                }
            }
            else if (buildable.GetIdentifierAsString() == "structure_surveilliance_system")
            {
                // Surveillance never adds importance, so it cannot make a node eligible.
                importance = 0.0f;
            }
            else
            {
                // Unrecognized buildables are logged and keep importance 0.
                Debug.LogError("T_BuildSettlement.EvaluateBuildablePriorityInNode: Buildable " + buildable.GetIdentifierAsString() + " not recognized.");
            }            

            // Penalize if we're expending a lot of bc on this buildable.
            var civ = this.planner.player.civilization;
            var bcCost = buildable.GetProductionCost(civ.universe);

            // Only when our own development here is currently building this exact buildable does
            // its stored progress lower the cost, which favors finishing work already started.
            if (node.GetSettlement() != null &&
                node.GetSettlement().Owner == this.planner.player.civilization &&
                node.GetSettlement() is NodeDevelopment && ((NodeDevelopment)node.GetSettlement()).structureInProgress != null && ((NodeDevelopment)node.GetSettlement()).structureInProgress.Buildable == buildable)
            {
                bcCost -= ((NodeDevelopment)node.GetSettlement()).accumStructureProductionPoints;
            }
            
            return importance / bcCost;
        }

        /// <summary>
        /// Collects known structures that need a worker and are compatible with the node for this
        /// civilization, then known projects that need a worker and are compatible with the node.
        /// </summary>
        private List<IBuildable> GetAvailableBuildablesForNode(NavigationNode node)
        {
            List<IBuildable> buildablesAvailable = new List<IBuildable>();
            buildablesAvailable.AddRange(planner.player.civilization.knownStructures.Where((m) => m.requiresWorker && m.IsCompatible(node, this.planner.player.civilization)).Cast<IBuildable>());
            buildablesAvailable.AddRange(planner.player.civilization.knownProjects.Where((m) => m.requiresWorker && m.IsCompatible(node)).Cast<IBuildable>());
            return buildablesAvailable;
        }

        /// <summary>
        /// A node is worth as much as its best buildable, and worth 0 when nothing can be built
        /// there.
        /// </summary>
        private float EvaluateNavigationNodePriority(NavigationNode node)
        {
            var availableBuildables = GetAvailableBuildablesForNode(node);
            if (availableBuildables.Count > 0)
            {
                return availableBuildables.Max((m) => EvaluateBuildablePriorityInNode(m, node));
            }
            return 0.0f;
        }

        private IEnumerable<NavigationNode> GetEligibleNavigationNodes()
        {

            // Starts from the child nodes of every star in the player's empire awareness.
            List<NavigationNode> nodes = planner.player.awareness.empire.SelectMany((m) => m.Childs).ToList();

            if (planner.player.blackboard.TargetVictoryCondition == Universe.VictoryType.Antarans)
            {
                // Relic planets are added only while relic research is below the required amount,
                // and only if they are unsettled or settled by us.
                if (((MajorCivilization)this.planner.player.civilization).GetTotalAntaranRelicProgress() < AntaranCivilization.RELICS_TO_BE_RESEARCHED)
                {
                    nodes.AddRange(planner.player.civilization.GetKnownPlanets().Where((m) => m.Biome.key == AntaranCivilization.RELIC_BIOME && (m.KnownSettlement == null || m.KnownSettlement.owner == planner.player.civilization)).Select((m) => m.NodeBase));
                }

            }

            // Drops nodes scoring 0 or less and sorts the rest best first; each node is scored
            // once for the filter and again for the sort.
            return nodes.Where((m) => EvaluateNavigationNodePriority(m) > 0.0f).OrderByDescending((m) => EvaluateNavigationNodePriority(m)).ToList();
        }

        public override void Run()
        {
            
            if (planner.player.state != Backend.AI.AIState.Start)
                return;

            // The fleet manager is reset before any worker is moved in this run.
            fm = planner.player.fleetMan;
            fm.Reset();

            if (this.planner.player.bNewWarpgateDefenses && this.planner.player.state == Backend.AI.AIState.Start)
            {
                // Runs before worker dispatch, so scrap orders are sent first.
                this.EliminateUselessSettlements();
            }

            // Must run before the dispatch loop, since it fills workerShips.
            BuildWorkers();

            if (workerShips.Count == 0)
            {
                return;
            }

            // Keeps each worker assigned to at most one node per run.
            List<Ship> selectedShips = new List<Ship>(); //this will prevent dupes

            foreach(var target in GetEligibleNavigationNodes())
            {
                var availableBuildables = GetAvailableBuildablesForNode(target);
                if (availableBuildables.Count == 0)
                    continue;

                // Picks the highest-scoring buildable for the node, which means the node's
                // buildables are scored again here.
                var buildable = availableBuildables.OrderByDescending((m) => EvaluateBuildablePriorityInNode(m,target)).FirstOrDefault();

                // Null if nothing is available.
                if (buildable == null)
                    continue;

                // Skip structures that are already built here.
                if (buildable is ColonyStructureType && target.GetSettlement() != null && target.GetSettlement().structures.Contains(buildable as ColonyStructureType))
                {
                    // Skips the node when the best choice is a structure the settlement already
                    // has; the next-best buildable is not tried.
                    continue;
                }

                // Unassigned workers, nearest first by predicted arrival time.
                var freeWorkers = workerShips.Except(selectedShips).OrderBy((m) => m.GetFleet().AI_GetPredictedETAToNode(target, false));

                foreach (Ship worker in freeWorkers)
                {
                    // Workers whose route meets hostile firepower are passed over, and the
                    // next-nearest worker is tried.
                    if (planner.player.awareness.GetPathHostileFirepower(worker.GetFleet(), target) > 0.0f)
                        continue;

                    
                    // Detect uncommon usecase: another survey worker is already queued to build something here.
                    var nodeDevelopment = target.GetSettlement() as NodeDevelopment;
                    // Leaves a development to the ship already working on it; only that same ship
                    // may be reassigned there.
                    if (nodeDevelopment != null && nodeDevelopment.workingShip != null && nodeDevelopment.workingShip.ID != worker.ID)
                        continue;

                    // The worker is marked as taken once the move is issued, even if no build
                    // action follows in this run.
                    fm.Move(new ShipList(worker), target, MoveType.Build, MoveFlags.None, SelectFlags.None, EngageType.None);
                    selectedShips.Add(worker);
                    
                    // The build is ordered only when the worker is already orbiting the target and
                    // can move; otherwise the move brings it there, and a later run sends the
                    // build.
                    if (worker.GetFleet().orbiting == target)
                    {
                        if (worker.CanMove())
                        {
                            this.planner.player.Send(new ActionWorkerBuild(worker, target, buildable.GetIdentifierAsString()));
                        }
                    }
                    // One worker per node; further nodes take the workers that remain.
                    break;
                }
            }
        }
        
        /// <summary>
        /// Keeps structures that need a worker, can block and can defend, pairs each with the first
        /// non-obsolete base blueprint of the same ship template, and returns the one with the
        /// highest total attack damage. If none pair up, LastOrDefault yields a default pair and
        /// its key is null.
        /// </summary>
        private IBuildable GetBestStarbaseToBuild()
        {

            var availableBuildables = planner.player.civilization.knownStructures.Where((s) => s.requiresWorker && s.canBlock && s.CanDefend()).ToList();
            
            Dictionary<IBuildable, ShipBlueprint> blueprintDict = new Dictionary<IBuildable, ShipBlueprint>();
            foreach (var buildable in availableBuildables)
            {
                var cst = buildable;
                // Only the first non-obsolete base blueprint matching the structure's ship
                // template is kept. Structures with no matching blueprint are skipped.
                var blueprint = planner.player.civilization.availableBaseBlueprints.Where((b) => !b.IsObsolete() && b.template.key == cst.shipTemplate.key).FirstOrDefault();
                if (blueprint != null)
                    blueprintDict.Add(buildable, blueprint);
            }

            // Pick the starbase with the highest attack damage.
            var lastBuildable = blueprintDict.OrderBy((key) => key.Value.GetTotalAttackDamage()).LastOrDefault().Key;

            return lastBuildable;
        }


        /// <summary>
        /// Returns the first non-obsolete known blueprint that can build, so the order of
        /// knownBlueprints decides which one is used; returns null if none qualifies.
        /// </summary>
        private ShipBlueprint GetWorkerBlueprint()
        {
            foreach (var b in planner.player.civilization.knownBlueprints)
            {
                if (b.IsObsolete())
                    continue;

                if (b.CanBuild())
                    return b;
            }
            return null;
        }

        private void BuildWorkers()
        {

            // Without a worker blueprint the method stops here, before the worker list is rebuilt
            // or any production request is made.
            var BWend = GetWorkerBlueprint();
            if (BWend == null)
                return;

            var nSystems = this.planner.player.awareness.empire.Count;
            // One worker per three systems in integer division, at least one: 7 systems gives 2,
            // and 2 systems gives 1.
            var op_workersWanted = Mathf.Max(1, nSystems / 3);

            planner.player.blackboard.WorkersWanted = op_workersWanted;

            // Rebuilds the list from every live fleet, skipping deleted fleets and deleted ships.
            workerShips.Clear();
            foreach (Fleet fleet in planner.player.civilization.fleets)
            {
                if (fleet.IsDeleted())
                    continue;

                foreach (Ship ship in fleet.Ships)
                {
                    if (ship.IsDeleted())
                        continue;

                    if (ship.blueprint.CanBuild())
						workerShips.Add(ship);
                }
            }

            // Request more blueprints, starting at highest priority, lowering it as more blueprints are built.
            int nWorkers = workerShips.Count;
            // With 4 workers wanted: 0 workers gives High, 1 to 2 give Normal, and 3 gives
            // BelowNormal.
            if (nWorkers < op_workersWanted)
            {
                ProductionPriority priorityof = ProductionPriority.BelowNormal;
                if (nWorkers == 0)
                    priorityof = ProductionPriority.High;
                else if (nWorkers <= op_workersWanted/2)
                    priorityof = ProductionPriority.Normal;

                // Any ongoing war lowers the request to BelowNormal, overriding High as well.
                if (planner.player.civilization.GetCivilizationsAtWarWith().Count > 0)
                {
                    priorityof = ProductionPriority.BelowNormal; // We need military ships!
                }

                // At most one worker is requested per run, however large the shortfall.
                planner.player.proMan.Request(BWend, ProductionTag.Factories, priorityof);
            }
        }

        /// <summary>
        /// For each warpgate development with a blocking structure in a claimed star, briefly
        /// removes the blocker and its territory claim, rebuilds territory and checks whether the
        /// star is still claimed. It then puts the blocker back and restores the saved territory;
        /// if the claim held without the blocker, it scraps the development's first structure.
        /// </summary>
        private void EliminateUselessSettlements()
        {
            var civ = this.planner.player.civilization;
            var universe = civ.universe;
            // Iterates over a copy of the claimed stars, since territory is rebuilt inside the
            // loop.
            var claimedSectors = new List<Star>(civ.claimedStars);
            foreach (Star star in claimedSectors)
            {
                foreach (var gate in star.GetWarpgates())
                {
                    var settlement = gate.GetSettlement() as NodeDevelopment;
                    if (settlement == null || !settlement.HaveBlockingStructure())
                        continue;

                    // what we try to do: check if we had a warpgate whose claim was not due to the our occupation, but only due to the blocker presence.
                    // So we temporarily remove blockers and outpost claiming and see if its claimed or not by us. If not, we scrap it.
                    var originalBlockClaim = settlement.Placement.blockerClaimsTerritory;
                    var originalBlocker = settlement.Placement.Blocker;
                    settlement.Placement.blockerClaimsTerritory = false;
                    settlement.Placement.UnsafeSetBlocker(null);
                    // Territory must be saved before it is rebuilt, so that RestoreTerritory can
                    // bring back the real map once the blocker is reinstated.
                    universe.spatialData.SaveTerritory(universe);
                    universe.spatialData.BuildTerritory(universe);
                    // Holds whether the star is still claimed with the blocker and its claim
                    // removed.
                    var claimBefore = star.ClaimedBy(civ);

                    settlement.Placement.blockerClaimsTerritory = originalBlockClaim;
                    settlement.Placement.UnsafeSetBlocker(originalBlocker);
                    // Restored only after the blocker settings are put back, leaving territory
                    // exactly as it was before the check.
                    universe.spatialData.RestoreTerritory(universe);

                    // A claim that holds without the blocker sends the scrap order.
                    if (claimBefore)
                    {
                        planner.player.Send(new ScrapStructure(settlement, settlement.GetStructures().FirstOrDefault()));
                        Backend.Core.Client.Log("Scraped "+settlement.ToString()+" from " + gate.Name);
                    }

                }
            }
        }
    }
}
