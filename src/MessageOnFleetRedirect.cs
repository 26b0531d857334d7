/*
 * A fleet-changed message that also carries a copy of the fleet's current travel path and its
 * remaining ETA.
 */
using System.Collections.Generic;
using Backend.Fleets;
using Backend.Galaxy;
using ProtoBuf;

public class MessageOnFleetRedirect : MessageOnFleetChanged
{
	public List<NavigationNode> travelPath;
	public int remainingEta;

	public MessageOnFleetRedirect(Fleet fleet)
		: base(fleet)
	{
		this.travelPath = new List<NavigationNode>(fleet.travelPath);
		this.remainingEta = fleet.GetRemainingETA();
	}

	/// <summary>
	/// Both inserts go to the front, so targets begins with responsable, then node, then whatever
	/// the base added. With no responsable, node comes first.
	/// </summary>
	public MessageOnFleetRedirect(Fleet fleet, NavigationNode node, Fleet responsable)
		: base(fleet)
	{
		this.travelPath = new List<NavigationNode>(fleet.travelPath);
		this.remainingEta = fleet.GetRemainingETA();
		this.targets.Insert(0, node.ID);
		if (responsable != null)
		{
			this.targets.Insert(0, responsable.ID);
		}
	}
}
