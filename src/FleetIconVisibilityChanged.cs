/*
 * Receiver for pixel-radar visibility changes of a fleet icon: becoming visible or invisible, and
 * being set fully visible or invisible.
 */
using UnityEngine;
using UnityEngine.Rendering;
using Backend;
using Backend.Civilizations;
using GameCore;

public interface FleetIconVisibilityChanged
{
	void OnBecomingInvisibleByPixelRadar();

	void OnBecomingVisibleByPixelRadar();

	void OnSetFullyInvisibleByPixelRadar();

	void OnSetFullyVisibleByPixelRadar();
}
