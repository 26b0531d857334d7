/*
 * Keeps a repair-drone squadron assigned to friendly ships near the drones' owner ship. OnEnter
 * assigns targets, and Run does so again on any tick where some drone has no target. Each drone
 * receives one friendly non-fighter ship within radio, with damaged ships preferred. Run returns
 * true only when the squadron or its owner ship is gone, so the order otherwise keeps running.
 */
using System;
using System.Linq;
using GameCore.Utils;

namespace Backend.Tactical
{
    [GameData]
    /// <summary>
    /// A Squadron with a RepairDrone as squadron.leadShip.
    /// </summary>
    public class TacticalOrderRepairDrone : TacticalSquadronOrder
    {
        /// <summary>
        /// Search radius around the owner ship's position for repair targets.
        /// </summary>
        float radio;

        public TacticalOrderRepairDrone() { }

        public TacticalOrderRepairDrone(TacticalSquadron squadron, float radio) : base(squadron)
        {
            if (!(squadron.leadShip is TacticalRepairDrone))
            {
                throw new Exception("TacticalOrderRepairDrone created on an object that is not Repair Drone type.");
            }
            this.radio = radio;
        }

        #region ITacticalOrder Overrides

        public override void OnEnter()
        {
            squadron.isFreeToEngage = false;
            AssignTargets();
        }

        private void AssignTargets()
        {
            TacticalRepairDrone leader = squadron.leadShip as TacticalRepairDrone;

            var filter = squadron.battlefield.grid.GetShipsOnRadio(leader.OwnerShip.position, (int)leader.BattlefieldSide, radio).Where(t => !(t is TacticalFighter)).ToList();

            // With no friendly ships in range, the drones keep a null target and Run retries on
            // the next tick.
            if (filter.Count == 0) return;

            // Ships with hull integrity below 1 are preferred. If none is damaged, any ship in
            // range is used.
            var candidates = filter.Where(t => (t as TacticalShip).hullIntegrity < 1).ToList();

            if(candidates.Count > 0)
            {
                filter = candidates;
            }

            filter.Shuffle();

            // Drones are walked from last to first, and size % filter.Count spreads them
            // round-robin. For example, with 5 drones over 2 ships, drones 4, 2 and 0 get ship 0
            // and drones 3 and 1 get ship 1.
            int size = squadron.ships.Count;
            while (--size >= 0)
            {
                TacticalRepairDrone drone = squadron.ships[size] as TacticalRepairDrone;

                // Drones that already have a target keep it.
                if (drone.Target == null)
                {
                    drone.Target = filter[size % filter.Count] as TacticalShip;
                }
            }
        }


        public override void OnExit(bool orderOverride = false)
        {
        }

        public bool IsStillValid()
        {
            if (squadron == null || squadron.ships.Count == 0)
            {
                return false;
            }

            TacticalFighter leader = squadron.leadShip as TacticalFighter;
            if (leader.OwnerShip == null || leader.OwnerShip.HasState(TacticalObject.State.Destroyed))
            {
                return false;
            }

            return true;
        }

        public override bool Run(float deltaTime)
        {
            if (!IsStillValid())
            {
                return true;
            }

            TacticalFighter leader = squadron.leadShip as TacticalFighter;
            if (leader.OwnerShip.IsDeleted() || leader.OwnerShip.state == TacticalObject.State.Destroyed || leader.OwnerShip == null)
            {
                return true;
            }

            // Here we Recheck or assign if no have target and start the jobs to repair.
            if (squadron.ships.Any(s => (s as TacticalRepairDrone).Target == null))
            {
                AssignTargets();
            }

            // Here we check if all drones have finish the jobs from other squadrons, maybe because ended or retargeted
            if (squadron.ships.Any(s => !(s as TacticalRepairDrone).Done))
            {
                // Both branches return false, so Done never ends the order. It ends only through
                // the validity checks above.
                return false;
            }

            return false;
        }

        /// <summary>
        /// The order does not allow other squadrons to engage anyway, just in case.
        /// </summary>
        /// <returns>Always False.</returns>
        public override bool IsFreeToEngage()
        {
            return false;
        }

        #endregion
    }
}
