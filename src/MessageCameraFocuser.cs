/*
 * Queued request to move the camera onto a navigation node or fleet at its current position, or
 * onto a given position and zoom; any target IDs passed in are added to the inherited targets
 * list.
 */
using System.Collections.Generic;
using Backend.Core;

public class MessageCameraFocuser : MessageQueueable
{
	/// <summary>
	/// Stays null when built from a bare position.
	/// </summary>
	ObjectBase focusedObject = null;
	GameCore.Utils.Vec3 focusedPos;
	float focusedZoom = 0f;

	public MessageCameraFocuser(Backend.Galaxy.NavigationNode focusedNode, List<int> targets = null) : base(true)
	{
		focusedObject = focusedNode;			
		focusedPos = focusedNode.Position;
		focusedZoom = 0f;
		if(targets != null)
		    this.targets.AddRange(targets);
	}

	public MessageCameraFocuser(Backend.Fleets.Fleet focusedFleet, List<int> targets = null) : base(true)
	{
		focusedObject = focusedFleet;
		focusedPos = focusedFleet.Position;
		focusedZoom = 0f;
		if(targets != null)
		    this.targets.AddRange(targets);
	}

	public MessageCameraFocuser(GameCore.Utils.Vec3 focusedPos, float focusedZoom, List<int> targets = null) : base(true)
	{
		this.focusedPos = focusedPos;
		this.focusedZoom = focusedZoom;
		this.blocking = true;
		if (targets != null)
			this.targets.AddRange(targets);
	}

	public GameCore.Utils.Vec3 FocusedPosition { get { return focusedPos; } }
	public float FocusedZoom { get { return focusedZoom; } }
	public ObjectBase FocusedObject { get { return focusedObject; } }

	public override string ToString()
	{
		// For a fleet this yields the base text plus " to " and the fleet's short debug name; a
		// bare position adds nothing.
		string str = focusedObject != null ? " to " + focusedObject.DebugShortName() : string.Empty;
		return base.ToString() + str;
	}
}
