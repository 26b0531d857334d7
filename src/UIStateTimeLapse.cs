/*
 * Time-lapse screen: on push it clears states down to the starmap, adds its movie and blurs; on
 * pop it unblurs; Escape pops it.
 */
using UnityEngine;

public class UIStateTimeLapse : UIState
{
	#region Init & Startup
	public UIStateTimeLapse() : base(string.Empty)
	{
	}
	#endregion Init & Startup




	#region Life Cycle
	public override void OnPushed(UIState from)
	{
		ClearUntil<UIStateStarmap>();

		AddSWF<SWFTimeLapse>(string.Empty, true);
		Blur(true);
	}

	public override void OnPopped(UIState to)
	{
		Blur(false);
	}
	#endregion




	#region Public Methods
	public override bool OnEscape()
	{
		this.PopState();
		return true;
	}
	#endregion Public Methods
}
