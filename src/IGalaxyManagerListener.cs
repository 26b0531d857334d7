/*
 * Observer of galaxy node changes, each handed a VisualNodeData; discovery, exploration and
 * detection each come as gain and loss pairs, along with general visibility changes.
 */
using Backend.Galaxy;

public interface IGalaxyManagerListener
{
	void OnNodeDiscovered(VisualNodeData node);

	void OnNodeUndiscovered(VisualNodeData node);

	void OnNodeExplored(VisualNodeData node);

	void OnNodeUnexplored(VisualNodeData node);

	void OnNodeDetected(VisualNodeData node);

	void OnNodeDetectionLost(VisualNodeData node);

	void OnNodeVisibilityChanged(VisualNodeData node);

	/// <summary>
	/// This and the next two callbacks also carry the backend message, giving node, planet or
	/// settlement detail.
	/// </summary>
	void OnNodeChanged(VisualNodeData changedNode, Backend.MessageOnNodeChanged msgNodechanged);

	void OnPlanetChanged(VisualNodeData changedNode, Backend.MessageOnPlanetChanged messageOnPlanetChanged);

	void OnSettlementChanged(VisualNodeData changedNode, Backend.MessageOnSettlementChanged messageOnSettlementChanged);
}
