/*
 * Models a development settlement on a celestial body where a worker ship builds one structure or
 * colony project at a time. QueueStructure records the item, adds a placeholder structure if none
 * exist and links the ship both ways. Each OnTurn then adds the ship's production points until the
 * cost from GetProductionCost is reached. A finished structure goes through BuildStructure, while
 * a finished colony project scraps the development and changes the planet's biome. StopCurrentWork
 * unlinks the ship, DemolishStructure removes the settlement once nothing is left, and other
 * members report upkeep, outputs, progress, ETA and checksum data.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Backend.Achievements;
using Backend.Civilizations;
using Backend.Core;
using Backend.Fleets;
using Backend.Galaxy;
using Backend.Notifications;

namespace Backend.Settlements
{
    /// <summary>
    /// Construction state is held in structureInProgress, accumStructureProductionPoints and
    /// workingShip, and every progress query reads these three fields.
    /// </summary>
    [GameData]
    public class NodeDevelopment : Settlement, IActionHandler, IChecksum
    {
        /// <summary>
        /// Null when nothing is under construction; otherwise its buildable is either a
        /// ColonyStructureType or a ColonyProject.
        /// </summary>
        public ProductionQueueItem structureInProgress;
        /// <summary>
        /// Production accumulated toward structureInProgress; it is reset to 0 when a structure
        /// completes, a project completes or ClearStructureInProgress runs.
        /// </summary>
        public float accumStructureProductionPoints = 0;
        /// <summary>
        /// The ship whose production feeds construction; its workingPlace is expected to point back
        /// here, as DebugCheckWorkerIntegrity checks.
        /// </summary>
        public Ship workingShip;

        #region ---Checksum---
        /// <summary>
        /// Static, so one lazily built CheckSum is shared by every NodeDevelopment instance.
        /// </summary>
        private static CheckSum checksum;

        public NodeDevelopment()
        {
        }

        public NodeDevelopment(CelestialBody placement, Civilization founder)
            : base(placement, founder)
        {
        }
        #endregion

        #region --- Logic ---

        //Called when planet attacked and conquest.
        public override void Destroy(LostReason reason, Civilization destroyer, List<Fleet> involvedFleets)
        {
            //Stop work
            if (HasSomeWorkerShipWorkingOnIt())
            {
                // Releases the ship and clears its fleet's Working status before the base teardown
                // removes the settlement.
                StopCurrentWork();
            }
            base.Destroy(reason, destroyer, involvedFleets);
        }

        /// <summary>
        /// Upkeep here comes only from the structures' own upkeep values.
        /// </summary>
        public float GetUpkeepValue(bool includeDefensiveStructures = true)
        {
            float value = 0;
            value += GetBuildingsUpkeep(includeDefensiveStructures);
            return value;
        }

        private float GetBuildingsUpkeep(bool includeDefensiveStructures = true)
        {
            float value = 0;

            foreach (ColonyStructureType structure in structures)
            {
                // With includeDefensiveStructures false, any structure whose CanDefend is true is
                // skipped. For example, a mine with upkeep 2 and a defense with upkeep 3 give 5,
                // or 2 without defenses.
                if (includeDefensiveStructures || !structure.CanDefend())
                {
                    value += structure.upkeep;
                }
            }

            return value;
        }

        /// <summary>
        /// current construction not finished, dont mean that there is a ship builder assign
        /// </summary>
        /// <returns></returns>
        public bool IsConstructionNotFinished()
        {
            return structureInProgress != null;
        }

        public bool HasSomeWorkerShipWorkingOnIt()
        {
            return workingShip != null;
        }

        public bool IsBuildingOnHold()
        {
            // On hold means an item is queued but no ship is assigned, so OnTurn adds no progress.
            return IsConstructionNotFinished() && !HasSomeWorkerShipWorkingOnIt();
        }

        public bool IsUpgrading()
        {
            if (!IsConstructionNotFinished())
            {
                return false;
            }

            // An upgrade needs an existing structure that is not flagged nonBuildable to be
            // upgraded from.
            if (GetBuildedStructure() == null)
            {
                return false;
            }

            ColonyStructureType s = structureInProgress.queueItem.Buildable as ColonyStructureType;
            return s != null && s.IsUpgrade(GetBuildedStructure());
        }

        internal override void OnTurn()
        {
            base.OnTurn();
            // The random source is only used to roll the new size when a gas giant is terraformed.
            GameRandom random = GetRandom();

            if (IsConstructionNotFinished() && HasSomeWorkerShipWorkingOnIt())
            {
                // Progress only advances when both an item and a ship exist; a ship giving 12
                // points turns 30 into 42.
                accumStructureProductionPoints += workingShip.GetProductionPoints();

                // The cost is compared through GetProductionCost, so an upgrade only has to reach
                // the difference from the structure it replaces.
                if (accumStructureProductionPoints >= GetProductionCost(structureInProgress.Buildable))
                {
                    //Build structure
                    if (structureInProgress.queueItem.Buildable is ColonyStructureType)
                    {
                        // BuildStructure calls StopCurrentWork, which still reads
                        // structureInProgress to report completion, so the item is cleared only
                        // afterwards.
                        BuildStructure(structureInProgress.queueItem.Buildable as ColonyStructureType);

                        accumStructureProductionPoints = 0;
                        structureInProgress = null;

                        Placement.ReportChange();
                    }
                    else if (structureInProgress.queueItem.Buildable is ColonyProject)
                    {
                        // The target biome is read from the project before the development is
                        // destroyed.
                        PlanetBiomeType newBiome = SerializedData<PlanetBiomeType>.Get((structureInProgress.queueItem.Buildable as ColonyProject).resultingBiome);

                        // The ship is released before the settlement is removed, so its fleet
                        // stops working.
                        StopCurrentWork();

                        // Finishing a colony project scraps this development and transforms the
                        // planet itself.
                        Placement.DestroySettlement(LostReason.Scrapped, Owner);

                        accumStructureProductionPoints = 0;

                        // A planet with no tiles is resized first. random.Next(0, 100) gives 0 to
                        // 99; above GAS_GIANT_COMPRESSION_LARGE_CHANCE it becomes huge, otherwise
                        // large.
                        if ((Placement as Planet).Size.maxTiles == 0)
                        {
                            //it was a gas giant
                            if (random.Next(0, 100) > Planet.GAS_GIANT_COMPRESSION_LARGE_CHANCE)
                            {
                                (Placement as Planet).size = SerializedData<PlanetSizeType>.Get("planetsize_huge");
                            }
                            else
                            {
                                (Placement as Planet).size = SerializedData<PlanetSizeType>.Get("planetsize_large");
                            }
                        }
                        (Placement as Planet).ChangeBiome(newBiome, false);

                        Placement.ReportChange();

                        Owner.OnAchievementEvent(AchievementEventType.TERRAFORM_INTO_PLANET, 1);

                        // Telemetry is sent only on a client whose local player owns this
                        // development, and only when telemetry is enabled.
                        if (!universe.IsServer && Client.GetLocalPlayerCivilization() == Owner && Telemetry.UseTelemetry())
                        {
                            try
                            {
                                // structureInProgress still holds the project here because this
                                // branch never clears it.
                                Telemetry.Instance.AddEvent(GetTelemetryClientEventProjectFinished(
                                    structureInProgress.queueItem.Buildable as ColonyProject));
                            }
                            catch (Exception)
                            {
                                // A telemetry failure is logged and swallowed, so it cannot abort
                                // turn processing.
                                Client.LogWarning("Unable to send telemetry data from project finished");
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// A null project costs 0, and any result less than 0.0001 is treated as already complete
        /// by the progress methods.
        /// </summary>
        public override float GetProductionCost(IBuildable project)
        {
            float prodCost = 0;
            if (project != null)
            {
                prodCost = project.GetProductionCost(universe);

                // This is an upgrade. Cost is only the difference between current structure being built and new structure
                if (project is ColonyStructureType && ((ColonyStructureType)project).upgrades != null)
                {
                    // For an upgrade, the cost of each existing structure it upgrades is
                    // subtracted. For example, 100 minus an upgraded 60 leaves 40.
                    ColonyStructureType structure = project as ColonyStructureType;

                    foreach (ColonyStructureType part in structures)
                    {
                        if (structure.IsUpgrade(part))
                        {
                            prodCost -= part.GetProductionCost(universe);
                        }
                    }
                }

                // Ship costs are scaled by the summed modifiers of all structures. Modifiers of
                // -0.1 and -0.15 turn 200 into 200 × 0.75 = 150.
                if (project is ShipBlueprint)
                {
                    // Calculate the ship cost modifier for each structure
                    float shipCostModifier = 0;
                    foreach (ColonyStructureType structure in structures)
                    {
                        shipCostModifier += structure.shipCostModifier;
                    }
                    // Applying the ship cost modifier
                    prodCost *= (1 + shipCostModifier);
                }
            }
            return prodCost;
        }

        /// <summary>
        /// The isStructure flag selects which data table structureType is looked up in, either
        /// structures or colony projects.
        /// </summary>
        public void QueueStructure(string structureType, bool isStructure, Ship worker)
        {
            IBuildable buildable = null;

            //It's a structure
            if (isStructure)
            {
                buildable = SerializedData<ColonyStructureType>.Get(structureType);
            }
            else
            {
                buildable = SerializedData<ColonyProject>.Get(structureType);
            }

            // Any previously queued item is overwritten by the new one.
            structureInProgress = new ProductionQueueItem(new QueueItem(buildable), universe, false); 

            if (structures.Count == 0)
            {
                // A placeholder structure keeps the development non-empty during construction;
                // BuildStructure removes it, and DemolishStructure falls back to it.
                structures.Add(SerializedData<ColonyStructureType>.Get("structure_work_in_progress"));
            }

            workingShip = worker;
            // The link is set on both sides; StopCurrentWork later clears both.
            worker.SetWorkingPlace(this);

            // Only major civilizations are told that building has started.
            if (Owner is MajorCivilization)
            {
                ((MajorCivilization)Owner).OnNodeDevelopmentStartBuildStructure(this, structureType, buildable, worker);
            }
        }

        public void BuildStructure(ColonyStructureType structure)
        {
            AddStructure(structure);
            // The placeholder is removed after the real structure is added, so the set is never
            // briefly empty.
            structures.RemoveWhere(s => s.key == "structure_work_in_progress"); 

            // The notification uses workingShip, so it has to come before StopCurrentWork sets the
            // field to null.
            Owner.AppendNotification(new NotificationDevelopmentProductionFinished(workingShip, this, structure.GetName()), -1);

            StopCurrentWork();

            OnStructureConstructionFinished(structure);
        }

        /** Get The first structure that is not a NonBuildbleStructure*/
        public ColonyStructureType GetBuildedStructure()
        {
            // Returns the first structure not flagged nonBuildable, in the enumeration order of
            // structures, or null if there is none.
            IEnumerable<ColonyStructureType> actualBuildedStructures = structures.Where(cst => !cst.nonBuildable);
            
                if (actualBuildedStructures.Count() > 0)
                {  
                    return actualBuildedStructures.First(); 
                }   
            
                return null;  
        }

        public override void OnStructureConstructionFinished(ColonyStructureType newStruct)
        {
            // Upgrade handling runs before the base class processes the new structure.
            CheckUpgrades(newStruct);

            base.OnStructureConstructionFinished(newStruct);

            //If is a jump gate update territories
            if (Placement.IsBlocked() && Placement.blockerClaimsTerritory)
            {
                // When the body's blocker claims territory, each independent civilization in the
                // star system is told the owner claimed it.
                foreach (IndependentCivilization ic in Placement.GetStar().GetCivilizations().Where(c => c is IndependentCivilization))
                {
                    ic.OnTerritoryClaimed(Owner);
                }
            }

            if (newStruct.key == "structure_asteroid_mine")
            {
                Owner.OnAchievementEvent(AchievementEventType.BUILD_ASTEROID_MINE, 1);
            }
            if (newStruct.key == "structure_jump_gate_orbital")
            {
                Owner.OnAchievementEvent(AchievementEventType.BUILD_JUMP_GATE, 1);
            }

            // If this is an antaran laboratory, the owner might get a notification for a free laboratory upgrade
            if (newStruct.key.Equals("structure_asteroid_laboratory"))
            {
                if (Placement is Planet)
                {
                    Planet p = Placement as Planet;
                    // The laboratory hook fires only on a planet with the relic biome and only for
                    // a major civilization owner.
                    if (p.Biome.key == AntaranCivilization.RELIC_BIOME)
                    {
                        if (Owner is MajorCivilization)
                        {
                            ((MajorCivilization)Owner).OnAntaranRuinLaboratoryConstructionFinished(p);
                        }
                    }
                }
            }
        }

        public bool IsBuilding(ColonyStructureType cst)
        {
            if (structureInProgress == null)
            {
                return false;
            }

            // Identity is compared through string identifiers, not object references.
            return structureInProgress.queueItem.Buildable.GetIdentifierAsString() == cst.GetIdentifierAsString();
        }

        ///<summary>
        /// Check that the current colony does not have a working ship that thinks is working in something else other than here
        ///</summary>
        [System.Diagnostics.Conditional("DEBUG_NGD")]
        public void DebugCheckWorkerIntegrity()
        {
            // Compiled in only when DEBUG_NGD is defined; it logs when the ship's own workingPlace
            // is another settlement.
            if (workingShip != null && workingShip.workingPlace != this)
            {
                Client.LogWarning("This working place [" + Placement + "] has an invalid working ship: working at: " + workingShip.workingPlace.Placement);
            }
        }

        public void StopCurrentWork()
        {
            String key = null;
            bool productionFinished = false;
            bool isColonyProject = false;
            // The key, the project flag and the finished flag are captured before the ship link is
            // cleared, so the status message can be built afterwards.
            if (IsConstructionNotFinished())
            {
                if (structureInProgress.queueItem.Buildable is ColonyStructureType)
                {
                    key = (structureInProgress.queueItem.Buildable as ColonyStructureType).key;
                    isColonyProject = false;
                }
                else
                {
                    key = (structureInProgress.queueItem.Buildable as ColonyProject).key;
                    isColonyProject = true;
                }

                // The work counts as finished when enough points have accumulated, which separates
                // a completion from a cancellation.
                productionFinished = accumStructureProductionPoints >= GetProductionCost(structureInProgress.Buildable);
            }
            else
            {
                // Stopping with nothing in progress only logs a warning; the ship is still
                // released below.
                universe.ReportWarning("Trying to stop a work in a already finished development. at " + Placement.DebugShortName());
            }

            Fleet workingFleet = null;
            if (HasSomeWorkerShipWorkingOnIt())
            {
                workingShip.SetWorkingPlace(null);
                workingFleet = workingShip.GetFleet();
                
                workingFleet.ClearStatus(FleetStatus.Working); 
                
            }
            else
            {
                Client.LogWarning("Trying to stop an already deleted ship.");
                // Without a ship the method returns early, so no message is sent and the
                // protectorate is not re-evaluated.
                return;
            }
            workingShip = null;

            Placement.ReportChange();

            // A message is dispatched only when an item was in progress, and never for a finished
            // colony project.
            if (!string.IsNullOrEmpty(key))
            {
                List<Fleet> fleets = new List<Fleet>();
                if (workingFleet != null)
                {
                    fleets.Add(workingFleet);
                }                
                MessageOnBuildStatusChanged.BuildStatus status = MessageOnBuildStatusChanged.BuildStatus.WORKER_CANCELED;
                if(productionFinished)
                {
                    status = MessageOnBuildStatusChanged.BuildStatus.CONSTRUCTION_FINISHED;
                }
                // This information is used just by human players in order to show a popup telling which fleets have stopped their work.
                // In the case of colony projects completed, we don't need this popup (UserInterface already show an specific popup telling that one)
                // so in this case we don't dispatch a message
                if (!(isColonyProject && productionFinished))
                {
                    universe.DispatchMessage(new MessageOnBuildStatusChanged(Placement, fleets, status));
                }
            }

            // Changing who works at this body can affect protectorates in its star system.
            IndependentCivilization.ReevaluateProtectorate(Placement.GetStar());
        }

        public string GetOrbitalDefenseStatus(string hasKey)
        {
            string desc = "Unable to locate structure";

            foreach (Ship ship in orbitalDefenses)
            {
                // A null hasKey matches the first orbital defense; if nothing matches, the
                // fallback text is returned.
                if (ship.blueprint.hull.key == hasKey || hasKey == null)
                {
                    desc = ship.blueprint.GetRatingShortDescription(ship);
                    desc = "<font size='14'><p align='center'>" + desc + "</p></font>";

                    break;
                }
            }

            return desc;
        }

        /// <summary>
        /// Resets progress and drops the queued item without touching the working ship.
        /// </summary>
        public void ClearStructureInProgress()
        {
            accumStructureProductionPoints = 0;
            structureInProgress = null;
        }

        public float GetProductionProgress()
        {
            if (structureInProgress == null)
            {
                return 0;
            }

            float prodCost = GetProductionCost(structureInProgress.Buildable);

            // A zero or near-zero cost reports full progress instead of dividing by it.
            if (prodCost < 0.0001F)
            {
                return 1;
            }

            // Clamped to 1; for example, 45 accumulated over a cost of 60 gives 0.75.
            return Math.Min(1, accumStructureProductionPoints / prodCost);
        }

        public float GetNextProductionProgress()
        {
            if (structureInProgress == null)
            {
                return 0;
            }

            float prodCost = GetProductionCost(structureInProgress.Buildable);

            if (prodCost < 0.0001F)
            {
                return 1;
            }

            // Same as GetProductionProgress but includes the points the ship will add on the next
            // turn, or 0 without a ship.
            return Math.Min(1, (accumStructureProductionPoints + (!HasSomeWorkerShipWorkingOnIt() ? 0 : workingShip.GetProductionPoints())) / prodCost);
        }

        public int GetProductionETA(IBuildable buildable)
        {
            if (!HasSomeWorkerShipWorkingOnIt())
            {
                // Returns -1 when no ship is working, meaning there is no estimate.
                return -1;
            }

            float div = (float)Math.Ceiling(GetProductionCost(buildable));
            div -= (float)Math.Floor(accumStructureProductionPoints);

            float divisor = (float)Math.Floor(workingShip.GetProductionPoints());

            // Cost is rounded up, accumulated points and ship output rounded down. A cost of
            // 100.4, 30.7 accumulated and 20.9 per turn give ceil(71 / 20) = 4 turns.
            return (int)Math.Ceiling(div / divisor);
        }

        protected override void DemolishStructure(string structureKey, LostReason reason, Civilization remover, List<Fleet> attackers, RandomEvents.RandomEventBase randomEvent)
        {
            //Fix because problems with work in progress structures
            ClearStructureInProgress();

            if (structures.Any(s => s.key == structureKey))
            {
                base.DemolishStructure(structureKey, reason, remover, attackers, randomEvent);
            }
            else if(structures.Any(s => s.key == "structure_work_in_progress"))
            {
                // If the requested key is absent, the placeholder is removed instead when it
                // exists.
                base.DemolishStructure("structure_work_in_progress", reason, remover, attackers, randomEvent);
            }

            //Destruir node si no tiene mas estructuras
            if (structures.Count == 0 && structureInProgress == null && !IsDeleted())
            {
                // The settlement is removed only when it has no structures, no queued item and has
                // not already been deleted.
                Placement.OnSettlementDestroyed(reason, remover);
            }
        }

        #endregion

        #region --- Getters & setters ---

        /// <summary>
        /// Scanner range of this settlement
        /// </summary>
        public override float GetScannerRange()
        {
            // Is there a scanner?
            if (structures.Any(m => m.hasScanner))
            {
                // Only a structure with hasScanner gives range, which is the owner's base range
                // plus this settlement's bonus.
                return Owner.GetBaseScannerRange() + GetScannerRangeBonus();
            }

            return 0;
        }

        public override string ToString()
        {
            return "{" + Owner.Name + " development at " + Placement.ToStringShort() + "}";
        }

        public bool IsClaimingTerritory(Civilization civ)
        {
            // True only when the body's blocker claims territory and that blocker is the given
            // civilization.
            return Placement.blockerClaimsTerritory && Placement.Blocker == civ;
        }

        public override string DebugShortName()
        {
            if (IsConstructionNotFinished()) // In construction
            {
                return base.DebugShortName() + " " + structureInProgress.queueItem.Buildable.GetName();
            }

            if (structures.Count == 0)
            {
                return base.DebugShortName();
            }

            // Without construction, the name of the first structure in enumeration order
            // identifies the development.
            ColonyStructureType firstStructure = structures.First();
            if (firstStructure != null)
            {
                return firstStructure.GetName();
            }

            return base.DebugShortName();
        }

        #endregion

        #region --- Multiplayer Logic ---

        public override void RunAction(GameAction action)
        {
            if (action == null)
            {
                UnityEngine.Debug.LogError("Settlement Run, action = null");
                return;
            }

            // Actions from a player other than the owner are logged and ignored.
            if (action.senderPlayerID != Owner.playerID)
            {
                UnityEngine.Debug.LogWarning("Player ID: " + action.senderPlayerID + " trying to run an action on a settlement that not belongs to him");
                return;
            }

            switch (action.actionType)
            {
                case ActionType.ScrapStructure:
                    //if structure is being built - stop work
                    if (IsConstructionNotFinished() || HasSomeWorkerShipWorkingOnIt())
                    {
                        // Work is stopped first so the ship is released before structures are
                        // removed.
                        StopCurrentWork();
                    }
                    DemolishStructure(((ScrapStructure)action).structureKey, LostReason.Scrapped, Owner);
                    // Demolition changes upkeep, so the owner's deficit is rechecked and the
                    // empire view refreshed.
                    Owner.CheckDeficit();
                    universe.DispatchMessage(new MessageRefreshEmpire(Owner.ID));
                    break;
                default:
                    UnityEngine.Debug.LogError(StringEnrichment.Format("{0} received an action it cannot handle! : {1}", Placement.Name, action.GetType().ToString()));
                    break;
            }
        }
        #endregion

        #region -- Telemetry data for UI reports

        public Telemetry.TelemetryEvent GetTelemetryClientEventProjectFinished(ColonyProject project)
        {
            // Returns null unless a local player exists and owns this development, or if event
            // creation fails.
            if (universe.GetLocalPlayerID() <= 0 || Owner.ID != universe.GetLocalCivID())
            {
                return null;
            }

            Telemetry.TelemetryEvent evt = Telemetry.CreateTelemetryEvent("ProjectBuilt");
            if (evt == null)
            {
                return null;
            }

            evt.Add("game_id", Client.Get().GetGameID());
            string key = Owner.race.key;
            if (Owner.race.isCustom)
            {
                // Custom races report their stereotype instead of their own key.
                key = Owner.race.stereotype;
            }

            evt.Add("player_race_key", key);
            evt.Add("is_custom_race", Owner.race.isCustom);
            evt.Add("is_artificial_intelligence", Owner.IsAIControlled());
            evt.Add("turn_number", universe.turn);
            evt.Add("planet_name", Placement.Name);
            evt.Add("project_key", project.key);

            return evt;
        }
        #endregion

        #region --- Methods for CheckSum ---
        public int CS_Structures()
        {
            return structures.Count;
        }

        public override CheckSum GetChecksumObject()
        {
            if (checksum == null)
            {
                // The method names registered here are resolved on each instance; CS_Owner and
                // CS_Placement come from the base class.
                checksum = new CheckSum();
                checksum.AddMethod(this, "CS_Owner");
                checksum.AddMethod(this, "CS_Placement");
                checksum.AddMethod(this, "CS_Structures");
            }
            return checksum;
        }

        public override List<IChecksum> GetSubChecksums()
        {
            // No child objects take part in this checksum.
            return null;
        }

        public override string GetChecksumName()
        {
            return StringEnrichment.Format("Development:{0} development on {1}", Owner.Name, Placement.Name);
        }
        #endregion

        internal float GetCreditOutput()
        {
            float output = 0;
            foreach (ColonyStructureType build in this.structures)
            {
                // Credit output is the plain sum of each structure's creditIncomeBonus, with no
                // multiplier.
                output += build.creditIncomeBonus;
            }
            return output;
        }

        internal float GetResearchOutput()
        {
            float output = 0;
            foreach (ColonyStructureType build in this.structures)
            {
                output += build.baseResearchBonus;
            }

            // take in count the income multiplier from player controlled NPC... this ensure to have a nice balance 
            // with respect to pirate and remnants (or diplomatic minors)
            float modifier = Owner.GetDifficultyMultiplier(Civilization.DifficultyMultiplierType.RESEARCH);

            return output * modifier;
        }
    }
}
