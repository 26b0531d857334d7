/*
 * Models a civilization's holding on a celestial body, bridging short-lived ships and permanent
 * planets. It tracks the owner, placement, founding turn, a set of structure types and the ships
 * that stand for defending structures. Adding or demolishing a structure drives most derived
 * state: defense ships, the node's blocker, territory claims, jump nodes, the cached scanner bonus
 * and a visibility rescan, which runs last. Each turn the defense ships are repaired. Detection
 * compares scanner range against distance to the placement. Shared tuning statics can be
 * overwritten from a YAML mapping, and a checksum covers the owner and placement IDs.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Backend.RandomEvents;
using Backend.Civilizations;
using Backend.Fleets;
using Backend.Galaxy;
using Backend.Core;
using Backend.Achievements;
using QiHe.Yaml.Grammar;
using GameCore.Utils;

namespace Backend.Settlements
{
    /// <summary>
    /// Something basic: a ship only exists while it floats around in space(?) ; a planet exists as a permanent object because it paints the player's territory; a settlement is everything in between
    /// </summary>
    [GameData]
    public class Settlement : ObjectBase, IPositionDetectable, IPositionScanner, IActionHandler, IChecksum
    {        

        /// <summary>
        /// Reason handed to Destroy, ChangeOwner and DemolishStructure and passed on into
        /// dispatched messages and to the old owner's OnSettlementLost.
        /// </summary>
        public enum LostReason
        {
            CivilizationDestroyed,
            PlanetDestroyed,
            Bombarded,
            Scrapped,
            Invaded,
            Upgraded,    //Destroyed because of an upgrade
            Sabotaged,
            LostInCombat,
            Starved,
            Gifted,      //Territory lost due to planets being gifted to other civs
            ColonyBuilt,
            Revolt,
            Debug,
            Unknown,
            Supernova,
            Earthquake
        }
        
        /// <summary>
        /// Reassigned only in ChangeOwner; OnTurn, AddStructure and UpdateVisibilityRange
        /// dereference it without a null check, so a live settlement needs an owner.
        /// </summary>
        private Civilization owner;              
        //the associated planet on which this settlement was build
        private CelestialBody placement;

        /// <summary>
        /// Cached largest scannerRangeBonus among current structures, recomputed by AddStructure
        /// and DemolishStructure; the base GetScannerRange returns 0 and does not read it.
        /// </summary>
        protected float scannerRangeBonus;
        /// <summary>
        /// A non-null value makes IsBlockaded true, which drops the scrap value to zero.
        /// </summary>
        public Civilization blockader;

        public Civilization Owner
        {
            get { return owner; }
        }

        public CelestialBody Placement
        {
            get { return placement; }
        }

        /// <summary>
        ///  The turn on which the settlement was founded. (Not normalized)
        /// </summary>        
        private int turnOfFoundation = -1;
        public int TurnOfFoundation
        {
            get { return turnOfFoundation; }
        }


        /// <summary>
        /// Being a set, adding an equal structure type twice keeps one entry. DemolishStructure
        /// uses First on it, so demolishing a key that is absent throws.
        /// </summary>
        public HashSet<ColonyStructureType> structures = new HashSet<ColonyStructureType>();
        
        /// <summary>
        /// AddStructure adds one Ship per defending structure. Deleted ships can stay here, so
        /// GetOrbitalDefenses filters them out.
        /// </summary>
        public List<Ship> orbitalDefenses = new List<Ship>();


        /// <summary>
        /// For serialization
        /// </summary>
        public Settlement()
        { }

        /// <summary>
        /// The founding turn is the universe turn at construction; ChangeOwner resets it later.
        /// </summary>
        public Settlement(CelestialBody placement, Civilization founder)
            : base(placement.universe)
        {

            this.owner = founder;
            this.placement = placement;

            turnOfFoundation = universe.turn;
        }

        /// <summary>
        /// One bit per civilization, indexed by civ.index and set through MarkAsScannedBy.
        /// </summary>
        private BitField scannedByCivFlags; // For AI purposes.  Indicates a civ detected the settlement while it was alive

        public BitField DetectionStatus
        {
            get { return scannedByCivFlags; }
        }

        public GameCore.Utils.Vec3 GetScannerPosition()
        {
            return placement.position;
        }

        /// <summary>
        /// False when the owner is null or dead, or when this settlement has been deleted.
        /// </summary>
        public bool IsValid()
        {
            return this != null && owner != null && owner.IsAlive && !IsDeleted();
        }

        /// <summary>
        /// Rescans visibility from the owner's view before the base initialization runs.
        /// </summary>
        internal override void PostInit()
        {
            UpdateVisibilityRange();

            base.PostInit();
        }

        /// <summary>        
        /// Removes this settlement from the galaxy.
        /// All structures, planets, fleets etc on it must be removed separately.
        /// </summary>
        public virtual void Destroy(LostReason reason, Civilization destroyer, List<Fleet> involvedFleets)
        {
            // The jump node is removed only when a structure generating a jump connection is
            // present at this point.
            Delete();
            if (CanProvideHyperjump())
            {
                Owner.RemoveJumpNode(this.Placement, involvedFleets);
            }
        }


        #region Processing

        /// <summary>
        /// Static, so every settlement shares it; DeSerializeGlobalMapping can overwrite it.
        /// </summary>
        public static float REPAIR_FACTOR_BASE = 0.05f;

        /// <summary>
        /// Example: base 0.05 plus structures' repair factors of 0.10 gives 0.15. Racial perk and
        /// achievement values are added to that. A defense ship whose blueprint factor is 0.02 then
        /// gets 0.17 passed to RepairShip.
        /// </summary>
        internal override void OnTurn()
        {
            /**
             * REPAIR RELATED
             **/

            float repairFactor = GetRepairFactor();
            repairFactor += (float)owner.GetRacialPerkValue("perk_ship_auto_repair");
            repairFactor += owner.GetAchievementValue("techachievement_advanced_damage_control");

            //repair orbital defenses
            foreach (Ship os in orbitalDefenses)
            {
                os.RepairShip(os.blueprint.GetRepairFactor() + repairFactor);
            }
        }


        /// <summary>
        /// Use this if reason is that as a result of invasion, destruction, etc.
        /// </summary>
        public virtual void ChangeOwner(Civilization newOwner, LostReason reason, List<Fleet> invasorFleets)
        {
            // A null new owner makes the whole call a no-op.
            if (newOwner == null)
                return;

            // The old owner is captured before the field is overwritten, because it is needed for
            // OnSettlementLost and the message.
            Civilization oldOwner = owner;

            owner = newOwner;
            // Resetting the founding turn makes TurnOfFoundation count from the capture, not from
            // the first founding.
            turnOfFoundation = universe.turn;

            // The new owner is notified before the old one, and the visibility rescan comes after
            // the switch so scanning happens from the new owner's point of view.
            newOwner.OnSettlementOwned(this);

            placement.ReportChange();
            oldOwner.OnSettlementLost(this, reason, newOwner, invasorFleets);
            UpdateVisibilityRange();
            // The message variant depends on whether invading fleets were supplied.
            if (invasorFleets == null)
                universe.DispatchMessage(new MessageOnSettlementOwnerChanged(placement, reason, oldOwner));
            else
                universe.DispatchMessage(new MessageOnSettlementOwnerChanged(placement, reason, invasorFleets));
        }

        /// <summary>
        /// Returns true if there is a fleet belonging to an enemy civilization located at this settlement
        /// </summary>
        public bool IsBlockaded
        {
            get { return blockader != null; }
        }

        /// <summary>
        /// Returns how far a settlement can scan.
        /// Scanning means that, if there is a settlement or planet in the scanned area, it is detected, and the info about it is updated.
        /// </summary>
        public virtual float GetScannerRange()
        {
            // With this base range of 0, DetectPosition(Vec3) is true only at zero distance;
            // subclasses supply a real range.
            return 0;
        }

        public float CalculateScannerRangeBonus()
        {
            // The guard is needed because Max throws on an empty sequence. Example: bonuses 0, 2
            // and 5 give 5; they are not summed.
            if (structures.Count > 0)
                return structures.Max(m => m.scannerRangeBonus);
            return 0;
        }

        public float GetScannerRangeBonus() { return scannerRangeBonus; }

        /// <summary>
        /// Compares range to Euclidean distance. The test is inclusive, so a point exactly at the
        /// range limit counts as detected.
        /// </summary>
        public bool DetectPosition(GameCore.Utils.Vec3 posOfInterest)
        {
            if (IsDeleted())
                return false;
            float detectionRange = GetScannerRange();
            float distance = (placement.Position - posOfInterest).Length();

            return detectionRange >= distance;
        }

        public bool DetectPosition(IPositionDetectable detectable)
        {
            if (IsDeleted())
                return false;
            if (detectable == null)
                return false;
            // Example: scanner range 10, target detection distance 2, multiplier 1.5 gives (10 +
            // 2) * 1.5 = 18, so a target 17 units away is detected.
            float ourRange = (GetScannerRange() + detectable.GetDetectionDistance()) * detectable.GetDetectionRangeMultiplier();
            float distance = (placement.Position - detectable.GetDetectionPosition()).Length();

            return ourRange >= distance;
        }

        #endregion

        public Civilization GetOwner()
        {
            return owner;
        }

        public int GetID()
        {
            return ID;
        }

        public NavigationNode GetCurrentNavigationNode()
        {
            return placement;
        }

        #region IPositionDetectable implementaiton

        public GameCore.Utils.Vec3 GetDetectionPosition()
        {
            return Placement.Position;
        }

        /// <summary>
        /// As a detection target a settlement adds no extra distance and uses multiplier 1, so
        /// scanners use exactly their own range against it.
        /// </summary>
        public float GetDetectionDistance()
        {
            return 0;
        }

        public float GetDetectionRangeMultiplier()
        {
            return 1;
        }

        /// <summary>
        /// Explicit implementations for both interfaces forward to the inherited IsDeleted.
        /// </summary>
        bool IPositionScanner.IsDeleted()
        {
            return IsDeleted();
        }

        bool IPositionDetectable.IsDeleted()
        {
            return IsDeleted();
        }
        #endregion

        public virtual void RunAction(GameAction action)
        {
        }

        /// <summary>
        /// For its own civilization a settlement counts as vulnerable only as a colony in revolt.
        /// For any other civilization it is protected by any defending structure, even with no
        /// surviving ship, or by any owner fleet in orbit.
        /// </summary>
        public bool IsVulnerable(Civilization toCiv)
        {
            if (owner.ID == toCiv.ID)
            {
                if (this is Colony && (this as Colony).IsInRevolt)
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }

            if (HasOrbitalDefenses())
                return false;

            if (placement.GetOrbitingFleets(owner).Count > 0)
                return false;

            return true;
        }

        public List<Fleet> GetDefendingFleets()
        {
            // A revolting colony gets no defenders, even when the owner's fleets are orbiting.
            if (this is Colony && (this as Colony).IsInRevolt)
            {
                return new List<Fleet>();
            }
            else
            {
                return placement.GetOrbitingFleets(owner);
            }
        }

        public bool HasOrbitalDefenses()
        {
            return structures.Any(s => s.CanDefend());
        }

        public float GetOrbitalDefenseRating()
        {
            float rating = FleetCombatHelper.GetShipMilitaryFirepower(GetOrbitalDefenses(), true);
            // A settlement with a defending structure never reports 0; when the firepower of its
            // live defense ships sums to 0, for example after all are deleted, it reports 1.
            if (rating == 0 && HasOrbitalDefenses())
                return 1;
            else return rating;
        }

        /// <summary>
        /// Returns a fresh list holding only ships that are not deleted, so it can have fewer
        /// entries than there are defending structures.
        /// </summary>
        public List<Ship> GetOrbitalDefenses()
        {
            List<Ship> remainingDefenses = new List<Ship>();
            foreach (Ship ship in orbitalDefenses)
            {
                if (ship.IsDeleted())
                    continue;
                remainingDefenses.Add(ship);
            }
            
            return remainingDefenses;
        }

        public void AddStructure(ColonyStructureType structure)
        {
            // The defense ship is created before the structure enters the set. If the race lacks a
            // matching base blueprint, one is made with a warning, so FindAvailableBaseBlueprint
            // can then find it.
            if (structure.CanDefend())
            {
                if (!owner.availableBaseBlueprints.Any(b => b.template == structure.shipTemplate))
                {
                    Client.LogWarning(string.Format("{0} race does not have a template for {1}", owner.race.Name, structure.GetName()));
                    owner.availableBaseBlueprints.Add(new ShipBlueprint(structure.shipTemplate, universe, owner));
                }

                ShipBlueprint structureBlueprint = owner.FindAvailableBaseBlueprint(structure.shipTemplate);
                orbitalDefenses.Add(new Ship(owner, structureBlueprint, universe));
                // Each defending structure counts as one built ship toward achievements.
                this.Owner.OnAchievementEvent(AchievementEventType.BUILD_SHIP, 1);
            }

            if (structure.canBlock)
            {
                // A blocking structure only claims the node when the owner has an action block
                // there.
                if (FleetHelper.HasActionBlockAtNode(owner, placement))
                {
                    TryToBlock();
                }
            }

            if (structure.buildBorder)
            {
                if (this.placement.CanBeClaimedBy(owner))
                {
                    this.placement.ClaimTerritory(owner);
                }
            }

            // The set insert and the scanner bonus recompute come before UpdateVisibilityRange so
            // the rescan sees the new structure. Jump nodes are not registered here;
            // OnStructureConstructionFinished does that.
            structures.Add(structure);

            scannerRangeBonus = CalculateScannerRangeBonus();

            UpdateVisibilityRange();
        }

        private void TryToBlock()
        {
            // Nothing to do when the owner already blocks the node.
            if (placement.Blocker == owner)
                return;
            // When another civilization blocks the node, the warning's return value decides: true
            // leaves the existing blocker, false lets the owner take over.
            if (placement.Blocker != null)
                if (universe.ReportWarning("Building blocker structure in a node [" + placement + "] that is already blocked by another civ: " + placement.Blocker.DebugShortName()))
                    return;
            placement.SetBlocker(owner);
        }

        /// <summary>
        /// Both public overloads funnel into the protected method; this one passes no remover or
        /// attackers.
        /// </summary>
        public void DemolishStructure(string structureKey, LostReason reason, RandomEventBase randomEvent)
        {
            DemolishStructure(structureKey, reason, null, null, randomEvent);
        }

        public void DemolishStructure(string structureKey, LostReason reason, Civilization remover, List<Fleet> attackers = null)
        {
            DemolishStructure(structureKey, reason, remover, attackers, null);
        }

        protected virtual void DemolishStructure(string structureKey, LostReason reason, Civilization remover, List<Fleet> attackers, RandomEventBase randomEvent)
        {
            // Throws if no structure has this key, so callers must check first; ScrapStructure
            // does.
            ColonyStructureType demolition = structures.First(m => m.key == structureKey);

            if (demolition.CanDefend())
            {
                // Removes the first defense ship built from the structure's template. With two
                // structures sharing a template, either ship may be the one removed.
                Ship demolitedOrbitalDefense = orbitalDefenses.Find(s => s.blueprint.template == demolition.shipTemplate);
                if (demolitedOrbitalDefense != null)
                {
                    orbitalDefenses.Remove(demolitedOrbitalDefense);
                    demolitedOrbitalDefense.Delete();
                }
                else
                {
                    Client.LogError("ship template not found on DemolishStructure (" + demolition.shipTemplate.key + ")");
                }
            }

            // Removal from the set comes before the later checks, so CanProvideHyperjump at the
            // end sees only the remaining structures.
            structures.Remove(demolition);

            if (demolition.canBlock)
            {
                // The blocker and its guard fleets are cleared only when the node no longer
                // reports a valid blocker.
                if (!placement.HasValidBlocker())
                {
                    placement.SetBlocker(null);
                    placement.RemoveRemainingFleetsGuard(owner);
                }
            }

            if (demolition.buildBorder)
            {
                // Territory is released only when the placement no longer has a border.
                if (!placement.HasBorder())
                {
                    placement.RemoveTerritoryClaiming(owner);
                }
            }

            if (demolition.key == AntaranCivilization.ANTARAN_PORTAL_STRUCTURE_KEY)
            {
                // Closing an Antaran portal notifies the star with the remover, and a
                // major-civilization owner is also told.
                Star star = this.Placement.GetStar();
                star.OnAntaranPortalClosed(remover);

                if (this.Owner is MajorCivilization)
                {
                    MajorCivilization ownerCiv = this.Owner as MajorCivilization;
                    ownerCiv.OnAntaranPortalDemolished(structureKey, reason, remover, attackers);
                }

            }

            if (demolition.key == AntaranCivilization.RELIC_RESEARCH_LAB)
            {
                if (this.Owner is MajorCivilization)
                {
                    MajorCivilization ownerMajorCiv = this.Owner as MajorCivilization;
                    if (ownerMajorCiv != null)
                    {
                        // The placement is cast with as, so this passes null when the placement is
                        // not a Planet.
                        ownerMajorCiv.OnAntaranRelicResearchLabLost(this.placement as Planet);
                    }
                }
            }

            scannerRangeBonus = CalculateScannerRangeBonus();

            UpdateVisibilityRange();

            // Message choice by priority: random event first, then a non-empty attacker list, then
            // a remover, then none.
            if (randomEvent != null)
                universe.DispatchMessage(new MessageOnStructureDestroyed(Placement, demolition, reason, randomEvent));

            else if (attackers != null && attackers.Count > 0)
                universe.DispatchMessage(new MessageOnStructureDestroyed(Placement, demolition, reason, attackers));

            else if (remover != null)
                universe.DispatchMessage(new MessageOnStructureDestroyed(Placement, demolition, reason, remover));

            else
                universe.DispatchMessage(new MessageOnStructureDestroyed(Placement, demolition, reason));

            if (demolition.generatesJumpConnection && !CanProvideHyperjump())
            {
                // The jump node is removed only if no remaining structure still generates a
                // jump connection.
                Owner.RemoveJumpNode(this.Placement, attackers);
            }

            // Fleet support comes from structures, so the owner's cached support reduction and
            // upkeep are recomputed after any loss.
            Owner.CacheFleetSupportCostReduction();
            Owner.CacheNetFleetUpkeep();
        }

        /// <summary>
        /// Walks the upgrade chain from newest to oldest and demolishes the oldest first. Example:
        /// C upgrades B, which upgrades A. CheckUpgrades(C) recurses into B, which removes A if
        /// present; then B is removed. Each removal uses Upgraded with the owner as remover. The
        /// walk stops at a type whose upgrades is null.
        /// </summary>
        protected void CheckUpgrades(ColonyStructureType newStruct)
        {
            if (newStruct.upgrades != null)
            {
                this.CheckUpgrades(newStruct.upgrades);
                ColonyStructureType structureToDemolish = structures.FirstOrDefault(m => m.key == newStruct.upgrades.key);

                if (structureToDemolish != null)
                {
                    DemolishStructure(newStruct.upgrades.key, LostReason.Upgraded, Owner);
                }
            }
        }

        public float GetScrapValue(ColonyStructureType structure)
        {
            if (structure == null)
                return 0;

            if (!structure.CanBeScrapped())
                return 0;

            if (IsBlockaded)
                return 0;

            // Example: if the cost is 100 and the scrap factor were 0.5, the value would be 50.
            return structure.cost * Civilization.SCRAP_STRUCTURE_VALUE_FACTOR;
        }

        public virtual float GetProductionCost(IBuildable project)
        {
            return 0;
        }

        public virtual void ScrapStructure(string structureKey)
        {
            // Unlike DemolishStructure, an unknown key is silently ignored here.
            ColonyStructureType structure = structures.FirstOrDefault(m => m.key == structureKey);

            if (structure == null)
                return;

            // Can this be scrapped at all?
            if (!structure.CanBeScrapped())
                return;


            // Credits are added before demolition, while the structure is still in the set.
            if (! IsBlockaded)
                owner.billionCredits += GetScrapValue(structure);

            DemolishStructure(structureKey, LostReason.Scrapped, Owner);
}

        public List<ColonyStructureType> GetStructures()
        {
            // Returns a copy, so callers can change it without touching the settlement's set.
            return new List<ColonyStructureType>(structures);
        }

        public List<ColonyStructureType> GetGroundStructures()
        {
            // Ground structures are those without a ship template, meaning they have no defense
            // ship.
            return structures.Where(s => s.shipTemplate == null).ToList();
        }

        public bool HasStructure(string structureKey)
        {
            // Looks up the type by key, then tests membership in the set.
            return structures.Contains(ColonyStructureType.Get(structureKey));
        }

        public bool HasStructure(ColonyStructureType structure)
        {
            return structures.Contains(structure);
        }

        public bool HasUpgrade(ColonyStructureType structure)
        {
            // True when any owned structure reports itself as an upgrade of the given type.
            return structures.Any(upgrade => upgrade.IsUpgrade(structure));
        }

        public bool HaveBlockingStructure()
        {
            return ColonyStructureType.ContainsBlocking(structures);
        }

        public bool CanProvideHyperjump()
        {
            return structures.Any(structure => structure.generatesJumpConnection);
        }

        /// <summary>
        /// Static twin of CanProvideHyperjump that works on any collection of structure types.
        /// </summary>
        public static bool CanProvideHyperJump(IEnumerable<ColonyStructureType> structures)
        {
            return structures.Any(structure => structure.generatesJumpConnection);
        }

        public bool HaveBorderStructure()
        {
            foreach (ColonyStructureType structure in structures)
            {
                if (structure.buildBorder)
                    return true;
            }

            return false;
        }

        public string debugStructures()
        {
            // Comma-separated names, or an empty string when there are no structures; the order
            // follows the set's enumeration.
            string si = "";
            foreach (ColonyStructureType structure in structures)
            {
                if (si.Length != 0) si += ", ";
                si += structure.GetName();
            }
            return si;
        }

        public virtual void OnStructureConstructionFinished(ColonyStructureType newStruct)
        {
            // Visibility is updated first, then the universe is told, then the jump node is added
            // when the structure generates one.
            UpdateVisibilityRange();

            universe.OnStructureConstructionFinished(newStruct, this);

            if (newStruct.generatesJumpConnection)
            {
                Owner.AddJumpNode(this.Placement);
            }

            Owner.CacheFleetSupportCostReduction();
            Owner.CacheNetFleetUpkeep();

            // Telemetry
            if (!universe.IsServer)
            {
                if (Client.GetLocalPlayerCivilization() == owner && Telemetry.UseTelemetry())
                {
                    try
                    {
                        Telemetry.Instance.AddEvent(GetTelemetryClientEventStructureFinished(newStruct));
                    }
                    catch (Exception)
                    {
                        Client.LogWarning("Unable to send telemetry data from structure finished");
                    }
                }
            }
        }

        public float GetRepairFactor()
        {
            float result = REPAIR_FACTOR_BASE;

            // Base repair factor plus the sum of every structure's repairFactor.
            result += structures.Sum(s => s.repairFactor);
            
            return result;
        }

        public float GetFleetSupport()
        {
            float result = 0;

            foreach (ColonyStructureType structure in this.structures)
            {
                result += structure.fleetSupportBonus;
                // The owner's bonus is added once per structure with a positive fleetSupportBonus.
                // Example: structures with 3 and 0 and an owner bonus of 1 give 3 + 1 = 4, the sum
                // of the two methods below.
                if(structure.fleetSupportBonus>0)
                    result += Owner.GetFleetSupportBonus();
            }


            
            return result;
        }

        public float GetFleetSupportFromStructures()
        {
            float result = 0;

            foreach (ColonyStructureType structure in this.structures)
            {
                result += structure.fleetSupportBonus;
            }
            
            return result;
        }

        public float GetFleetSupportFromAchievements()
        {
            float result = 0;
            foreach (ColonyStructureType structure in this.structures)
            {
                
                if (structure.fleetSupportBonus > 0)
                    result += Owner.GetFleetSupportBonus();
            }
            return result;
        }

        public Telemetry.TelemetryEvent GetTelemetryClientEventStructureFinished(ColonyStructureType structure)
        {
            // Returns null unless the local player ID is positive and the owner is the local
            // civilization.
            if (universe.GetLocalPlayerID() <= 0 || this.Owner.ID != universe.GetLocalCivID())
            {
                return null;
            }

            Telemetry.TelemetryEvent telemetryEvent = Telemetry.CreateTelemetryEvent("StructureBuilt");
            if (telemetryEvent == null)
            {
                return null;
            }
            telemetryEvent.Add("game_id", Client.Get().GetGameID());
            string str = Owner.race.key;

            // Custom races are reported by their stereotype instead of their own key.
            if (Owner.race.isCustom)
            {
                str = Owner.race.stereotype;
            }

            telemetryEvent.Add("player_race_key", str);
            telemetryEvent.Add("is_custom_race", Owner.race.isCustom);
            telemetryEvent.Add("is_artificial_intelligence", Owner.IsAIControlled());
            telemetryEvent.Add("turn_number", universe.turn);
            telemetryEvent.Add("planet_name", Placement.Name);
            telemetryEvent.Add("structure_key", structure.key);
            return telemetryEvent;
        }


        /// <summary>
        /// Updates the scan and dectection info from the owner's point of view
        /// </summary>
        public void UpdateVisibilityRange()
        {
            // Order: navigation nodes, then enemy fleets, then anomalies, all from the owner's
            // view; finally other civilizations re-evaluate their detection of this placement.
            owner.ScanNavigationNodesInRange(this);
            owner.ScanEnemyFleetsInRange(this);

            UpdateAnomaliesInVisibilityRange();
            Placement.ReevaluateOthersScanDetectionOfMe();
        }

        private void UpdateAnomaliesInVisibilityRange()
        {
            // Uses DetectPosition(Vec3), so only unconsumed anomalies within scanner range that
            // the owner has not memorized trigger OnAnomalyDetected.
            if (IsDeleted())
                return;
            foreach (Anomaly anomaly in universe.anomalies)
            {
                if (anomaly.consumed)
                    continue;
                bool visible = DetectPosition(anomaly.position);

                bool memorized = owner.knownAnomalies.Find(st => st.ID == anomaly.ID) != null;

                if (visible && !memorized)
                {
                    owner.OnAnomalyDetected(anomaly, this);
                }
            }
        }

        // Marks the settlement as "detected by" any valid civ
        public void MarkAsScannedBy(Civilization civ)
        {
            // A null civ is ignored.
            if (civ != null) scannedByCivFlags.Set(civ.index);
        }

        /// <summary>
        /// Keys not listed are ignored. Keys and values are cast to Scalar, so a non-scalar entry
        /// throws. The fields are static, so the change affects every settlement.
        /// </summary>
        public static void DeSerializeGlobalMapping(Mapping source)
        {
            if (source == null)
            {
                Client.LogError("Unable to deserialize null mapping");
                return;
            }

            foreach (MappingEntry entry in source.Entries)
            {
                switch (((Scalar)entry.Key).Text)
                {
                    case "REPAIR_FACTOR_BASE":
                        REPAIR_FACTOR_BASE = Utils.ParseFloat(((Scalar)entry.Value).Text);
                        break;
                    case "INVADE_TECH_CHANCE_BASE":
                        INVADE_TECH_CHANCE_BASE = Utils.ParseFloat(((Scalar)entry.Value).Text);
                        break;
                    case "INVADE_TECH_CHANCE_GROWTH_FACTOR":
                        INVADE_TECH_CHANCE_GROWTH_FACTOR = Utils.ParseFloat(((Scalar)entry.Value).Text);
                        break;
                    case "INVADE_TECH_CHANCE_MAXIMUM":
                        INVADE_TECH_CHANCE_MAXIMUM = Utils.ParseFloat(((Scalar)entry.Value).Text);
                        break;
                }
            }
        }

        /// <summary>
        /// Defaults that DeSerializeGlobalMapping can overwrite.
        /// </summary>
        public static float INVADE_TECH_CHANCE_BASE = 0.04f;
        public static float INVADE_TECH_CHANCE_GROWTH_FACTOR = 0.5f;
        public static float INVADE_TECH_CHANCE_MAXIMUM = 0.5f;

        #region Checksum

        public int CS_Owner()
        {
            // Returns -1 when there is no owner, and likewise below when there is no placement.
            return owner != null ? owner.ID : -1;
        }

        public int CS_Placement()
        {
            return placement != null ? placement.ID : -1;
        }

        /// <summary>
        /// Static and built on the first call, which registers the CS_Owner and CS_Placement
        /// methods.
        /// </summary>
        private static CheckSum checksum;
        public virtual CheckSum GetChecksumObject()
        {
            if (checksum == null)
                {
                    checksum = new CheckSum();
                    
                    
                    checksum.AddMethod(this, "CS_Owner");
                    checksum.AddMethod(this, "CS_Placement");
                }
            return checksum;
        }

        public virtual List<IChecksum> GetSubChecksums()
        {
            // A settlement reports no nested checksum objects.
            return null;
        }

        public virtual string GetChecksumName()
        {
            // Dereferences both the owner and the placement, so both must be set.
            return StringEnrichment.Format("Settlement:{0} settlement on {1}", this.owner.Name, this.placement.Name);
        }

        #endregion Checksum
    }
}
