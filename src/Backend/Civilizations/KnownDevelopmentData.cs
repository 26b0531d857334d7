/*
 * Keeps one civilization's last-seen snapshot of a development on a node, copying its build and
 * production state from the live NodeDevelopment each time Refresh runs. The accessors return only
 * those copied values, so they stay fixed until the next Refresh, except for IsDeleted and
 * IsValid, which ask the live development directly. When nothing is being produced, the production
 * fields fall back to -1 and zero, and GetStructure warns when no finished structure has been
 * copied.
 */
using Backend.Settlements;
using GameCore.Utils;

namespace Backend.Civilizations
{
    [GameData]
    public class KnownDevelopmentData : KnownSettlementData
    {
        /// <summary>
        /// Set from the live development's IsUpgrading on every Refresh.
        /// </summary>
        public bool isUpgrading;
        public ColonyStructureType structureInProgress;
        public ColonyStructureType finishedStructure;
        /// <summary>
        /// Turns left on the current item; Refresh sets -1 when nothing is in production.
        /// </summary>
        public int productionETA = 0;
        public float productionProgress = 0;
        public float nextProductionProgress = 0;
        public ColonyProject projectInProgress;
        /// <summary>
        /// True while at least one worker ship is working on the development, as found by the last
        /// Refresh.
        /// </summary>
        public bool isBuilding = false;

        public KnownDevelopmentData()
        {
        }

        public KnownDevelopmentData(KnownNodeData knownNode) : base(knownNode)
        {
        }

        /// <summary>
        /// The snapshot's settlement cast to NodeDevelopment; the as-cast yields null if the
        /// settlement is another kind, and every member below that reads it would then throw.
        /// </summary>
        public NodeDevelopment DevelopmentBase
        {
            get
            {
                return settlementBase as NodeDevelopment;
            }
        }

        public bool IsDeleted()
        {
            return DevelopmentBase.IsDeleted();
        }

        public bool IsValid()
        {
            return DevelopmentBase.IsValid();
        }

        public bool IsBuilding()
        {
            return isBuilding;
        }

        public override void Refresh(Settlements.Settlement s)
        {
            // The base refresh runs first, and the code below reads the development through
            // DevelopmentBase rather than through s.
            base.Refresh(s);
            finishedStructure = DevelopmentBase.GetBuildedStructure();
            if (DevelopmentBase.structureInProgress != null)
            {
                // Only one of structureInProgress and projectInProgress is set here; the other is
                // cleared so it does not hold the previous snapshot's item.
                if (DevelopmentBase.structureInProgress.Buildable is ColonyStructureType)
                {
                    structureInProgress = DevelopmentBase.structureInProgress.Buildable as ColonyStructureType;
                    projectInProgress = null;
                }
                else if (DevelopmentBase.structureInProgress.Buildable is ColonyProject)
                {
                    projectInProgress = DevelopmentBase.structureInProgress.Buildable as ColonyProject;
                    structureInProgress = null;
                }
                // The ETA is asked for the buildable itself, so it covers a structure or a project
                // alike.
                productionETA = DevelopmentBase.GetProductionETA(DevelopmentBase.structureInProgress.Buildable);
                productionProgress = DevelopmentBase.GetProductionProgress();
                nextProductionProgress = DevelopmentBase.GetNextProductionProgress();
            }
            else
            {
                structureInProgress = null;
                projectInProgress = null;
                // -1 marks that nothing is queued, so callers can tell it apart from a real ETA.
                productionETA = -1;
                productionProgress = 0;
                nextProductionProgress = 0;
            }
            // This and the upgrade flag are refreshed whether or not anything is in production.
            isBuilding = DevelopmentBase.HasSomeWorkerShipWorkingOnIt();
            isUpgrading = DevelopmentBase.IsUpgrading();
        }

        public ColonyStructureType GetStructureInProgress()
        {
            return structureInProgress;
        }

        public ColonyProject GetProjectInProgress()
        {
            return projectInProgress;
        }

        /// <summary>
        /// Returns null with a logged warning naming the turn and placement when no finished
        /// structure was copied; HasFinishedStructure checks this without the warning.
        /// </summary>
        public ColonyStructureType GetStructure()
        {
            if (finishedStructure == null)
            {
                UnityEngine.Debug.LogWarning("T" + DevelopmentBase.universe.turn + ": KnownDevelopmentData (" + DevelopmentBase.Placement.ToString() + ") trying to GetStructure(), but finishedStructure is null! ");
                return null;
            }
            return finishedStructure;
        }

        internal bool HasFinishedStructure()
        {
            return finishedStructure != null;
        }

        public int GetProductionETA()
        {
            return productionETA;
        }

        public float GetProductionProgress()
        {
            return productionProgress;
        }

        public float GetNextProductionProgress()
        {
            return nextProductionProgress;
        }
    }
}
