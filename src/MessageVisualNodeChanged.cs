/*
 * A message that carries one visual node and a tag for what changed on it, from discovery and
 * detection to settlement ownership, production and blockade events.
 */
using System;
using Backend.Civilizations;
using Backend.Fleets;
using Backend.Galaxy;
using Backend.Research;

public class MessageVisualNodeChanged : Message
{
    public enum Type
    {
        NodeDiscovered,
        NodeUndiscovered,
        NodeExplored,
        NodeUnexplored,

        NodeDetected,
        NodeDetectionLost,

        NodeSpyChanged,

		SettlementBuilded,
		SettlementLost,
		SettlementOwnerChanged,
		SettlementBuildChanged,
		SettlementDistributionChanged,
		SettlementProductionChanged,
		SettlementBlockaded,
		SettlementEventStateChanged
	}

    public VisualNodeData nodeChanged;
    public Type changeType;

    /// <summary>
    /// Both values are stored exactly as given, with no null check, and handlers read them straight
    /// from the public fields.
    /// </summary>
    public MessageVisualNodeChanged(VisualNodeData nodeChanged, Type changeType) : base()
    {
        this.nodeChanged = nodeChanged;
        this.changeType = changeType;
    }
}
