/*
 * Shows the new-turn banner: sends the current universe year plus a localized suffix to the movie,
 * which draws above other movies and never takes the mouse.
 */
using Backend;
using Backend.Core;
using Backend.Espionage;
using GameCore.Utils;
using Scaleform;
using UnityEngine;

public class SWFNowPlayingTurn : SWFMovie
{
    public SWFNowPlayingTurn(string swfPath)
        : base(swfPath, ScaleModeType.SM_ShowAll)
    {
        this.Priority = 1;
        AlwaysOnTop = true;
    }

    /// <summary>
    /// Clicks pass through the banner.
    /// </summary>
    public override SWFMouseButton AcceptMouseEvents()
    {
        return SWFMouseButton.NONE;
    }

    public void RunNewTurnAnimation()
    {
        // The text is the current year, a space, then the localized FE_AD string.
        this.CallSWFMethod("SetData", Client.GetUniverse().CurrentYear + " " + Localization.Get().GetText("FE_AD"));
    }
}
