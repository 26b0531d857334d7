using Scaleform;
public class SWFTacticalPauseOverlay : SWFMovie
{
    public SWFTacticalPauseOverlay(string swfPath) : base(swfPath, ScaleModeType.ExactFit)
    {
    }

    public override SWFMouseButton AcceptMouseEvents()
    {
        return SWFMouseButton.None;
    }
}
