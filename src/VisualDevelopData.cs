/*
 * Display-side snapshot of a node development's construction state. It holds the built structure,
 * the structure or project in progress, the ETA, two progress fractions, and whether a worker ship
 * is on it or an upgrade is running. It is filled either from the live NodeDevelopment or from a
 * KnownDevelopmentData. The Construction* methods then patch it locally without reading the source
 * again. HasSameContent adds the production fields to the base comparison.
 */
using Backend;
using Backend.Civilizations;
using Backend.Settlements;

public class VisualDevelopData : VisualSettlementData
{
    /// <summary>
    /// C# runs these initializers before the base constructor, which calls the overridden refresh,
    /// so they do not overwrite the refreshed values.
    /// </summary>
    public bool hasWorkingConstructor = false;
    public int productionETA = 0;
    /// <summary>
    /// Fractions of the build: ConstructionCompleted sets both to 1, and ConstructionStopped sets
    /// next equal to current.
    /// </summary>
    public float currProductionProgress = 0;
    public float nextProductionProgress = 0;

    public bool isUpgrading = false;

    public ColonyProject buildingProject = null;
    public ColonyStructureType buildingStructure = null;
    public ColonyStructureType buildedStructure = null;

    public VisualDevelopData(NodeDevelopment development)
        : base(development)
    {
    }

    public VisualDevelopData(KnownDevelopmentData knonwData)
        : base(knonwData)
    {
    }

    public bool HasWorkingConstructor()
    {
        return this.hasWorkingConstructor;
    }

    public bool IsCompleted()
    {
        // A development with neither a structure nor a project in progress counts as completed,
        // including one where nothing was ever started.
        return this.buildingStructure == null && this.buildingProject == null;
    }

    public NodeDevelopment DevelopmentSource
    {
        get
        {
            return this.SettlementSource as NodeDevelopment;
        }
    }

    public int NodeID
    {
        get
        {
            return this.SettlementSource.Placement.ID;
        }
    }

    public override void RefreshFromSource()
    {
        base.RefreshFromSource();
        // Everything is reset first so that values from an earlier refresh do not survive when
        // nothing is in progress.
        this.buildingProject = null;
        this.buildingStructure = null;
        this.buildedStructure = null;
        this.productionETA = 0;
        this.currProductionProgress = 0;
        this.nextProductionProgress = 0;
        this.buildedStructure = this.DevelopmentSource.GetBuildedStructure();
        if (this.DevelopmentSource.structureInProgress != null)
        {
            // Buildable is sorted by its type. Anything that is neither type leaves both fields
            // null, while the ETA and progress are still filled in.
            if (this.DevelopmentSource.structureInProgress.Buildable is ColonyStructureType)
            {
                this.buildingStructure = this.DevelopmentSource.structureInProgress.Buildable as ColonyStructureType;
            }
            else if (this.DevelopmentSource.structureInProgress.Buildable is ColonyProject)
            {
                this.buildingProject = this.DevelopmentSource.structureInProgress.Buildable as ColonyProject;
            }
            this.productionETA = this.DevelopmentSource.GetProductionETA(this.DevelopmentSource.structureInProgress.Buildable);
            this.currProductionProgress = this.DevelopmentSource.GetProductionProgress();
            this.nextProductionProgress = this.DevelopmentSource.GetNextProductionProgress();
        }
        this.hasWorkingConstructor = this.DevelopmentSource.HasSomeWorkerShipWorkingOnIt();
        this.isUpgrading = this.DevelopmentSource.IsUpgrading();
    }

    public override void RefreshFromKnownData(KnownSettlementData knownData)
    {
        base.RefreshFromKnownData(knownData);
        // Expects a KnownDevelopmentData; for any other subtype the cast gives null and the next
        // line throws.
        KnownDevelopmentData devData = knownData as KnownDevelopmentData;
        this.buildedStructure = devData.finishedStructure;
        this.buildingStructure = devData.structureInProgress;
        this.buildingProject = devData.projectInProgress;
        this.productionETA = devData.productionETA;
        this.currProductionProgress = devData.productionProgress;
        this.nextProductionProgress = devData.nextProductionProgress;
        this.hasWorkingConstructor = devData.isBuilding;
        this.isUpgrading = devData.isUpgrading;
    }

    public override bool HasSameContent(KnownSettlementData settlementToCompare, ref string diff)
    {
        // A type mismatch returns false straight away, before the base comparison adds its lines.
        if (!(settlementToCompare is KnownDevelopmentData))
        {
            diff = diff + "\n  Not even the same type of object! " + base.GetType().ToString() + "  |||  " + settlementToCompare.GetType().ToString();
            return false;
        }
        KnownDevelopmentData dev = (settlementToCompare as KnownDevelopmentData);
        // These checks only append lines to diff. The result comes from the base call, which
        // returns true only if diff is still empty, so any difference here makes it false. Floats
        // are compared exactly. For example, an ETA of 3 against 4 appends "productionETA:  3 |||
        // 4".
        if (this.productionETA != dev.productionETA)
        {
            diff += "\n  productionETA:  " + productionETA + " ||| " + dev.productionETA;
        }
        if (this.currProductionProgress != dev.productionProgress)
        {
            diff += "\n  currProductionProgress:  " + currProductionProgress + " ||| " + dev.productionProgress;
        }
        if (this.nextProductionProgress != dev.nextProductionProgress)
        {
            diff += "\n  nextProductionProgress:  " + nextProductionProgress + " ||| " + dev.nextProductionProgress;
        }
        return base.HasSameContent(settlementToCompare, ref diff);
    }

    public void ConstructionCompleted()
    {
        this.productionETA = 0;
        // The in-progress structure becomes the built one, while a project in progress is dropped
        // rather than recorded.
        this.buildedStructure = this.buildingStructure;
        this.buildingStructure = null;
        this.buildingProject = null;
        this.currProductionProgress = 1f;
        this.nextProductionProgress = 1f;
        this.hasWorkingConstructor = false;
        this.isUpgrading = false;
    }

    public void ConstructionResume(int newETA, float nextProgress)
    {
        // Keeps the current progress and the in-progress item, changing only the forecast and the
        // worker flag.
        this.productionETA = newETA;
        this.nextProductionProgress = nextProgress;
        this.hasWorkingConstructor = true;
    }

    public void ConstructionUpgrade(ColonyStructureType structToUpgrade, int newETA, float nextProgress)
    {
        this.buildingStructure = structToUpgrade;
        this.productionETA = newETA;
        // An upgrade restarts progress from zero on the structure it is building.
        this.currProductionProgress = 0f;
        this.nextProductionProgress = nextProgress;
        this.hasWorkingConstructor = true;
        this.isUpgrading = true;
    }

    public void ConstructionStopped()
    {
        // An ETA of -1 is used for a stopped build, and next progress is pinned to current so that
        // no advance is shown.
        this.productionETA = -1;
        this.nextProductionProgress = this.currProductionProgress;
        this.hasWorkingConstructor = false;
    }

    public ColonyStructureType GetStructureInProgress()
    {
        return this.buildingStructure;
    }

    public ColonyProject GetProjectInProgress()
    {
        return this.buildingProject;
    }

    public ColonyStructureType GetStructure()
    {
        return this.buildedStructure;
    }

    public bool IsUpgrading()
    {
        return this.isUpgrading;
    }
}
