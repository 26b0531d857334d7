/*
 * Runs a colony's people and its build queue: it ends a revolt, keeps queued ship designs current,
 * decides strikes and assimilation, counts what queued ships will use up, serves as a post for a
 * leader, and supplies telemetry and checksum values. Citizens live in population and feed the
 * morale, assimilation and headcount members. productionQueue and the workInProgress dictionary,
 * keyed by buildable identifier, must change together whenever a queued item changes design.
 * Assimilation moves at most one citizen per UpdateCitizens call, and each change re-runs
 * RefreshMorale, which reassigns strikes from the stored strikeSequence order.
 */
using System.Collections.Generic;
using System.Linq;

namespace Backend.Settlements
{
    public partial class Colony : Settlement, Backend.Leaders.Leader.IAssignment
    {
        #region Revolt
        /// <summary>
        /// Returns a revolted colony to normal running under its current Owner, then reruns the
        /// owner-facing updates in a fixed order. isInRevolt is cleared first, and GetScannerRange
        /// below reports 0 while that flag is set.
        /// </summary>
        private void EndRevolt()
        {
            revoltEndTurn = 0;
            // A call on a colony that is not in revolt is only logged, and every later step still
            // runs.
            if (!isInRevolt)
            {
                UnityEngine.Debug.LogError("Calling end revolt on a non revolted colony?");
            }
            isInRevolt = false;
            // Runs before OnSettlementOwned, so the owner's hook sees the colony after duplicate
            // structures are removed.
            RemoveDuplicateStructures (Owner);
            Owner.OnSettlementOwned (this);
            Owner.AppendNotification(new Notifications.NotificationColonyRevolt(this), -1);
            RefreshMorale();
            // The grid is rebuilt before worker production is recomputed below, so that
            // recomputation reads the new grid.
            ColonizedPlanet.GenerateProductionGrid(true);
            // If any structure here has a non-zero moraleMultiplierBonusSystem, every colony of
            // this owner at the same star is recomputed, this one included. Otherwise only this
            // colony is recomputed.
            if ((from s in structures
                 where s.moraleMultiplierBonusSystem != 0f
                 select s).Any())
            {
                foreach (Colony colony in ColonizedPlanet.GetStar().GetColonies(Owner))
                {
                    colony.UpdateWorkersProduction(true);
                }
            }
            else
            {
                UpdateWorkersProduction(true);
            }
            Placement.ReportChange();
            UpdateVisibilityRange();
            Owner.AppendNotification(new Notifications.NotificationColonyIsIdle(this), -1);
            Owner.CheckDeficit();
            universe.DispatchMessage(new MessageRefreshEmpire(Owner.ID));
            universe.DispatchMessage(new MessageOnSettlementOwnerChanged(Placement, Settlement.LostReason.Revolt, Owner));
            Owner.OnAchievementEvent(Backend.Achievements.AchievementEventType.RESEARCH_OUTPUT_CHANGE, 1);
            // Ending the revolt also ends any blockade on the planet.
            DoInterruptBlockade();
        }
        /// <summary>
        /// Does nothing without a blockader. Otherwise every fleet orbiting the planet is told its
        /// blockade was interrupted, and then the blockade is removed.
        /// </summary>
        public void DoInterruptBlockade()
        {
            if (blockader != null)
            {
                foreach (Fleets.Fleet fleet in ColonizedPlanet.OrbitingFleets)
                {
                    fleet.OnBlockadeInterrupted();
                }
                RemoveBlockade();
            }
        }
        /// <summary>
        /// A revolted colony contributes no scanner range. Otherwise the range is the owner's base
        /// range plus this colony's bonus.
        /// </summary>
        public override float GetScannerRange()
        {
            if (isInRevolt)
            {
                return 0f;
            }
            return Owner.GetBaseScannerRange() + GetScannerRangeBonus();
        }
        #endregion
        #region Production
        /// <summary>
        /// The head of the queue, or the default value when the queue is empty, so callers must
        /// handle that case.
        /// </summary>
        public ProductionQueueItem CurrentProductionItem
        {
            get
            {
                return productionQueue.FirstOrDefault<ProductionQueueItem>();
            }
        }
        /// <summary>
        /// Swaps queued ship designs that are obsolete for their FinalUpgrade, in two passes. The
        /// first pass walks the queue and, for an entry no longer among the available buildables
        /// whose known blueprint is obsolete and which has a FinalUpgrade, replaces the buildable
        /// and moves its workInProgress entry to the new identifier. The second pass re-keys
        /// leftover workInProgress entries for each id in obsoleteIDs. Only the first pass sets
        /// updatedAnything, which decides whether client refresh messages go out.
        /// </summary>
        public void UpdateObsoleteBlueprintsInProductionQueue(List<int> obsoleteIDs)
        {
            bool updatedAnything = false;
            string currentBuildingId = string.Empty;
            // Runs in descending order. Index 0 is skipped when its production was bought, and its
            // identifier is kept so the second pass leaves it alone.
            for (int i = productionQueue.Count - 1; i >= 0; i--)
            {
                if (i == 0 && productionBought)
                {
                    currentBuildingId = productionQueue[i].Buildable.GetIdentifierAsString();
                    continue;
                }
                // Fetched again for every index. An entry that is still available is left as is
                // even if its design is obsolete.
                var buildables = this.GetAvailableBuildables(true);
                if (!buildables.Contains(productionQueue[i].Buildable))
                {
                    if (productionQueue[i].Buildable is Fleets.ShipBlueprint && Owner.knownBlueprints.Any(b => b.IsObsolete() && b.ID == (productionQueue[i].Buildable as Fleets.ShipBlueprint).ID && (productionQueue[i].Buildable as Fleets.ShipBlueprint).FinalUpgrade != null))
                    {
                        QueueItem item = productionQueue[i].Item;
                        // The workInProgress key is the buildable's identifier, which changes with
                        // the buildable. So the entry is removed under the old key and re-added
                        // under the new one only if it existed, keeping any progress attached to
                        // the upgraded design.
                        bool inWorks = workInProgress.Remove(item.Buildable.GetIdentifierAsString());
                        item.Buildable = (productionQueue[i].Buildable as Fleets.ShipBlueprint).FinalUpgrade;
                        if (inWorks)
                        {
                            workInProgress.Add(item.Buildable.GetIdentifierAsString(), item);
                        }
                        updatedAnything = true;
                    }
                    else if (productionQueue[i].Buildable is ShipMassProductionItem && Owner.knownBlueprints.Any(b => b.IsObsolete() && b.ID == (productionQueue[i].Buildable as ShipMassProductionItem).Blueprint.ID && (productionQueue[i].Buildable as ShipMassProductionItem).Blueprint.FinalUpgrade != null))
                    {
                        QueueItem item = productionQueue[i].Item;
                        bool inWorks = workInProgress.Remove(item.Buildable.GetIdentifierAsString());
                        // Mass items are rebuilt around the upgraded blueprint and keep their pack
                        // size and passenger race.
                        item.Buildable = new ShipMassProductionItem((productionQueue[i].Buildable as ShipMassProductionItem).Blueprint.FinalUpgrade, (productionQueue[i].Buildable as ShipMassProductionItem).GetPackSize(), (productionQueue[i].Buildable as ShipMassProductionItem).GetPassengerRace());
                        if (inWorks)
                        {
                            workInProgress.Add(item.Buildable.GetIdentifierAsString(), item);
                        }
                        updatedAnything = true;
                    }
                    else if (productionQueue[i].Buildable is ShipRaceProductionItem && Owner.knownBlueprints.Any(b => b.IsObsolete() && b.ID == (productionQueue[i].Buildable as ShipRaceProductionItem).Blueprint.ID && (productionQueue[i].Buildable as ShipRaceProductionItem).Blueprint.FinalUpgrade != null))
                    {
                        QueueItem item = productionQueue[i].Item;
                        bool inWorks = workInProgress.Remove(item.Buildable.GetIdentifierAsString());
                        // Race items keep their Race when rebuilt around the upgrade.
                        item.Buildable = new ShipRaceProductionItem((productionQueue[i].Buildable as ShipRaceProductionItem).Blueprint.FinalUpgrade, (productionQueue[i].Buildable as ShipRaceProductionItem).Race);
                        if (inWorks)
                        {
                            workInProgress.Add(item.Buildable.GetIdentifierAsString(), item);
                        }
                        updatedAnything = true;
                    }
                }
            }
            // Second pass: picks up workInProgress entries for obsolete ids whether or not they
            // are still queued, except the bought item recorded above.
            foreach (int obsoleteID in obsoleteIDs)
            {
                if (obsoleteID.ToString() != currentBuildingId)
                {
                    QueueItem item = null;
                    // Probes every bulk key for the id. With id 42 the keys are "42", "42_x2",
                    // "42_x3" and so on up to MAX_BULK_COUNT.
                    for (int j = 1; j <= MAX_BULK_COUNT; j++)
                    {
                        item = null;
                        string queueItemName = obsoleteID.ToString();
                        if (j != 1)
                        {
                            queueItemName = queueItemName + "_x" + j;
                        }
                        if (workInProgress.ContainsKey(queueItemName))
                        {
                            item = workInProgress[queueItemName];
                            workInProgress.Remove(queueItemName);
                        }
                        if (item == null)
                        {
                            continue;
                        }
                        Fleets.ShipBlueprint shipBlueprint = item.Buildable as Fleets.ShipBlueprint;
                        ShipMassProductionItem massProductionItem = item.Buildable as ShipMassProductionItem;
                        ShipRaceProductionItem raceProductionItem = item.Buildable as ShipRaceProductionItem;
                        if (shipBlueprint != null)
                        {
                            // With no FinalUpgrade the entry is re-added under the same blueprint,
                            // so it comes back unchanged.
                            item.Buildable = ((shipBlueprint.FinalUpgrade != null) ? shipBlueprint.FinalUpgrade : shipBlueprint);
                            workInProgress.Add(item.Buildable.GetIdentifierAsString(), item);
                        }
                        if (massProductionItem != null)
                        {
                            item.Buildable = new ShipMassProductionItem(((massProductionItem.Blueprint.FinalUpgrade != null) ? massProductionItem.Blueprint.FinalUpgrade : massProductionItem.Blueprint), massProductionItem.GetPackSize(), massProductionItem.GetPassengerRace());
                            workInProgress.Add(item.Buildable.GetIdentifierAsString(), item);
                        }
                        if (raceProductionItem != null)
                        {
                            // Like the mass branch, this builds a new ShipRaceProductionItem, so
                            // the race is kept in the re-keyed entry.
                            item.Buildable = new ShipRaceProductionItem(((raceProductionItem.Blueprint.FinalUpgrade != null) ? raceProductionItem.Blueprint.FinalUpgrade : raceProductionItem.Blueprint), raceProductionItem.Race);
                            workInProgress.Add(item.Buildable.GetIdentifierAsString(), item);
                        }
                    }
                }
            }
            // Refresh messages are sent only on clients, and only when the first pass changed an
            // entry.
            if (updatedAnything && !universe.IsServer)
            {
                universe.DispatchMessage(new MessageRefreshPlanet(ColonizedPlanet.ID, Owner, MessageRefreshPlanet.RefreshType.ProductionItem, -1));
                universe.DispatchMessage(new MessageOnColonyProductionQueueChanged(ColonizedPlanet, Owner));
            }
        }
        /// <summary>
        /// Cancels queued ships whose known design is obsolete and has no FinalUpgrade, dropping
        /// their workInProgress entry first. The loop runs from the end so that, if
        /// CancelProduction removes entry i, the indexes still to visit stay valid.
        /// </summary>
        public void RemoveDeletedBlueprintsFromProductionQueue()
        {
            for (int i = productionQueue.Count - 1; i >= 0; i--)
            {
                if (productionQueue[i].Buildable is Fleets.ShipBlueprint && Owner.knownBlueprints.Any(b => b.ID == (productionQueue[i].Buildable as Fleets.ShipBlueprint).ID && b.IsObsolete() && b.FinalUpgrade == null))
                {
                    workInProgress.Remove((productionQueue[i].Buildable as Fleets.ShipBlueprint).GetIdentifierAsString());
                    CancelProduction(i);
                }
                else if (productionQueue[i].Buildable is ShipMassProductionItem && Owner.knownBlueprints.Any(b => b.ID == (productionQueue[i].Buildable as ShipMassProductionItem).Blueprint.ID && b.IsObsolete() && b.FinalUpgrade == null))
                {
                    workInProgress.Remove((productionQueue[i].Buildable as ShipMassProductionItem).GetIdentifierAsString());
                    CancelProduction(i);
                }
                else if (productionQueue[i].Buildable is ShipRaceProductionItem && Owner.knownBlueprints.Any(b => b.ID == (productionQueue[i].Buildable as ShipRaceProductionItem).Blueprint.ID && b.IsObsolete() && b.FinalUpgrade == null))
                {
                    workInProgress.Remove((productionQueue[i].Buildable as ShipRaceProductionItem).GetIdentifierAsString());
                    CancelProduction(i);
                }
            }
        }

