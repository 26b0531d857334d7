/*
 * Forwards a blended alpha value to the sibling FleetIconGalaxy component, which is cached when
 * Start runs.
 */
using UnityEngine;

[RequireComponent(typeof(FleetIconBase))]
public class DistanceBlendingFleetIcon : DistanceBlendingBase
{
    FleetIconGalaxy icon;

    public override void Start()
    {
        icon = GetComponent<FleetIconGalaxy>();
    }

    public void SetAlpha(float alpha)
    {
        icon.alpha = alpha;
    }

}
