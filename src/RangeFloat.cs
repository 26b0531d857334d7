/*
 * A serializable float min and max pair, where GetRnd uses float Random.Range and includes both
 * ends.
 */
using System;
using Backend.Tactical;
using UnityEngine;

[Serializable]
public class RangeFloat {
    public float min;
    public float max;

    public RangeFloat(float min, float max) {
        this.min = min;
        this.max = max;
    }
    public float GetRnd() {
        return UnityEngine.Random.Range(min, max);
    }
}