        /// <summary>
        /// Adds every structure's industry, food and research tile bonuses to the planet's
        /// production grid, one structure at a time in structure order.
        /// </summary>
        public void OnProductionGridRegenerated()
        {
            foreach (ColonyStructureType colonyStructureType in structures)
            {
                ColonizedPlanet.productionGrid.ApplyBonus(Galaxy.ProductionSquare.SquareType.Industry, colonyStructureType.productionTileBonus);
                ColonizedPlanet.productionGrid.ApplyBonus(Galaxy.ProductionSquare.SquareType.Food, colonyStructureType.foodTileBonus);
                ColonizedPlanet.productionGrid.ApplyBonus(Galaxy.ProductionSquare.SquareType.Research, colonyStructureType.researchTileBonus);
            }
        }

        /// <summary>
        /// Sets each citizen's gravity multiplier. It is 1 when the colony has gravity generators.
        /// Otherwise it comes from the race's natural multiplier for the planet's gravity level and
        /// its gravity tolerance perk, which falls back to the race default when the universe
        /// disallows perks.
        /// </summary>
        public void UpdateGravityEffect()
        {
            for (int i = 0; i < population.Count; i++)
            {
                string perk = (string)(Owner.universe.allowPerks ? population[i].Race.GetRacialPerkValue("perk_gravity_tolerance") : population[i].Race.GetDefaultRacialPerkValue("perk_gravity_tolerance"));
                population[i].GravityEffect = ((!HasStructure("structure_gravity_generators")) ? population[i].Race.GetNaturalGravityProductionMultiplier(ColonizedPlanet.GetGravityLevel(), perk) : 1f);
            }
        }

