/*
 * Reusable UI state that can be stacked more than once and pops itself on escape.
 */
using UnityEngine;

public class GenericUIState : UIState
{
	public GenericUIState(string name) : base(name)
	{
	}

	public override bool IsMultipleAllowedOnStack()
	{
		return true;
	}

	public override bool OnEscape()
	{
		// Popping and then returning true reports the escape as handled, so it does not go on to
		// other handlers.
		base.PopState();
		return true;
	}
}
