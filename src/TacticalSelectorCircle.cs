/*
 * Places an instance of the selector prefab at the selector position on each update, halving its
 * tint alpha while the mouse is out of range.
 */
using UnityEngine;

public class TacticalSelectorCircle : TacticalSelectorVisual
{
    public GameObject selector;
    Material material;
    Color color;
    float alpha;

    public override void Initialize(TacticalShipVisual owner, Backend.Fleets.WeaponSlot weaponSlot = null)
    {
        base.Initialize(owner, weaponSlot);

        // The prefab reference is replaced by its instance, which is then parented here and scaled
        // by baseScale. alpha keeps the original opacity, so the halving never compounds.
        selector = Object.Instantiate(selector);
        selector.transform.parent = transform;
        selector.transform.localPosition = Vector3.zero;
        selector.transform.localScale = new Vector3(baseScale, baseScale, baseScale);
        material = selector.transform.GetChild(0).GetComponent<MeshRenderer>().material;
        color = material.GetColor("_TintColor");
        alpha = color.a;
        OnUpdate();
    }

    protected override void OnUpdate()
    {
        selector.transform.position = GetPosition();
        color.a = (IsMouseOutOfRange() ? alpha / 2f : alpha);
        material.SetColor("_TintColor", color);
    }
}
