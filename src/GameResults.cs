/*
 * Two match outcomes: Victory is 0, Defeat is 1.
 */
using UnityEngine;

public enum GameResults
{
	Victory,
	Defeat,
}
