/*
 * Exact-fit Scaleform overlay movie whose AcceptMouseEvents override reports no mouse buttons.
 */
using Scaleform;
public class SWFTacticalPauseOverlay : SWFMovie
{
    public SWFTacticalPauseOverlay(string swfPath) : base(swfPath, ScaleModeType.SM_ExactFit)
    {
    }

    public override SWFMouseButton AcceptMouseEvents()
    {
        return SWFMouseButton.NONE;
    }
}
