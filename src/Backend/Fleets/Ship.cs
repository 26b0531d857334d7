using System;
using System.Collections.Generic;
using UnityEngine;
using Backend.Galaxy;
using Backend.Settlements;
using Backend.Civilizations;
using Backend.Fleets;
using Backend.Core;
using Rewired;
using AI;
using Backend.AI;
using Backend.Leaders;
using System.Diagnostics;

namespace Backend.Fleets
{
    [GameData()]
    public class Ship : ObjectBase, Backend.Leaders.Leader.IAssignment, IChecksum
    {
        /// <summary>
        /// What a combat step was made by (CombatItem.attackType); 1 is a ground invasion.
        /// </summary>
        public enum KillReason
        {
            UNKNOWN_ENEMY
        }

        #region Fields & constructor
        public ShipBlueprint blueprint;
        public Civilization owner;

        /*! A "cache" with often-used information */
        private FleetStatus shipStatusFlags;

        /*! The wrapper around this ship */
        private Fleet fleet;
        public float hullIntegrity = 1f;

        /*! If not NULL, it points to the AI controlling this ship */
        public AIShip aiship;
        private Citizen passenger;

        /*! If not NULL, this ship is occupying a planet with some working place. The buildable points here will
         * be working on one of the workingPlaces */
        public Backend.Settlements.NodeDevelopment workingPlace;

        private Leader assignedLeader;

        private static CheckSum checksum = null;

        public Ship()
        { }
        
        /// <summary>
        /// C-tor
        /// </summary>
        /// <param name="civ">The creator</param>
        /// <param name="blueprint">The blueprint to use, can't be NULL</param>
        public Ship(Civilization civ, ShipBlueprint b, Universe localUniverse) : base(localUniverse)
        {
			owner = civ;
            if (b == null)
            {
                UnityEngine.Debug.LogError("Trying to create a new ship with a null blueprint!");
            }
            blueprint = b;
            // The owner's upkeep cache is refreshed here, so civ must not be null.
            civ.CacheNetFleetUpkeep();
		}
		#endregion Fields & constructor

		#region Citizens
		public Citizen Passenger
		{
			get
			{
				return passenger;
			}
			set
			{
				passenger = value;
			}
		}
		#endregion Citizens

		#region Status
		// flags
		public FleetStatus	GetStatus()
		{
			return shipStatusFlags;
		}
		public void		AssignStatus(FleetStatus newStatusToAssign)
		{
			// Flags are OR-ed in, so assigning keeps any flags already set.
			shipStatusFlags |= newStatusToAssign;
		}
		public void		ClearStatus(FleetStatus statusToClear)
		{
			shipStatusFlags &= ~statusToClear;
		}
		public bool		CheckStatus(FleetStatus statusToCheck)
		{
			return FleetHelper.CheckStatus(shipStatusFlags, statusToCheck);
		}
		#endregion Status

		#region Modules

		// get travel speed
		public float	GetTravelSpeed()
		{
			return blueprint.GetTravelSpeed();
		}
		// does this ship have one of the shipmodules in its blueprint
		public bool		HasSpecialModule(string shipmodule)
		{
			return blueprint.HasSpecialModule(shipmodule);
		}

		// scanner bonus
		public float GetScannerRangeBonus()
		{
			return blueprint.scannerRangeBonus;
		}
		#endregion Modules

		public bool CanMove()
		{
			// A ship may move at most once until the AlreadyMoved flag is cleared.
			return !CheckStatus(FleetStatus.AlreadyMoved);
		}

		public void SetFleet(Fleet f)
		{
			if (f == null)
			{
				fleet = null;
				return;
			}

			fleet = f;
		}
		public Fleet GetFleet() { return fleet; }

		public bool IsValid()
		{
			// A ship counts as valid only while both it and its fleet exist and neither is
			// deleted.
			return !IsDeleted() && fleet != null && !fleet.IsDeleted();
		}


        /// <summary>
        /// Describes the ship
        /// </summary>
        /// <returns></returns>
        public override string ToString()
        {
            string msg = "Ship " + blueprint.GetName() + " belonging to fleet " + (fleet != null ? fleet.ToString() : "[NO FLEET]");
            return msg;
        }

        public override int GetHashCode()
        {
            // Hash follows the object ID, so ships with equal IDs share a bucket.
            return ID;
        }

