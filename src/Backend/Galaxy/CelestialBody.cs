/*
 * Models a body in space that can hold one settlement, works out what a worker ship may build on
 * it, and carries out worker build orders. RunAction passes Build actions to RunActionBuild, which
 * validates the request against the AVAILABLE list from GetStructuresForWorker and isolates the
 * worker ship. It then continues, upgrades or scraps the current NodeDevelopment, or starts a new
 * one through StartDevelopmentBuilding and BuildSettlement. The settlement field is the shared
 * state: BuildSettlement sets it, while OnSettlementDestroyed and Delete clear it. GetSubChecksums
 * exposes that settlement to the checksum system.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Backend.Galaxy
{
	/// <summary>
	/// Holds at most one settlement: BuildSettlement refuses a second, and only
	/// OnSettlementDestroyed and Delete set the field back to null. Subclasses may override
	/// GetRadius, react to a new settlement through OnSettlementBuilt, and extend RunAction,
	/// DestroySettlement and GetSubChecksums.
	/// </summary>
	[GameData]
    public class CelestialBody : NavigationNode, Core.IActionHandler, IChecksum
    {
		/// <summary>
		/// Null means the body is unsettled; it is assigned only by BuildSettlement once all of its
		/// checks pass.
		/// </summary>
		private Settlements.Settlement settlement;

		/// <summary>
		/// Static, so a single CheckSum object is created lazily on the first request and then
		/// shared by every CelestialBody instance.
		/// </summary>
		private static CheckSum checksum;

		CheckSum IChecksum.GetChecksumObject()
		{
			if (checksum == null) {
				checksum = new CheckSum();
			}

			return checksum;
		}

        public CelestialBody() : base() { }

        public CelestialBody( Core.Universe localUniverse ) : base(localUniverse) { }

        /// <summary>
        /// Base bodies report a radius of zero; subclasses with a physical size override this.
        /// </summary>
        public virtual float GetRadius()
        {
            return 0f;
        }

        public bool IsSettled()
        {
            return settlement != null;
        }

        public Settlements.Settlement Settlement { get { return settlement; } }

        public override void Delete()
        {
            base.Delete();
            settlement = null;
        }

        /// <summary>
        /// A null satellite is ignored, so callers can pass an optional body without checking it
        /// first.
        /// </summary>
        public void AddChildNavNode(CelestialBody satellite)
        {
            if (satellite != null)
            {
                AddChild(satellite);
            }
        }

        #region Structures and Projects

        /// <summary>
        /// Sorts buildables into three lists keyed by StructureState. TECH_LOCK holds items in the
        /// game data that fit this node but that the worker owner's civilization does not know,
        /// ALREADY_BUILT holds the settlement's structures, and AVAILABLE holds known items that
        /// can be started here now. Only Warpgate and Planet nodes produce candidates; on any other
        /// body only ALREADY_BUILT can be non-empty. RunActionBuild relies on this result to accept
        /// or reject a build key.
        /// </summary>
        public Dictionary<Settlements.StructureState, List<Settlements.IBuildable>> GetStructuresForWorker(Fleets.Ship worker)
	    {
            Dictionary<Settlements.StructureState, List<Settlements.IBuildable>> ret = new Dictionary<Settlements.StructureState, List<Settlements.IBuildable>>();

		    Civilizations.Civilization faction = worker.owner;
		    Settlements.ColonyStructureType[] allStructuresList;
		    SerializedData<Settlements.ColonyStructureType>.ToArray(out allStructuresList);
		    Settlements.ColonyProject[] allProjectsList;
		    SerializedData<Settlements.ColonyProject>.ToArray(out allProjectsList);
		    List<Settlements.IBuildable> buildableStructures = new List<Settlements.IBuildable>();
		    List<Settlements.IBuildable> buildableTechLockedBuildings = new List<Settlements.IBuildable>();
		    List<Settlements.IBuildable> existingStructures = new List<Settlements.IBuildable>();
		    List<Settlements.IBuildable> availableStructures = new List<Settlements.IBuildable>();
		    Planet nodePlanet = null;

	        // Structures flagged requiresColonyInSystem pass the filters below only when this
	        // faction has at least one colony around the same star.
	        bool hasColonyInSystem = GetStar().GetColonies(faction).Count() > 0;

	        // Initializing all available and possible buildings
		    if (this is Warpgate)
		    {
                // Add available buildings from current civ's tech
			    var warpgateStructures = faction.knownStructures.Where(s => s.workingStatus && s.requiresWorker && s.requiresWarpGate && (!s.requiresColonyInSystem || hasColonyInSystem)).Cast<Settlements.IBuildable>();
			    // Distinct keeps each known warpgate structure once, even if the faction's known
			    // list repeats it.
			    availableStructures.AddRange(warpgateStructures.Distinct().ToList());
                
			    // Add all buildable structures
			    buildableStructures.AddRange(allStructuresList.Where(
				    s => !s.nonBuildable &&
				      s.workingStatus &&
				      s.requiresWorker && 
				      s.requiresWarpGate &&
				      (!s.requiresColonyInSystem || hasColonyInSystem))
				    .Cast<Settlements.IBuildable>()
				    .ToList());
		    }
		    else if(this is Planet)
		    {
			    // nodePlanet stays null for warpgates, which later skips the resource filter and
			    // project handling that need a planet.
			    nodePlanet = (Planet)this;
			    string nodePlanetType = nodePlanet.Biome.key;
                
			    // Add available buildings from current civ's tech
			    var planetStructures = faction.knownStructures
				    .Where(s => s.workingStatus &&
					    s.requiresWorker &&
					    !s.requiresWarpGate &&
					    (!s.requiresColonyInSystem || hasColonyInSystem) &&
					    s.IsCompatible(nodePlanet, worker.owner))     // check planet biomes
				    .Cast<Settlements.IBuildable>();
			    availableStructures.AddRange(planetStructures.Distinct().ToList());

			    // Add all buildable structures
			    buildableStructures.AddRange(
                    allStructuresList
                        .Where(s => !s.nonBuildable &&
                            s.workingStatus &&
                            s.requiresWorker &&
                            !s.requiresWarpGate &&
                            (!s.requiresColonyInSystem || hasColonyInSystem) &&
                            s.IsCompatible(nodePlanet, worker.owner))
                        .Cast<Settlements.IBuildable>()
                        .ToList()
                );

                // post fix for art resource buildable (ALL RESOURCES ARE ARTS)
                buildableTechLockedBuildings.AddRange(
                        allStructuresList.Where(
                                                                s => !s.nonBuildable
                                                                && s.workingStatus
                                                                && s.requiresWorker
                                                                && !s.requiresWarpGate
                                                                && (!s.requiresColonyInSystem || hasColonyInSystem)
                                                                && (s.IsCompatible(nodePlanet, worker.owner) && s.needResource)
                                                                && (nodePlanet.TradeableResources.Keys.Count == 0)
                                                               )
                                .Cast<Settlements.IBuildable>()
                                .ToList()
                                );

	            // Initializing projects
                availableStructures.AddRange(faction.knownProjects.Where(pr => pr.requiresWorker && pr.IsCompatible(nodePlanet)).Cast<Settlements.IBuildable>().Distinct().ToList());
		        // Projects go into the same lists as structures and are matched to the planet
		        // through their own IsCompatible check, without the warpgate or colony conditions.
		        buildableStructures.AddRange(allProjectsList.Where(pr => pr.requiresWorker && pr.IsCompatible(nodePlanet)).Cast<Settlements.IBuildable>().ToList());
		    }

		    // Cross item lists

		    if (settlement != null)
		    {
			    // Copies the settlement's structures as IBuildable so they can be subtracted from
			    // the other lists below.
			    existingStructures.AddRange(settlement.structures.Cast<Settlements.IBuildable>());
		    }

            // Remove available items from the tech locked pool
            foreach (var i in availableStructures)
            {
                // Subtracting every known item leaves only the unlocked ones, which are returned
                // as TECH_LOCK.
                buildableStructures.Remove(i);
            }

            // remove tech locked from other
            foreach (var i in buildableStructures)
            {
                buildableTechLockedBuildings.Remove(i);
            }

            if (nodePlanet != null)
            {
                // Projects are set aside because the resource filter casts to ColonyStructureType
                // and would drop them, and they are re-added after it. A needResource structure
                // stays available only if the planet has at least one tradeable resource key; with
                // zero keys it is removed.
                var projectList = availableStructures.Where(pr => pr is Settlements.ColonyProject).Cast<Settlements.ColonyProject>().ToList();
                // remove invalid buildable
                availableStructures = availableStructures.Where(s => s is Settlements.ColonyStructureType).Cast<Settlements.ColonyStructureType>().Where(s => !s.needResource || nodePlanet.TradeableResources.Keys.Count > 0).Cast<Settlements.IBuildable>().ToList();
                // add projects
                availableStructures.AddRange(projectList);
            }

            // Remove buildings already built in the place from the other items lists
            foreach (var i in existingStructures)
            {
                // Each already built item is taken out of AVAILABLE so the worker is not offered
                // something the settlement already has.
                availableStructures.Remove(i);
            }

            if (settlement != null)
            {
                // Once a settlement exists, the outpost structure is dropped from all three lists,
                // ALREADY_BUILT included, so it is neither offered again nor listed as built.
                buildableStructures = buildableStructures.Where(s => s.GetIdentifierAsString() != "structure_outpost").ToList();
                existingStructures = existingStructures.Where(s => s.GetIdentifierAsString() != "structure_outpost").ToList();
                availableStructures = availableStructures.Where(s => s.GetIdentifierAsString() != "structure_outpost").ToList();
            }

            // Remove buildings which cant be build due to unique system buildings
            // var colony system structures can be build only once in system for each race
            var systemStructures = availableStructures
                                        .Where(s => s is Settlements.ColonyStructureType && ((Settlements.ColonyStructureType)s).systemUnique)
                                        .Cast<Settlements.ColonyStructureType>()
                                        .ToList();
            // A systemUnique structure may exist only once per system for each faction. It is
            // withdrawn when another development of this faction at the same star already has it
            // or is building it. Developments placed on this node are skipped, because what is
            // built here was already removed through the existing-structure list.
            var star = GetStar();
            foreach (var structure in systemStructures)
            {
                // The faction's developments are fetched again for each unique structure; the
                // result is only read inside the loop.
                var developments = star.GetDevelopments(faction);
                foreach (var development in developments)
                {
                    if (development.Placement.ID == this.ID) continue;
                    else
                    {
                        if (development.HasStructure(structure) || development.IsBuilding(structure))
                            availableStructures.Remove(structure);
                    }
                }
            }
            // Lists are added under fixed keys, so callers can index any of the three states
            // without checking that the key is present.
            ret.Add(Settlements.StructureState.TECH_LOCK, buildableStructures);
            ret.Add(Settlements.StructureState.ALREADY_BUILT, existingStructures);
            ret.Add(Settlements.StructureState.AVAILABLE, availableStructures);
            return ret;
        }
        #endregion
        
        #region Fleet related
        /// <summary>
        /// After the base blocking logic, a blocker interrupts work on an unfinished
        /// NodeDevelopment. Nothing more happens when there is no development, no blocking
        /// civilization, or the blocker owns it. Blocking a finished development is reported as an
        /// error.
        /// </summary>
        public override void SetBlocker(Civilizations.Civilization c, Fleets.Fleet fleet = null)
        {
            base.SetBlocker(c, fleet);
            if ((settlement is Settlements.NodeDevelopment) == false)
                return;

            var d = settlement as Settlements.NodeDevelopment;

            if (c == null)
                return;

            if (d.Owner.ID == c.ID)
                return;

            if (d.IsConstructionNotFinished() == false)
            {
                universe.ReportError("Trying to block in a already finished NodeDevelopment. at " + DebugShortName());
                return;
            }
            // case must not block while workers work on it.
            if(d.HasSomeWorkerShipWorkingOnIt())
                d.StopCurrentWork();
        }
        #endregion

        #region Settlement related
        /// <summary>
        /// Each guard logs and returns without changing anything: the settlement must be non-null,
        /// this body must be empty, and the settlement must have an owner and a placement whose ID
        /// equals this node's ID. Only after every guard passes is the field set, the owner
        /// notified, visibility updated and the OnSettlementBuilt hook called, in that order.
        /// </summary>
        public void BuildSettlement(Settlements.Settlement newSettlement)
        {
            if ( newSettlement == null )
            {
                Debug.LogError("Trying to build a null Settlement at " + Name);
                return;
            }

            if (settlement != null)
            {
                Debug.LogError("Trying to build a Settlement at " + Name + " and already have one. \n");
                return;
            }

            if (newSettlement.Owner == null)
            {
                Debug.LogError("Trying to build a Settlement without owner at " + Name);
                return;
            }

            if (newSettlement.Placement == null)
            {
                Debug.LogError("Trying to build a Settlement without placement " + newSettlement.Placement + " in this " + Name);
                return;
            }

            if (newSettlement.Placement.ID != ID)
            {
                Debug.LogError("Data incongruency. building Settlement at " + Name + ". But settlement said it's was at " + newSettlement.Placement.Name);
                return;
            }

            // The field is assigned before the owner callback, so any code reached from
            // OnSettlementOwned that reads Settlement already sees this body as settled.
            settlement = newSettlement;
            settlement.Owner.OnSettlementOwned(settlement);
            settlement.UpdateVisibilityRange();

            OnSettlementBuilt();
        }


        /// <summary>
        /// Empty hook run after a settlement is attached and announced to its owner; subclasses
        /// override it to react.
        /// </summary>
        protected virtual void OnSettlementBuilt() { }


        /// <summary>
        /// Scraps the settlement by demolishing each structure by key, passing the reason, remover
        /// and fleets on to each demolition. It does nothing when there is no settlement, and it
        /// does not clear the field itself.
        /// </summary>
        public virtual void DestroySettlement(Settlements.Settlement.LostReason reason, Civilizations.Civilization remover = null, List<Fleets.Fleet> involvedFleets = null)
        {
            if (settlement != null)
            {
                // The keys are copied first, so the DemolishStructure calls are not made while
                // settlement.structures is being enumerated.
                List<string> identifierList = new List<string>();
                // The foreach casts each entry to ColonyStructureType to read its key.
                foreach (Settlements.ColonyStructureType s in settlement.structures)
                {
                    identifierList.Add(s.key);
                }
                foreach (string id in identifierList)
                {
                    settlement.DemolishStructure(id, reason, remover, involvedFleets);
                }
            }
        }


        /// <summary>
        /// Order matters here. The settlement is destroyed while still attached, and then the field
        /// is cleared. Only after that does the owner refresh its data on this node, the change get
        /// reported and the message get dispatched, so all three see the body as unsettled.
        /// destroyedSettlement and owner keep references so visibility and OnSettlementLost can
        /// still use the removed settlement.
        /// </summary>
        public void OnSettlementDestroyed(Settlements.Settlement.LostReason reason, Civilizations.Civilization attacker = null, List<Fleets.Fleet> involvedFleets = null)
        {
            if (settlement == null)
            {
                Debug.LogError("There is no settlement to destroy at " + Name);
                return;
            }

            if (settlement.Owner == null)
            {
                Debug.LogError("Trying to destroy a Settlement without owner at " + Name);
                return;
            }

            Settlements.Settlement destroyedSettlement = settlement;
            
            // The owner is captured before Destroy runs, so later notifications do not depend on
            // the settlement's state after destruction.
            var owner = settlement.Owner;

	        settlement.Destroy(reason, attacker, involvedFleets);
			if(settlement == null) {
				Debug.LogError("null settlement!");
			}
            settlement = null;
            owner.RefreshKnownNodeData(this);

            ReportChange();
            universe.DispatchMessage(new MessageOnSettlementDestroyed(this, owner, reason, involvedFleets));
            destroyedSettlement.UpdateVisibilityRange();

            owner.OnSettlementLost(destroyedSettlement, reason, attacker, involvedFleets);
        }


        /// <summary>
        /// True only when a settlement exists and has an owner that is alive, and civ is hostile to
        /// that owner. civ must be non-null whenever a live owned settlement exists, since
        /// IsHostileTo is called on it.
        /// </summary>
        public bool HasHostileSettlementTo( Civilizations.Civilization civ )
        {
            return (settlement != null) && (settlement.Owner != null) && settlement.Owner.IsAlive && civ.IsHostileTo(settlement.Owner);
        }

        #endregion


        #region Actions

        /// <summary>
        /// Only Build actions are handled, and other action types fall through unchanged. The
        /// action is downcast with as, so RunActionBuild receives null if the object is not an
        /// ActionWorkerBuild.
        /// </summary>
        public virtual void RunAction( Core.GameAction a )
        {
            switch (a.actionType)
            {
                case Core.ActionType.Build:
                    RunActionBuild(a as Fleets.ActionWorkerBuild);
                    break;
            }
        }


        /// <summary>
        /// Validates the worker's request, then takes one of four outcomes. It continues the
        /// unfinished structure with the same key, queues an upgrade of the current structure,
        /// scraps the development and starts over, or starts a first development on an empty node.
        /// Every rejection reports through universe.ReportError and returns before the worker or
        /// its fleet is changed.
        /// </summary>
        private void RunActionBuild( Fleets.ActionWorkerBuild action )
        {
            var s = universe.GetObject(action.workerID) as Fleets.Ship;
            var f = s.GetFleet();
            
            // The key may name a structure or a project; validStructureType later decides whether
            // it is queued as a structure and whether it can count as an upgrade.
            bool validStructureType = Settlements.ColonyStructureType.Has(action.constructionKeyName);
            bool validProjectType = Settlements.ColonyProject.Has(action.constructionKeyName);   
            
            if ( Settlement != null && Settlement.Owner != s.owner )
            {
                universe.ReportError("Unable to work over a settlement belonging to another civilization");
                return;
            }
            if (Settlement != null && (Settlement is Settlements.NodeDevelopment) == false)
            {
                universe.ReportError(s.ToString() + " trying to do worker action over a settlement that is not a NodeDevelopment: " + Settlement.ToString());
                return;
            }

            if (!validStructureType && !validProjectType)
            {
                universe.ReportError("Invalid construction buildable key, must be a valid structure or project.");
                return;
            }

            // Verify if buildable is really a structure which can be built in current planet
            if (GetStructuresForWorker(s)[Settlements.StructureState.AVAILABLE].Any(structure => structure.GetIdentifierAsString() == action.constructionKeyName) == false)
            {
                universe.ReportError("Buildable unavailable in this node.");
                return;
            }

            // Null when the node has no settlement; the earlier checks already rejected any
            // settlement that is not a NodeDevelopment.
            var target = Settlement as Settlements.NodeDevelopment;

            // Not accept another ship if it is already working on the same structure of the current node
            if (target != null && target.IsConstructionNotFinished()
                && target.structureInProgress.Buildable.GetIdentifierAsString() == action.constructionKeyName
                && target.workingShip != null && target.workingShip != s)
            {
                universe.ReportError("Cannot build at " + ToString() + ". Another ship is already working.");
                return;
            }

            // Isolate worker so it can run an activity
            IsolateWorkerShip(s, f);

            // Perform the build, repair or upgrade actions according to current status
            if(target != null)
            {
                // Repair or upgrade current structure
                if (target.IsConstructionNotFinished())
                {
                    // A matching key means the worker resumes the structure in progress instead of
                    // queuing a new one.
                    var sameActionTarget = target.structureInProgress.Buildable.GetIdentifierAsString() == action.constructionKeyName;
                    if (sameActionTarget)
                    {
                        // Not accept another ship if it is already working on the current node
                        if (target.workingShip != null && target.workingShip != s) 
                        {
                            universe.ReportError("Cannot build at " + ToString() + ". Another ship is already working.");
                            return;
                        }

                        // Ownership is recorded on both sides: the development points at the ship
                        // and the ship at its working place.
                        target.workingShip = s;

                        s.SetWorkingPlace(target);

                        target.Placement.ReportChange();
                        List<Fleets.Fleet> fleetR = new List<Fleets.Fleet> { f };
                        universe.DispatchMessage(new MessageOnBuildStatusChanged(this, fleetR, MessageOnBuildStatusChanged.BuildStatus.CONTINUE_STRUCTURE, null));
                    }
                    else
                    {
                        // Projects produce null here, so they never count as upgrades and always
                        // lead to the scrap-and-restart branch.
                        var structureType = validStructureType ? Settlements.ColonyStructureType.Get(action.constructionKeyName) : null;

                        if(structureType != null && structureType.IsUpgrade(target.GetBuildedStructure()))
                        {
                            target.workingShip = s;

                            s.SetWorkingPlace(target);

                            target.QueueStructure(action.constructionKeyName, true, s);

                            target.Placement.ReportChange();

                            List<Fleets.Fleet> fleetR = new List<Fleets.Fleet> { f };
                            universe.DispatchMessage(new MessageOnBuildStatusChanged(this, fleetR, MessageOnBuildStatusChanged.BuildStatus.UPGRADE_STRUCTURE, structureType));
                        }
                        else // Destroy current target building and start a new one
                        {
                            // Scrapping names the worker fleet's owner as remover and the fleet as
                            // involved before the replacement development is started.
                            List<Fleets.Fleet> fleetR = new List<Fleets.Fleet> { f };
                            DestroySettlement(Settlements.Settlement.LostReason.Scrapped, f.owner, fleetR);
                            StartDevelopmentBuilding(s, f, action.constructionKeyName, validStructureType);
                        }
                    }
                } 
                else // Finished construction
                {
                    // On a finished development the only choices are an upgrade of the built
                    // structure or scrapping it and building something new.
                    var structureType = validStructureType ? Settlements.ColonyStructureType.Get(action.constructionKeyName) : null;

                    if(structureType != null && structureType.IsUpgrade(target.GetBuildedStructure()))
                    {                  
                        target.workingShip = s;
                        
                        s.SetWorkingPlace(target);

                        target.QueueStructure(action.constructionKeyName, true, s);

                        target.Placement.ReportChange();

                        List<Fleets.Fleet> fleetU = new List<Fleets.Fleet> { f };
                        universe.DispatchMessage(new MessageOnBuildStatusChanged(this, fleetU, MessageOnBuildStatusChanged.BuildStatus.UPGRADE_STRUCTURE, structureType));
                    }
                    else
                    {
                        List<Fleets.Fleet> fleetB = new List<Fleets.Fleet> { f };
                        DestroySettlement(Settlements.Settlement.LostReason.Scrapped, f.owner, fleetB);
                        StartDevelopmentBuilding(s, f, action.constructionKeyName, validStructureType);
                    }
                    // Recheck if that planet can fire Civ protectorate
                    Civilizations.IndependentCivilization.ReevaluateProtectorate(GetStar());
                }

            }
            else
            {
                // Starting a new planet development (New structure)
                StartDevelopmentBuilding(s, f, action.constructionKeyName, validStructureType);
            }
        }

        /// <summary>
        /// Stops the fleet, and when it has more than one active ship, splits it with the worker in
        /// one group and every other ship in the other. Detection is then re-evaluated, and the
        /// fleet is marked Working. A fleet with a single active ship is only stopped and marked.
        /// </summary>
        private static void IsolateWorkerShip(Fleets.Ship workerShip, Fleets.Fleet workerFleet)
        {
            workerFleet.CancelMovement();
            if(workerFleet.GetActiveShipsCount() > 1)
            {
                var otherShips = new List<Fleets.Ship>(workerFleet.Ships);
                otherShips.Remove(workerShip);

                var shipWithoutWork = new List<Fleets.Ship>();
                shipWithoutWork.Add(workerShip);
                workerFleet.SplitFleet(shipWithoutWork, otherShips, null);

                workerFleet.ReevaluateOthersScanDetectionOfMe(false);
            }
            workerFleet.AssignStatus(Fleets.FleetStatus.Working);
        }

        /// <summary>
        /// Creates a NodeDevelopment owned by the worker's civilization and queues the requested
        /// key before attaching it through BuildSettlement. It then announces the development using
        /// the owner's known data for this node. If that data has no known settlement, only an
        /// error is logged and no message is sent.
        /// </summary>
        private void StartDevelopmentBuilding(Fleets.Ship workerShip, Fleets.Fleet workerFleet, string buildingType, bool isStructure)
        {
            Civilizations.Civilization razza = workerShip.owner;

            var nodeSettlement = new Settlements.NodeDevelopment(this, razza);

            nodeSettlement.QueueStructure(buildingType, isStructure, workerShip);

            BuildSettlement(nodeSettlement);

            ReportChange();

            var knownData = razza.Get<Civilizations.KnownNodeData>(ID);
            if(knownData != null && knownData.KnownSettlement != null)
            {
                universe.DispatchMessage(new MessageOnNodeDevelopBuilded(this, (knownData.KnownSettlement as Civilizations.KnownDevelopmentData), workerFleet));
            }
            else
            {
                Debug.LogError("T" + universe.turn + ": KnownData is null. Building " + buildingType + " on " + this.ToStringShort() + " by " + workerFleet.ToStringShort());
            }
            
        }
        #endregion

        /// <summary>
        /// Only the settlement contributes a sub-checksum; an unsettled body returns an empty list.
        /// </summary>
        public virtual List<IChecksum> GetSubChecksums() {
            List<IChecksum> lst = new List<IChecksum>();

            if (settlement != null)
            {
                lst.Add(settlement);
            }

			return lst;
		}

		/// <summary>
		/// The name includes the body's Name, so checksum output for different bodies can be told
		/// apart.
		/// </summary>
		public virtual string GetChecksumName() {
			return StringEnrichment.Format("CelestialBody:{0}", Name);
		}
	}
}
