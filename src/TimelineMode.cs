/*
 * Timeline modes: disabled, every turn, or every Nth turn.
 */
using GameCore;

public enum TimelineMode
{
	Disabled = 0,
	AllTurns = 1,
	EveryNTurn = 2
}
