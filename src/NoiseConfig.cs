/*
 * Holds per-axis noise bounds and key spacing for CurveXYZ; the Vector3 cast drops z, giving (1,
 * 2).
 */
using System;
using Backend.Tactical;
using UnityEngine;

[Serializable]
public class NoiseConfig {
    public Vector3 noiseMin;
    public Vector3 noiseMax;

    public Vector2 noiseFrequency = (Vector2) new Vector3(1,2);
}
