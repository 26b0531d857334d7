/*
 * Plans production for one AI player's civilization and applies the plan by sending commands
 * through the player. During the Start state, other AI code calls Request. Request lowers
 * priorities in wartime, checks command-point and per-colony rules, and stores each accepted
 * request per colony, keeping one per item identifier; every outcome also goes to requestHistory.
 * Update then rates the stored requests, gives each colony its best affordable one, may buy it,
 * sets unassigned colonies to trade goods, and assigns citizen roles. PreUpdate must run first
 * each turn, since it clears the stored requests on Start and recomputes the reserves.
 * OnProductionFinished counts finished work against the empire and colony budgets, and
 * CheckBudgetCycle resets those counts.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Backend;
using Backend.Civilizations;
using Backend.Core;
using Backend.Fleets;
using Backend.Galaxy;
using Backend.RandomEvents;
using Backend.Settlements;
using UnityEngine;
using Debug = UnityEngine.Debug;

namespace AI
{
    /// <summary>
    /// Holds the AI's production state for one player: empire and colony budgets, pending requests,
    /// request history and the request each colony is building.
    /// </summary>
    [GameData]
    public class ProductionManager
    {
        /// <summary>
        /// Added into creditsReserveDynamic by PreUpdate on every turn.
        /// </summary>
        [NonSerialized] public const float SHIPS_UPGRADE_RESERVE = 500;

        /// <summary>
        /// Population/MaxPopulation ratio at or below which a colony may not take a colony-ship
        /// request. It is scaled by (1 - expansionist), so expansionist 0.5 gives 0.55 * 0.5 =
        /// 0.275.
        /// </summary>
        private const float COLONY_POPULATION_THRESHOLD_FOR_MIGRATION = 0.55f;
        /// <summary>
        /// Fixed ratio used instead of the scaled one for Top priority colony-ship requests, so
        /// those are refused only at or below 30% occupancy.
        /// </summary>
        private const float COLONY_POPULATION_THRESHOLD_FOR_MIGRATION_TOP = 0.3f;
        /// <summary>
        /// Added to TaxBalanceReserve in PreUpdate to form TotalBalanceReserve.
        /// </summary>
        public float BALANCE_RESERVE;
        /// <summary>
        /// Recomputed in PreUpdate as CREDITS_RESERVE + research points + SHIPS_UPGRADE_RESERVE;
        /// with 40 research points that is 25 + 40 + 500 = 565.
        /// </summary>
        public float creditsReserveDynamic;
        /// <summary>
        /// Empire-wide limit and used count per ProductionTag. Used counts go up only for
        /// non-Structure tags, in OnProductionFinished.
        /// </summary>
        public ProductionBudget budget = new ProductionBudget();
        /// <summary>
        /// Budget per colony ID. Entries are created by ApplyBudget or SetColonyBudget, never in
        /// OnProductionFinished, which indexes this dictionary directly.
        /// </summary>
        public Dictionary<int, ProductionBudget> colonyBudget = new Dictionary<int, ProductionBudget>();
        public AIPlayer player;

        /// <summary>
        /// Accepted requests per colony ID. They are cleared at the start of each turn, so only the
        /// current turn's planning is kept.
        /// </summary>
        public Dictionary<int, ColonyRequests> requests = new Dictionary<int, ColonyRequests>();

        /// <summary>
        /// Latest outcome of every Request call, keyed by colony ID, or by 0 when no colony was
        /// ever set. Each list holds one entry per item identifier, and the newest replaces the
        /// older one.
        /// </summary>
        public Dictionary<int, List<ProductionRequest>> requestHistory =
            new Dictionary<int, List<ProductionRequest>>();

        /// <summary>
        /// Request each colony is building. A null value marks a colony set to idle trade goods or
        /// to pollution cleanup, and OnProductionFinished then logs a warning and counts nothing.
        /// </summary>
        public Dictionary<int, ProductionRequest> inProgress = new Dictionary<int, ProductionRequest>();
        /// <summary>
        /// When filterItem is set, GetPredictedUpkeep skips that item in the colony given by
        /// filterColony. filterColony is read whenever filterItem is non-null, so the two must be
        /// set together.
        /// </summary>
        [NonSerialized] private IBuildable filterItem;
        [NonSerialized] private Colony filterColony;
        public float TaxBalanceReserve;
        /// <summary>
        /// Sum of BALANCE_RESERVE and TaxBalanceReserve, subtracted from the stable balance in
        /// GetPredictedStableBalance.
        /// </summary>
        public float TotalBalanceReserve;
        public float savingsBalanceReserve;
        public bool TaxUpdated;
        public static float CREDITS_RESERVE = 25;
        /// <summary>
        /// Maximum production ETA in turns that AllowProductionInColony accepts, except for Top and
        /// Trivial requests, which are exempt.
        /// </summary>
        private static int globalETALimit = 100;
        /// <summary>
        /// Occupancy below which GetProductionTypeRating falls through to its low-population
        /// weighting instead of the even split.
        /// </summary>
        private static float THRESHOLD_FOR_RESEARCH = 0.8f;

        // We should clean up when the pollution percentage reaches this percentage
        public float pollutionPerToStartCleaningUp = 0.7f;

        // We shouldn't clean up pollution for a world with less than this amount of pollution
        public float minPollution = 70;

        // Keep cleaning up pollution while the world's pollution percentage is above this percentage
        public float pollutionPerThreshold = 0.75f;

        /// <summary>
        /// Leaves player null. Almost every other member dereferences player, so it must be
        /// assigned before use.
        /// </summary>
        public ProductionManager()
        {
        }

        public ProductionManager(AIPlayer player)
        {
            this.player = player;
            // Arguments follow SetBudget's order: one warship, two colony ships, one structure,
            // one exploration, no invasion and no factories.
            budget.SetLimits(1, 2, 1, 1, 0, 0);
            budget.ClearUsed();
        }


        public static int GlobalETALimit
        {
            get { return globalETALimit; }
        }

        /// <summary>
        /// Sets the empire limits and then copies them into every colony's budget, creating any
        /// budgets that are missing. Used counts are left as they were.
        /// </summary>
        public void SetBudget(int warship, int colonyship, int structure, int exploration, int invasion, int factories)
        {
            budget.SetLimits(warship, colonyship, structure, exploration, invasion, factories);
            ApplyBudget();
        }

        /// <summary>
        ///     Perform operations on production on beginning of turn
        /// </summary>
        public void PreUpdate()
        {
            Stopwatch watch = Client.UCPStartTimer();
            // Requests are rebuilt in the first iteration of each turn, so stale ones
            // do not carry over.
            if (player.state == Backend.AI.AIState.Start)
            {
                requests.Clear();
                requestHistory.Clear();
            }

            // Runs before the reserves are computed so that budget counts are reset first when
            // nothing non-structural is still pending.
            CheckBudgetCycle();
            TotalBalanceReserve = BALANCE_RESERVE + TaxBalanceReserve;
            float researchPoints = player.civilization.CalculateResearchPoints();
            // Research points are added to the reserve, so the credit floor grows as research
            // output grows.
            creditsReserveDynamic = CREDITS_RESERVE + researchPoints+SHIPS_UPGRADE_RESERVE;
            Client.UCPEndTimer(watch, "ProductionManager::PreUpdate()::" + (player.civilization.Name), "BasicTimings");
        }

        /// <summary>
        ///     Perform operations on production worked in middle or turn
        /// </summary>
        public void Update()
        {
            Stopwatch watch = Client.UCPStartTimer();
            // Production is planned only in the first iteration of the turn, which matches the check in Request.
            if (player.state != Backend.AI.AIState.Start) return;

            // Requests are executed before focus is set, so SetColonyFocus sees whatever
            // production each colony reports after the queue commands have been sent.
            ProcessAllRequests();

            foreach (Colony c in player.civilization.Colonies)
            {
                // Auto cleanup is turned on above 20% pollution and off at or below it. A command
                // is sent only when the colony's flag differs from that result.
                bool autoCleanup = c.ColonizedPlanet.GetPollutionPercentage() > 0.2f;
                if(c.isAutoCleanup != autoCleanup)
                    player.Send(new ActionAutoCleanup(c, autoCleanup));
                c.GetProductionPoints();
                // Runs for every colony in the list, including those skipped by
                // ProcessAllRequests.
                SetColonyFocus(c);
            }

            Client.UCPEndTimer(watch, "ProductionManager::Update()::" + (player.civilization.Name), "BasicTimings");
        }

        /// <summary>
        ///     Finish operations in production at end of turn
        /// </summary>
        public void Finish()
        {
            // Applies the same reset check at the end of the turn, after OnProductionFinished has
            // counted the turn's finished items.
            CheckBudgetCycle();
        }

        public string GetDebugBudgetString()
        {
            return GetBudgetString(budget);
        }

        public string GetDebugStructureSlotsInColony(Colony c)
        {
            if (!colonyBudget.ContainsKey(c.ID))
                return "<null>";
            return GetBudgetString(colonyBudget[c.ID]);
        }

        /// <summary>
        /// Each tag is written as its first letter, then used/limit, then "|". A ColonyShip budget
        /// with 1 used of 2 appears as "C1/2|". Tags with the same first letter cannot be told
        /// apart.
        /// </summary>
        private string GetBudgetString(ProductionBudget pb)
        {
            if (pb == null)
                return "<null>";
            string s = string.Empty;
            foreach (ProductionTag tag in pb.GetTags())
            {
                string name = tag.ToString().Substring(0, 1);
                string value = s;
                s = value + name + string.Empty + pb.GetUsed(tag) + "/" + pb.GetLimit(tag) + "|";
            }

            return s;
        }


        /// <summary>
        /// Runs the same empire and colony checks as Request, using the colony's current production
        /// points. Nothing is stored or recorded.
        /// </summary>
        public bool CanEnqueue(Colony colony, ProductionTag tag, IBuildable item,
            ProductionPriority priority = ProductionPriority.Normal)
        {
            return CanEnqueue(colony, colony.GetProductionPoints(), tag, item, priority);
        }

        /// <summary>
        /// Any priority or status change made by AllowProductionInColony affects only the temporary
        /// request built here. A null colony throws instead of falling back to automatic colony
        /// assignment.
        /// </summary>
        public bool CanEnqueue(Colony colony, float productionPoints, ProductionTag tag, IBuildable item,
            ProductionPriority priority = ProductionPriority.Normal)
        {
            if (colony == null)
                throw new InvalidOperationException("colony must be supplied in ProductionManager.CanEnqueue");
            ProductionRequest pr = new ProductionRequest(item, tag, priority, colony);
            if (!AllowProductionInEmpire(pr))
            {
                return false;
            }

            if (!AllowProductionInColony(colony, pr, productionPoints))
            {
                return false;
            }

            return true;
        }

        public bool Request(IBuildable item, ProductionTag tag, ProductionPriority priority, Colony colony = null)
        {
            // Requests outside the Start state are refused and leave no history entry.
            if (player.state != Backend.AI.AIState.Start)
                return false;

            // Under any threat, target enemy, war or defensive engagement, Exploration, Factories
            // and Structure requests are capped at BelowNormal. A High Structure request becomes
            // BelowNormal, while a Low one is unchanged.
            if (player.blackboard.Threats.Count() > 0
                || player.civilization.diplomacy.IsAtWar
                || player.blackboard.TargetEnemies.Count() > 0
                || player.blackboard.engageStatus.ContainsValue(EngageStatus.DefensiveWar))
            {
                switch (tag)
                {
                    case ProductionTag.Exploration:
                    case ProductionTag.Factories:
                    case ProductionTag.Structure:
                        if (priority > ProductionPriority.BelowNormal)
                            priority = ProductionPriority.BelowNormal;

                        break;
                    default:
                        break;
                }
            }

            // Only open war or a defensive engagement caps colony ships at Normal; threats alone
            // do not.
            if (player.civilization.diplomacy.IsAtWar
                || player.blackboard.engageStatus.ContainsValue(EngageStatus.DefensiveWar))
            {
                if (tag == ProductionTag.ColonyShip && priority > ProductionPriority.Normal)
                    priority = ProductionPriority.Normal;

            }

            // Built after the priority adjustments, so the stored request carries the lowered
            // priority.
            ProductionRequest pr = new ProductionRequest(item, tag, priority, colony);
            if (!AllowProductionInEmpire(pr))
            {
                // An empire-level rejection is recorded under colony key 0 when no colony was
                // given.
                AddToRequestHistory(pr);
                return false;
            }

            if (colony == null)
            {
                // With no colony given, the first colony in coloniesByProduction order that passes
                // the colony checks is used.
                if (!AssignColony(pr))
                {
                    pr.status = ProductionRequest.RequestStatus.RejectedByAllColonies;
                    AddToRequestHistory(pr);
                    return false;
                }
            }
            else if (!AllowProductionInColony(pr.colony, pr))
            {
                pr.status = ProductionRequest.RequestStatus.RejectedBySpecifiedColony;
                AddToRequestHistory(pr);
                return false;
            }

            if (pr.colony == null)
            {
                Client.LogError("request has null colony");
                return false;
            }

            // History holds the same object, so the Accepted status set next is also visible in
            // the history.
            AddToRequestHistory(pr);

            pr.status = ProductionRequest.RequestStatus.Accepted;
            ColonyRequests cr = GetColonyRequests(pr.colony);
            // remove any duplicate requests
            ProductionRequest existing = cr.requests.Where(m =>
                m.colony == pr.colony
                && m.Item.GetIdentifierAsString() == item.GetIdentifierAsString()).FirstOrDefault();
            // Re-requesting an item already queued for this colony replaces it, so the newer
            // priority takes effect and the item appears once.
            if (existing != null)
                cr.requests.Remove(existing);
            cr.requests.Add(pr);
            // Used for debugging to be able to see request order in colony in game debug dialog
            pr.index = cr.requests.Count;

            return true;
        }

        /// <summary>
        ///     Tries to find what colony is supposed currently building the specified IBuildable
        /// </summary>
        /// <param name="item">The IBuildable item to look for in each colony</param>
        /// <returns>The colony that is currently building the item, null if not found</returns>
        private Colony GetColonyBuildingItem(IBuildable item)
        {
            // Matches by identifier string and returns the first live colony whose current item
            // matches, even if other colonies build the same item.
            foreach (Colony cl in player.civilization.colonies)
            {
                if (cl.IsDeleted())
                {
                    continue;
                }

                IBuildable buildableItem = cl.GetCurrentProductionBuildable();
                if (buildableItem != null &&
                    buildableItem.GetIdentifierAsString() == item.GetIdentifierAsString())
                {
                    return cl;
                }
            }

            return null;
        }

        public int GetColonyShipInProgressCount()
        {
            int total = 0;
            // Counts live colonies whose current item is a ShipBlueprint that can colonize.
            foreach (Colony cl in player.civilization.colonies)
            {
                if (cl.IsDeleted())
                {
                    continue;
                }

                IBuildable buildableItem = cl.GetCurrentProductionBuildable();
                if (buildableItem != null)
                {
                    if (buildableItem is ShipBlueprint && ((ShipBlueprint)buildableItem).CanColonize())
                    {
                        total++;
                    }
                }
            }

            return total;
        }

        public bool CanAfford(Colony colony, IBuildable item, float additionalUpkeep = 0)
        {
            if (item == null)
            {
                Client.LogError("ProductionManager:CanAfford() tring to build a null item");
                return false;
            }


            // Without a colony, the colony already building the item is used, else the first entry
            // of coloniesByProduction.
            if (colony == null)
            {
                colony = GetColonyBuildingItem(item);
                if (colony == null)
                {
                    colony = player.awareness.coloniesByProduction[0];
                }
            }

            float supportCost = 0;

            float upkeep = item.GetUpkeepValue() + additionalUpkeep;
            if (item is ShipBlueprint)
            {
                ShipBlueprint sbp = item as ShipBlueprint;
                supportCost = sbp.GetSupportCost();
            }

            if (item is ColonyStructureType)
            {
                // With colony self-budgeting on, structures are treated as affordable without any
                // upkeep check.
                if (SP_GeneralStrategy.AI_COLONY_SELF_BUDGET)
                    return true;
                ColonyStructureType cst = item as ColonyStructureType;
                // For structures that produce a ship, the support cost comes from the one
                // non-obsolete known base blueprint with that template. Single throws if there is
                // no such blueprint or more than one.
                if (cst.shipTemplate != null && cst.shipTemplate.shipHullType != null)
                {
                    supportCost = colony.Owner.knownBaseBlueprints.Single(k =>
                        !k.IsObsolete() && k.template == cst.shipTemplate).GetSupportCost();
                }
            }

            // Items with no upkeep and no support cost are always affordable.
            if (upkeep <= 0 && supportCost <= 0)
            {
                return true;
            }

            // Affordable when the balance covers the item's upkeep plus net fleet upkeep including
            // the new support cost, or when the economy manager reports reserves met. Balance 10,
            // upkeep 3 and net fleet upkeep 5 gives 10 >= 8, so true.
            return player.awareness.balance >= upkeep + player.civilization.CalculateNetFleetUpkeep(supportCost) ||
                   player.economyManager.AreReservesMet();
        }

        /// <summary>
        /// Sums the upkeep of every colony's current item and every development's structure in
        /// progress. Ship support, plus the given extra, is then added as the change in net fleet
        /// upkeep it causes.
        /// </summary>
        public float GetPredictedUpkeep(float additionalFleetSupport)
        {
            float upkeep = 0;
            float supportCost = additionalFleetSupport;
            foreach (Colony colony in player.civilization.colonies)
            {
                QueueItem currentProd = colony.GetCurrentProduction();
                if (currentProd == null || currentProd.Buildable == null)
                    continue;
                // Skips the filtered item in its colony, so an item already in production is not
                // counted twice when it is being evaluated.
                if (filterItem != null && filterColony.ID == colony.ID &&
                    currentProd.Buildable.GetIdentifierAsString() == filterItem.GetIdentifierAsString())
                    continue;
                {
                    upkeep += currentProd.Buildable.GetUpkeepValue();
                    if (currentProd.Buildable is ShipBlueprint)
                    {
                        ShipBlueprint sbp = currentProd.Buildable as ShipBlueprint;
                        supportCost += sbp.GetSupportCost();
                    }
                }
            }

            foreach (NodeDevelopment cst in player.civilization.developments)
            {
                if (cst.structureInProgress == null)
                    continue;
                upkeep += cst.structureInProgress.Item.Buildable.GetUpkeepValue();
            }
            // Add back in the support cost of the fleet being built
            if (supportCost > 0)
            {
                // Adds the negated difference of net fleet upkeep with and without the new
                // support. With net(s) = -4 and net(0) = -1, upkeep increases by 3.
                upkeep += -(player.civilization.CalculateNetFleetUpkeep(supportCost) -
                            player.civilization.CalculateNetFleetUpkeep(0));
            }

            return upkeep;
        }

        /// <summary>
        /// Uses hysteresis. A colony already cleaning keeps going while its pollution percentage is
        /// above pollutionPerThreshold. Otherwise cleaning starts only if the biome-downgrade ETA
        /// is not negative, pollution exceeds minPollution and the percentage exceeds
        /// pollutionPerToStartCleaningUp. At 0.72 with pollution 80 cleaning starts; once cleaning,
        /// it stops when the percentage falls to 0.75 or below.
        /// </summary>
        private bool ShouldCleanup(Colony c)
        {
            if (c.IsCleaningPollution())
                return c.ColonizedPlanet.GetPollutionPercentage() > pollutionPerThreshold;
            int points = c.GetPollutionETAToDowngradeBiome(true);
            if (points < 0 || c.ColonizedPlanet.Pollution <= minPollution)
                return false;
            float perCleaned = c.ColonizedPlanet.GetPollutionPercentage();
            return perCleaned > pollutionPerToStartCleaningUp;
        }

        private void CheckBudgetCycle()
        {
            // Empire used counts are cleared only when no owned, live colony still has an Accepted
            // non-Structure request. ProcessAllRequests moves a chosen request from Accepted to
            // InProduction.
            bool reset = true;
            foreach (Colony cl in player.civilization.colonies)
            {
                if (cl.IsDeleted())
                    continue;
                if (cl.Owner != player.civilization)
                    continue;
                if (!requests.ContainsKey(cl.ID))
                    continue;
                foreach (ProductionRequest pr in requests[cl.ID].requests)
                {
                    if (pr.status != ProductionRequest.RequestStatus.Accepted ||
                        pr.tag == ProductionTag.Structure) continue;
                    reset = false;
                    break;
                }
            }

            if (reset)
            {
                budget.ClearUsed();
            }

            // Colony budgets are checked every time, whether or not the empire budget was reset.
            foreach (Colony c in player.civilization.colonies)
            {
                CheckColonyBudget(c);
            }
        }

        private void CheckColonyBudget(Colony c)
        {
            if (!colonyBudget.ContainsKey(c.ID))
            {
                return;
            }

            // A colony's used counts are all cleared once its Structure usage reaches its
            // Structure limit. With a limit of 1, one finished structure triggers the reset.
            if (colonyBudget[c.ID].GetUsed(ProductionTag.Structure) >=
                colonyBudget[c.ID].GetLimit(ProductionTag.Structure))
            {
                colonyBudget[c.ID].ClearUsed();
            }
        }

        private void ApplyBudget()
        {
            foreach (Colony c in player.civilization.colonies)
            {
                if (!colonyBudget.ContainsKey(c.ID))
                {
                    colonyBudget[c.ID] = new ProductionBudget();
                }

                colonyBudget[c.id].CopyLimitsFrom(budget);
            }
        }


        /// <summary>
        /// Example: stable balance 50, total reserve 20 and predicted upkeep 10 leave 20.
        /// </summary>
        public float GetPredictedStableBalance(float fleetSupportCost)
        {
            // the balanceReserve is subtracted from here, so we don't have to subtract later
            float predictedStableBalance = player.awareness.stableBalance - TotalBalanceReserve -
                                           GetPredictedUpkeep(fleetSupportCost);
            return predictedStableBalance;
        }


        /// <summary>
        ///     Gets the ColonyRequests collection for the specified Colony, automatically inserts an empty collection of
        /// ColonyRequests if none has been defined yet
        /// </summary>
        /// <param name="c">The Colony object to lookup</param>
        /// <returns>ColonyRequests object with a collection of production request items</returns>
        private ColonyRequests GetColonyRequests(Colony c)
        {
            // Creates and stores an empty entry on first access, so looking up a colony also
            // registers it in requests.
            ColonyRequests crOut = null;
            if (requests.TryGetValue(c.ID, out crOut))
            {
                return crOut;
            }

            crOut = new ColonyRequests();
            crOut.colony = c;
            requests[c.ID] = crOut;
            return crOut;
        }

        /// <summary>
        ///     Finds the best possible colony to store the request
        /// </summary>
        /// <param name="pr">Production request item to store</param>
        /// <returns>True if a colony is found to store the request in, false if no colony found</returns>
        private bool AssignColony(ProductionRequest pr)
        {
            // AllowProductionInColony sets pr.colony before its affordability check. A request
            // rejected by every colony can therefore still carry the last colony that got that
            // far, and history files the rejection under that colony.
            foreach (Colony c in player.awareness.coloniesByProduction)
            {
                if (AllowProductionInColony(c, pr))
                {
                    pr.colony = c;
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        ///     Process the requests for each colony, see which one is ready to be built and enqueue it
        /// </summary>
        private void ProcessAllRequests()
        {
            List<ProductionRequest> allRequests = new List<ProductionRequest>();
            HashSet<int> assignedColonies = new HashSet<int>();

            // process all requests
            foreach (Colony c in player.civilization.colonies)
            {
                // Deleted and revolting colonies contribute no requests, but they still get the
                // idle step at the end unless deleted.
                if (c == null || c.IsDeleted() || c.IsInRevolt)
                {
                    continue;
                }

                ColonyRequests cr = GetColonyRequests(c);
                if (cr.requests.Count > 0)
                {
                    allRequests.AddRange(cr.requests);
                }
            }


            // calculate item ratings, assign their rating for further sorting
            foreach (ProductionRequest pr in allRequests)
            {
                pr.rating = CalculateRating(pr);
            }

            // order requests by best rating first
            allRequests = allRequests.OrderByDescending(m => m.rating).ToList();
            // loop through all requests to find what can be built
            foreach (ProductionRequest pr in allRequests)
            {
                // A colony takes at most one request per turn. Lower-rated requests for it are
                // skipped with their status unchanged.
                if (assignedColonies.Contains(pr.colony.ID))
                {
                    continue;
                }

                // Affordability is checked again here, because the balance may have changed since
                // the request was accepted.
                if (CanAfford(pr.colony, pr.Item, 0))
                {
                    pr.status = ProductionRequest.RequestStatus.InProduction;
                    SetColonyProduction(pr.colony, pr.Item);
                    inProgress[pr.colony.ID] = pr;
                    assignedColonies.Add(pr.colony.ID);
                    // Top priority items are bought whenever buying is possible, with no expense
                    // check.
                    if (pr.priority == ProductionPriority.Top
                        && pr.colony.GetCurrentProductionBuildable() != null
                        && pr.colony.GetCurrentProductionBuildable().CanBuy())
                    {
                        player.Send(new BuyProduction(pr.colony));
                    }
                    else if (pr.priority >= ProductionPriority.Normal)
                    {
                        if (pr.colony.GetCurrentProductionBuildable() != null
                            && pr.colony.GetCurrentProductionBuildable().CanBuy()
                            && player.economyManager.IsExpenseAuthorized(pr.colony.GetCurrentProductionCost()
                                ,pr.colony.GetCurrentProductionBuildable()
                                ,pr.priority == ProductionPriority.High))
                        {
                            player.Send(new BuyProduction(pr.colony));
                        }
                    }
                    // we can't use support of finished ships because support is limited and if many ships are moving
                    // AI will see positive support where it is not there and shut off all buying
                    else if (Mathf.Abs(player.civilization.CalculateTotalFleetSupportCost() /
                                       player.civilization.CalculateFleetSupport(true)) >= 0.85)
                    {
                        if (pr.colony.GetCurrentProductionBuildable() != null
                            && pr.colony.GetCurrentProductionBuildable().CanBuy()
                            && player.economyManager.IsExpenseAuthorized(pr.colony.GetCurrentProductionCost()
                                ,pr.colony.GetCurrentProductionBuildable()
                                ,false))
                        {
                            player.Send(new BuyProduction(pr.colony));
                        }
                    }
                }
                else
                {
                    pr.status = ProductionRequest.RequestStatus.RejectedByUpkeep;
                }
            }

            // set idle colonies to produce trade goods
            foreach (Colony c in player.civilization.colonies)
            {
                if (c.IsDeleted())
                {
                    continue;
                }

                if (!assignedColonies.Contains(c.ID))
                {
                    SetIdleColony(c);
                }
            }
        }

        /// <summary>
        ///     Calls the server command for the specified colony to start production on the new item, only if it is a different
        /// item
        /// </summary>
        /// <param name="c">Colony to change the production in</param>
        /// <param name="newItem">New item to start production on</param>
        private void SetColonyProduction(Colony c, IBuildable newItem)
        {
            if (newItem == null)
            {
                return;
            }

            // Comparison is by identifier string, so an item that is already in production is not
            // cancelled and requeued.
            QueueItem currProduction = c.GetCurrentProduction();
            if (currProduction != null
                && currProduction.Buildable != null
                && currProduction.Buildable.GetIdentifierAsString() == newItem.GetIdentifierAsString())
            {
                return;
            }

            // The current item is cancelled before the new one is queued. If the new item matches
            // none of the types below, the colony is left with its production cancelled.
            if (currProduction != null)
                player.Send(new CancelProduction(c, 0));

            // Race ship items are tested before ShipBlueprint so they are queued with their race.
            if (newItem is ShipRaceProductionItem)
            {
                // Enqueue ship with race
                ShipRaceProductionItem race = (ShipRaceProductionItem)newItem;
                player.Send(new QueueRaceShip(c, race.Blueprint, race.Race));
            }
            else if (newItem is ShipBlueprint)// Enqueue ship blueprint
            {
                player.Send(new QueueShip(c, newItem as ShipBlueprint));
            }
            else if (newItem is ColonyStructureType)// Enqueue colony structure type
            {
                player.Send(new QueueStructure(c, newItem as ColonyStructureType));
            }
            else if (newItem is ColonyProject)
            {
                player.Send(new QueueProject(c, newItem as ColonyProject));
            }
        }

        /// <summary>
        ///     Sets the colony to enqueue idle tasks so that resources are not wasted
        /// </summary>
        /// <param name="c">Colony to set idle task</param>
        private void SetIdleColony(Colony c)
        {
            SetColonyProduction(c, c.GetTradeGoodsProject());
            inProgress[c.ID] = null;
            // This flag makes GetProductionTypeRating pick the idle weighting of equal farmers and
            // researchers with no workers.
            c.IsColonyProductionIdle = true;
        }

        /// <summary>
        /// Returns true if the colony is already cleaning. Otherwise it cancels current production
        /// and clears inProgress first, so when no cleanup project exists the result is false with
        /// production already cancelled.
        /// </summary>
        public bool SetPollutionCleanup(Colony c)
        {
            if (c.IsCleaningPollution())
                return true;
            if (c.GetCurrentProductionBuildable() != null)
                player.Send(new CancelProduction(c, 0));
            inProgress[c.ID] = null;
            ColonyProject cp = c.GetPollutionCleanupProject();
            if (cp != null)
            {
                player.Send(new QueueProject(c, cp));
                return true;
            }

            return false;
        }

        private void SortRequests(ColonyRequests cr)
        {
        }

        /// <summary>
        ///     Determines if an item in a tag is allowed to be built inside the remaining budget
        /// </summary>
        /// <param name="pt">ProductionTag to check</param>
        /// <returns>True if the specified ProductionTag is allowed to be built in the remaining budget</returns>
        private bool AllowedInEmpireBudget(ProductionTag pt, Colony colony = null)
        {
            // Structures are not limited by the empire budget. Other tags need remaining capacity,
            // so a limit of 2 with 2 used gives false.
            if (pt == ProductionTag.Structure)
            {
                return true;
            }

            if (budget.GetLimit(pt) - budget.GetUsed(pt) <= 0)
                return false;
            return true;
        }

        private bool AllowedInColonyBudget(ProductionTag pt, Colony colony)
        {
            return true;
        }

        private bool AllowProductionInEmpire(ProductionRequest pr)
        {
            // Only ships with a positive support cost are checked against command points;
            // everything else passes.
            if (pr.queueItem.Buildable is ShipBlueprint)
            {
                ShipBlueprint sbp = pr.queueItem.Buildable as ShipBlueprint;
                if (sbp.GetSupportCost() > 0)
                {
                    EconomyManager.CommandPointDestination cpDest;
                    // Check top priority designs that need to go first
                    if (sbp.CanAutoExplore())
                    {
                        cpDest = EconomyManager.CommandPointDestination.Scout;

                    }
                    else if (sbp.CanColonize() || sbp.CanDeployPopulation())
                    {
                        return true;
                    }
                    else if (sbp.CanBombard(ColonyAttackType.AnyBomb))
                    {
                        // Counts bomb-carrying ships in live fleets. With none, the first bomber
                        // is allowed without a command-point check; after that bombers draw from
                        // the Army pool.
                        int numBombers = 0;
                        foreach (var fleet in player.civilization.fleets)
                        {
                            if (fleet.IsDeleted())
                                continue;
                            foreach (var rship in fleet.Ships)
                            {
                                if (rship.IsDeleted())
                                    continue;
                                if (rship.HasBombs(ColonyAttackType.AnyBomb))
                                    numBombers++;
                            }
                        }
                        if (numBombers < 1)
                        {
                            return true;
                        }
                        else
                        {
                            cpDest = EconomyManager.CommandPointDestination.Army;
                        }
                    }
                    else if (sbp.CanBuild())
                    {
                        cpDest = EconomyManager.CommandPointDestination.WorkerShip;
                    }
                    else if (sbp.CanInvade())
                    {
                        cpDest = EconomyManager.CommandPointDestination.TroopTransport;
                    }
                    else
                    {
                        cpDest = EconomyManager.CommandPointDestination.Army;
                    }
                    float availCP = player.economyManager.GetCurrentlyAvailableCommandPoints(cpDest);
                    // Rejected when the ship's support cost exceeds the command points left in its
                    // pool.
                    if (sbp.GetSupportCost() > availCP)
                    {
                        return false;
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Creates the colony's budget if missing and sets only the given tag's limit; used counts
        /// are not touched.
        /// </summary>
        public void SetColonyBudget(Colony colony, ProductionTag pt, int limit)
        {
            ProductionBudget colonyBudget;
            if (!this.colonyBudget.TryGetValue(colony.ID, out colonyBudget))
            {
                colonyBudget = new ProductionBudget();
                this.colonyBudget.Add(colony.ID, colonyBudget);
            }

            colonyBudget.SetLimit(pt, limit);
        }

        public bool AllowProductionInColony(Colony colony, ProductionRequest pr)
        {
            return AllowProductionInColony(colony, pr, colony.GetProductionPoints());
        }

        public bool AllowProductionInColony(Colony colony, ProductionRequest pr, float productionPoints)
        {
            // A structure is refused if the colony already has it or cannot currently build it.
            if (pr.Item is ColonyStructureType)
            {
                if (colony.structures.Contains(pr.Item as ColonyStructureType) ||
                    !colony.GetAvailableStructures(false).Contains(pr.Item as ColonyStructureType))
                {
                    pr.status = ProductionRequest.RequestStatus.RejectedBySpecifiedColony;
                    return false;
                }
            }

            // if the baby stage set all request priorities other than structures to Trivial
            if (Awareness.IsBabyStage(colony) && pr.tag != ProductionTag.Structure)
                pr.priority = ProductionPriority.Trivial;
            // Early-stage colonies with no war fronts cap every non-structure request at
            // BelowNormal.
            if (Awareness.IsEarlyStage(colony) && pr.tag != ProductionTag.Structure &&
                     player.awareness.warFronts == 0 && pr.priority > ProductionPriority.BelowNormal)
                pr.priority = ProductionPriority.BelowNormal;
            // if the colony is underpopulated do not approve for new colonies
            float popRatio = (float)colony.Population / colony.MaxPopulation;
            float popDiff = COLONY_POPULATION_THRESHOLD_FOR_MIGRATION *
                            (1f - ((player.civilization as MajorCivilization).personality.expansionist));
            if (pr.priority == ProductionPriority.Top)
                popDiff = COLONY_POPULATION_THRESHOLD_FOR_MIGRATION_TOP;


            // Only colony-ship requests are refused for low occupancy. At 27% occupancy with a
            // threshold of 0.275 the request is refused, and a Top request at the same occupancy
            // is refused too because 0.27 <= 0.3.
            if (popRatio <= popDiff && pr.tag == ProductionTag.ColonyShip)
            {
                pr.status = ProductionRequest.RequestStatus.RejectedBySpecifiedColony;
                return false;
            }

            if (!AllowedInColonyBudget(pr.tag, colony))
            {
                pr.status = ProductionRequest.RequestStatus.RejectedByColonyBudget;
                return false;
            }

            // The colony is assigned before the remaining checks, so it stays set even when one of
            // them rejects the request.
            pr.colony = colony;
            if (!CanAfford(colony, pr.Item, 0))
            {
                pr.status = ProductionRequest.RequestStatus.RejectedByUpkeep;
                return false;
            }

            int eta = colony.GetProductionETA(pr.Item, productionPoints);
            // For example, with the limit of 100, an ETA of 120 rejects a Normal request but not a
            // Top or Trivial one.
            if (pr.priority != ProductionPriority.Top &&
                pr.priority != ProductionPriority.Trivial
                && eta > GlobalETALimit)
            {
                pr.status = ProductionRequest.RequestStatus.RejectedByETA;
                return false;
            }

            ShipBlueprint sbp = pr.queueItem.Buildable as ShipBlueprint;
            //don't allow ships that can't attack, and colony questionable
            if (sbp != null && !sbp.CanAttack() && !player.fleetMan.IsLocationSafe(colony.ColonizedPlanet, false))
                return false;
            return true;
        }

        /// <summary>
        /// The rating is the priority weight divided by the ETA, doubled when the colony is already
        /// building the item. High (weight 2) with ETA 4 gives 0.5, and the current Normal item
        /// with ETA 4 also gives 1 * 2 / 4 = 0.5.
        /// </summary>
        private float CalculateRating(ProductionRequest pr)
        {
            float result = 1.0f;
            switch (pr.priority)
            {
                case ProductionPriority.Trivial:
                    result *= 0.125f;
                    break;
                case ProductionPriority.Low:
                    result *= 0.25f;
                    break;
                case ProductionPriority.BelowNormal:
                    result *= 0.5f;
                    break;
                case ProductionPriority.Normal:
                    break;
                case ProductionPriority.High:
                    result *= 2f;
                    break;
                case ProductionPriority.Top:
                    result *= 10f;
                    break;
            }

            int eta = 0;
            float multiplier = 1.0f;
            IBuildable currentProd = pr.colony.GetCurrentProductionBuildable();
            if (currentProd != null &&
                pr.Item.GetIdentifierAsString() == currentProd.GetIdentifierAsString())
            {
                multiplier = 2.0f;
                // For the item already in production, the remaining ETA is used, so work already
                // done raises the rating.
                eta = pr.colony.GetCurrentProductionETA();
            }
            else
            {
                eta = pr.colony.GetProductionETA(pr.Item);
            }

            // multiply by slight bias to what colony has in current production
            result = result * multiplier / eta;
            return result;
        }

        private void AddToRequestHistory(ProductionRequest pr)
        {
            // Requests with no colony are kept under key 0.
            int colonyID = 0;
            if (pr.colony != null)
                colonyID = pr.colony.ID;
            List<ProductionRequest> l;
            if (!requestHistory.TryGetValue(colonyID, out l))
            {
                l = new List<ProductionRequest>();
                requestHistory.Add(colonyID, l);
            }

            // Keeps only the newest outcome per item identifier in each colony's history list.
            ProductionRequest prExisting = l.Where(m => m.Item.GetIdentifierAsString() == pr.Item.GetIdentifierAsString())
                .FirstOrDefault();
            if (prExisting != null)
                l.Remove(prExisting);
            l.Add(pr);
        }

        public void OnShipConstructionFinished(Ship ship, Colony colony)
        {
            // Ships are credited to the colony ID that built them.
            OnProductionFinished(ship.blueprint, colony.ID);
        }

        public void OnStructureConstructionFinished(ColonyStructureType cst, Settlement s)
        {
            // Structures are credited by settlement ID, which must equal the colony ID used in
            // inProgress.
            OnProductionFinished(cst, s.ID);
        }

        private void OnProductionFinished(IBuildable item, int colonyID)
        {
            if (!inProgress.ContainsKey(colonyID))
            {
                return;
            }

            if (inProgress[colonyID] == null)
            {
                Client.LogWarning("null production request in colony ID " + colonyID);
                return;
            }

            // inProg receives the finished item's identifier and newItem the in-progress one, both
            // used only for comparison and log text.
            string inProg = "null";
            string newItem = "null";
            if (item != null)
            {
                inProg = item.GetIdentifierAsString();
            }

            if (inProgress[colonyID].Item != null)
            {
                newItem = inProgress[colonyID].Item.GetIdentifierAsString();
            }


            if (item == null)
            {
                Client.LogWarning("OnProductionFinished called with null item. Colony inprogress item was " + newItem);
                return;
            }


            if (inProgress[colonyID].Item == null)
            {
                Client.LogWarning("OnProductionFinished called on colony with null inprogress item, item is " + item);
                return;
            }

            // A mismatch is still accepted when the in-progress race item has the same blueprint
            // ID as the finished ship, or when the in-progress blueprint's FinalUpgrade has that
            // ID.
            if (newItem != inProg)
            {
                ShipRaceProductionItem pi = inProgress[colonyID].Item as ShipRaceProductionItem;
                ShipBlueprint bp = null;
                if (pi != null)
                    bp = pi.Blueprint;
                ShipBlueprint newBPItem = item as ShipBlueprint;
                if (bp == null || newBPItem == null || bp.ID != newBPItem.ID)
                {
                    bp = inProgress[colonyID].Item as ShipBlueprint;
                    if (bp == null || newBPItem == null || bp.FinalUpgrade == null ||
                        bp.FinalUpgrade.ID != newBPItem.ID)
                    {
                        Client.LogWarning("invalid construction finished, this cannot happen (inProgress was " +
                                          newItem + " callback reported finished " + inProg + " )");
                        Client.UCPLog("On Colony::" +
                                      (player.civilization.universe.GetObject(colonyID) as Colony).ColonizedPlanet.Name);
                        return;
                    }
                }
            }


            // Increments the colony's used count for the tag, and the empire's used count unless
            // the tag is Structure, matching AllowedInEmpireBudget's exemption of structures.
            ProductionRequest pr = inProgress[colonyID];
            colonyBudget[colonyID].IncrementUsed(pr.tag);
            if (pr.tag != ProductionTag.Structure)
            {
                budget.IncrementUsed(pr.tag);
            }
        }

        /// <summary>
        /// Returns relative weights for farmers, workers and researchers. The first matching case
        /// wins, so the order of these checks sets their precedence.
        /// </summary>
        private ProductionWorkerRating GetProductionTypeRating(Colony colony)
        {
            // A supernova at the colony's star, or a plague on the colony below, shifts almost
            // everyone to research with one part farming.
            RandomEventBase randomEvent = player.civilization.universe.activeRandomEvents
                .Where(r => r is SupernovaEvent && colony.Placement.GetStar().Name == r.targetStar.Name)
                .FirstOrDefault();
            if (randomEvent != null)
            {
                return new ProductionWorkerRating()
                {
                    farmers = 1,
                    workers = 0,
                    researchers = 100
                };
            }

            randomEvent = player.civilization.universe.activeRandomEvents
                .Where(r => r is PlagueEvent && colony.Placement.Name == r.targetColony.Placement.Name)
                .FirstOrDefault();
            if (randomEvent != null)
            {
                return new ProductionWorkerRating()
                {
                    farmers = 1,
                    workers = 0,
                    researchers = 100
                };
            }

            // A colony under 2 population with spare life points, and either a food shortfall or
            // no structure production, puts everyone to work.
            if (colony.Population < 2 && colony.GetAccumulatedLifePoints() > colony.GetFoodConsumption() + 1 &&
                (
                    colony.GetFoodConsumption() > colony.GetFoodProductionFromResources() + colony.GetBaseFoodProduction() ||
                    colony.GetProductionFromStructures() <= 0
                )
            )
            {
                return new ProductionWorkerRating()
                {
                    farmers = 0,
                    workers = 1,
                    researchers = 0
                };
            }

            // Idle colonies, which are building trade goods, split evenly between food and
            // research with no workers.
            if (colony.IsColonyProductionIdle)
            {
                return new ProductionWorkerRating()
                {
                    farmers = 1,
                    workers = 0,
                    researchers = 1
                };
            }

            // Terraforming and pollution cleanup projects, ships during any war front, and Top
            // priority requests all weight almost entirely toward workers.
            if (colony.CurrentProductionItem != null &&
                colony.CurrentProductionItem.Buildable is ColonyProject) 
            {
                ColonyProject cp = (ColonyProject)colony.CurrentProductionItem.Buildable;
                if(cp.IsTerraformationProject())
                {
                    return new ProductionWorkerRating()
                    {
                        farmers = 1,
                        workers = 100,
                        researchers = 0
                    };
                }
            }
            
            if (colony.CurrentProductionItem != null &&
                colony.CurrentProductionItem.Buildable is ColonyProject) 
            {
                ColonyProject cp = (ColonyProject)colony.CurrentProductionItem.Buildable;
                if(cp.IsPollutionCleanup())
                {
                    return new ProductionWorkerRating()
                    {
                        farmers = 1,
                        workers = 100,
                        researchers = 0
                    };
                }
            }

            if (colony.CurrentProductionItem != null &&
                colony.CurrentProductionItem.Buildable is ShipBlueprint &&
                player.awareness.warFronts > 0)
            {
                return new ProductionWorkerRating()
                {
                    farmers = 1,
                    workers = 100,
                    researchers = 0
                };
            }

            ProductionRequest currentRequest = inProgress[colony.ID];
            if (colony.CurrentProductionItem != null &&
                currentRequest != null && currentRequest.priority == ProductionPriority.Top)
            {
                return new ProductionWorkerRating()
                {
                    farmers = 1,
                    workers = 100,
                    researchers = 0
                };
            }

            float occupancy = (float)colony.Population / colony.MaxPopulation;
            // Below 80% occupancy, races whose food consumption perk value is below 1 get a 10:2:1
            // farming-heavy split, and others put everyone to work.
            if (occupancy < THRESHOLD_FOR_RESEARCH)
            {
                float foodTotal = 0f;
                float industryTotal = 0f;
                for (int i = 0; i < colony.Population; i++)
                {
                    foodTotal += colony.ColonizedPlanet.productionGrid
                                     .squareListContainer[ProductionSquare.SquareType.Food].Count > i
                        ? colony.ColonizedPlanet.productionGrid.squareListContainer[ProductionSquare.SquareType.Food][i]
                            .output
                        : 0;
                    industryTotal += colony.ColonizedPlanet.productionGrid
                                         .squareListContainer[ProductionSquare.SquareType.Industry].Count > i
                        ? colony.ColonizedPlanet.productionGrid.squareListContainer[
                            ProductionSquare.SquareType.Industry][i].output
                        : 0;
                }
                if ((float)colony.Owner.GetRacialPerkValue("perk_food_consumption_modifier") < 1f)
                    return new ProductionWorkerRating()
                    {
                        farmers = 10,
                        workers = 2,
                        researchers = 1
                    };
                return new ProductionWorkerRating()
                    {farmers = 0, workers = 1, researchers = 0};
            }

            return new ProductionWorkerRating() { farmers = 1, workers = 1, researchers = 1 };
        }

        private void SetColonyFocus(Colony colony)
        {
            int ableCitizensCount = colony.Citizens.Count(m => !m.OnStrike);
            ProductionWorkerRating ratio = GetProductionTypeRating(colony);
            int farmerCount = 0;
            if (ratio.farmers > 0)
            {
                // The weights set a share of the able citizens, rounded up. With 7 able citizens
                // and 1:1:1 weights, ceil(7 / 3) gives 3 farmers.
                farmerCount = (int)Math.Ceiling((ableCitizensCount * ratio.farmers /
                                                 (ratio.farmers + ratio.workers + ratio.researchers)));

                // At full population the share is replaced by the farmers needed for the desired
                // growth limit. Below it, the share is raised to at least the farmers needed to
                // keep food.
                if (colony.Population == colony.MaxPopulation)
                {
                    // at max population use the required farmers for the desired growth limit
                    farmerCount = colony.GetRequiredFarmers(false).Count();
                }
                else
                {
                    // make sure the minimum of farming equals the required farmers to maintain food
                    int minProductiveFarmers = colony.GetRequiredFarmers(true).Count();
                    if (farmerCount < minProductiveFarmers)
                        farmerCount = minProductiveFarmers;
                }

                int farmingAvailableTiles =
                    ProductionGrid.GetAvailableTiles(colony.ColonizedPlanet, ProductionSquare.SquareType.Food,
                        player.civilization);
                // The result is then capped by free food tiles and by citizens able to farm, so a
                // food minimum can still be cut here.
                if (farmerCount > farmingAvailableTiles)
                {
                    farmerCount = farmingAvailableTiles;
                }

                int ableFarmers = colony.GetAbleFarmers().Count();
                if (farmerCount > ableFarmers)
                {
                    farmerCount = ableFarmers;
                }
            }

            // The non-farmers are split between workers and researchers by their weights. With 7
            // able, 3 farmers and 1:1, ceil(4 * 1 / 2) gives 2 workers, capped by free industry
            // tiles. Every rating has a positive worker-plus-researcher weight.
            int workersReserved = (int)Math.Ceiling(((ableCitizensCount - farmerCount) * ratio.workers /
                                   (ratio.workers + ratio.researchers)));
            int workeringAvailableTiles =
                ProductionGrid.GetAvailableTiles(colony.ColonizedPlanet, ProductionSquare.SquareType.Industry,
                    player.civilization);
            if (workersReserved > workeringAvailableTiles)
            {
                workersReserved = workeringAvailableTiles;
            }

            bool cleaningPollution = colony.GetCurrentProduction() != null &&
                                     colony.GetCurrentProduction().Buildable is ColonyProject &&
                                     (colony.GetCurrentProduction().Buildable as ColonyProject).IsPollutionCleanup();

            // Outside pollution cleanup, workers are trimmed to the fewest that reach the same ETA
            // as the full reserved set.
            if (!cleaningPollution)
            {
                // keep only as many workers as are needed to reach the ETA of all reserved workers
                List<Citizen> ableWorkers = colony.GetAbleWorkers();
                float productionCost = colony.GetCurrentProductionCost();
                float structureMultiplier = 1f;
                foreach (ColonyStructureType cst in colony.structures)
                {
                    structureMultiplier += cst.totalProductionMultiplierBonus;
                }

                float difficultyMultiplier =
                    player.civilization.GetDifficultyMultiplier(Civilization.DifficultyMultiplierType.COLONY_PRODUCTION);
                int workerIndex = 0;
                float producedSoFar = (colony.GetCurrentProduction() != null ? colony.GetCurrentProduction().Stockpile : 0) +
                                      colony.AccumProductionPoints;
                float baseOutput = colony.GetTotalBaseIndustryOutput() + colony.GetImportedProduction();
                // Starts from autoCleanupPollution divided by CLEANUP_RATE, since the two
                // negations cancel. Each worker then adds output from the industry square at its
                // index.
                float reservedOutput = -(colony.autoCleanupPollution / -Colony.CLEANUP_RATE);
                foreach (Citizen citizen in ableWorkers)
                {
                    if (workerIndex >= workersReserved)
                        break;
                    ProductionSquare square =
                        colony.ColonizedPlanet.productionGrid.GetSquare(workerIndex, ProductionSquare.SquareType.Industry);
                    if (square == null)
                        break;
                    int workedLevel = (int)square.Output;
                    reservedOutput += citizen.CalculateIndustryOutput(workedLevel) *
                                      colony.GetProductionWorkerYieldMultiplier() * structureMultiplier *
                                      difficultyMultiplier;
                    workerIndex++;
                }

                float reservedTotal = baseOutput + reservedOutput;
                // A total output below 1 is treated as 1, so the division never uses zero or a
                // fraction. With cost 30, 6 already produced and output 8, the ETA is ceil(24 / 8)
                // = 3.
                int reservedETA = (int)Math.Ceiling((productionCost - producedSoFar) /
                                                    (reservedTotal >= 1f ? reservedTotal : 1f));

                float output = -(colony.autoCleanupPollution / -Colony.CLEANUP_RATE);
                workerIndex = 0;
                // Adds workers one at a time and stops at the first count whose ETA equals the
                // full set's ETA. If 2 of 4 workers already reach ETA 3, the loop stops at index 1
                // and 2 workers are kept.
                foreach (Citizen citizen in ableWorkers)
                {
                    if (workerIndex >= workersReserved)
                        break;
                    ProductionSquare square =
                        colony.ColonizedPlanet.productionGrid.GetSquare(workerIndex, ProductionSquare.SquareType.Industry);
                    if (square == null)
                        break;
                    int workedLevel = (int)square.Output;
                    output += citizen.CalculateIndustryOutput(workedLevel) *
                              colony.GetProductionWorkerYieldMultiplier() * structureMultiplier *
                              difficultyMultiplier;
                    float total = baseOutput + output;
                    int eta = (int)Math.Ceiling((productionCost - producedSoFar) / (total >= 1f ? total : 1f));
                    if (eta == reservedETA)
                        break;
                    workerIndex++;
                }

                if (workersReserved > workerIndex + 1)
                {
                    workersReserved = workerIndex + 1;
                }
            }

            // Bought production needs no workers, so everyone not farming becomes spare.
            if (
                colony.GetCurrentProduction() != null && colony.GetCurrentProduction().IsBought)
                workersReserved = 0;


            // Spare citizens form the third count in the custom focus, after farmers and workers.
            int spareCount = ableCitizensCount - farmerCount - workersReserved;

            player.Send(new ActionChangeColonyFocus(colony,
                Colony.FocusType.Custom, farmerCount, workersReserved,
                spareCount));
        }

        /// <summary>
        /// Relative weights rather than head counts, and only their ratios matter.
        /// </summary>
        private struct ProductionWorkerRating
        {
            public float farmers, workers, researchers;
        }
    }
}
