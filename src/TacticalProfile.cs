/*
 * Tactical combat settings: whether retreat is allowed, a retreat threshold and a target priority.
 * The parameterless constructor leaves these as false, 0 and AttackRating.
 */
using UnityEngine;

[GameDataAttribute]
public class TacticalProfile
{
	public bool canRetreat;
	public float minRetreatValue;
	public Priority priority;

	public enum Priority
	{
		AttackRating,
		Bombers
	}

	public TacticalProfile()
	{
		
	}

	public TacticalProfile(bool canRetreat = true, float minRetreatValue = 0.3f, Priority priority = Priority.AttackRating)
	{
		this.canRetreat = canRetreat;
		this.minRetreatValue = minRetreatValue;
		this.priority = priority;
	}
}
