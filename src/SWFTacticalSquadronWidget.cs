/*
 * Keeps squadron icons in a Scaleform movie in step with the tactical view. Each squadron's lead
 * ship position is projected into movie coordinates and sent to movie methods by name through the
 * shared FlashString builder. Icons are added one at a time or all at once; UpdatePositions then
 * packs every squadron into a single call, so it can run each frame.
 */
using Backend;
using Scaleform;
using UnityEngine;

public class SWFTacticalSquadronWidget : SWFMovie
{

    const float FLAWIDTH_HALF = 960;
    const float FLAHEIGHT_HALF = 540;

    /// <summary>
    /// Null after construction. AddIcon, AddIcons and GetShip2DPos use it without a check, so it
    /// must be assigned before they run, while UpdatePositions returns early until it is set.
    /// </summary>
    public StageTacticalView stv = null;

    public SWFTacticalSquadronWidget(string swfPath) : base(swfPath, ScaleModeType.SM_ShowAll)
    {
    }

    // -------------------------------------------------------------------
    // Name : AddIcon()
    // -------------------------------------------------------------------
    public void AddIcon(TacticalSquadronVisual sqVisual)
    {
        Vector2 v = GetShip2DPos(stv.tacticalObjectVisuals[sqVisual.TacticalSquadron.leadShip.ID].transform.position);

        // FlashString is shared, so it is cleared first; the arguments go in a fixed order:
        // squadron ID, race colour, hull name, x, y.
        FlashString.Clear();
        FlashString.Append(sqVisual.TacticalSquadron.ID);
        FlashString.Append(sqVisual.TacticalSquadron.leadShip.owner.race.color);
        FlashString.Append(sqVisual.TacticalSquadron.leadShip.blueprint.hull.GetName());
        FlashString.Append(v.x);
        FlashString.Append(v.y);

        CallSWFMethod("AddIcon", FlashString.ToString());
    }

    // -------------------------------------------------------------------
    // Name : AddIcons()
    // -------------------------------------------------------------------
    public void AddIcons()
    {
        // Sends one AddIcon call per squadron, with the same argument layout as AddIcon.
        foreach(TacticalSquadronVisual sqVisual in stv.tacticalSquadronsVisuals.Values)
        {
            Vector2 v = GetShip2DPos(stv.tacticalObjectVisuals[sqVisual.TacticalSquadron.leadShip.ID].transform.position);

            FlashString.Clear();
            FlashString.Append(sqVisual.TacticalSquadron.ID);
            FlashString.Append(sqVisual.TacticalSquadron.leadShip.owner.race.color);
            FlashString.Append(sqVisual.TacticalSquadron.leadShip.blueprint.hull.GetName());
            FlashString.Append(v.x);
            FlashString.Append(v.y);

            CallSWFMethod("AddIcon", FlashString.ToString());
        }
    }

    // -------------------------------------------------------------------
    // Name : RemoveIcon()
    // -------------------------------------------------------------------
    public void RemoveIcon(int squadronID)
    {
        CallSWFMethod("RemoveIcon", squadronID.ToString());
    }

    // -------------------------------------------------------------------
    // Name : ClearIcons()
    // -------------------------------------------------------------------
    public void ClearIcons()
    {
        CallSWFMethod("RemoveIcons");
    }

    // -------------------------------------------------------------------
    // Name : UpdatePositions()
    // -------------------------------------------------------------------
    public void UpdatePositions()
    {
        if (stv == null)
        {
            return;
        }

        // Cleared once rather than per squadron: each squadron is pushed as its own struct of ID,
        // x and y, so a single call moves every icon.
        FlashString.Clear();
        foreach (TacticalSquadronVisual sqVisual in stv.tacticalSquadronsVisuals.Values)
        {
            Vector3 v = GetShip2DPos(stv.tacticalObjectVisuals[sqVisual.TacticalSquadron.leadShip.ID].transform.position);
            // Negative z means the lead ship is behind the camera, so its icon is parked at (-100,
            // -100) instead of the projected point.
            if (v.z < 0)
            {
                v.x = -100;
                v.y = -100;
            }

            FlashString.PushStruct();
            FlashString.Append(sqVisual.TacticalSquadron.ID);
            FlashString.Append(v.x);
            FlashString.Append(v.y);
            FlashString.PopStruct();
        }

        string newArgs = FlashString.ToString();
        if (newArgs.Length > 0)
        {
            CallSWFMethod("UpdateIconsPos", newArgs, 1.0f, 1.0f);
        }
    }

    public void SetJoinAnimation(TacticalSquadronVisual sqVisual)
    {
        // A squadron starts the join animation for its ID; null stops it.
        if (sqVisual != null)
        {
            CallSWFMethod("StartJoinAnimation", sqVisual.TacticalSquadron.ID);
            
        }
        else
        {
            CallSWFMethod("StopJoinAnimation");
        }
    }

    public void OnIconClicked(int squadronID) 
    {
    }

    /// <summary>
    /// Keeps the viewport z so UpdatePositions can test for points behind the camera; x and y use
    /// the centred mapping, so viewport (0.5, 0.5) gives (960, 540) at any resolution.
    /// </summary>
    private Vector3 GetShip2DPos(Vector3 position)
    {
        Vector3 v = stv.tacticalCamera.WorldToViewportPoint(position);
        v.x = FLAWIDTH_HALF + (v.x - 0.5f) * Screen.width;
        v.y = FLAHEIGHT_HALF + (0.5f - v.y) * Screen.height;
        return v;
    }

    public override SWFMouseButton InterceptsMouseEvents()
    {
        return SWFMouseButton.NONE;
    }
}
