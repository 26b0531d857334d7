using GameCore.Utils;

namespace Backend.Tactical
{
    /// <summary>
    /// The notion of maneuver is a way of given an structure to a TacticalSquadronOrder
    /// inside TacticalOrderManager, so an order can performs a series of maneuvers
    /// and it is easier to specify situation to transit between one maneuver to another.
    /// Each maneuver is setting commands to guide the ships to an specific behavior
    /// and finish when one maneuver is not longer needed and must change to another to
    /// accomplish the order.
    /// </summary>
    [GameData]
    public abstract class TacticalSquadronManeuver
    {
        /// <summary>
        /// Both squadrons are set by the constructor; target must not be null, because the debug
        /// log dereferences it.
        /// </summary>
        public TacticalSquadron squadron;
        public TacticalSquadron target;
        public bool finishExecute;

        public TacticalSquadronManeuver() { }

        public TacticalSquadronManeuver(TacticalSquadron squadron, TacticalSquadron target)
        {
            this.squadron = squadron;
            this.target = target;
            this.finishExecute = false;

            // The log string is built only when logging is on, so the usual path costs nothing.
            if (Backend.Core.Client.isUCPLogOn())
            {
                string tmp;
                if (squadron.leadShip != null)
                {
                    tmp = squadron.leadShip.blueprint.GetName() + "::";
                }
                else
                {
                    tmp = "<null>::";
                }

                tmp += squadron.ID.ToString() + " initiates ";
                tmp += this.ToString() + " target ";

                if (target.leadShip != null)
                {
                    tmp += target.leadShip.blueprint.GetName() + "::";
                }
                else
                {
                    tmp += "<null>::";
                }
                tmp += target.ID.ToString();

                Backend.Core.Client.UCPDebugLog(tmp, "TacticalSquadron");
            }
        }

        /// <summary>
        /// Called once after construction, before the first Execute.
        /// </summary>
        public virtual void OnEnter() { }
        
        /// <summary>
        /// Called by the owning order when Execute returns true.
        /// </summary>
        public virtual void OnExit() { }

        /// <summary>
        /// Runs one step of the maneuver.
        /// </summary>
        /// <returns>True when the maneuver is finished.</returns>
        public abstract bool Execute(float deltaTime);
    }
}
