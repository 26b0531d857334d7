/*
 * Decides what a colony may build next and computes its production, research, food and pollution
 * figures. The availability methods start from the owner's known ship blueprints, structures and
 * projects and strip entries out through ordered filters. Most of these filters also look at the
 * colony's productionQueue unless ignoreQueue is set, and some look at other owned colonies around
 * the same star. The ETA methods turn a cost and a per-turn production figure into whole turns,
 * and hand off to saved workInProgress entries for items that are not at the front of the queue.
 * Production, research and pollution are built from the structures list, the planet's
 * productionGrid and resources, leader bonuses and the owner's difficulty multipliers.
 * GetProductionPoints also overwrites the autoCleanupPollution field, which the pollution ETA
 * reads later.
 */
using System.Linq;
using Backend.Civilizations;
using Backend.Core;
using Backend.Espionage;
using Backend.Fleets;
using Backend.Galaxy;
using Backend.Leaders;
using System;
using System.Collections.Generic;

namespace Backend.Settlements {
    public partial class Colony : Settlement, Leaders.Leader.IAssignment {

        /// <summary>
        /// Returns the ships this colony can queue: plain blueprints, plus one
        /// ShipRaceProductionItem for each distinct population race when a civilian-hull blueprint
        /// fails CanColonize. With ignoreQueue true, this colony's own queued ships neither block
        /// empire-unique hulls nor count against population, but Owner.HasBuildableInQueue is still
        /// consulted.
        /// </summary>
        public IEnumerable<IBuildable> GetAvailableShips(bool ignoreQueue = false) {
            var ret = new List<IBuildable>();

            var availableBlueprints = new List<ShipBlueprint>();
            // Obsolete blueprints are dropped first, and the rest go into a new list so the later
            // RemoveAll and RemoveAt calls never touch the owner's knownBlueprints.
            availableBlueprints.AddRange(Owner.knownBlueprints.Where(b => !b.IsObsolete()).ToArray());

            // An empire-unique blueprint is dropped when any owner fleet already holds a ship of
            // its hull, when the owner reports that hull queued, or (unless ignoreQueue) when this
            // queue holds a ship blueprint with the same hull key. Matching is by hull key, so two
            // empire-unique blueprints on one hull block each other.
            availableBlueprints.RemoveAll(s => s.EmpireUnique && (Owner.fleets.Any(f => f.GetShipsByHull(s.hull.key).Count > 0) || Owner.HasBuildableInQueue(s.hull.key, this) || (!ignoreQueue && productionQueue.Any(i => i.Buildable is ShipBlueprint && ((ShipBlueprint)i.Buildable).hull.key == s.hull.key))));

            // Counts civilian-hull ships already waiting in this queue; each one raises the
            // population needed for another civilian hull by one.
            int potentialColonies = 0;
            // For each item in queue, check if the item is civilian
            if (!ignoreQueue) {
                for (int i = 0; i < productionQueue.Count; i++) {
                    if (productionQueue[i].queueItem.Buildable is ShipBlueprint &&
                        ((ShipBlueprint)productionQueue[i].queueItem.Buildable).hull.civilianRequired) {
                        potentialColonies++;
                    }
                }
            }

            // Walks backwards so RemoveAt only shifts entries that were already visited; every
            // branch that removes an entry moves on before indexing that position again.
            for (int i = availableBlueprints.Count - 1; i >= 0; i--) {
                if (availableBlueprints[i].hull.civilianRequired) {
                    // Population must exceed 1 plus the queued civilian hulls. With Population 3
                    // and two such ships queued, 3 <= 3 removes the blueprint; with ignoreQueue,
                    // only Population <= 1 removes it.
                    if (Population <= 1 + (ignoreQueue ? 0 : potentialColonies)) { //A player cannot build a colony ship if population on the planet is to low
                        availableBlueprints.RemoveAt(i);
                        continue;
                    }
                }

                if (availableBlueprints[i].CanTransportMarines()) { //A player cannot build a troop ship if the planet has too few marines
                    // Removed when marine growth or the marine count is not positive, or, when
                    // TRANSPORT_MARINES_REQUIRED is set, when the whole-number marine count is
                    // below the owner's transport capacity figure for this blueprint.
                    if (GetMarinesGrowth() <= 0 || marinesCount <= 0 || (TRANSPORT_MARINES_REQUIRED && (int)marinesCount < Owner.GetTransportInfantryCapacityBPOnly(availableBlueprints[i]))) {
                        availableBlueprints.RemoveAt(i);
                        continue;
                    }
                }

                // Battleship hulls need at least one structure here with
                // allowsBattleshipsConstruction.
                if (availableBlueprints[i].hull.battleshipConstructionRequired && !CanBuildBattleships()) {
                    availableBlueprints.RemoveAt(i);
                } else if (availableBlueprints[i].hull.civilianRequired && !availableBlueprints[i].CanColonize()) {
                    foreach (var race in population.Select(p => p.Race).Distinct().ToList()) {
                        ret.Add(new ShipRaceProductionItem(availableBlueprints[i], race));
                    }
                    availableBlueprints.RemoveAt(i);
                }
            }
            ret.AddRange(availableBlueprints);
            return ret;
        }

        private bool CanBuildBattleships() {
            return structures.Any(s => s.allowsBattleshipsConstruction);
        }

