/*
 * Scaleform movie for squadron info with show-all scaling. It caches the tactical view stage at
 * construction, passes visibility to the movie, and offers two ways to turn world points into
 * movie coordinates.
 */
using Backend;
using Scaleform;
using UnityEngine;

public class SWFSquadronInfo : SWFMovie
{
    const int FLA_WIDTH_HALF = 960;
    const int FLA_HEIGHT_HALF = 540;
    const int FLA_WIDTH = 1920;
    const int FLA_HEIGHT = 1080;

    private StageTacticalView stv;

    public SWFSquadronInfo(string swfPath) : base(swfPath, ScaleModeType.SM_ShowAll)
    {
        stv = GameStage.Ref.GetStage<StageTacticalView>();
    }

    public void ShowAccuracyTooltip(TacticalShipVisual selectedSquadron, TacticalShipVisual target)
    {

    }

    public void Show(bool value)
    {
        CallSWFMethod("Show", value);
    }

    private void GetScreenPos(Vector3 transformPos, out Vector2 screenPos)
    {
        Vector3 screenPosition = this.stv.tacticalCamera.WorldToViewportPoint(transformPos);
        screenPos.x = FLA_WIDTH_HALF + (screenPosition.x - 0.5f) * Screen.width;
        screenPos.y = FLA_HEIGHT_HALF + (0.5f - screenPosition.y) * Screen.height;
    }

    /// <summary>
    /// Unlike GetScreenPos, this ignores the real screen size: viewport (0.5, 0.25) becomes (960,
    /// 810) at any resolution.
    /// </summary>
    private void GetScaledScreenPos(Vector3 transformPos, out Vector2 screenPos)
    {
        Vector3 tpos = this.stv.tacticalCamera.WorldToViewportPoint(transformPos);
        screenPos.x = (tpos.x) * FLA_WIDTH;
        screenPos.y = (1.0f-tpos.y) * FLA_HEIGHT;
    }

    /// <summary>
    /// Returning NONE reports no mouse buttons for this movie to intercept.
    /// </summary>
    public override SWFMouseButton InterceptsMouseEvents()
    {
        return SWFMouseButton.NONE;
    }
}
