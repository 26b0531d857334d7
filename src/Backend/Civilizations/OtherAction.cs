/*
 * Defines three small immediate actions: a civilization's queue-visibility toggle, a rally point
 * from a nav ID with a fleet-route flag, and a colony build key, whose base action receives the
 * colony's ID rather than a civilization's.
 */
using Backend.Core;

namespace Backend.Civilizations
{
	[GameData]
	public class ActionVisibleQueue : GameAction
	{
		public bool visibleQueue;

		public ActionVisibleQueue()
		{
		}

		public ActionVisibleQueue(int civID, bool visibleQueue) : base(ActionType.VisibleQueue, civID)
		{
			this.visibleQueue = visibleQueue;
			this.immediate = true;
		}
	}

	[GameData]
	public class ActionRallyPoint : GameAction
	{
		public int planetID;

		public int navID;

		public bool fleetRoute;

		public ActionRallyPoint()
		{
		}

		/// <summary>
		/// Only navID and fleetRoute are filled here; planetID keeps its default of 0.
		/// </summary>
		public ActionRallyPoint(int civID, int navID, bool fleetRoute) : base(ActionType.RallyPoint, civID)
		{
			this.fleetRoute = fleetRoute;
			this.navID = navID;
			this.immediate = true;
		}
	}

    [GameData]
    public class ActionSetColonyBuildKey : GameAction
    {
        public int buildKey;

        public ActionSetColonyBuildKey()
        {
        }

        public ActionSetColonyBuildKey(Backend.Settlements.Colony targetColony, int buildKey) : base(ActionType.ActionSetColonyBuildKey, targetColony.ID)
        {
            this.buildKey = buildKey;
            this.immediate = true;
        }
    }
}
