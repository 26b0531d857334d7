/*
 * Base for one step of a captain's free-will routine: the captain builds it with the ship, calls
 * OnEnter, then Execute each frame until it returns true, then OnExit.
 */
using GameCore.Utils;


namespace Backend.Tactical
{
    [GameDataAttribute()]
    public abstract class TacticalShipManeuver
    {
        public TacticalShip ship;
        public bool finishExecute;

        public TacticalShipManeuver()
        {}

        /// <summary>
        /// The captain creates subclasses by reflection with just the ship as argument, so each
        /// subclass needs a public constructor taking only a TacticalShip.
        /// </summary>
        public TacticalShipManeuver(TacticalShip ship)
        {
            this.ship = ship;
            finishExecute = false;
        }

        public virtual void OnEnter()
        { }

        public virtual void OnExit()
        { }

        public abstract bool Execute(float deltaTime);

        public virtual void OnNewTarget(TacticalShip target)
        { }
    }

}