        public float GetProductionPoints()
        {
            float points = 0;
            foreach (var module in blueprint.specials)
            {
                points += module.productionPoints;
            }
            return points;
        }

        public void SetWorkingPlace(NodeDevelopment place)
        {
            workingPlace = place;
        }

        [Conditional("DEBUG_BRILALIO")]
        public void DebugCheckWorkerIntegrity()
        {
            if (IsDeleted() || workingPlace == null)
            {
                return;
            }
            var f = GetFleet();
            if (f == null || f.orbiting == null)
            {
                Client.LogWarning("Ship working at " + (f != null ? f.orbiting : null) + " does not have a fleet or not orbiting any node!");
                return;
            }
            if (f.orbiting != workingPlace.Placement)
            {
                Client.LogWarning("Ship working at " + f.orbiting + " has a different working place: " + workingPlace.Placement);
                return;
            }
            if (workingPlace.workingShip != this)
            {
                Client.LogWarning("Ship working at " + f.orbiting + " has a working place occupied with a different ship: " + (workingPlace.workingShip == null ? "null" : workingPlace.workingShip.ToString()));
                return;
            }
        }

        public NodeDevelopment GetWorkingPlace()
        {
            return workingPlace;
        }

        public bool IsWorking()
        {
            return workingPlace != null;
        }
		/// <summary>
		/// Deletes this ship.
		/// </summary>
		public override void Delete()
		{
            // The work at the planet is stopped before the base delete, so the working place is
            // never left pointing at a deleted ship.
            if (IsWorking())
			{		
				GetWorkingPlace().StopCurrentWork();
			}
            base.Delete();
            // Upkeep is recached after deletion so this ship no longer counts toward the owner's
            // fleet upkeep.
            owner.CacheNetFleetUpkeep();
		}

        /// <summary>
        /// Returns the ETA in rounds of the current ship work given its production points.
        /// If the orbited node has no developed settlement, the buildable's base production
        /// cost is used.
        /// </summary>
        /// <returns></returns>
        public int GetProductionETA(IBuildable buildable, bool useAccumPoints = false)
        {
            // Assumes the ship has a fleet that is orbiting a node; with no fleet or no orbit this
            // throws.
            var np = GetFleet().orbiting.GetSettlement() as NodeDevelopment;
            float projectCost = 0;

            if (np == null)
            {
                // With no NodeDevelopment settlement the buildable's base cost is used, rounded up
                // so a fractional cost still takes a full point.
                projectCost = (float)System.Math.Ceiling(buildable.GetProductionCost(universe));
            }
            else
            {
                projectCost = (float)System.Math.Ceiling(np.GetProductionCost(buildable));
            }

            // If you built now, how many turns would it take to finish?
            float points = (float)Math.Floor(GetProductionPoints());

            // If the accum points are relevant to the projected production ETA, take them into account
            if (useAccumPoints)
            {
                // Only valid when the orbited node's settlement is a NodeDevelopment; if it is
                // not, the cast yields null and this throws. Example: cost 10, 3.6 accumulated
                // points, so 10 - 3 = 7 remains.
                projectCost -= (float) Math.Floor((GetFleet().orbiting.GetSettlement() as NodeDevelopment).accumStructureProductionPoints);
            }
            // Points are floored, so a ship with under one production point divides by zero and
            // the float result is infinite before the int cast. Example: cost 7, points 2.9
            // floored to 2, so ceil(3.5) = 4 rounds.
            return (int)Math.Ceiling(projectCost / points);
        }

        public void UpgradeBlueprint(bool freeUpgrade = false)
        {
			// Only obsolete blueprints upgrade, and they jump straight to FinalUpgrade and skip
			// any intermediate versions.
			if (blueprint.IsObsolete())
            {
				ShipBlueprint upgradedBlueprint = blueprint.FinalUpgrade;
                if (!freeUpgrade)
                {
                    // Take credits
                    owner.billionCredits -= blueprint.GetUpgradeCost();
                }
				blueprint = upgradedBlueprint;
            }
        }

        public float GetUpgradeCost()
        {
            return blueprint.GetUpgradeCost();
        }
        
        public bool HasBombs(ColonyAttackType bombType = ColonyAttackType.AnyBomb)
        {
            return blueprint.GetBombs(bombType).Count > 0;
        }

