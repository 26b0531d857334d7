/*
 * Holds one civilization's statistics for one turn, stored in CivStats.turns and sent by the
 * timeline methods.
 */
using UnityEngine;

[GameDataAttribute]
public class TurnStats
{
	public float credits;
	public float population;
	public int colonies;
	public float army;
	public int warfronts;
	public int score;
	public int playTime;
	public int knownRaces;
	public int gmf_shares;
	public float gdp;
	public float gmf_share_percentage;
	public float gdp_raw;
}
