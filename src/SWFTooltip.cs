/*
 * Drives a Scaleform tooltip movie. ShowTooltip serializes the data and calls a movie function
 * chosen by the data's runtime type, and while the tooltip is visible OnUpdate moves it to the
 * input position every frame. The movie never takes mouse events or blur.
 */
using UnityEngine;
using Scaleform;

public class SWFTooltip : SWFMovie
{
	bool tooltipVisible;
	
	public SWFTooltip (string swfPath) : base (swfPath, Scaleform.ScaleModeType.SM_ShowAll)
	{
	}
	
	public bool IsShowingTooltip()
	{
		return tooltipVisible;
	}

	public void ShowTooltip(TooltipDataBase tooltip)
	{
		tooltipVisible = true;

		// The first matching type wins. Racial perk tooltips use the plain ShowTooltip function
		// with width 360, and every other type passes 320.
		if (tooltip is AlternativeTooltipData)
				CallSWFMethod ("ShowAlternativeTooltip", tooltip.Serialize(), 320f);
		else if (tooltip is TacticalTooltipData)
				CallSWFMethod ("ShowTacticalTooltip", tooltip.Serialize(), 320f);
		else if (tooltip is RacialPerkTooltip)
				CallSWFMethod("ShowTooltip", tooltip.Serialize(), 360f);
		else
		CallSWFMethod ("ShowTooltip", tooltip.Serialize(), 320f);
		
	}

	public override void HideTooltip ()
	{
		tooltipVisible = false;
		CallSWFMethod ("HideTooltip");
	}
	public override bool AcceptsBlur()
	{
		return false;
	}
	public override void OnUpdate ()
	{
		if (!tooltipVisible)
			return;
		
		float x = GameInput.Get ().GetInputPosition ().x;
		// Screen input counts y from the bottom, so it is flipped into a top-origin y; the screen
		// size is passed along with it.
		float y = Screen.height - GameInput.Get ().GetInputPosition ().y;
		CallSWFMethod ("SetTooltipPos", x, y, Screen.width, Screen.height);
	}

	public override SWFMouseButton InterceptsMouseEvents ()
	{
		return SWFMouseButton.NONE;
	}
}
