/*
 * A serializable pair of Vector2 bounds with no behaviour of its own.
 */
using System;
using Backend.Tactical;
using UnityEngine;

[Serializable]
public class RangeVector2 {
    public Vector2 min;
    public Vector2 max;
}
