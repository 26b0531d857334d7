/*
 * Mesh buffers to flush as single bits, and All sets all four (0xF).
 */
using UnityEngine;

public enum DynamicMeshFlushFlags
{
	Indices  = 0x1,
	Vertices = 0x2,
	UVs      = 0x4,
	Colors   = 0x8,
	All      = (Indices | Vertices | UVs | Colors)
}