        /// <summary>
        /// Decides which citizens are on strike. strikeSequence holds citizen indexes in the order
        /// they join a strike, and the first Strikers entries that refer to existing citizens
        /// strike.
        /// </summary>
        public void RefreshMorale()
        {
            Colony colony = this;

            int references = population.Count;
            // Ensure there are enough indexes in the strikeSequence for the whole population.
            if (references > strikeSequence.Count)
            {
                Backend.Core.Client.UCPLog(colony.ColonizedPlanet.Name + " :: RefreshMorale() - adding to strikesequence");
                // Appends the missing indexes in ascending order: with 3 entries and 5 citizens, 3
                // and 4 are added.
                for (int index = strikeSequence.Count; references > index; ++index)
                    strikeSequence.Add(index);
            }

            // Drops indexes of citizens that no longer exist but keeps the order. Example:
            // strikeSequence [2,0,1,3] with 3 citizens and Strikers 1 gives [2,0,1], so only
            // citizen 2 strikes.
            List<int> m_i = (from m in strikeSequence where m < population.Count select m).ToList();
            int strikers = Strikers;
            for (int i = 0; i < population.Count; i++)
            {
                population[i].OnStrike = (m_i.IndexOf(i) < strikers);
            }
        }

        /// <summary>
        /// Returns Citizen.MULTI_RACIAL_MORALE as soon as two citizens have different race keys,
        /// comparing by key rather than by reference. An empty or single-race population, or an
        /// alien management center, gives 0.
        /// </summary>
        public float GetMultiRacePenatly()
        {
            if (HasStructure("structure_alien_management_center"))
            {
                return 0f;
            }
            int i = 0;
            Civilizations.RaceType raceType = null;
            while (i < population.Count)
            {
                Civilizations.RaceType race = population[i].Race;
                if (raceType == null)
                {
                    raceType = race;
                }
                else
                {
                    if (race.key.CompareTo(raceType.key) != 0)
                    {
                        return Citizen.MULTI_RACIAL_MORALE;
                    }
                }
                i++;
            }
            return 0f;
        }

