/*
 * Combat message kinds, where InvalidatedCombat follows AttackColony and takes value 3.
 */
using UnityEngine;

public enum MessageCombatType
{
	None = 0,

	AttackFleet = 1,

	AttackColony = 2,

	InvalidatedCombat
}
