/*
 * Three-way propagation scope: none, the current object only, or its children.
 */
using GameCore;
using UnityEngine;

public enum AssetOverriderPropagation
{
	None,
	Current,
	Children,
}
