/*
 * Previews a jump for the selected ships. It draws an overlay line to the mouse point and, in
 * OnGUI, one marker per ship at its formation slot around that point. The slots are rotated by the
 * direction from the lead ship to the mouse. Initialize collects the selected ship visuals.
 * OnUpdate recomputes the rotation and dims everything to 0.25 beyond weapon range, and OnGUI
 * reads both.
 */
using UnityEngine;
using System;
using System.Collections.Generic;
using Backend.Fleets;
using GameCore.Utils;

public class TacticalSelectorFTL : TacticalSelectorVisual
{
    List<TacticalShipVisual> ships = new List<TacticalShipVisual>();
    Rot2 rot;

    float alpha = 1f;
    public override void Initialize(TacticalShipVisual owner, Backend.Fleets.WeaponSlot weaponSlot)
    {
        base.Initialize(owner, weaponSlot);

        StageTacticalView st = GameStage.Ref.GetStage<StageTacticalView>();
        List<int> tacticalUnitIds = st.tacticalController.GetSelectedShipsByID(owner.ownerSquadronVisual);
        for (int u = 0; u < tacticalUnitIds.Count; u++)
        {
            ships.Add(st.tacticalObjectVisuals[tacticalUnitIds[u]] as TacticalShipVisual);
        }

        OnUpdate();
    }

    protected override void OnUpdate()
    {
        // y is zeroed so range and direction are measured in the horizontal plane.
        Vec3 ownerPos = owner.ownerSquadronVisual.TacticalSquadron.leadShip.position;
        ownerPos.y = 0f;

        rot = new Rot2(mouseWorld - ownerPos);
        
        alpha = 1;
        if ((mouseWorld - ownerPos).Length() > weaponSlot.WeaponType.weaponRange)
        {
            alpha = 0.25f;
        }

        // The line starts at the owner when it is selected, otherwise at the first selected ship,
        // so at least one ship must be selected.
        Vector3 startPos = ships.Contains(owner) ? owner.transform.position : ships[0].transform.position;

        stv.tacticalOverlay.ShowSelector(startPos, GetMouseWorldPosition(), alpha);
    }

    public void OnGUI()
    {
        Texture2D symbol = stv.tacticalOverlay.moveEndIndicator;

        for (int t = 0; t < ships.Count; t++ )
        {
            Vec3 pos = mouseWorld + owner.ownerSquadronVisual.TacticalSquadron.GetRelativeSquadronOffset(ships[t].Ship) * rot;
            // When the owner is not selected, the first ship's marker sits on the mouse point
            // itself.
            if(t == 0 && !ships.Contains(owner))
            {
                pos = mouseWorld;
            }
            
            Vector3 gui_pos = this.stv.tacticalCamera.WorldToScreenPoint(Utils.Vec3ToVector3(pos));
            
            Color c = Color.white;
            c.a = alpha;
            GUI.color = c;
            // GUI y runs top-down; the 30 by 30 marker is centred on the projected point.
            GUI.DrawTexture(new Rect(gui_pos.x - 15, Screen.height - gui_pos.y - 15, 30f, 30f), symbol);
        }
    }
}
