/*
 * Shows a waiting message: SetMessage localises the given key, FE_STEAM_SINGLE_PLAYER by default,
 * and passes it to the movie.
 */
using Scaleform;

public class SWFWaiting : SWFMovie
{
    public SWFWaiting(string swfPath) : base(swfPath, ScaleModeType.SM_ShowAll)
    {
    }

    public void SetMessage(string message = "FE_STEAM_SINGLE_PLAYER")
    {
        CallSWFMethod("SetMessage", Localization.Get().GetText(message));
    }
}