        /// <summary>
        /// Keeps the known structures that pass both MeetsStructureAvailabilityFilters and
        /// IBuildableRequirementsMet. Unless ignoreQueue is set, a candidate is also dropped when a
        /// queued structure has the same key or reports IsUpgrade for it.
        /// </summary>
        public List<ColonyStructureType> GetAvailableStructures(bool ignoreQueue = false) {
            var available = Owner.knownStructures.Where(m => MeetsStructureAvailabilityFilters(m) && IBuildableRequirementsMet(m)).ToList();

            if (!ignoreQueue) {
                // Iterates the candidates backwards so RemoveAt is safe, and breaks out of the
                // queue scan after a removal so available[i] is never read for an entry that is
                // gone.
                for (int i = available.Count - 1; i >= 0; i--) {
                    for (int c = 0; c < productionQueue.Count; c++) {
                        // Queue entries that are not ColonyStructureType, such as ships or
                        // projects, cast to null and are skipped.
                        var structure = productionQueue[c].queueItem.Buildable as ColonyStructureType;
                        if (structure == null)
                            continue;

                        if (structure.key == available[i].key) {
                            available.RemoveAt(i);
                            break;
                        }
                        if (structure.IsUpgrade(available[i])) {

                            available.RemoveAt(i);
                            break;
                        }
                    }
                }
            }

            return available;
        }

        /// <summary>
        /// Ordered early-return checks in which the first matching rule decides. Two keys cut the
        /// rest short: the gravity generator returns RequiresGravityGenerators directly, and the
        /// alien management center returns true as soon as the unassimilated-citizen cost or the
        /// multi-race penalty is nonzero, skipping the assimilation check below.
        /// </summary>
        public bool MeetsStructureAvailabilityFilters(ColonyStructureType structure) {
            #region Availability filters
            if (structure.nonBuildable) {
                return false;
            }
            if (structure.requiresWorker) {
                return false;
            }
            // While the colony is blockaded, structures for which CanDefend is true are hidden.
            if (IsBlockaded && structure.CanDefend()) {
                return false;
            }
            // Allows one capitol per owner: it is hidden once Owner.capitalColony is set.
            if (structure.key == "structure_capitol" && Owner.capitalColony != null) {
                return false;
            }
            if (HasStructure(structure)) {
                return false;
            }
            if (!Owner.knownStructures.Contains(structure)) {
                return false;
            }
            // A system-unique structure is blocked when any other owned colony around the same
            // star has it, has it as an upgrade, or has its key queued. This colony is skipped
            // here; its own copy is covered by HasStructure above.
            if (structure.systemUnique) {
                var colonies = ColonizedPlanet.homeStar.GetColonies(Owner);
                foreach (var c in colonies) {
                    if (c.ID == ID)
                        continue;
                    if (c.HasStructure(structure) || c.HasUpgrade(structure) || c.HasBuildableInQueue(structure.key))
                        return false;
                }
            }
            // Empire-unique structures are blocked if the owner has built them, built them as an
            // upgrade, or has them queued; Owner.HasBuildableInQueue also receives this colony.
            if (structure.empireUnique) {
                if (Owner.HasBuiltStructure(structure.key) || Owner.HasBuiltUpgrade(structure.key) ||
                    Owner.HasBuildableInQueue(structure.key, this)) {
                    return false;
                }
            }
            // Hidden when any existing structure here reports IsUpgrade for the candidate.
            foreach (var s in structures) {
                if (s.IsUpgrade(structure)) {
                    return false;
                }
            }
            // An empire-unique prerequisite must first be built somewhere in the empire. After
            // that, a system-unique prerequisite must stand on another owned colony in this system
            // (this one is skipped in the search), and any other prerequisite, empire-unique ones
            // included, must be present on this colony.
            if (structure.requires != null) {
                if (structure.requires.empireUnique && !Owner.HasBuiltStructure(structure.requires.key)) {
                    return false;
                }
                if (structure.requires.systemUnique) {
                    var colonies = ColonizedPlanet.homeStar.GetColonies(Owner);
                    var found = false;
                    foreach (var c in colonies) {
                        if (c.ID == ID)
                            continue;
                        if (c.HasStructure(structure.requires)) {
                            found = true;
                            break;
                        }
                    }
                    if (!found) {
                        return false;
                    }
                } else if (!HasStructure(structure.requires)) {
                    return false;
                }
            }
            if (structure.key == "structure_gravity_generators") {
                return RequiresGravityGenerators();
            }
            if (structure.key == "structure_alien_management_center") {
                if (GetUnAssimilatedCitizenCost() != 0 || GetMultiRacePenatly() != 0) {
                    return true;
                }
            }
            // Structures that change the assimilation rate are offered only when at least one
            // population entry's Loyalty is not the owner.
            if (structure.assimilationRateModifier != 0) {
                var ret = false;
                for (int i = 0; i < population.Count; i++) {
                    if (population[i].Loyalty != Owner) {
                        ret = true;
                        break;
                    }
                }
                if (!ret) {
                    return false;
                }
            }

            #endregion
            return true;
        }

