/*
 * Scaleform movie for a ship status panel with exact-fit scaling. It caches the tactical view
 * stage at construction and passes the button type and visibility to movie methods by name.
 */
using Backend;
using Scaleform;
using UnityEngine;


public class SWFShipStatusWidget : SWFMovie
{
    const int FLAWIDTH_HALF = 960;
    const int FLAHEIGHT_HALF = 540;

    private StageTacticalView stv;

    public SWFShipStatusWidget(string swfPath) : base(swfPath, ScaleModeType.SM_ExactFit)
    {
        this.stv = GameStage.Ref.GetStage<StageTacticalView>();
    }

    public void UpdateStats(TacticalShipVisual shipVisual = null)
    {

    }

    public void UpdateWeapons()
    {

    }

    public void SetBtnNextTurnType(string type)
    {
        CallSWFMethod("SetButtonType", type);
    }

    public void Show(bool value)
    {
        CallSWFMethod("Show", value);
    }

    public void OnActionRetreat()
    {
    }

    public void OnActionSelfDestruct()
    {
    }

    public void OnSpecialModuleSelected(string key)
    {
    }

    public void OnWeaponSelected(int id)
    {
    }

    /// <summary>
    /// Maps a world point to movie coordinates by scaling the viewport offset from centre by screen
    /// pixels, adding it to 960,540 and flipping y; viewport (0.75, 0.25) on a 1280x720 screen
    /// gives (1280, 720).
    /// </summary>
    private void GetScreenPos(Vector3 transformPos, out Vector2 screenPos)
    {
        Vector3 screenPosition = stv.tacticalCamera.WorldToViewportPoint(transformPos);
        screenPos.x = FLAWIDTH_HALF + (screenPosition.x - 0.5f) * Screen.width;
        screenPos.y = FLAHEIGHT_HALF + (0.5f - screenPosition.y) * Screen.height;
    }
}
