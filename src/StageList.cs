/*
 * Screen stages where StayThere is zero, followed by galaxy, star system, planet, research and
 * diplomacy.
 */
using UnityEngine;

public enum StageList
{
	StayThere = 0,
	Galaxy,
	StarSystem,
	Planet,
	Research,
	Diplomacy,
}