        /// <summary>
        /// Matches a queue entry by its identifier string, or, for ship blueprints, also by hull
        /// key, so a hull key finds any queued blueprint built on that hull.
        /// </summary>
        public bool HasBuildableInQueue(string key) {
            for (int c = 0; c < productionQueue.Count; c++) {
                var buildable = productionQueue[c].Buildable;
                if (buildable.GetIdentifierAsString() == key) {
                    return true;
                } else if (buildable is ShipBlueprint) {
                    var sb = buildable as ShipBlueprint;
                    if (sb.hull.key == key) {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// True as soon as one population entry has a gravity modifier below 1; an empty population
        /// gives false.
        /// </summary>
        public bool RequiresGravityGenerators() {
            var ret = false;
            for (int i = 0; i < population.Count; i++) {
                if (population[i].GetGravityModifier() < 1) {
                    ret = true;
                    break;
                }
            }
            return ret;
        }

        /// <summary>
        /// Checks the physical and game-setting requirements in order. It needs a moon on the
        /// planet, an asteroid-field biome on some planet of the home star, IsCompatible for this
        /// planet and owner, and no worker requirement. The three scientific victory keys also need
        /// the scientific victory condition to be enabled.
        /// </summary>
        public bool IBuildableRequirementsMet(ColonyStructureType structure) {
            if (structure.requiresMoon && !ColonizedPlanet.HasMoon()) {
                return false;
            }

            if (structure.requiresAsteroid) {
                var ret = false;
                foreach (var p in ColonizedPlanet.homeStar.GetPlanets()) {
                    if (p.Biome.key == "biome_asteroid_field") {
                        ret = true;
                        break;
                    }
                }
                if (!ret) {
                    return false;
                }
            }

            if (!structure.IsCompatible(ColonizedPlanet, Owner)) {
                return false;
            }

            if (structure.requiresWorker) {
                return false;
            }

            if (structure.key == "structure_scientific_victory_1" || structure.key == "structure_scientific_victory_2" || structure.key == "structure_scientific_victory_3") {
                if (!universe.IsVictoryConditionEnabled(Universe.VictoryType.Scientific)) {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Export is refused once this colony has the interplanetary administration. Terraforming
        /// needs a biome without jumpToGaia and an available next terraform biome. Gaia
        /// transformation is refused on a planet already in the Gaia biome. Projects that require a
        /// worker are always refused.
        /// </summary>
        public bool IBuildableRequirementsMet(ColonyProject project) {
            if (project.key == "colonyproject_export" && HasStructure("structure_interplanetary_administration")) {
                return false;
            }

            if (project.key == "colonyproject_terraforming") {
                if (ColonizedPlanet.Biome.jumpToGaia || ColonizedPlanet.GetNextAvailableTerraformBiome() == null) {
                    return false;
                }
            }

            if (project.key == "colonyproject_gaia_transformation" && ColonizedPlanet.Biome.key == "biome_gaia") {
                return false;
            }

            if (project.requiresWorker) {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Starts from the owner's known projects with duplicates removed, then drops entries by
        /// planet state, requirement checks, system-capitol rules, queue contents (unless
        /// ignoreQueue) and pollution. List.Find returns null for an absent key, and
        /// List.Remove(null) then just returns false, so a missing project causes no error.
        /// </summary>
        public IEnumerable<ColonyProject> GetAvailableProjects(bool ignoreQueue = false) {
            var projList = new List<ColonyProject>();
            projList.AddRange(Owner.knownProjects.Distinct().ToArray());

            int habitablePlanetCount = 0;
            Star s = ColonizedPlanet.homeStar;
            // Counts the planets around the home star that IsColonizable reports as open to the
            // owner; when there are none, the colony base project is removed.
            for (int i = 0; i < s.GetPlanets().Count; i++) {
                if (s.GetPlanets()[i] != null && s.GetPlanets()[i].IsColonizable(Owner)) {
                    habitablePlanetCount++;
                }
            }

            if (habitablePlanetCount == 0) {
                var colonyProj = projList.Find(data => data.key == "colonyproject_colony_base");
                projList.Remove(colonyProj);
            }

            if (ColonizedPlanet.Biome.jumpToGaia || ColonizedPlanet.GetNextAvailableTerraformBiome() == null) {
                var terraformProj = projList.Find(data => data.key == "colonyproject_terraforming");
                projList.Remove(terraformProj);
            }

            // Gaia transformation is kept only on a biome with jumpToGaia, the same flag that
            // removes terraforming above, so a planet shows at most one of the two.
            if (!ColonizedPlanet.Biome.jumpToGaia) {
                var gaiaTerrProj = projList.Find(data => data.key == "colonyproject_gaia_transformation");
                projList.Remove(gaiaTerrProj);
            }

            // The system capitol for this star and owner; export is offered only when that capitol
            // exists and is a different colony.
            var capColony = GetSystemCapitol(ColonizedPlanet.homeStar, Owner);

            for (int i = projList.Count - 1; i >= 0; i--) {
                if (!IBuildableRequirementsMet(projList[i])) {
                    projList.RemoveAt(i);
                    continue;
                }
                if (projList[i].key == "colonyproject_export") {
                    if (capColony == null || capColony.ID == ID) {
                        projList.RemoveAt(i);
                        continue;
                    }
                }
                // An empty requiredStructure means no structure is needed; otherwise the colony
                // must have that structure. Every project that survives must also be IsCompatible
                // with the planet.
                if (projList[i].requiredStructure != string.Empty && !HasStructure(projList[i].requiredStructure)) {
                    projList.RemoveAt(i);
                    continue;
                } else if (!projList[i].IsCompatible(ColonizedPlanet)) {
                    projList.RemoveAt(i);
                    continue;
                }
            }

            if (!ignoreQueue) {
                for (int i = projList.Count - 1; i >= 0; i--) {
                    var project = projList[i];
                    // Check if this project is in production queue already
                    for (int c = 0; c < productionQueue.Count; c++) {
                        var queuedProject = productionQueue[c].queueItem.Buildable as ColonyProject;
                        if (queuedProject != null && queuedProject.key == project.key) {

                            projList.Remove(project);
                            break;
                        }
                    }
                }
            }

            // Pollution cleanup is offered only while the planet's pollution is above zero.
            if (ColonizedPlanet.Pollution <= 0) {
                var ecoRes = projList.Find(data => data.key == "colonyproject_pollution_cleanup");
                projList.Remove(ecoRes);
            }

            return projList;
        }

        /// <summary>
        /// The front of the queue is the item in production, or null for an empty queue;
        /// IsCurrentProduction and IsTerraforming build on this.
        /// </summary>
        public IBuildable GetCurrentProductionBuildable() {
            if (productionQueue.Count > 0) {
                var item = productionQueue[0].Buildable;
                return item;
            }
            return null;
        }

        public bool IsCurrentProduction(string identifier) {
            var m = GetCurrentProductionBuildable();
            return m != null && m.GetIdentifierAsString() == identifier;
        }

        /// <summary>
        /// Gets the prduction progress of the current production project.
        /// </summary>
        /// <returns></returns>
        public float GetProductionProgress() {
            var item = CurrentProductionItem;

            if (item == null)
                return 0;

            return item.Item.GetCurrentProductionProgress(this);
        }

        /// <summary>
        /// Gets the production progress that has been achieved for the next available turn. 
        /// </summary>
        /// <returns></returns>
        public float GetNextProductionProgress() {
            var item = CurrentProductionItem;

            if (item == null)
                return 0;

            return item.Item.GetFutureProductionProgress(this);
        }

        /// <summary>
        /// Gets the production progress for the given production identifier
        /// </summary>
        /// <param name="productionIdentifier">The identifier of the project</param>
        /// <returns>Production progress of the project</returns>
        public float GetProductionProgress(string productionIdentifier) {
            for (int i = 0; i < productionQueue.Count; i++) {
                if (productionQueue[i].Buildable.GetIdentifierAsString() == productionIdentifier) {
                    return 0;
                }
            }

            // Looks up saved progress in workInProgress by identifier; a key with no saved entry
            // reports 0.
            if (workInProgress.ContainsKey(productionIdentifier)) {
                return workInProgress[productionIdentifier].GetCurrentProductionProgress(this);
            } else {
                return 0;
            }
        }

        /// <summary>
        /// Determines if a colony is building the project specified by the key
        /// </summary>
        /// <returns><c>true</c>, if item in production queue was ised, <c>false</c> otherwise.</returns>
        /// <param name="ib">structure</param>
        public bool IsItemInProductionQueue(IBuildable ib) {
            // Matches by GetName rather than by identifier, so two buildables that share a name
            // count as the same.
            return (productionQueue.Where(m => m.Buildable.GetName() == ib.GetName()).Count() > 0);
        }

        /// <summary>
        /// Gets a copy of the items in the production queue
        /// </summary>
        /// <returns>The list of queue items</returns>
        public List<ProductionQueueItem> GetProductionQueueItems() {
            // A new list, so callers can add or remove entries without altering productionQueue.
            var ret = new List<ProductionQueueItem>();
            ret.AddRange(productionQueue);
            return ret;
        }

        /// <summary>
        /// Retrieve the total number of Items in the current production queue
        /// </summary>
        /// <returns>The queue length</returns>
        public int GetQueueLength() {
            return productionQueue.Count;
        }

        /// <summary>
        /// Computes number of turns until the given project is completed. This number will change depending on the production output, 
        /// so it will always be wise to recompute production every turn this call is made since changes in production point may occur.
        /// </summary>
        /// <param name="project">Project.</param>
        public int GetProductionETA(IBuildable project) {
            // Uses the colony's current GetProductionPoints as the per-turn figure.
            return GetProductionETA(project, GetProductionPoints());
        }

        /// <summary>
        /// Computes number of turns until the given project is completed. This number will change depending on the production output, 
        /// so it will always be wise to recompute production every turn this call is made since changes in production point may occur.
        /// </summary>
        /// <param name="project">Project.</param>
        /// <param name="production">projected production</param>
        public int GetProductionETA(IBuildable project, float production) {
            // Zero production or zero population gives 0.
            if (production <= 0 || Population == 0) {
                return 0;
            }

            // An item that is not the current one but has saved progress in workInProgress
            // computes its own ETA from that entry.
            if (CurrentProductionItem == null || CurrentProductionItem.Buildable.GetIdentifierAsString() != project.GetIdentifierAsString()) {
                if (workInProgress.ContainsKey(project.GetIdentifierAsString())) {
                    var item = workInProgress[project.GetIdentifierAsString()];
                    return item.GetProductionETA(this);
                }
            }

            float cost = GetProductionCost(project);

            // Turns = ceil((cost - accumulated, with accumulated capped at cost) / production),
            // and at least 1. For cost 100, AccumProductionPoints 30 and production 20, this gives
            // ceil(70 / 20) = 4; with 120 accumulated, nothing remains and the result is 1.
            return (int)Math.Max(1, Math.Ceiling((cost - Math.Min(AccumProductionPoints, cost)) / (production)));
        }

        /// <summary>
        /// Works like GetProductionETA, but with no production or no population it assumes 1 point
        /// per turn, so the result is the remaining cost in turns rather than 0.
        /// </summary>
        public int GetProductionETAWhenProdIsNull(IBuildable project) {
            float production = GetProductionPoints();

            if (production <= 0 || Population == 0) {
                production = 1;
            }

            if (CurrentProductionItem == null || CurrentProductionItem.Buildable.GetIdentifierAsString() != project.GetIdentifierAsString()) {
                if (workInProgress.ContainsKey(project.GetIdentifierAsString())) {
                    var item = workInProgress[project.GetIdentifierAsString()];
                    return item.GetProductionETA(this);
                }
            }

            float cost = GetProductionCost(project);

            return (int)Math.Max(1, Math.Ceiling((cost - Math.Min(AccumProductionPoints, cost)) / (production)));
        }

        /// <summary>
        /// Counts the whole queue: each queued item and then the project take ceil(full cost /
        /// production) turns, at least 1 each, with no accumulated points or saved progress
        /// subtracted. With production 10, queued costs 25 and 5, and a project costing 40, the
        /// result is 3 + 1 + 4 = 8.
        /// </summary>
        public int GetRealProductionETA(IBuildable project) {
            
            float production = GetProductionPoints();

            if (production <= 0 || Population == 0) {
                return 0;
            }
            var queueProductionOverall = 0;

            foreach (ProductionQueueItem new2ProjectKey in productionQueue) {
                queueProductionOverall += (int)Math.Max(1,Math.Ceiling((GetProductionCost(new2ProjectKey.Buildable))/(production)));
            }
                
            return queueProductionOverall + (int)Math.Max(1,Math.Ceiling((GetProductionCost(project))/(production)));
        }

        /// <summary>
        /// Gets the turn this colony will finish building the current production item.
        /// </summary>
        /// <returns>The production eta.</returns>
        public int GetCurrentProductionETA() {
            // Returns 0 for an empty colony, no production or an empty queue; otherwise the front
            // queue item computes its own ETA.
            if (Population == 0) {
                return 0;
            }
            float production = GetProductionPoints();

            if (production <= 0 || productionQueue.Count == 0) {
                return 0;
            }

            var item = productionQueue.First().queueItem;

            return item.GetProductionETA(this);
        }

        /// <summary>
        /// Flat sum of every structure's life-support bonus, with no multiplier applied.
        /// </summary>
        public float GetLifeFromStructures() {
            float ret = 0.0f;
            foreach (ColonyStructureType str in structures) {
                ret += str.baseLifeSupportBonus;
            }

            return ret;
        }

        /// <summary>
        /// Same sum as GetStructureIndustryOutput: the flat baseProductionBonus of all structures,
        /// before any multiplier.
        /// </summary>
        public float GetProductionFromStructures() {
            float ret = 0.0f;
            foreach (ColonyStructureType str in structures) {
                ret += str.baseProductionBonus;
            }
            return ret;
        }

        /// <summary>
        /// Flat research from structures, before the research multiplier that GetResearchPoints
        /// applies.
        /// </summary>
        public float GetResearchFromStructures() {
            float ret = 0.0f;
            foreach (ColonyStructureType str in structures) {
                ret += str.baseResearchBonus;
            }
            return ret;
        }

        /// <summary>
        /// Starts at 1 and adds each structure's totalResearchMultiplierBonus, so two structures at
        /// 0.25 give 1.5.
        /// </summary>
        public float GetResearchMultiplierFromStructures() {
            float ret = 1.0f;
            foreach (ColonyStructureType str in structures) {
                ret += str.totalResearchMultiplierBonus;
            }
            return ret;
        }

        /// <summary>
        /// Takes the grid's research output, scaled by 1 plus the summed workerResearchBonus of all
        /// structures, and adds the owner's per-researcher yield bonus times Researchers. The total
        /// is then multiplied by the owner's research yield multiplier. A planet with no production
        /// grid yields 0, researcher bonus included.
        /// </summary>
        public float GetResearchFromPopulation() {
            if (ColonizedPlanet.productionGrid == null) {
                return 0;
            }

            float researchMod = 0;
            foreach (ColonyStructureType structure in structures) {
                researchMod += structure.workerResearchBonus;
            }

            float ret = ((float)ColonizedPlanet.productionGrid.GetTotalOutput(ProductionSquare.SquareType.Research) * (1f + researchMod)) + (Owner.GetResearchYieldBonus() * Researchers);
            ret = (float)(ret * Owner.GetResearchYieldMultiplier());
            return ret;
        }

        /// <summary>
        /// Adds researchBonus once for each resource type whose amount is above zero; the amount
        /// itself does not scale it.
        /// </summary>
        public float GetResearchFromResources() {
            float ret = 0;
            foreach (var key in ColonizedPlanet.planetaryResources.Where(pr => pr.Value > 0).Select(s => s.Key)) {
                ret += key.researchBonus;
            }
            return ret;
        }

        /// <summary>
        /// Returns 0 inside a time anomaly or under research sabotage. Otherwise the multiplier (1
        /// + structure bonuses + leader percent / 100) applies to population and structure research
        /// only. Ally and resource research are added unscaled, then the difficulty multiplier
        /// applies and the result is rounded to two decimals. Example: population 10 and structures
        /// 5 at multiplier 1.5 give 22.5; adding allies 2 and resources 1 gives 25.5; difficulty
        /// 1.2 gives 30.6.
        /// </summary>
        public float GetResearchPoints() {
            var c = this;
            if (c.inTimeAnomaly()) return 0;

            if (HasEffect(MissionEffect.SabotateResearch)) {
                return 0;
            }
            float ret = 1.0f;
            foreach (ColonyStructureType str in structures) {
                ret += str.totalResearchMultiplierBonus;
            }
            ret += GetLeaderBonusValue(LeaderBonus.TYPE_COLONY_RESEARCH) / 100.0f;
            var difficultyMultiplier = Owner.GetDifficultyMultiplier(Civilization.DifficultyMultiplierType.RESEARCH);

            var researchPoints = (GetResearchFromPopulation() + GetResearchFromStructures()) * ret + GetResearchFromIndependentAllies() + GetResearchFromResources();
            return (float)Math.Round(researchPoints * difficultyMultiplier, 2);
        }

        /// <summary>
        /// Sums the research bonus of each known independent civilization that has a capital,
        /// treats the owner as protector, and has that capital at this colony's star. Owners that
        /// are not major civilizations get 0.
        /// </summary>
        public float GetResearchFromIndependentAllies() {
            var bonus = 0f;
            var civ = Owner as MajorCivilization;
            if (civ != null) {
                foreach (var allies in civ.knownIndependentCivilizations) {
                    if (allies.CapitalColony == null)
                        continue;
                    if (allies.IsProtector(civ) && allies.CapitalColony.Placement.GetStar() == Placement.GetStar()) {
                        bonus += allies.GetBonusValue(MinorCivClass.BONUS_RESEARCH);
                    }
                }
            }
            return bonus;
        }

        /// <summary>
        /// Grid industry output times the worker yield multiplier; sabotage or a missing grid makes
        /// it 0. Structure and leader multipliers are applied later, in
        /// GetRawTotalWorkersIndustryOutput.
        /// </summary>
        public float GetWorkerIndustryOutput() {
            if (HasEffect(MissionEffect.SabotageProduction)) {
                return 0;
            }
            if (ColonizedPlanet.productionGrid == null) {
                return 0;
            }

            return (float)ColonizedPlanet.productionGrid.GetTotalOutput(ProductionSquare.SquareType.Industry) * GetProductionWorkerYieldMultiplier();
        }

        /// <summary>
        /// 1 plus each structure's workerYieldMultiplierBonus; with no structures it is exactly 1.
        /// </summary>
        public float GetProductionWorkerYieldMultiplier() {
            float extraYield = 1f;
            foreach (ColonyStructureType structure in structures) {
                extraYield += structure.workerYieldMultiplierBonus;
            }

            return extraYield;
        }

        public float GetStructureIndustryOutput() {
            float ret = 0.0f;
            foreach (ColonyStructureType str in structures) {
                ret += str.baseProductionBonus;
            }
            return ret;
        }

        /// <summary>
        /// Flat sum of maxPopulationBonus over all structures.
        /// </summary>
        public float GetStructurePopulationBonus() {
            float ret = 0f;
            foreach (ColonyStructureType str in structures) {
                ret += str.maxPopulationBonus;
            }
            return ret;
        }

        /// <summary>
        /// Per-turn production available to the queue: local plus imported production, rounded to
        /// two decimals, minus whatever auto cleanup takes. Each call also overwrites
        /// autoCleanupPollution, which GetPollutionETAToDowngradeBiome reads, so that ETA reflects
        /// the last call of this method. Auto cleanup is skipped while a cleanup or terraforming
        /// project is current.
        /// </summary>
        public float GetProductionPoints() {
            var c = this;
            if (c.inTimeAnomaly()) return 0;

            float prod = (float)Math.Round(GetLocalProductionPoints() + GetImportedProduction(), 2);

            if (isAutoCleanup && !IsCleaningPollution() && !IsTerraforming()) {
                // The cleanup goal is this turn's pollution plus what the planet already holds,
                // minus what the planet absorbs by itself.
                float goalPollutionCosts = GetPollutionProduced();
                goalPollutionCosts += ColonizedPlanet.Pollution;
                goalPollutionCosts -= ColonizedPlanet.GetPollutionAbsorption();

                if (goalPollutionCosts > 0) {
                    // Writing CLEANUP_RATE as r, removing g pollution costs g / -r production. If
                    // that cost exceeds prod, the goal is cut to prod * -r, so cleanup consumes
                    // all production and prod ends at exactly 0 rather than below it.
                    float fixedCost = goalPollutionCosts / -CLEANUP_RATE;
                    if (fixedCost > prod) {
                        goalPollutionCosts = prod * -CLEANUP_RATE;
                    }

                    prod = prod - goalPollutionCosts / -CLEANUP_RATE;
                    // Stores the goal actually paid for, in pollution units, for the pollution
                    // ETA.
                    autoCleanupPollution = goalPollutionCosts;
                } else {
                    autoCleanupPollution = 0;
                }
            } else {
                autoCleanupPollution = 0;
            }

            return prod;
        }

        /// <summary>
        /// 1 plus structure multipliers plus leader percent / 100; pirate owners get 0.
        /// </summary>
        private float GetProductionMultiplierBonus() {
            if (Owner is PirateCivilization) {
                return 0f;
            }
            float ret = 1.0f;
            foreach (ColonyStructureType str in structures) {
                ret += str.totalProductionMultiplierBonus;
            }
            ret += GetLeaderBonusValue(LeaderBonus.TYPE_COLONY_PRODUCTION) / 100.0f;
            return ret;
        }

        /// <summary>
        /// Production made by this colony itself: worker output, base output and independent-ally
        /// production, with no imports. GetPollutionProduced uses this rather than
        /// GetProductionPoints, so pollution follows local industry only.
        /// </summary>
        public float GetLocalProductionPoints() {
            var ret = this;
            return GetTotalWorkerIndustryOutput() + GetTotalBaseIndustryOutput() + ret.GetProductionFromIndependentAllies();
        }

        /// <summary>
        /// Worker output times (1 + summed totalProductionMultiplierBonus + leader production
        /// percent / 100). For example, worker output 20 with a structure bonus of 0.5 and a leader
        /// bonus of 10 gives 20 * 1.6 = 32. Pirate owners produce 0 here.
        /// </summary>
        private float GetRawTotalWorkersIndustryOutput() {
            if (Owner is PirateCivilization) {
                return 0f;
            }
            float productionMod = 1f;
            foreach (ColonyStructureType structure in structures) {
                productionMod += structure.totalProductionMultiplierBonus;
            }
            productionMod += GetLeaderBonusValue(LeaderBonus.TYPE_COLONY_PRODUCTION) / 100.0f;
            return GetWorkerIndustryOutput() * productionMod;
        }


        /// <summary>
        /// Applies the owner's colony-production difficulty multiplier on top of the raw figure.
        /// </summary>
        public float GetTotalWorkerIndustryOutput() {
            float difficultyMultiplier = Owner.GetDifficultyMultiplier(Civilization.DifficultyMultiplierType.COLONY_PRODUCTION);
            return GetRawTotalWorkersIndustryOutput() * difficultyMultiplier;
        }

        /// <summary>
        /// Flat structure production gets the same multiplier as worker output, but resource
        /// production is added afterwards, unscaled; difficulty is applied later in
        /// GetTotalBaseIndustryOutput. Pirate owners get 0 here, resources included.
        /// </summary>
        private float GetRawTotalBaseIndustryOutput() {
            if (Owner is PirateCivilization) {
                return 0f;
            }
            float productionMod = 1f;
            foreach (ColonyStructureType structure in structures) {
                productionMod += structure.totalProductionMultiplierBonus;
            }
            productionMod += GetLeaderBonusValue(LeaderBonus.TYPE_COLONY_PRODUCTION) / 100.0f;
            return GetStructureIndustryOutput() * productionMod + GetProductionFromResources();
        }

        public float GetTotalBaseIndustryOutput() {
            float difficultyMultiplier = Owner.GetDifficultyMultiplier(Civilization.DifficultyMultiplierType.COLONY_PRODUCTION);
            return GetRawTotalBaseIndustryOutput() * difficultyMultiplier;
        }

        /// <summary>
        /// Production gained or lost through the difficulty multiplier, times POLLUTION_RATE;
        /// GetPollutionProduced subtracts it. For a raw 50 at multiplier 1.2 (total 60), the
        /// additional 10 yields 10 * POLLUTION_RATE of cleanup. A multiplier below 1 makes the
        /// value negative, which raises pollution.
        /// </summary>
        public float GetAdditionalCleanupByDifficulty() {
            float additionalProd = GetTotalBaseIndustryOutput() - GetRawTotalBaseIndustryOutput()
                                 + GetTotalWorkerIndustryOutput() - GetRawTotalWorkersIndustryOutput();

            return (additionalProd * POLLUTION_RATE);
        }

        /// <summary>
        /// A system capitol adds the full GetProductionPoints of every owned colony in its system
        /// that is exporting. With the interplanetary administration, a major owner also adds the
        /// production of each protected independent civilization whose capital is at this star.
        /// Each source's GetProductionPoints runs its own auto cleanup first, so only what remains
        /// is imported.
        /// </summary>
        public float GetImportedProduction() {
            float ret = 0f;
            if (IsSystemCapitol()) {
                var colonies = ColonizedPlanet.homeStar.GetColonies(Owner);
                foreach (var c in colonies) {
                    if (c.IsExporting()) {
                        ret += c.GetProductionPoints();
                    }
                }
            }
            if (Owner is MajorCivilization) {
                if (structures.Any(s => s.key == "structure_interplanetary_administration")) {
                    var civ = Owner as MajorCivilization;
                    foreach (var allies in civ.knownIndependentCivilizations) {
                        if (allies.IsProtector(civ) && allies.CapitalColony != null && allies.CapitalColony.Placement.GetStar() == Placement.GetStar()) {
                            ret += allies.CapitalColony.GetProductionPoints();
                        }
                    }
                }
            }
            return ret;
        }

        /// <summary>
        /// Adds productionBonus once for each resource type present in any positive amount.
        /// </summary>
        public float GetProductionFromResources() {
            float ret = 0;
            foreach (var key in ColonizedPlanet.planetaryResources.Where(pr => pr.Value > 0).Select(s => s.Key)) {
                ret += key.productionBonus;
            }
            return ret;
        }

        /// <summary>
        /// Turns until pollution reaches the planet size's capacity: the remaining capacity divided
        /// by net growth, rounded up and never negative. Net growth is produced pollution minus the
        /// stored autoCleanupPollution (scaled by the difficulty multiplier, capped at 1) minus
        /// absorption; if that is not positive, -1 is returned. Example: capacity 100, pollution 40
        /// and net growth 7 give ceil(60 / 7) = 9.
        /// </summary>
        public int GetPollutionETAToDowngradeBiome(bool applyingCleanup = true) {
            float total = ColonizedPlanet.Size.pollutionCapacity - ColonizedPlanet.Pollution;
            float pollution = GetPollutionProduced(applyingCleanup) - autoCleanupPollution * Math.Min(Owner.GetDifficultyMultiplier(Civilization.DifficultyMultiplierType.COLONY_PRODUCTION),1f);
            float resultingPollution = pollution - ColonizedPlanet.GetPollutionAbsorption();
            if (resultingPollution <= 0) {
                return -1;
            }
            return Math.Max(0,(int)Math.Ceiling(total / resultingPollution));
        }

        /// <summary>
        /// Flat pollutionCleaningRate summed over all structures; 0 inside a time anomaly.
        /// </summary>
        public float GetTotalPollutionCleaning() {
            var c = this;
            if (c.inTimeAnomaly()) return 0;
            float ret = 0;
            foreach (ColonyStructureType str in structures) {
                ret += str.pollutionCleaningRate;
            }
            return ret;
        }

        /// <summary>
        /// Starts at 1 and subtracts each structure's pollutionMultiplierReduction, so two
        /// structures at 0.2 leave 0.6 of the pollution.
        /// </summary>
        public float GetPollutionMultiplierReduction() {
            float ret = 1.0f;
            foreach (ColonyStructureType str in structures) {
                ret -= str.pollutionMultiplierReduction;
            }
            return ret;
        }

        /// <summary>
        /// Net pollution per turn, rounded to a whole number and possibly negative; 0 inside a time
        /// anomaly. Citizens add round(count * CITIZEN_POLLUTION_RATE) and local industry adds
        /// industry * POLLUTION_RATE. Their sum is scaled by the structure reduction and the
        /// owner's pollution control. Structure cleaning, the leader bonus and the difficulty
        /// cleanup are then subtracted, along with industryCleanup (-industry * CLEANUP_RATE) when
        /// applyCleanup is set and a cleanup project is current.
        /// </summary>
        public float GetPollutionProduced(bool applyCleanup = true) {
            var c = this;
            if (c.inTimeAnomaly()) return 0;
            float basePollution = (float)Math.Round(population.Count * CITIZEN_POLLUTION_RATE);
            float industry = GetLocalProductionPoints();
            float cleanupRate = GetTotalPollutionCleaning();
            float pollution = (industry) * (POLLUTION_RATE);
            pollution = (float)((basePollution + pollution) * GetPollutionMultiplierReduction());
            var pollutionModifier = Owner.GetPollutionControl();
            pollution = pollution * pollutionModifier;
            float industryCleanup = 0;

            // Ecological restoration
            if (IsTerraforming()) {
                // While terraforming, only structure cleaning counts: the result is its negative,
                // and every other source is ignored.
                return -cleanupRate;
            } else if (applyCleanup && IsCleaningPollution()) {
                industryCleanup = -industry * CLEANUP_RATE;
            }

            float leaderModifier = GetLeaderBonusValue(LeaderBonus.TYPE_COLONY_POLLUTION_CLEANUP);
            float bonusCleanup = GetAdditionalCleanupByDifficulty();
            return (float)Math.Round(pollution - cleanupRate - leaderModifier - industryCleanup - bonusCleanup);
        }

        public bool IsTerraforming() {
            if (GetCurrentProductionBuildable() == null) {
                return false;
            }

            // Only a ColonyProject at the front of the queue can be terraforming, and its
            // IsTerraformationProject decides.
            if (GetCurrentProductionBuildable() is ColonyProject) {
                return ((ColonyProject)GetCurrentProductionBuildable()).IsTerraformationProject();
            }
            return false;
        }

        /// <summary>
        /// Flat life-support bonus of all structures times (1 + the owner's food yield bonus); for
        /// example, 4 with a 0.25 bonus gives 5.
        /// </summary>
        public float GetBaseFoodProduction() {
            float ret = 0.0f;
            foreach (ColonyStructureType str in structures) {
                ret += str.baseLifeSupportBonus;
            }

            return ret * (1.0f + Owner.GetFoodYieldMultiplierBonus());
        }

        public float GetWorkerFoodProduction() {
            // Like the research and industry methods, this returns zero when the planet has no
            // production grid.
            if (ColonizedPlanet.productionGrid == null) {
                return 0;
            }
            // Grid food output, scaled by the same owner food bonus as GetBaseFoodProduction.
            return (float)ColonizedPlanet.productionGrid.GetTotalOutput(ProductionSquare.SquareType.Food) * (1f + Owner.GetFoodYieldMultiplierBonus());
        }

    }
}
