/*
 * An int min and max pair, where GetRnd excludes max, so (1, 6) yields 1 through 5.
 */
using System;
using Backend.Tactical;
using UnityEngine;

[Serializable]
public class RangeInt {
    public int min;
    public int max;

    public RangeInt(int min, int max) {
        this.min = min;
        this.max = max;
    }

    public int GetRnd() {
        return UnityEngine.Random.Range(min, max);
    }
}
