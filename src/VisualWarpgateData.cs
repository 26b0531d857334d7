/*
 * Visual node data for a warpgate, built from the live warpgate or from known-node data;
 * SourceWarpgate yields null when the stored reference is not a Warpgate.
 */
using Backend.Civilizations;
using Backend.Fleets;
using Backend.Galaxy;
using Backend.Research;

public class VisualWarpgateData: VisualNodeData
{
    public VisualWarpgateData(Warpgate source, VisualNodeData parent) : base(source, parent)
    {
    }

    public VisualWarpgateData(KnownNodeData source, VisualNodeData parent) : base(source, parent)
    {
    }

    protected Warpgate SourceWarpgate
    {
        get
        {
            return sourceReference as Warpgate;
        }
    }
}
