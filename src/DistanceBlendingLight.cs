/*
 * Adds nothing to its base; it only requires a Light on the same object.
 */
using UnityEngine;

[RequireComponent(typeof(Light))]
public class DistanceBlendingLight : DistanceBlendingBase
{

}