        /// <summary>
        /// Recomputes assimilation from scratch. A citizen becomes fully assimilated and loyal to
        /// the owner when the same-race factor is 0 and the citizen is of the owner's race, or when
        /// the owner's assimilation perk is at least 1. Otherwise partial progress is discarded,
        /// giving 1 to loyal citizens and 0 to the rest.
        /// </summary>
        private void ResetCitizenAssimilation()
        {
            for (int i = 0; i < population.Count; i++)
            {
                if ((Citizen.SAME_RACE_ASSIMILATION_FACTOR == 0f && population[i].Race == Owner.race) || (float)Owner.GetRacialPerkValue("perk_assimilation_power") >= 1f)
                {
                    population[i].AssimilationProgress = 1f;
                    population[i].Loyalty = Owner;
                }
                else
                {
                    population[i].AssimilationProgress = ((population[i].Loyalty == Owner) ? 1f : 0f);
                }
            }
        }

        /// <summary>
        /// True when at least one citizen, striking or not, is loyal to someone other than the
        /// owner.
        /// </summary>
        public bool IsAssimilatingCitizens()
        {
            return population.Count((Citizen citizen) => citizen.Loyalty != Owner) > 0;
        }

        /// <summary>
        /// Progress added per turn, with null giving 0. turnsPerCitizen is the standard factor
        /// scaled by the missing part of the assimilation perk and rounded up; structures and the
        /// same-race factor scale it further, and Max caps the rate at 1. Example: perk 0.25 with a
        /// standard factor of 10 gives ceil(7.5) = 8 turns, and a structure modifier of 0.75 with
        /// race factor 1 gives 6, so the rate is 1/6. A product of 0 or less gives rate 1.
        /// </summary>
        public float GetAssimilationRate(Citizen citizen)
        {
            if (citizen == null)
            {
                return 0f;
            }
            float turnsPerCitizen = (float)System.Math.Ceiling((double)((1f - (float)Owner.GetRacialPerkValue("perk_assimilation_power")) * Citizen.STANDARD_ASSIMILATION_FACTOR));
            float raceFactor = (citizen.Race == Owner.race) ? Citizen.SAME_RACE_ASSIMILATION_FACTOR : 1f;
            return 1f / System.Math.Max(1f, turnsPerCitizen * GetStructureAssimilationModifier() * raceFactor);
        }

