/*
 * Combinable bit flags that pick renderer or light blending, with inversion and alpha override.
 */
using System;
using UnityEngine;

[Flags]
public enum DistanceBlendingType
{
	Renderer = 0x1,
	Light = 0x2,
	Inverted = 0x4,
	OverrideAlpha = 0x8,
}
