/*
 * Camera-focusing message for either a navigation node or a fleet, passing the optional dependency
 * IDs unchanged to MessageCameraFocuser.
 */
using System.Collections.Generic;
using Backend;
using Backend.Core;
using Backend.Galaxy;
using Backend.Fleets;

public class MessageFirstContactBling : MessageCameraFocuser
{
	public MessageFirstContactBling(NavigationNode focusedNode, List <int> dependencies = null) : base(focusedNode, dependencies)
	{
	}

	public MessageFirstContactBling(Fleet focusedNode, List <int> dependencies = null) : base(focusedNode, dependencies)
	{
	}
}