        /// <summary>
        /// Turns left for the next citizen to finish, or -1 if no one is waiting. Example: progress
        /// 0.5 at rate 1/6 gives ceil(3) = 3.
        /// </summary>
        public int GetNextAssimilationETA()
        {
            Citizen nextAssimilationCitizen = GetNextAssimilationCitizen();
            if (nextAssimilationCitizen == null)
            {
                return -1;
            }
            return (int)System.Math.Ceiling((double)((1f - nextAssimilationCitizen.AssimilationProgress) / GetAssimilationRate(nextAssimilationCitizen)));
        }

        /// <summary>
        /// Scans from the end, so the last eligible citizen in population is assimilated first.
        /// Strikers are skipped, so when every disloyal citizen is on strike this returns null and
        /// no progress is made.
        /// </summary>
        public Citizen GetNextAssimilationCitizen()
        {
            for (int i = population.Count - 1; i >= 0; i--)
            {
                if (!population[i].OnStrike && population[i].Loyalty != Owner)
                {
                    return population[i];
                }
            }
            return null;
        }

        /// <summary>
        /// Every disloyal citizen counts, strikers included, so 3 such citizens cost 3 times
        /// UNASSIMILATED_CITIZEN_COST.
        /// </summary>
        public float GetUnAssimilatedCitizenCost()
        {
            int unassimilatedCount = 0;
            for (int i = population.Count - 1; i >= 0; i--)
            {
                if (population[i].Loyalty != Owner)
                {
                    unassimilatedCount++;
                }
            }
            return unassimilatedCount * Citizen.UNASSIMILATED_CITIZEN_COST;
        }

        /// <summary>
        /// Starts at 1 and subtracts each structure's assimilationRateModifier, so two structures
        /// at 0.25 give 0.5 and halve the turns in GetAssimilationRate. The value can reach 0 or
        /// below, in which case GetAssimilationRate returns 1.
        /// </summary>
        public float GetStructureAssimilationModifier()
        {
            float assimilationModifier = 1f;
            foreach (ColonyStructureType colonyStructureType in structures)
            {
                assimilationModifier -= colonyStructureType.assimilationRateModifier;
            }
            return assimilationModifier;
        }

        /// <summary>
        /// Advances at most one citizen per call. Progress is capped at 1; on reaching it the
        /// citizen turns loyal and worker production is recomputed. Morale is refreshed whenever a
        /// citizen was advanced.
        /// </summary>
        private void UpdateCitizens()
        {
            Citizen nextAssimilationCitizen = GetNextAssimilationCitizen();
            if (nextAssimilationCitizen != null)
            {
                nextAssimilationCitizen.AssimilationProgress = System.Math.Min(1f, nextAssimilationCitizen.AssimilationProgress + GetAssimilationRate(nextAssimilationCitizen));
                if (nextAssimilationCitizen.AssimilationProgress >= 1f)
                {
                    nextAssimilationCitizen.Loyalty = Owner;
                    UpdateWorkersProduction(true);
                }
                RefreshMorale();
            }
        }

