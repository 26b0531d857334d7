/*
 * Fleet-change message that also addresses a destination fleet: when one is given, its ID is added
 * to the inherited targets list.
 */
using Backend.Fleets;

public class MessageOnFleetAltered : MessageOnFleetChanged
{
	public MessageOnFleetAltered(Fleet fleet, Fleet destFleet = null)
		: base(fleet)
	{
		this.destFleet = destFleet;
		if (this.destFleet != null)
		{
			this.targets.Add(this.destFleet.ID);
		}
	}

	public Fleet destFleet;
}
