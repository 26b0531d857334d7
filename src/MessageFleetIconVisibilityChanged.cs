/// <summary>
/// message for when a fleet icon changes behaviour.
/// </summary>
public class MessageFleetIconVisibilityChanged : Message
{
	public enum ChangeType 
	{
		Show,		// these are manual
		Hide,		// these are manual
		Changed,	// in the case of fleetdata changed,
		MoveStart,	// move from one sys to another
		MoveEnd		// move from one sys to another
	};
	
	/// <summary>
	/// fiss is the icon whose state changed. change tells whether it was shown or hidden manually,
	/// updated from fleet data, or started or ended a move between systems.
	/// </summary>
	public FleetIconStarSystem2 fiss;
	public ChangeType change;
	
	public MessageFleetIconVisibilityChanged(FleetIconStarSystem2 fiss, ChangeType change)
	{
		this.fiss = fiss;
		this.change = change;
	}
}
