/*
 * Decides which warships and star bases the AI civilization asks to produce on each run. On the
 * Start iteration, Run first requests a star base when the spare fleet support is high enough.
 * RefreshRequiredArmy then spreads the army's command points across the military blueprints and
 * writes the target counts to the blackboard. Colonies are visited from best to worst ship output,
 * and each picks at most one blueprint that is still short of its target. Every request is tallied
 * in RequestedArmy, so later colonies see what was already ordered this run. The bombersNeeded
 * flag, set before the colony loop, steers selection toward bombardment-capable designs.
 */
using Backend.Civilizations;
using Backend.Core;
using Backend.Fleets;
using Backend.Leaders;
using Backend.Settlements;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace AI
{
    [GameData]
    public class T_BuildArmy : Task
    {
        /// <summary>
        /// Recomputed at the start of each Run from the engage targets and read by
        /// GetSelectedDesign, so it must be set before any colony is visited.
        /// </summary>
        [NonSerialized] private bool bombersNeeded;
        /// <summary>
        /// Counts how many ships of each blueprint were requested during the current Run. It is
        /// cleared each Run and compared against the blackboard's RequiredArmy so that separate
        /// colonies do not over-order the same design.
        /// </summary>
        [NonSerialized] private Dictionary<ShipBlueprint, int> RequestedArmy;

        /// <summary>
        /// Shortfall between the firepower EnoughFirepowerForDefense aims for and the
        /// civilization's current fleet rating; a positive value means more firepower is wanted.
        /// </summary>
        private float deltaFP;

        public T_BuildArmy()
        {
            RequestedArmy = new Dictionary<ShipBlueprint, int>();
        }

        public override void OnBegin()
        {
            
        }

        #region Helper Methods

        /// <summary>
        /// Returns the highest military firepower among visible fleets owned by hostile
        /// civilizations, skipping deleted fleets and monster or Orion owners; returns 0 when no
        /// fleet qualifies.
        /// </summary>
        private float GetMostPowerfulVisibleFleet()
        {
            float firepower = 0f;
            List<Fleet> visibleFleets = planner.player.civilization.GetFleetsInVisibilityRange();
            for (int i = 0; i < visibleFleets.Count; ++i)
            {
                Fleet fleet = visibleFleets[i];
                if (fleet.IsDeleted())
                    continue;

                if (fleet.owner is MonsterCivilization || fleet.owner is OrionCivilization)
                    continue;
                
                if (!fleet.owner.IsHostileTo(planner.player.civilization))
                    continue;

                var newFirepower = FleetCombatHelper.GetFleetMilitaryFirepower(fleet);
                if (newFirepower > firepower)
                {
                    firepower = newFirepower;
                }
            }
            return firepower;
        }

        /// <summary>
        /// Rates a civilization as its fleet military rating plus the strongest single orbital
        /// defense among its settlements known to this AI; a dead civilization rates 0. Example: a
        /// fleet rating of 40 and known defenses of 5 and 12 give 52.
        /// </summary>
        private float GetMostPowerfulCivilizationTarget(Civilization c)
        {
            if (!c.IsAlive)
                return 0f;

            var targetRating = c.GetFleetMilitaryRating();
            var defRating = 0f;
            foreach(var knsd in  planner.player.civilization.GetKnownSettlements())
            {
                if (knsd.owner.ID != c.ID)
                    continue;

                var defRat = knsd.GetOrbitalDefenseRating();
                if (defRat > defRating)
                    defRating = defRat;

            }

            return targetRating + defRating;
        }

        /// <summary>
        /// The target is the largest scaled rating over the known major civilizations: hostile ones
        /// count fully and others at half, and all are scaled by 1.1 when economy awareness is
        /// above 0.5, or by 0.9 otherwise. Example: a hostile civilization rated 100 with a good
        /// economy gives 110. The larger of that target and the strongest visible hostile fleet,
        /// minus our own fleet rating, is stored in deltaFP; true means there is no shortfall.
        /// </summary>
        private bool EnoughFirepowerForDefense()
        {
            var myFirepower = GetMostPowerfulVisibleFleet();
            var targetFirepower = 0f;
            var ecoFactor = planner.player.awareness.Economy.value > 0.5f;
            var knownCivs = planner.player.civilization.GetKnownMajorCivilizations();
            
            // if economy is good, then the required FP should be a bit higher
            // than the most intimidating target
            var ecoMult = ecoFactor ? 1.1f : 0.9f;
            foreach (var target in knownCivs)
            {
                var warMult = target.IsHostileTo(planner.player.civilization) ? 1f : 0.5f;                
                var totalFP = GetMostPowerfulCivilizationTarget(target) * warMult * ecoMult;

                if(totalFP > targetFirepower)
                {
                    targetFirepower = totalFP;
                }
            }

            var maxFirepower = Mathf.Max(targetFirepower, myFirepower);
            deltaFP = maxFirepower - planner.player.civilization.GetFleetMilitaryRating();

            return deltaFP <= 0;
        }

        private bool HaveUnassignedHighPriorityTargets()
        {
            return false;
        }
        #endregion
        /// <summary>
        /// Rebuilds the blackboard's RequiredArmy from scratch on each call. Blueprints are taken
        /// in descending support cost, and each gets a weight that is linear in its support cost.
        /// armyBudgetRatio is clamped to 0.1..1: near 1 it tilts the weights toward heavy ships,
        /// near 0.1 toward light ships, and at 0.5 all weights are equal.
        /// </summary>
        private void RefreshRequiredArmy()
        {
            planner.player.blackboard.RequiredArmy.Clear();
            var bps = planner.player.fleetMan.GetBlueprintsFor(ShipUsage.Military)
                .OrderByDescending(n => n.GetSupportCost());
            // With no military blueprints the required army stays empty, so no colony later finds
            // a needed design.
            if(bps.Count() == 0)
            {
                return;
            }

            // Budget for production of armies
            float armyBudgetRatio = Mathf.Min(Mathf.Max(
                (planner.player.civilization as MajorCivilization).personality.heavyArmy + SP_GeneralStrategy.HEAVY_ARMY
                , 0.1f), 1f);

            // Points in command -> Number of ships
            float totalCp = planner.player.economyManager.GetTotalAvailableCommandPoints(EconomyManager.CommandPointDestination.Army);
            float baseDebugTotalCp = planner.player.economyManager.GetCurrentlyAvailableCommandPoints(EconomyManager.CommandPointDestination.Army);
            string debugText = "T_BuildArmy :: RefreshRequiredArmy(" + planner.player.state + ") :: " + (planner.player.civilization as MajorCivilization).Name
                + " :: CP = " + baseDebugTotalCp + " / " + totalCp + "\n";
            // Negative available command points are treated as zero, which makes every required
            // count 0.
            if (totalCp < 0)
            {
                totalCp = 0;
            }

            // Maximum Support Cost for fleets/ships available
            //  This will end up doing that many ships of that blueprint, no matter the firepower
            float maxSupportCost = bps.Max(n => n.GetSupportCost());

            // Support Cost Factor for Calculations
            float SupportCostFactor = 2 * armyBudgetRatio - 1;
            // With cost c and ratio r, a blueprint's weight is this value plus (2r − 1)(c − 1),
            // i.e. max − r(max − 1) + (2r − 1)(c − 1). At r = 1 this reduces to c; at r = 0.5
            // every blueprint gets (max + 1) / 2.
            float SupportCostMagicNumber = maxSupportCost - armyBudgetRatio * (maxSupportCost - 1);

            // Determine number of ships to be built per blueprint
            float supportCostToNumShipSum = 0;
            foreach (ShipBlueprint bp in bps)
            {
                float tempNumShips = SupportCostMagicNumber + SupportCostFactor * (bp.GetSupportCost() - 1);
                supportCostToNumShipSum += tempNumShips;
            }
            // Example with totalCp 10, r 1 and costs 3 and 1: the weights are 3 and 1, summing to
            // 4. The cost-3 blueprint gets (int)(10·3/4/3) = 2 ships, leaving 4 CP and a weight
            // sum of 1, so the cost-1 blueprint gets 4 ships. Subtracting the CP used and the
            // weight after each blueprint lets truncation leftovers flow to later blueprints.
            foreach (ShipBlueprint bp in bps)
            {
                float tempnumShips = SupportCostMagicNumber + SupportCostFactor * (bp.GetSupportCost() - 1);

                int numShips = (int)(totalCp * tempnumShips /
                    supportCostToNumShipSum / bp.GetSupportCost());
                // Empire-unique hulls are capped at one ship; the command points this cap leaves
                // unused pass on to the remaining blueprints.
                if (bp.hull.empireUnique)
                {
                    numShips = Math.Min(numShips, 1);
                }
                planner.player.blackboard.RequiredArmy.Add(bp, numShips);
                debugText += "   " + bp.GetName() + " required " + numShips + "\n";

                totalCp -= numShips * bp.GetSupportCost();
                supportCostToNumShipSum -= tempnumShips;
            }
           Client.UCPDebugLog(debugText, "T_BuildArmy");
        }

        public override void Run()
        {
            string debugText = "T_BuildArmy :: Run(" + planner.player.state + ") :: " + (planner.player.civilization as MajorCivilization).Name
                + " :: Requesting:\n";
            if (planner.player.state == Backend.AI.AIState.Start)
            {
                var myCiv = planner.player.civilization as MajorCivilization;

                // Build Star Bases
                var fleetsupport = myCiv.CalculateFleetSupport(true);
                var starbase = SerializedData<ColonyStructureType>.Get("structure_star_base");
                // attackPWR is the base fleet support plus one star base bonus per colony, minus
                // the current fleet support, floored and taken at 80 percent, then raised by 20
                // percent times the personality's militarist value. Its ratio to the current
                // support sets the priority: above 3 gives Top, above 1 gives High, anything else
                // BelowNormal. Example: base 10, 4 colonies at bonus 2 and current 6 give 9.6;
                // militarist 0.5 raises that to 10.56, a ratio of 1.76, so the priority is High.
                var attackPWR = Mathf.Floor(myCiv.CalculateBaseFleetSupport() + myCiv.Colonies.Count * starbase.fleetSupportBonus - fleetsupport) * 0.8f;
                attackPWR += myCiv.personality.militarist * 0.2f * attackPWR;
                var starbaseprio = ProductionPriority.BelowNormal;
                var architectRelation = attackPWR / fleetsupport; 
                if (architectRelation > 3f)
                {
                    starbaseprio = ProductionPriority.Top;                    
                }
                else
                {
                    if (architectRelation > 1f)
                    {
                        starbaseprio = ProductionPriority.High;                        
                    }
                }
                
                // A request is only made when another major civilization is known, the ratio
                // exceeds 0.95, and the star base is affordable.
                if (myCiv.GetKnownMajorCivilizationsCount() > 0 && architectRelation > 0.95f 
                    && planner.player.proMan.CanAfford(null, starbase) &&
                        planner.player.proMan.Request(starbase, ProductionTag.Structure, starbaseprio))
                {

                }
            }

            // The required counts must be refreshed and the per-run tally cleared before colonies
            // pick designs, because IsBlueprintNeededForEmpireArmy reads both.
            RefreshRequiredArmy();
            RequestedArmy.Clear();

            // Collect Colonies
            var settlements = new List<Colony>();
            bombersNeeded = false;            
            if (NeedBombersForEngageTargets())
            {
                bombersNeeded = true;
            }
            settlements.AddRange(planner.player.civilization.Colonies);
            // The best producers come first, so they take the limited required slots before weaker
            // colonies do.
            settlements.Sort(CompareColoniesByShipOutput);

            foreach (var colony in settlements)
            {            
                var selected_bp = GetSelectedDesign(colony);
                if (selected_bp == null)
                    continue;

                var priority = GetBlueprintPriority(selected_bp);

                // A bomber chosen while bombers are needed is raised to High, whatever the
                // blueprint's own priority.
                if (bombersNeeded && selected_bp.CanBombard(ColonyAttackType.AnyBomb))
                {
                    priority = ProductionPriority.High;
                }

                // A skipped colony adds nothing to the tally, so the blueprint stays available for
                // later colonies.
                if (!planner.player.proMan.CanEnqueue(colony, ProductionTag.WarShip, selected_bp))
                    continue;
                
                
                planner.player.proMan.Request(selected_bp, ProductionTag.WarShip, priority, colony);

                // Counting the request here lowers the remaining need seen by the next colony.
                AddBlueprintToRequestedAmount(selected_bp);
                debugText += "   " + selected_bp.GetName() + " on " + colony.ColonizedPlanet.Name + "\n";
            }

            Client.UCPDebugLog(debugText, "T_BuildArmy");
        }

        /// <summary>
        /// Orders colonies descending by production points divided by the structures' ship cost
        /// modifier. Example: 30 points with modifier 1.5 (ratio 20) ranks after 25 points with
        /// modifier 1 (ratio 25).
        /// </summary>
        public static int CompareColoniesByShipOutput(Colony a, Colony b)
        {
            var ppRatioA = a.GetProductionPoints() / a.GetStructuresShipCostModifier();
            var ppRatioB = b.GetProductionPoints() / b.GetStructuresShipCostModifier();
            if (ppRatioA > ppRatioB)
            {
                return -1;
            }
            else if (ppRatioA < ppRatioB)
            {
                return 1;
            }
            return 0;
        }

        public override void OnEnd()
        {
            
        }

        public override string ToString()
        {
            return "Build Army";
        }

        #region Airship Methods
        private int GetBlueprintRequiredAmount(ShipBlueprint bp)
        {
            int amount = 0;
            planner.player.blackboard.RequiredArmy.TryGetValue(bp, out amount);
            return amount;
        }
        private int GetBlueprintRequestedAmount(ShipBlueprint bp)
        {
            int amount = 0;
            RequestedArmy.TryGetValue(bp, out amount);
            return amount;
        }
        private void AddBlueprintToRequestedAmount(ShipBlueprint bp)
        {
            int amount = 0;
            bool has_bp = RequestedArmy.TryGetValue(bp, out amount);
            amount += 1;
            if (!has_bp)
            {
                RequestedArmy.Add(bp, amount);
            }
            else
            {
                RequestedArmy[bp] = amount;
            }
        }

        /// <summary>
        /// Counts ships with the same template across all fleets, plus one for each colony
        /// currently building this blueprint.
        /// </summary>
        private int GetBlueprintExistingAmount(ShipBlueprint bp)
        {
            var fleetCount = planner.player.civilization.fleets.SelectMany(m => m.Ships).Count(m => m.blueprint.template == bp.template);
            var buildingCount = planner.player.civilization.Colonies.Count(c => c.IsBuildingShip(bp));
            return fleetCount + buildingCount;
        }

        /// <summary>
        /// Same count as above, but the given colony's own build is left out, so it does not count
        /// against that colony's choice.
        /// </summary>
        private int GetBlueprintExistingAmountConsiderColonyInProduction(ShipBlueprint bp, Colony colony)
        {
            var fleetCount = planner.player.civilization.fleets.SelectMany(m => m.Ships).Count(m => m.blueprint.template == bp.template);
            var buildingCount = planner.player.civilization.Colonies.Count(c => c.IsBuildingShip(bp) && c != colony);
            return fleetCount + buildingCount;
        }

        /// <summary>
        /// True while existing units plus this run's requests fall short of the required count.
        /// Example: required 5, existing 2 and requested 2 gives 2 &lt; 3, so it is still needed;
        /// one more request makes it 2 &lt; 2, which is false.
        /// </summary>
        private bool IsBlueprintNeededForEmpireArmy(ShipBlueprint bp, Colony c)
        {
            var required = GetBlueprintRequiredAmount(bp);
            return GetBlueprintExistingAmountConsiderColonyInProduction(bp, c) < (required - GetBlueprintRequestedAmount(bp));
        }

        /// <summary>
        /// Returns High when the target victory is Antarans, or when there are threats, a war,
        /// target enemies or a defensive war. Otherwise it returns High when fewer than half the
        /// required count exists, and Normal in all other cases. The half uses integer division, so
        /// required 5 gives a threshold of 2.
        /// </summary>
        private ProductionPriority GetBlueprintPriority(ShipBlueprint bp)
        {
            var required = GetBlueprintRequiredAmount(bp);
            var existing = GetBlueprintExistingAmount(bp);

            // Antaran Target: High Priority
            if (planner.player.blackboard.TargetVictoryCondition == Universe.VictoryType.Antarans)
            {
                return ProductionPriority.High;
            }
            // If under attack or at war: High priority
            if (planner.player.blackboard.Threats.Count() > 0 ||
                planner.player.civilization.diplomacy.IsAtWar ||
                planner.player.blackboard.TargetEnemies.Count() > 0 ||
                planner.player.blackboard.engageStatus.ContainsValue(EngageStatus.DefensiveWar))
            {
                return ProductionPriority.High;
            }
            // If we have too few of this specific blueprint
            if (existing < (required / 4))
            {
                return ProductionPriority.High;
            }
            else if (existing < (required / 2))
            {
                return ProductionPriority.High;
            }
            return ProductionPriority.Normal;
        }

        /// <summary>
        /// True when any engage target has priority Top or above and is a bombard target; a null
        /// list gives false.
        /// </summary>
        private bool NeedBombersForEngageTargets()
        {
            var engageTargets = planner.player.blackboard.engageTargets;
            if (engageTargets == null)
            {
                return false;
            }

            foreach (var engageTarget in engageTargets)
            {
                if (engageTarget.priority >= EngagePriority.Top && engageTarget.IsBombard())
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// The first pass checks whether this colony can build any bombardment-capable military
        /// blueprint; only then are non-bombers skipped while bombers are needed, so a colony
        /// without bombers still builds something. The second pass returns the first blueprint, in
        /// the fleet manager's order, that meets all of these: the colony can build it, it is still
        /// needed, and it has a positive production ETA. It must also be affordable, or else be a
        /// bomber while bombers are needed. If none qualifies, the result is null.
        /// </summary>
        private ShipBlueprint GetSelectedDesign(Colony c)
        {
            var availableUnitsList = c.GetAvailableShips(false).Where(m => m is ShipBlueprint).Cast<ShipBlueprint>();
            var requiredUnitsImportanceList = planner.player.fleetMan.GetBlueprintsFor(ShipUsage.Military);

            bool haveSetNeedBomberSpecific = false;
            foreach (var bp in requiredUnitsImportanceList)
            {
                if (!availableUnitsList.Contains(bp))
                    continue;
                if(bp.CanBombard(ColonyAttackType.AnyBomb))
                {
                    haveSetNeedBomberSpecific = true;
                    break;
                }
            }

            foreach (var bp in requiredUnitsImportanceList)
            {
                if (!availableUnitsList.Contains(bp))
                    continue;

                if(haveSetNeedBomberSpecific && bombersNeeded && !bp.CanBombard(ColonyAttackType.AnyBomb))
                {
                    continue;
                }

                if (!IsBlueprintNeededForEmpireArmy(bp, c))
                    continue;

                if ((planner.player.proMan.CanAfford(c, bp) || (bp.CanBombard(ColonyAttackType.AnyBomb) && bombersNeeded)))
                {
                    int waittime = c.GetProductionETA(bp);
                    if (bp != null && waittime > 0)
                    {
                        return bp;
                    }
                }
            }

            return null;
        }
        #endregion

    }
}
