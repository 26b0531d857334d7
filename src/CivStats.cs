/*
 * Per-civilization statistics: a race key and its list of per-turn TurnStats.
 */
using UnityEngine;
using System.Collections.Generic;

[GameDataAttribute]
public class CivStats 
{
	public string raceKey;
	public List<TurnStats> turns;
}