        public void RepairShip(float percentage)
        {
            if(IsDeleted())
            {
                return;
            }
            bool dispatchMessage = false;
            float oldIntegrity = hullIntegrity;
            // A negative percentage lowers integrity and is not clamped below zero; only the upper
            // bound of 1 is enforced.
            hullIntegrity += percentage;
            if(hullIntegrity > 1)
            {
                hullIntegrity = 1;
            }
            // The message is sent only when integrity actually changed, so repairing a ship that
            // is already at full hull sends nothing.
            if(oldIntegrity != hullIntegrity)
            {
                dispatchMessage = true;
            }

            // Dispatch a fleet altered message, because cash cow changes become relevant with that
            if(dispatchMessage && fleet != null)
            {
                universe.DispatchMessage(new MessageOnFleetAltered(fleet, null));
            }
        }

        public List<ColonyStructureType> GetStructuresToDeploy()
        {
            return blueprint.hull.colonizationStructuresToAdd;
        }

        public CheckSum GetChecksumObject()
        {
            // The checksum layout is built once and shared by every Ship through the static field,
            // so it must never hold per-instance state beyond the registered member names.
            if (checksum == null)
            {
                checksum = new CheckSum();
                // These names are looked up by string, so renaming hullIntegrity, CS_Blueprint or
                // CS_WorkingPlace silently breaks the checksum.
                checksum.AddField(this, "hullIntegrity");
                checksum.AddMethod(this, "CS_Blueprint");
                checksum.AddMethod(this, "CS_WorkingPlace");
            }
            return checksum;
        }

        public int CS_Blueprint()
        {
            return blueprint.ID;
        }

        public int CS_WorkingPlace()
        {
            // -1 marks "no working place" so an idle ship hashes differently from one working at a
            // place with any real ID.
            return workingPlace != null ? workingPlace.ID : -1;
        }

        public List<IChecksum> GetSubChecksums()
        {
            return null;
        }

        public string GetChecksumName()
        {
            return string.Format("Ship:{0}", ID);
        }

        public int GetID()
        {
            return ID;
        }

        //
        // IAssignment impl
        //
        #region IAssignment

        public bool HasAssignedLeader()
        {
            return assignedLeader != null;
        }

        public Leader GetAssignedLeader()
        {
            return assignedLeader;
        }

        public Backend.Leaders.Leader.PostType GetPostType()
        {
            return Leader.PostType.Ship;
        }

        public NavigationNode GetNode()
        {
            var fleet = GetFleet();
            // Assumes the ship has a fleet; a ship without one throws here instead of returning
            // null.
            var node = fleet.orbiting;
            if (node != null)
            {
                return node;
            }
            else if (fleet.NextDestination != null)
            {
                return fleet.NextDestination;
            }
            return null;
        }

        public bool CanLeaderBeAssigned(Backend.Leaders.Leader leaderToAssign)
        {
            // If the ship already has leader
            if(assignedLeader != null)
            {
                return false;
            }
            var fleet = GetFleet();
            // Only allow to assign a leader if the ship is orbitng
            if (fleet == null || fleet.orbiting == null)
            {
                return false;
            }
            return true;
        }

        public bool CanLeaderBeReassigned()
        {
            if (assignedLeader == null)
            {
                return false;
            }
            var fleet = GetFleet();
            // Only allow to assign a leader if the ship is orbitng
            if (fleet == null || fleet.orbiting == null)
            {
                return false;
            }
            return true;
        }

        public void OnLeaderTravelling(Backend.Leaders.Leader reachedLeader)
        {
            if (assignedLeader != null)
            {
                universe.ReportWarning("Already has a leader assigned. This doesn't be possible.");
            }
            // The new leader overwrites any existing one even after the warning, so the earlier
            // leader's post is lost here.
            assignedLeader = reachedLeader;
            // Dispatch a fleet altered message, because cash cow changes become relevant with that
            universe.DispatchMessage(new MessageOnFleetAltered(GetFleet(), null));
        }

        public void OnLeaderRemoved()
        {
            assignedLeader = null;
            // Dispatch a fleet altered message, because cash cow changes become relevant with that
            universe.DispatchMessage(new MessageOnFleetAltered(GetFleet(), null));
        }

        public void OnLeaderReached(Backend.Leaders.Leader reachedLeader)
        {
            universe.DispatchMessage(new MessageOnFleetAltered(GetFleet(), null));
        }
        #endregion
    }
}
