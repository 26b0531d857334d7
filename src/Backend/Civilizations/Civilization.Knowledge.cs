/*
 * Turns researched tech applications into the civilization's known hulls, modules, structures,
 * defenses, achievements, projects and miniaturizations, then refreshes blueprints and the orbital
 * defenses built from them. It also keeps the lists of owned colonies and developments, and the
 * per-star presence bit at this civilization's index. It builds map knowledge: node.Discover and
 * node.Explore set a node's flags, and the On...Discovered/On...Explored callbacks here then add
 * or refresh a KnownNodeData entry in knownNavigationNodes, keyed by node ID. A node must be in
 * that dictionary before RefreshKnownNodeData can refresh it, so discovery has to come first.
 * Message dispatch, notifications and exploration side effects mostly run only once
 * universe.isStarted is true.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Backend.Achievements;
using Backend.Core;
using Backend.Fleets;
using Backend.Galaxy;
using Backend.Leaders;
using Backend.Notifications;
using Backend.Research;
using Backend.Settlements;
using GameCore.Utils;
using UnityEngine;

namespace Backend.Civilizations
{
    public abstract partial class Civilization : ObjectBase, IActionHandler, IChecksum
    {
        /// <summary>
        /// Each non-empty unlock ID is resolved through its application's type string and added to
        /// the matching known list only if it is missing. Type strings not listed in the switch are
        /// ignored. After all unlocks are registered, the ship builder and the non-obsolete base
        /// blueprints are upgraded, and a blueprint notification may follow.
        /// </summary>
        public void UpdateKnowledge(List<TechApplication> apps)
        {
            // An empty list does nothing at all, not even the blueprint upgrade pass below.
            if (apps.Count > 0)
            {
                foreach (TechApplication techApp in apps)
                {
                    // An application without unlocks adds nothing here, but it still counts in the
                    // ShouldForceAutoUpgrade and ship-type checks at the end.
                    if (techApp.unlocks == null || techApp.unlocks.Length <= 0)
                        continue;

                    // The same unlock can come from several applications; the Contains checks make
                    // the repeats harmless.
                    foreach (string unlockeableID in techApp.unlocks)
                    {
                        if (string.IsNullOrEmpty(unlockeableID))
                        {
                            continue;
                        }

                        switch (techApp.type)
                        {
                            case "techapptype_ship":

                                // A null unlockable is skipped; the cast itself happens before the
                                // null check.
                                ShipHullType newObsoleteHull = (ShipHullType)techApp.GetUnlockeable(unlockeableID);

                                if (newObsoleteHull != null)
                                {
                                    if (!knownShipHulls.Contains(newObsoleteHull))
                                    {
                                        knownShipHulls.Add(newObsoleteHull);
                                    }
                                }
                                break;

                            case "techapptype_shipmodule":

                                ShipModule shipModule = (ShipModule)techApp.GetUnlockeable(unlockeableID);

                                if (shipModule != null)
                                {
                                    if (!knownShipModules.Contains(shipModule))
                                    {
                                        // Only a first-time module is flagged isNew and passed to
                                        // the ship builder, so a module unlocked again keeps its
                                        // current state.
                                        shipModule.isNew = true;
                                        knownShipModules.Add(shipModule);
                                        shipBuilder.AddNewModule(shipModule);
                                    }
                                }

                                break;

                            case "techapptype_modifier":

                                // This type also resolves to a ShipModule, but it goes into its
                                // own list and is neither flagged new nor given to the ship
                                // builder.
                                ShipModule modulesWithModifiersEnabled = (ShipModule)techApp.GetUnlockeable(unlockeableID);

                                if (modulesWithModifiersEnabled != null)
                                {
                                    if (!knownModulesWithModifiersEnabled.Contains(modulesWithModifiersEnabled))
                                    {
                                        knownModulesWithModifiersEnabled.Add(modulesWithModifiersEnabled);
                                    }
                                }

                                break;

                            case "techapptype_structure":

                                ColonyStructureType newStructure = (ColonyStructureType)techApp.GetUnlockeable(unlockeableID);
                                if (newStructure != null)
                                {
                                    if (!knownStructures.Contains(newStructure))
                                    {
                                        knownStructures.Add(newStructure);
                                    }
                                }

                                break;

                            case "techapptype_planetdefense":

                                // Unlike the other cases, this one uses `as`, so an object of
                                // another type becomes null and is skipped.
                                PlanetDefense newPlanetDefense = techApp.GetUnlockeable(unlockeableID) as PlanetDefense;

                                if (newPlanetDefense != null)
                                {
                                    if (!knownPlanetDefenses.Contains(newPlanetDefense))
                                    {
                                        knownPlanetDefenses.Add(newPlanetDefense);
                                    }
                                }

                                break;

                            case "techapptype_techachievement":

                                TechAchievement newTechAchievement = (TechAchievement)techApp.GetUnlockeable(unlockeableID);

                                if (newTechAchievement != null)
                                {
                                    if (!knownTechAchievements.Contains(newTechAchievement))
                                    {
                                        knownTechAchievements.Add(newTechAchievement);
                                        // The hook and the upkeep recache run once per newly added
                                        // achievement; an achievement that is already known
                                        // triggers neither.
                                        OnAchievementUnlocked(newTechAchievement);
                                        CacheNetFleetUpkeep();
                                    }
                                }

                                break;

                            case "techapptype_colonyproject":

                                ColonyProject colonyProject =
                                    (ColonyProject)techApp.GetUnlockeable(unlockeableID);

                                if (colonyProject != null)
                                {
                                    if (!knownProjects.Contains(colonyProject))
                                    {
                                        knownProjects.Add(colonyProject);
                                    }
                                }

                                break;

                            case "techapptype_miniaturization":

                                Miniaturization newMiniaturization = (Miniaturization)techApp.GetUnlockeable(unlockeableID);

                                if (newMiniaturization != null)
                                {
                                    if (!knownMiniaturizations.Contains(newMiniaturization))
                                    {
                                        knownMiniaturizations.Add(newMiniaturization);
                                    }
                                }
                                break;
                        }
                    }
                }

                // This runs once, after every unlock in every application has been registered, so
                // the upgrades see the complete new knowledge.
                shipBuilder.UpgradeAvailableBlueprints();

                // The loop walks a snapshot made by ToList, so changes to availableBaseBlueprints
                // during the upgrades do not disturb it.
                List<ShipBlueprint> knownBlueprintsCopy = availableBaseBlueprints.ToList();
                foreach (ShipBlueprint bp in knownBlueprintsCopy)
                {
                    // Obsolete blueprints get no miniaturization, no upgrade and no orbital
                    // defense refresh.
                    if (bp.IsObsolete())
                    {
                        continue;
                    }
                    bp.ApplyMiniaturization();
                    bp.Upgrade(this, false, true);
                    bp.isNew = false; //they can't be new, they are being upgraded
                    // Existing orbital defense ships that use this blueprint are upgraded too, but
                    // only if the blueprint has blueprintUpgradedBy set.
                    UpgradeOrbitalDefenses(bp);
                }

                // A forcing application takes priority: the notification runs with the upgrade
                // flag set, and research records the last research as the last ship-upgrade
                // research. Otherwise any ship-type application triggers the notification without
                // the flag; with neither, there is no notification. Example: a single non-forcing
                // "techapptype_ship" application leads to UpdateShipBlueprintNotification(false).
                if (apps.Any(a => a.ShouldForceAutoUpgrade()))
                {
                    UpdateShipBlueprintNotification(true);
                    research.lastShipUpgradesResearch = research.LastResearch;
                }
                else if (apps.Where(a => a.type == "techapptype_ship").Count() > 0)
                {
                    UpdateShipBlueprintNotification(false);
                }
            }
        }

        // when researching new upgrades, we should automatically upgrade any existing bps
        // (that have been upgraded before)
        private void UpgradeOrbitalDefenses(ShipBlueprint blueprint)
        {
            // This applies to defenses on both colonies (through Colonies) and developments.
            if (blueprint != null && blueprint.blueprintUpgradedBy != null)
            {
                foreach (Settlement settlement in Colonies)
                {
                    foreach (Ship ship in settlement.orbitalDefenses)
                    {
                        if (ship.blueprint == blueprint)
                        {
                            ship.UpgradeBlueprint(true);
                        }
                    }
                }
                foreach (Settlement settlement in developments)
                {
                    foreach (Ship ship in settlement.orbitalDefenses)
                    {
                        if (ship.blueprint == blueprint)
                        {
                            ship.UpgradeBlueprint(true);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Empty hook for subclasses. UpdateKnowledge calls it only for achievements that were not
        /// known before.
        /// </summary>
        public virtual void OnAchievementUnlocked(TechAchievement achievement)
        {
        }


        /// <summary>
        /// The flags are ORed over known blueprints and over non-obsolete base blueprints whose
        /// template matches the shipTemplate of some known structure. Each loop stops early once
        /// both flags are true. A new blueprint adds a notification after turn 0 and always
        /// refreshes the empire view; upgrades alone refresh it only when the tech flag is set.
        /// Example: one blueprint with isNew false and isUpgraded true gives no notification, and a
        /// refresh only if upgradesAvailableFromTech is true.
        /// </summary>
        private void UpdateShipBlueprintNotification(bool upgradesAvailableFromTech)
        {
            bool newBp = false;
            bool hasUpg = false;
            if (knownBlueprints != null)
            {
                foreach (ShipBlueprint bp in knownBlueprints)
                {
                    newBp |= bp.isNew;
                    hasUpg |= bp.isUpgraded;
                    if (newBp && hasUpg)
                    {
                        break;
                    }
                }
            }
            var newBPs = availableBaseBlueprints
                .Where(b => !b.IsObsolete() && knownStructures.Where(k => k.shipTemplate == b.template).Count() > 0)
                .ToList();
            if (newBPs != null)
            {
                foreach (ShipBlueprint bp in newBPs)
                {
                    newBp |= bp.isNew;
                    hasUpg |= bp.isUpgraded;
                    if (newBp && hasUpg)
                    {
                        break;
                    }
                }
            }
            if (newBp && universe.turn > 0)
            {
                AppendNotification(new NotificationNewShipsAvailable(this));
            }

            if (newBp || (hasUpg && upgradesAvailableFromTech))
            {
                universe.DispatchMessage(new MessageRefreshEmpire(ID));
            }
        }

        /// <summary>
        /// Finds the nearest orbiting fleet, colony or development by squared distance, which keeps
        /// the same order as real distance without a square root. -1 marks "nothing found yet", so
        /// the first candidate is always taken. Ties keep the earlier candidate, so fleets win over
        /// colonies and colonies over developments. Returns null when there is no candidate.
        /// </summary>
        public ObjectBase GetClosestPresence(Vec3 position)
        {
            ObjectBase closestPresence = null;
            float closestDistance = -1;

            foreach (Fleet fleet in fleets)
            {
                if (fleet.orbiting == null)
                {
                    // can't place a star node in a non orbiting fleet
                    continue;
                }

                if (fleet.StarSystemNode == null)
                {
                    // this is a temporary node that is created from other places, and shoudln't be registered
                    continue;
                }

                float distance = Vec3.DistanceSq(position, fleet.orbiting.Position);
                if (closestDistance == -1 || distance < closestDistance)
                {
                    closestPresence = fleet;
                    closestDistance = distance;
                }
            }

            foreach (Colony col in colonies)
            {
                float distance = Vec3.DistanceSq(position, col.ColonizedPlanet.Position);
                if (closestDistance == -1 || distance < closestDistance)
                {
                    closestPresence = col;
                    closestDistance = distance;
                }
            }

            foreach (NodeDevelopment dev in developments)
            {
                float distance = Vec3.DistanceSq(position, dev.Placement.Position);
                if (closestDistance == -1 || distance < closestDistance)
                {
                    closestPresence = dev;
                    closestDistance = distance;
                }
            }
            return closestPresence;
        }
        /// <summary>
        /// A colony is looked up in colonies; any other settlement is cast to NodeDevelopment and
        /// looked up in developments.
        /// </summary>
        public bool IsSettlementOwner(Settlement settlement)
        {
            if (settlement == null)
            {
                return false;
            }
            if (settlement is Colony)
            {
                return colonies.Contains(settlement as Colony);
            }
            else
            {
                return developments.Contains(settlement as NodeDevelopment);
            }
        }

        /// <summary>
        /// Once the game has started, the settlement's star (if its parent is one) and its
        /// placement are explored if needed, and the star's presence bit is set at this
        /// civilization's index. Then the colony or development handler runs. Before the start,
        /// only the ownership bookkeeping and the protectorate check happen.
        /// </summary>
        public virtual void OnSettlementOwned(Settlement newSettlement)
        {
            if (universe.isStarted)
            {
                Star s = newSettlement.Placement.Parent as Star;

                if (s != null)
                {
                    if (!s.WasExploredBy(this))
                    {
                        s.Explore(newSettlement, this);
                    }

                    s.presence.Set(index);
                }

                // explored planets stay explored
                if (!newSettlement.Placement.WasExploredBy(this))
                {
                    newSettlement.Placement.Explore(newSettlement, this);
                }
            }
            if (newSettlement is Colony)
            {
                OnColonyOwned(newSettlement as Colony);
            }
            else if (newSettlement is NodeDevelopment)
            {
                OnNodeDevelopmentOwned(newSettlement as NodeDevelopment);
            }

            if (universe.isStarted)
            {
                // This runs after the ownership handler, so it happens once the settlement is in
                // colonies or developments.
                RefreshKnownNodeData(newSettlement.Placement);
            }

            IndependentCivilization.ReevaluateProtectorate(newSettlement.Placement.GetStar());
        }

        /// <summary>
        /// The attacking civilization is passed on only for developments, and the attacker fleets
        /// only for colonies. The protectorate is reevaluated in both cases.
        /// </summary>
        public virtual void OnSettlementLost(Settlement lostSettlement, Settlement.LostReason reason, Civilization attacker = null, List<Fleet> attackers = null)
        {
            if (lostSettlement is Colony)
            {
                OnColonyLost(lostSettlement as Colony, reason, attackers);
            }
            else if (lostSettlement is NodeDevelopment)
            {
                OnNodeDevelopmentLost(lostSettlement as NodeDevelopment, attacker);
            }

            IndependentCivilization.ReevaluateProtectorate(lostSettlement.Placement.GetStar());
        }

        /// <summary>
        /// A colony that is already listed, or whose owner ID differs from this civilization's, is
        /// rejected with an error and changes nothing. col.Owner must be non-null.
        /// </summary>
        public virtual void OnColonyOwned(Colony col)
        {
            if (colonies.Contains(col))
            {
                Debug.LogError("Colony already in the colony list of this civilization.");
                return;
            }

            if (col.Owner.ID != this.ID)
            {
                Debug.LogError("Colony doesn't belong to this civilization.");
                return;
            }

            colonies.Add(col);

            RefreshNotificationValidity();
            // The visitor is null here, so the home star's children are revealed without a fleet.
            RevealStarChildNodes(null, col.ColonizedPlanet.homeStar);

            col.UpdateVisibilityRange();
        }

        /// <summary>
        /// Unlike OnColonyOwned, this adds without checking for duplicates or ownership.
        /// </summary>
        public virtual void OnNodeDevelopmentOwned(NodeDevelopment development)
        {
            developments.Add(development);
        }



        /// <summary>
        /// Returns silently for a colony that is not in the list. Otherwise it removes the colony,
        /// clears the capital if needed, kills any assigned leader, checks survival, notifies every
        /// civilization, and clears the star presence bit only if nothing else of this owner
        /// remains in that star.
        /// </summary>
        public virtual void OnColonyLost(Colony col, Settlement.LostReason reason, List<Fleet> attackerFleets)
        {
            if (!colonies.Contains(col))
            {
                return;
            }

            OnAchievementEvent(AchievementEventType.LOSE_COLONY, 1);
            col.DoInterruptBlockade();

            colonies.Remove(col);
            if (col == capitalColony)
            {
                CapitalColony = null;
            }

            Civilization attacker = null;
            if (attackerFleets != null && attackerFleets.Count > 0)
            {
                // Only the owner of the first attacking fleet counts as the attacker; a null or
                // empty list leaves it null.
                attacker = attackerFleets[0].owner;
            }

            // this needs to be before CheckSurvival since this is called by it
            // and needs to add itself to the eliminators list (see the galactic senate notification)
            if (col.HasAssignedLeader())
            {
                universe.KillLeader(col.GetAssignedLeader(),
                    new MessageOnLeaderKilled.ColonyLostReason(reason, col));
            }
            CheckSurvival(attacker, reason);


            // The colony has already been removed, so a count of zero means it was the last one;
            // the star name is kept for later use.
            if (colonies.Count == 0)
            {
                starSystemNameWhenDestroyed = col.Placement.GetStar().Name;
            }

            // Presence stays if another planet colony (compared by ID, so the lost colony itself
            // is excluded) or a warpgate settlement in the home star has the same owner ID.
            // Example: losing planet A while still holding a warpgate settlement in the same star
            // keeps the presence bit.
            bool otherColonies = false;
            foreach (Planet p in col.ColonizedPlanet.homeStar.GetPlanets())
            {
                if (p == null)
                {
                    continue;
                }
                if (p.Colony != null && p.Colony.ID != col.ID)
                {
                    if (p.Colony.Owner != null && p.Colony.Owner.ID == col.Owner.ID)
                    {
                        otherColonies = true;
                        break;
                    }
                }
            }
            foreach (Warpgate w in col.ColonizedPlanet.homeStar.GetWarpgates())
            {
                if (w == null)
                {
                    continue;
                }
                if (w.Settlement != null)
                {
                    if (w.Settlement.Owner != null && w.Settlement.Owner.ID == col.Owner.ID)
                    {
                        otherColonies = true;
                        break;
                    }
                }
            }

            // Every civilization in the universe, this one included, gets the loss callback before
            // the presence bit is cleared.
            foreach (Civilization civ in universe.civilizations)
            {
                civ.OnCivilizationLostColony(this, col, reason, attackerFleets);
            }

            if (!otherColonies)
            {
                col.ColonizedPlanet.homeStar.presence.Clear(col.Owner.index);
            }

            RefreshNotificationValidity();
        }

        // in this case the removal is done by a civ, not by desyncing bugs or something.
        public virtual void OnNodeDevelopmentLost(NodeDevelopment development, Civilization remover)
        {
            // Returns silently for a development that is not in the list.
            if (!developments.Contains(development))
            {
                return;
            }
            developments.Remove(development);
            bool otherColonies = false;
            // The same presence test as for colonies: any planet colony or warpgate settlement in
            // this star with the same owner ID keeps the presence bit set.
            foreach (Planet p in development.Placement.GetStar().GetPlanets())
            {
                if (p == null)
                {
                    continue;
                }
                if (p.Colony != null)
                {
                    if (p.Colony.Owner != null && p.Colony.Owner.ID == development.Owner.ID)
                    {
                        otherColonies = true;
                        break;
                    }
                }
            }
            foreach (Warpgate w in development.Placement.GetStar().GetWarpgates())
            {
                if (w == null)
                {
                    continue;
                }
                if (w.Settlement != null)
                {
                    if (w.Settlement.Owner != null && w.Settlement.Owner.ID == development.Owner.ID)
                    {
                        otherColonies = true;
                        break;
                    }
                }
            }

            if (!otherColonies)
            {
                development.Placement.GetStar().presence.Clear(development.Owner.index);
            }
        }

        /// <summary>
        /// A node that is not a CelestialBody becomes null, and RefreshKnownNodeData then logs an
        /// error and returns.
        /// </summary>
        public virtual void OnNavigationNodeChanged(NavigationNode node)
        {
            RefreshKnownNodeData(node as CelestialBody);
        }

        /// <summary>
        /// Only this civilization's own fleets trigger exploration. The visited node itself is
        /// explored at the end whether or not its root is a star.
        /// </summary>
        public virtual void OnNavigationNodeVisited(NavigationNode node, Fleet visiter)
        {
            if (visiter.owner.ID == ID)
            {
                // our fleet just visited the node
                // - the node was just explored
                // - all the neighbors were just discovered

                Star s = node.Root as Star; // might not be a star, but it's root might 
                if (s != null)
                {
                    // This must be checked before Explore and RevealStarChildNodes, because those
                    // mark warpgates as explored and the check would then find none. Only a newly
                    // explored warpgate triggers the connections-changed event.
                    bool anyChildsAWarpgate = false;
                    foreach (NavigationNode child in s.connections)
                    {
                        if (child is Warpgate && !child.WasExploredBy(this))
                        {
                            anyChildsAWarpgate = true;
                            break;
                        }
                    }

                    s.Explore(visiter, this);
                    RevealStarChildNodes(visiter, s);
                    // The deep scan of the star runs only when the civilization has this
                    // achievement.
                    if (HasAchievement("techachievement_deep_scanner"))
                    {
                        s.DeepScan(visiter, this);
                    }
                    if (anyChildsAWarpgate)
                    {
                        universe.OnNavigationConnectionsChanged(this);
                    }
                }
                node.Explore(visiter, this);
            }
        }

        // this is to reveal the child nodes of a star, eg when a fleet arrives to that star,
        // the next step is to reveal them, and the one after that is to explore them.
        private void RevealStarChildNodes(Fleet visiter, Star visitedStar)
        {
            // Each child is discovered, and warpgates are explored right away; every interstellar
            // endpoint of every child is explored. visiter can be null, as in the call from
            // OnColonyOwned.
            foreach (NavigationNode child in visitedStar.Childs)
            {
                child.Discover(visiter, this);

                if (child is Warpgate)
                {
                    // the warpgates are both child and root nodes for the same star system
                    child.Explore(visiter, this);
                }

                // this reveals the systems that can be warped from the warpgate, but still not discover the planets
                List<NavigationNode> neightbors = child.GetAllInterstelarEndPoints().ToList();
                for (int i = 0; i < neightbors.Count; i++)
                {
                    neightbors[i].Explore(visiter, this);
                }
            }

        }

        #region nav node discovery

        /// <summary>
        /// The node is expected to be flagged already by node.Discover; if it is not, an error is
        /// logged and the code continues anyway. Planets and warpgates get a message and a
        /// detection reevaluation once the game has started. Stars only get their data and the
        /// hook. Other node types are ignored.
        /// </summary>
        public virtual void OnNavigationNodeDiscovered(NavigationNode node, IPositionScanner scanner)
        {
            if (!node.WasDiscovered(this))
            {
                Debug.LogError("Data incongruency: discovering a not properly flagged node. Maybe you aren't calling node.Discover() to do the job.");
            }
            if (node is Planet)
            {
                DiscoverNode(new KnownPlanetData(node as Planet, this));
                if (universe.isStarted)
                {
                    universe.DispatchMessage(new MessageOnNodeDiscovered(this,node, scanner));
                }
                OnPlanetDiscovered(node as Planet, scanner);
                if (universe.isStarted)
                {
                    // After a planet is discovered, this civilization's scanners reevaluate
                    // whether they detect the planet and each fleet orbiting it.
                    node.ReevaluateOthersScanDetectionOfMe(GetAllScanners());

                    foreach (Fleet f in node.OrbitingFleets)
                    {
                        f.ReevaluateOthersScanDetectionOfMe(GetAllScanners(),false);
                    }
                }
            }
            else if (node is Warpgate)
            {
                DiscoverNode(new KnownNodeData(node as Warpgate, this));
                if (universe.isStarted)
                {
                    universe.DispatchMessage(new MessageOnNodeDiscovered(this,node, scanner));
                }

                OnNonPlanetNodeDiscovered(node, scanner);

                if (universe.isStarted)
                {
                    node.ReevaluateOthersScanDetectionOfMe(GetAllScanners());

                    // reevaluate any fleet that is in transit and that could hit the node that was just discovered
                    ReevaluateTransitFleetsDetectionOfMe(node);
                }
            }
            else if (node is Star)
            {
                DiscoverNode(new KnownStarData(node as Star, this));
                OnNonPlanetNodeDiscovered(node, scanner);
            }
        }

        /// <summary>
        /// Same branches as OnNavigationNodeDiscovered, but with no scanner, no detection
        /// reevaluation, and no message for stars.
        /// </summary>
        public virtual void OnNavigationNodeDiscoveredByShareCharts(NavigationNode node, KnownNodeData sharedData)
        {
            if (!node.WasDiscovered(this))
            {
                Debug.LogError("Data incongruency: discovering a not properly flagged node. Maybe you aren't calling node.Discover() to do the job.");
            }
            if (node is Planet)
            {
                DiscoverNode(new KnownPlanetData(node as Planet, this));
                if (universe.isStarted)
                {
                    universe.DispatchMessage(new MessageOnNodeDiscovered(this, node, null));
                }
                OnPlanetDiscovered(node as Planet, null);
            }
            else if (node is Warpgate)
            {
                DiscoverNode(new KnownNodeData(node as Warpgate, this));
                if (universe.isStarted)
                {
                    universe.DispatchMessage(new MessageOnNodeDiscovered(this, node, null));
                }
                OnNonPlanetNodeDiscovered(node, null);
            }
            else if (node is Star)
            {
                DiscoverNode(new KnownStarData(node as Star, this));
                OnNonPlanetNodeDiscovered(node, null);
            }
        }
        
        /// <summary>
        /// Fleets that are not deleted and whose last safe node or next destination is this node
        /// get their detection by this civilization's scanners reevaluated. LastSafeNode must be
        /// non-null.
        /// </summary>
        private void ReevaluateTransitFleetsDetectionOfMe(NavigationNode node)
        {
            foreach (Fleet f in universe.Fleets)
            {
                if (f.IsDeleted())
                    continue;
                if (f.ID == ID)
                    continue;
                if (f.LastSafeNode.ID == node.ID || (f.NextDestination != null && f.NextDestination.ID == node.ID))
                {
                    f.ReevaluateOthersScanDetectionOfMe(GetAllScanners(),false);
                }
            }
        }

        /// <summary>
        /// Logs an error if the node has not been flagged by node.Explore, then refreshes its data
        /// and does the explore work. RefreshKnownNodeData needs the node to be discovered already.
        /// </summary>
        public virtual void OnNavigationNodeExplored(NavigationNode node, IPositionScanner scanner)
        {
            if (!node.WasExploredBy(this))
            {
                Debug.LogError("Data incongruency: exploring a not properly flagged node. Maybe you aren't calling node.Explore() to do the job.");
            }
            RefreshKnownNodeData(node as CelestialBody); // we call it again because we may have full knowledge of the node

            DoExploreNode(node, scanner);
        }

        /// <summary>
        /// Unlike OnNavigationNodeExplored, this does not refresh the known data, and it passes
        /// byShareCharts so the planet hook is skipped.
        /// </summary>
        public virtual void OnNavigationNodeExploredByShareCharts(NavigationNode node)
        {
            if (!node.WasExploredBy(this))
            {
                Debug.LogError("Data incongruency: exploring a not properly flagged node. Maybe you aren't calling node.Explore() to do the job.");
            }

            DoExploreNode(node, null, true);
        }

        /// <summary>
        /// A star is added to exploredStars, announced, and passed to OnStarExplored. Any other
        /// node except anomalies and Antaran spawn portals is announced, and a planet gets
        /// OnPlanetExplored unless the knowledge came from shared charts. Anomalies and portals get
        /// nothing.
        /// </summary>
        private void DoExploreNode(NavigationNode node, IPositionScanner scanner, bool byShareCharts = false)
        {
            if (node is Star)
            {
                ExploreStar(node as Star);
                if (universe.isStarted)
                {
                    universe.DispatchMessage(new MessageOnNodeExplored(this, node, scanner));
                }
                OnStarExplored(node as Star, scanner);
            }
            else if (!(node is Anomaly) && !(node is AntaranSpawnPortal))
            {
                if (universe.isStarted)
                {
                    universe.DispatchMessage(new MessageOnNodeExplored(this, node, scanner));
                }
                if (node is Planet && !byShareCharts)
                    OnPlanetExplored(node as Planet, scanner);
            }
        }

        /// <summary>
        /// A duplicate ID logs an error and keeps the existing entry, so discovering a node twice
        /// never replaces its data.
        /// </summary>
        protected void DiscoverNode(KnownNodeData nodeData)
        {
            if (knownNavigationNodes.ContainsKey(nodeData.ID))
            {
                Debug.LogError("T" + universe.turn + ": Discovering a planet that already are in the list of known nodes? something wrong! " + nodeData.ShortName);
                return;
            }

            knownNavigationNodes.Add(nodeData.ID, nodeData);
        }

        protected virtual void OnPlanetDiscovered(Planet planet, IPositionScanner discoveredBy = null)
        {
        }

        protected virtual void OnPlanetExplored(Planet planet, IPositionScanner exploredBy = null)
        {
        }

        /// <summary>
        /// A star that is already recorded logs an error and is not added again.
        /// </summary>
        private void ExploreStar(Star exploredStar)
        {
            if (exploredStars.Contains(exploredStar))
            {
                Debug.LogError("Exploring a star that already are in the list of known stars? something wrong! " + exploredStar.Name + " for the " + Name);
                return;
            }

            exploredStars.Add(exploredStar);
        }

        /// <summary>
        /// A notification is sent only after the start, for a non-omniscient civilization that is
        /// not exploring through shared charts (a field here, not a parameter), and only when a
        /// Fleet did the exploring. Without an explorer the target ID is -1.
        /// </summary>
        protected virtual void OnStarExplored(Star exploredStar, IPositionScanner exploredBy = null)
        {
            int notificationTargetID = exploredBy == null ? -1 : exploredBy.GetID();
            if (universe.isStarted && !IsOmniscient() && !exploringByShareCharts && exploredBy is Fleet)
            {
                AppendNotification(new NotificationStarDiscovered(universe, exploredStar), notificationTargetID);
            }



            // Warpgates are skipped here; RevealStarChildNodes explores them when a fleet visits.
            // Every other child, and each interstellar endpoint it exposes, is discovered.
            foreach (NavigationNode node in exploredStar.Childs)
            {
                if (node is Warpgate)
                {
                    continue;
                }
                node.Discover(exploredBy, this);
                // some structures expose the connection to another star system: tripwire for example
                foreach (NavigationNode endPoint in node.GetAllInterstelarEndPoints())
                {
                    endPoint.Discover(exploredBy, this);
                }
            }

            // Runs after every star exploration, whether or not any new connection was discovered.
            universe.OnNavigationConnectionsChanged(this);
        }

        protected virtual void OnNonPlanetNodeDiscovered(NavigationNode node, IPositionScanner discoveredBy = null)
        {
        }

        /// <summary>
        /// Known means explored by this civilization, not present in knownNavigationNodes.
        /// IsStarNameKnown gives the same answer.
        /// </summary>
        public bool IsStarKnown(Star star)
        {
            if (star == null)
            {
                return false;
            }
            return star.WasExploredBy(this);
        }

        /// <summary>
        /// Visited means the planet's explored flag, which is separate from discovery in
        /// knownNavigationNodes.
        /// </summary>
        public bool IsPlanetVisited(Planet planet)
        {
            return planet.WasExploredBy(this);
        }

        public bool IsStarNameKnown(Star star)
        {
            return IsStarKnown(star);
        }


        #endregion

        #region planetary data collection

        /// <summary>
        /// Both queries are lazy and read knownNavigationNodes when enumerated, so adding nodes
        /// while enumerating them throws an InvalidOperationException.
        /// </summary>
        public IEnumerable<KnownPlanetData> GetKnownPlanets()
        {
            return from m in knownNavigationNodes.Values.Where(m => m is KnownPlanetData) select m as KnownPlanetData;
        }

        public IEnumerable<KnownSettlementData> GetKnownSettlements()
        {
            return from m in knownNavigationNodes.Values.Where(m => m.HasSettlement()) select m.KnownSettlement;
        }

        /// <summary>
        /// Returns null for a null planet, for an unknown ID, and for a known entry that is not
        /// KnownPlanetData.
        /// </summary>
        public KnownPlanetData GetKnownPlanetData(Planet planet)
        {
            if (planet == null)
            {
                Core.Client.LogWarning("passing null to GetKnownPlanetData");
                return null;
            }

            if (knownNavigationNodes.ContainsKey(planet.ID))
            {
                return knownNavigationNodes[planet.ID] as KnownPlanetData;
            }
            return null;
        }

        public bool IsPlanetKnown(Planet planet)
        {
            if (planet == null)
            {
                Debug.LogWarning(ToString() + " asking if it knows a null Planet!");
                return false;
            }

            return knownNavigationNodes.ContainsKey(planet.ID);
        }

        public IEnumerable<KnownNodeData> GetKnownNodes()
        {
            return knownNavigationNodes.Values;
        }

        public bool IsNavigationNodeKnown(NavigationNode node)
        {
            if (node == null)
            {
                Debug.LogWarning(ToString() + " asking if it knows a null NavigationNode!");
                return false;
            }

            return knownNavigationNodes.ContainsKey(node.ID);
        }

        /// <summary>
        /// "Any" is true when either endpoint's root star is explored. "Both" needs both nodes in
        /// knownNavigationNodes. The two methods use different tests.
        /// </summary>
        public bool AreAnyTravelNodesKnown(NavigationNode src, NavigationNode dst)
        {
            return (src != null && IsStarKnown(src.Root as Star)) || (dst != null && IsStarKnown(dst.Root as Star));
        }

        public bool AreBothTravelNodesKnown(NavigationNode src, NavigationNode dst)
        {
            return src != null && IsNavigationNodeKnown(src) && dst != null && IsNavigationNodeKnown(dst);
        }

        /// <summary>
        /// TryGetValue does a single lookup; null means the node is unknown.
        /// </summary>
        public KnownNodeData GetKnownNode(int nodeID)
        {
            KnownNodeData node = null;

            if (!knownNavigationNodes.TryGetValue(nodeID, out node))
            {
                return null;
            }
            return node;
        }
        /// <summary>
        /// Returns null both for a missing ID and for an entry of another type; only the type
        /// mismatch logs a warning.
        /// </summary>
        public T Get<T>(int id)
            where T : KnownNodeData
        {
            KnownNodeData node = null;

            if ((!knownNavigationNodes.TryGetValue(id, out node)))
            {
                return null;
            }
            if (!(node is T))
            {
                Debug.LogWarning("A VisualNode with that ID (" + id + ") was found. But isn't of type " + typeof(T) + ". Instead is of type " + node.GetType() + ".");
                return null;
            }
            return node as T;
        }
        public KnownNodeData GetKnownNode(NavigationNode node)
        {
            if (node == null)
            {
                Debug.LogWarning(ToString() + " trying to call GetKnownNode() with a null parameter");
                return null;
            }
            if (knownNavigationNodes.ContainsKey(node.ID))
            {
                return knownNavigationNodes[node.ID];
            }
            return null;
        }

        /// <summary>
        /// Anomalies and Antaran spawn portals return silently because they are never refreshed.
        /// Any other body must already be in knownNavigationNodes, or an error is logged.
        /// </summary>
        public void RefreshKnownNodeData(CelestialBody body)
        {
            if (body == null)
            {
                Debug.LogError("Trying to refresh a null celestial body for the " + ToString() + " Civilization");
                return;
            }

            if (body is Anomaly)
            {
                return;
            }
            if (body is AntaranSpawnPortal)
            {
                return;
            }

            KnownNodeData node = null;

            if (!knownNavigationNodes.TryGetValue(body.ID, out node))
            {
                Debug.LogError("Trying to refresh a node that was not discovered yet! " + body.Name + " for " + ToString());
                return;
            }

            node.Refresh();
        }

        /// <summary>
        /// Builds a new list on every call: the omniscient module first (only when omniscient),
        /// then fleets, colonies and developments.
        /// </summary>
        public List<IPositionScanner> GetAllScanners()
        {
            List<IPositionScanner> result = new List<IPositionScanner>();

            if (IsOmniscient())
            {
                result.Add(omniscientModule);
            }

            foreach (Fleet f in fleets)
            {
                result.Add(f);
            }
            foreach (Colony c in colonies)
            {
                result.Add(c);
            }
            foreach (NodeDevelopment n in developments)
            {
                result.Add(n);
            }

            return result;
        }

        /// <summary>
        /// Subclasses can override this; the base value is MajorCivilization's constant.
        /// </summary>
        public virtual float GetBaseScannerRange()
        {
            return MajorCivilization.SCANNER_RANGE_BASE;
        }

        #endregion

        public List<Fleet> GetFleetsInVisibilityRange()
        {
            return objectsInVisibilityRange.Where(m => m is Fleet).Cast<Fleet>().ToList();
        }

        /// <summary>
        /// True as soon as one of the target's colonies sits on a planet that this civilization has
        /// discovered and explored and whose visibility bit at this civilization's index is set. A
        /// target with no colonies is never known.
        /// </summary>
        public bool IsCivilizationKnown(Civilization target)
        {
            foreach (Colony col in target.Colonies)
            {
                if (IsPlanetKnown(col.ColonizedPlanet) && col.ColonizedPlanet.WasExploredBy(this))
                {
                    BitField visib = col.ColonizedPlanet.Visibility;
                    if (visib.Get(index))
                    {
                        return true;
                    }
                }
            }
            return false;
        }
    }
}