        /// <summary>
        /// One race filename per citizen, in population order, with duplicates kept.
        /// </summary>
        public string[] GetCitizenRaces()
        {
            return (from citizen in population
                   select citizen.Race.filename).ToArray<string>();
        }

        /// <summary>
        /// Count, as a float, of non-striking citizens on research squares of the production grid.
        /// Farmers and Workers do the same for food and industry squares.
        /// </summary>
        public float Researchers
        {
            get
            {
                return (
                    from c in this.ColonizedPlanet.productionGrid.GetCitizensFrom(Galaxy.ProductionSquare.SquareType.Research)
                    where !c.OnStrike
                    select c
                ).ToArray<Citizen>().Length;
            }
        }

        public float Farmers
        {
            get
            {
                return (
                    from c in this.ColonizedPlanet.productionGrid.GetCitizensFrom(Galaxy.ProductionSquare.SquareType.Food)
                    where !c.OnStrike
                    select c
                ).ToArray<Citizen>().Length;
            }
        }

        public float Workers
        {
            get
            {
                return (
                    from c in this.ColonizedPlanet.productionGrid.GetCitizensFrom(Galaxy.ProductionSquare.SquareType.Industry)
                    where !c.OnStrike
                    select c
                ).ToArray<Citizen>().Length;
            }
        }

        /// <summary>
        /// Compares race objects with the owner's race by reference, not by key as
        /// GetMultiRacePenatly does.
        /// </summary>
        public bool HasAlienPopulation
        {
            get
            {
                return population.Any((Citizen citizen) => citizen.Race != Owner.race);
            }
        }

        /// <summary>
        /// Counts citizens that queued civilian ships will take. Plain blueprints count 1 whatever
        /// specificRace is, race items count 1 when their race matches or specificRace is null, and
        /// mass items count their pack size under the same race test. Example: a plain civilian
        /// ship, a mass item of 3 race A passengers and a race B item give 5 for null and 4 for
        /// race A.
        /// </summary>
        public int GetConsumedPopulation(Civilizations.RaceType specificRace)
        {
            int consumedPopulation = 0;
            for (int i = 0; i < productionQueue.Count; i++)
            {
                if (productionQueue[i].queueItem.Buildable is Fleets.ShipBlueprint && (productionQueue[i].queueItem.Buildable as Fleets.ShipBlueprint).hull.civilianRequired)
                {
                    consumedPopulation++;
                }
                else if (productionQueue[i].queueItem.Buildable is ShipRaceProductionItem)
                {
                    ShipRaceProductionItem shipRaceProductionItem = productionQueue[i].queueItem.Buildable as ShipRaceProductionItem;
                    if (shipRaceProductionItem.Blueprint.hull.civilianRequired && (specificRace == null || shipRaceProductionItem.Race == specificRace))
                    {
                        consumedPopulation++;
                    }
                }
                else if (productionQueue[i].queueItem.Buildable is ShipMassProductionItem)
                {
                    ShipMassProductionItem shipMassProductionItem = productionQueue[i].queueItem.Buildable as ShipMassProductionItem;
                    if (shipMassProductionItem.Blueprint.hull.civilianRequired && (specificRace == null || shipMassProductionItem.GetPassengerRace() == specificRace))
                    {
                        consumedPopulation += shipMassProductionItem.GetPackSize();
                    }
                }
            }
            return consumedPopulation;
        }

        /// <summary>
        /// Sums marines needed by queued troop transports: a plain blueprint takes its transport
        /// capacity, and a mass item takes pack size times capacity. Other buildable types add
        /// nothing.
        /// </summary>
        public int GetConsumedMarines()
        {
            int marineCount = 0;
            for (int i = 0; i < productionQueue.Count; i++)
            {
                Fleets.ShipBlueprint blueprint = productionQueue[i].queueItem.Buildable as Fleets.ShipBlueprint;
                if (blueprint != null && blueprint.hull.marinesRequired != 0)
                {
                    marineCount += Owner.GetTransportInfantryCapacityBPOnly(blueprint);
                }
                else if (productionQueue[i].queueItem.Buildable is ShipMassProductionItem)
                {
                    ShipMassProductionItem shipMassProductionItem = productionQueue[i].queueItem.Buildable as ShipMassProductionItem;
                    blueprint = shipMassProductionItem.Blueprint;
                    if (blueprint.hull.marinesRequired != 0)
                    {
                        marineCount += shipMassProductionItem.GetPackSize() * Owner.GetTransportInfantryCapacityBPOnly(blueprint);
                    }
                }
            }
            return marineCount;
        }

