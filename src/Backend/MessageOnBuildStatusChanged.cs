using System.Collections.Generic;

using Backend.Fleets;
using Backend.Galaxy;
using Backend.Settlements;

namespace Backend
{
	/// <summary>
	/// Event for a change in a colony's construction state.
	/// </summary>
	public class MessageOnBuildStatusChanged : MessageOnSettlementChanged
	{
		public enum BuildStatus
		{
            CONTINUE_STRUCTURE,
			CONSTRUCTION_FINISHED,
			WORKER_CANCELED,
			UPGRADE_STRUCTURE
		}

		/// <summary>
		/// The current build status on this planet
		/// </summary>
		public BuildStatus  status;
        public float nextProgress;
        public ColonyStructureType structToUpgrade;

		/// <summary>
		/// ETA tp complete the current item <see cref="DevelopmentChanged.structureInProgress"/> or <see cref="DevelopmentChanged.projectInProgress"/>
		/// </summary>
		public int eta = -1;

		/// <summary>
		/// Creates a new message about the CID (Cities, Infrastructure & Developments)
		/// </summary>
		/// <param name="placement"></param>
		/// <param name="involvedFleets"></param>
		/// <param name="newStatus"></param>
		/// <param name="structToUpgrade">Only if the action is to upgrade a structure in colony</param>
		public MessageOnBuildStatusChanged(NavigationNode placement, List<Fleet> involvedFleets, BuildStatus newStatus, ColonyStructureType structToUpgrade = null) : base(placement, involvedFleets)
		{
			this.status = newStatus;

			// ETA and next progress are filled only for the continue and upgrade statuses;
			// otherwise eta stays -1 and nextProgress stays 0.
			if (newStatus == BuildStatus.CONTINUE_STRUCTURE || newStatus == BuildStatus.UPGRADE_STRUCTURE)
			{
				// Needs DevelopmentChanged to be a NodeDevelopment with a structure in progress,
				// or this throws.
				eta = DevelopmentChanged.GetProductionETA(DevelopmentChanged.structureInProgress.Buildable);
				nextProgress = DevelopmentChanged.GetNextProductionProgress();
                this.structToUpgrade = structToUpgrade;
			}
		}

		/// <summary>
		/// Null when the changed settlement is not a NodeDevelopment.
		/// </summary>
		public NodeDevelopment DevelopmentChanged {
			get {
				return SettlementChanged as NodeDevelopment;
			}
		}
    }
}
