using GameCore;
using UnityEngine;
using System;

[Flags]
public enum IndicatorDisplay
{
	/// <summary>
	/// Members combine as bit flags, e.g. Persistant | ShowFromFar = 9.
	/// </summary>
	None = 0,
	/// <summary>Inverse of "one-time"</summary>
	Persistant = 1, // Inverse of "one-time"
	KeepOnScreen = 1 << 1,
	KeepOffScreen = 1 << 2,
	ShowFromFar = 1 << 3,
	HideOnNotifClick = 1 << 4
};
