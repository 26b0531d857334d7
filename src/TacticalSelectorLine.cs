/*
 * Shows an overlay line from the owning ship to the selector position, at half opacity while the
 * mouse is out of range.
 */
using UnityEngine;
using Backend.Tactical;
using Backend.Fleets;
using GameCore.Utils;

public class TacticalSelectorLine : TacticalSelectorVisual
{
    private Vector3 targetPos;

    public override void Initialize(TacticalShipVisual owner, Backend.Fleets.WeaponSlot weaponSlot = null)
    {
        base.Initialize(owner, weaponSlot);
        OnUpdate();
    }

    protected override void OnUpdate()
    {
        float alpha = 1f;
        if (IsMouseOutOfRange())
        {
            alpha = 1 / 2f;
        }
        stv.tacticalOverlay.ShowSelector(owner.transform.position, GetPosition(), alpha);
    }
}
