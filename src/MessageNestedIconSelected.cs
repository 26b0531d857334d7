/*
 * Message asking for a visual fleet to be selected, with optional flags for showing a focus marker
 * and forcing a refresh, both false by default.
 */
using UnityEngine;

public class MessageNestedIconSelected : Message {

	public VisualFleet fleetToSelect;
	public bool showFocusMarker;
	public bool forceRefresh;
	public MessageNestedIconSelected(VisualFleet fleetToSelect, bool showFocusMarker = false, bool forceRefresh = false) : base ("MessageNestedIconSelected", null) {
		this.fleetToSelect = fleetToSelect;
		this.showFocusMarker = showFocusMarker;
		this.forceRefresh = forceRefresh;
	}
}