        /// <summary>
        /// Largest pack that can be queued; hulls without mass production allow 1. Civilian hulls
        /// keep one citizen back: Population 6 with 2 already consumed gives 3. With a passenger
        /// race of 2 citizens, 1 of them consumed, the minimum is 1. The result can be 0 or
        /// negative when the colony is short.
        /// </summary>
        internal int GetMaxBulkCount(Fleets.ShipBlueprint blueprint, Civilizations.RaceType passengerRace = null)
        {
            if (!blueprint.hull.allowMassProduction)
            {
                return 1;
            }
            if (blueprint.hull.civilianRequired)
            {
                if (passengerRace != null)
                {
                    return System.Math.Min(this.Population - this.GetConsumedPopulation(null) - 1, this.population.Count((Citizen citizen) => citizen.Race == passengerRace) - this.GetConsumedPopulation(passengerRace));
                }
                return this.Population - this.GetConsumedPopulation(null) - 1;
            }
            else
            {
                // Marine hulls are limited by free marines divided by one ship's capacity, using
                // integer division: 25 marines, 5 consumed and capacity 6 give 3.
                if (Colony.TRANSPORT_MARINES_REQUIRED && blueprint.hull.marinesRequired != 0)
                {
                    return ((int)marinesCount - GetConsumedMarines()) / Owner.GetTransportInfantryCapacityBPOnly(blueprint);
                }
                return Colony.MAX_BULK_COUNT;
            }
        }
        #endregion
        #region Leader

        /// <summary>
        /// These members make the colony a Leader.IAssignment post, with the current leader held in
        /// assignedLeader.
        /// </summary>
        public Leaders.Leader GetAssignedLeader()
        {
            return assignedLeader;
        }

        public bool HasAssignedLeader()
        {
            return !(assignedLeader == null);
        }

        public Galaxy.NavigationNode GetNode()
        {
            return ColonizedPlanet;
        }

        public Leaders.Leader.PostType GetPostType()
        {
            return Leaders.Leader.PostType.Colony;
        }

        /// <summary>
        /// The bonus is looked up through the owner by this colony's star, not read from
        /// assignedLeader. With no owner the answer is false.
        /// </summary>
        public bool HasLeaderBonus(string bonusKey)
        {
            if (Owner == null)
            {
                return false;
            }
            return Owner.HasStarSystemLeaderBonus(Placement.GetStar(), bonusKey);
        }

        /// <summary>
        /// Same lookup as HasLeaderBonus; defaultValue is returned when there is no owner and
        /// passed on otherwise.
        /// </summary>
        public float GetLeaderBonusValue(string bonusKey, float defaultValue = 0)
        {
            if (Owner == null)
            {
                return defaultValue;
            }
            return Owner.GetStarSystemLeaderBonusValue(Placement.GetStar(), bonusKey, defaultValue);
        }

        /// <summary>
        /// A new leader needs an empty post, no blockade and an owner, and the owner must report no
        /// colony leader at this star.
        /// </summary>
        public bool CanLeaderBeAssigned(Leaders.Leader leaderToAssign)
        {
            return assignedLeader == null && (!IsBlockaded && !(Owner == null)) && !Owner.HasAnyStarSystemColonyLeader(Placement.GetStar());
        }

        /// <summary>
        /// Only a leader that is present can be moved, and not while the colony is blockaded.
        /// </summary>
        public bool CanLeaderBeReassigned()
        {
            return !(assignedLeader == null) && !IsBlockaded;
        }

        /// <summary>
        /// The post is taken when the leader sets off, so it counts as filled during travel. An
        /// existing leader is overwritten after the warning.
        /// </summary>
        public void OnLeaderTravelling(Leaders.Leader reachedLeader)
        {
            if (assignedLeader != null)
            {
                universe.ReportWarning("Already has a leader assigned. This doesn't be possible.");
            }
            assignedLeader = reachedLeader;
        }

        /// <summary>
        /// Arrival changes nothing, since the post was already set when travel began.
        /// </summary>
        public void OnLeaderReached(Leaders.Leader reachedLeader)
        {
        }

