/*
 * Bundles how the AI should engage a target: priority, position, distance (close by default) and
 * option flags, with helpers that test single flag bits.
 */
using UnityEngine;

using Backend;
using Backend.Civilizations;
using Backend.Core;
using Backend.Diplomacy;
using Backend.Fleets;
using Backend.Galaxy;
using Backend.MatchSetup;
using Backend.Settlements;

[GameDataAttribute]
public class EngageAction
{
	public EngagePriority priority;
	public EngagePosition position;
	public EngageDistance distance;
	public Flags flags;

	public EngageAction()
	{
	}

	public EngageAction(EngagePriority priority, EngagePosition position, EngageDistance distance = EngageDistance.Close, Flags flags = 0)
	{
		this.priority = priority;
		this.position = position;
		this.distance = distance;
		this.flags = flags;
	}

	public bool IsWarDeclarationForbidden()
	{
		// Flags are bit values, so masking tests one option regardless of the other; None means
		// neither applies.
		return (flags & Flags.ForbidWarDeclaration) != 0;
	}

	public bool AllowDefensiveShips()
	{
		return (flags & Flags.AllowDefensiveShips) != 0;
	}

	[System.Flags]
	public enum Flags
	{
		None = 0,
		ForbidWarDeclaration = 0x1,
		AllowDefensiveShips = 0x2
	}
}
