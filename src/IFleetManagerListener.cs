using Backend;

public interface IFleetManagerListener
{
	/// <summary>
	/// A destroyed fleet raises OnFleetDestroyed and then OnFleetRemoved, but a merged fleet raises
	/// only OnFleetRemoved, so cleanup needed in both cases belongs there.
	/// </summary>
	void OnFleetAdded(VisualFleet addedFleet, MessageOnFleetCreated.Reason reason);

	/// <summary>
	/// Sent when the VisualFleet ceases to exist due to being destroyed. This is sent before the fleet
	/// has been removed from the manager.
	/// </summary>
	void OnFleetDestroyed(VisualFleet fleetToRemove);

	/// <summary>
	/// Sent when the VisualFleet is removed from the manager after being destroyed or due to being merged
	/// with another fleet.
	/// </summary>
	void OnFleetRemoved(VisualFleet fleetToRemove);

	void OnFleetTakingOrbit(VisualFleet fleetOrbiting);

	void OnFleetRedirectCompleted(VisualFleet fleetRedirected);

	/// <summary>
	/// Sent when the VisualFleet's visibility changes, which may be due to it moving to or from a system,
	/// coming into or going out of visibility of the player
	/// </summary>
	void OnFleetVisibilityChanged(VisualFleet fleet, bool isMoving);

	void OnFleetAltered(VisualFleet fleetAltered, VisualFleet fleetToMerge);

	void OnFleetRedirected(VisualFleet fleetRedirected);

	void OnFleetMoving(VisualFleet fleetMoved, bool reaching, BitField visibilitySrc, BitField visibilityDst);

	void OnFleetTeleport(VisualFleet fleetMoved);

	void OnFleetMoveFinished(VisualFleet fleetMoved);
}