        public void OnLeaderRemoved()
        {
            assignedLeader = null;
        }
        #endregion
        #region Telemetry
        /// <summary>
        /// Built only for the local civilization's own colony when a local player exists;
        /// otherwise, or when CreateTelemetryEvent gives null, the result is null. Custom races
        /// report their stereotype in place of their key.
        /// </summary>
        public Telemetry.TelemetryEvent GetTelemetryClientEventProjectFinished(ColonyProject project)
        {
            if (universe.GetLocalPlayerID() <= 0 || Owner.ID != universe.GetLocalCivID())
            {
                return null;
            }
            Telemetry.TelemetryEvent telemetryEvent = Telemetry.CreateTelemetryEvent("ProjectBuilt");
            if (telemetryEvent == null)
            {
                return null;
            }
            telemetryEvent.Add("game_id", Core.Client.Get().GetGameID());
            string str = Owner.race.key;
            if (Owner.race.isCustom)
            {
                str = Owner.race.stereotype;
            }
            telemetryEvent.Add("player_race_key", str);
            telemetryEvent.Add("is_custom_race", Owner.race.isCustom);
            telemetryEvent.Add("is_artificial_intelligence", Owner.IsAIControlled());
            telemetryEvent.Add("turn_number", universe.turn);
            telemetryEvent.Add("planet_name", Placement.Name);
            telemetryEvent.Add("project_key", project.key);
            return telemetryEvent;
        }

        /// <summary>
        /// Same gate and common fields as the project event, plus the ship's name and hull key.
        /// </summary>
        public Telemetry.TelemetryEvent GetTelemetryClientEventShipFinished(Fleets.ShipBlueprint blueprint)
        {
            if (this.universe.GetLocalPlayerID() <= 0 || this.Owner.ID != this.universe.GetLocalCivID())
            {
                return null;
            }
            Telemetry.TelemetryEvent telemetryEvent = Telemetry.CreateTelemetryEvent("ShipBuilt");
            if (telemetryEvent == null)
            {
                return null;
            }
            telemetryEvent.Add("game_id", Core.Client.Get().GetGameID());
            string str = this.Owner.race.key;
            if (this.Owner.race.isCustom)
            {
                str = this.Owner.race.stereotype;
            }
            telemetryEvent.Add("player_race_key", str);
            telemetryEvent.Add("is_custom_race", this.Owner.race.isCustom);
            telemetryEvent.Add("is_artificial_intelligence", this.Owner.IsAIControlled());
            telemetryEvent.Add("turn_number", this.universe.turn);
            telemetryEvent.Add("planet_name", this.Placement.Name);
            telemetryEvent.Add("ship_name", blueprint.GetName());
            telemetryEvent.Add("ship_hull_key", blueprint.hull.key);
            return telemetryEvent;
        }

        #endregion
        #region Checksum
        /// <summary>
        /// Per-colony values read through the checksum that GetChecksumObject registers by name.
        /// </summary>
        public int CS_Population()
        {
            return this.Population;
        }
        public int CS_Focus()
        {
            return (int)this.focus;
        }
        public int CS_Structures()
        {
            return this.structures.Count;
        }
        public int CS_ProductionQueueCount()
        {
            return this.productionQueue.Count;
        }
        public int CS_Missions()
        {
            return this.espionageMissions.Count;
        }
        /// <summary>
        /// Sums queue item IDs, so the same IDs in another order give the same value.
        /// CS_ProductionQueueCount is checked alongside.
        /// </summary>
        public int CS_ProductionQueue()
        {
            int idSum = 0;
            foreach (ProductionQueueItem objA in this.productionQueue)
            {
                idSum += objA.ID;
            }
            return idSum;
        }

        public override CheckSum GetChecksumObject()
        {
            // The method list is built once and stored in a static field; it holds no colony, so
            // every colony shares it.
            if (Colony.checksum == null)
            {
                Colony.checksum = new CheckSum();
                Colony.checksum.AddMethod(this, "CS_Owner");
                Colony.checksum.AddMethod(this, "CS_Placement");
                Colony.checksum.AddMethod(this, "CS_Population");
                Colony.checksum.AddMethod(this, "CS_Focus");
                Colony.checksum.AddMethod(this, "CS_Structures");
                Colony.checksum.AddMethod(this, "CS_ProductionQueue");
                Colony.checksum.AddMethod(this, "CS_ProductionQueueCount");
                Colony.checksum.AddMethod(this, "CS_Missions");
            }
            return Colony.checksum;
        }

        /// <summary>
        /// A colony has no nested checksum objects.
        /// </summary>
        public override List<IChecksum> GetSubChecksums()
        {
            return null;
        }
        /// <summary>
        /// Label built from the owner's and the planet's names.
        /// </summary>
        public override string GetChecksumName()
        {
            return StringEnrichment.Format("Colony:{0} colony on {1}", Owner.Name, ColonizedPlanet.Name);
        }
        #endregion
    }
}
