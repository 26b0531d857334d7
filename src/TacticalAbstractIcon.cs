/*
 * Ship icon that switches between selected and unselected child objects. Initialize gives their
 * renderers and any trails materials shared per battlefield side and tints them with the owner's
 * race colour.
 */
using Backend;
using UnityEngine;

public class TacticalAbstractIcon : MonoBehaviour
{

    public GameObject unselected;
    public GameObject selected;
    MeshRenderer selectedRenderer;
    MeshRenderer unselectedRenderer;

    public Color trailColorMultiply = Color.white;

    public bool lockRotation = true;

    public void SetSelectedState(bool state)
    {
        this.selected.SetActive(state);
        this.unselected.SetActive(!state);
    }

    public void Initialize(TacticalShipVisual sv)
    {
        // Takes the first MeshRenderer under each child, inactive ones included; a child without
        // one throws here.
        selectedRenderer = this.selected.GetComponentsInChildren<MeshRenderer>(true)[0];
        unselectedRenderer = this.unselected.GetComponentsInChildren<MeshRenderer>(true)[0];

        // Every icon on the same side shares this material, so the tint set below applies to all
        // of them, and the last icon initialized decides it.
        selectedRenderer.AssignGroupMaterial("selected" + sv.Ship.BattlefieldSide);
        unselectedRenderer.AssignGroupMaterial("unselected" + sv.Ship.BattlefieldSide);

        Color tintColor = Utils.IntToColor(sv.Ship.owner.race.color);
        // Only the RGB comes from the race colour; the material's existing alpha is kept.
        tintColor.a = selectedRenderer.sharedMaterial.GetColor("_TintColor").a;
        selectedRenderer.sharedMaterial.SetColor("_TintColor", tintColor);

        tintColor = Utils.IntToColor(sv.Ship.owner.race.color);
        tintColor.a = unselectedRenderer.sharedMaterial.GetColor("_TintColor").a;
        unselectedRenderer.sharedMaterial.SetColor("_TintColor", tintColor);

        var trails = base.GetComponentsInChildren<TrailRenderer>(true);
        foreach (var trail in trails)
        {
            trail.AssignGroupMaterial("trails" + sv.Ship.BattlefieldSide);
            // The default white multiplier leaves the race colour unchanged.
            trail.sharedMaterial.SetColor("_TintColor", this.trailColorMultiply * Utils.IntToColor(sv.Ship.owner.race.color));
        }

        // init visual objects
        SetSelectedState(false);
        // reset scale
        transform.localScale = Vector3.one;
    }

    void Start()
    {
    }
}
