/*
 * Holds inspector settings and private buffers for a graph; the class declares fields only and has
 * no behavior.
 */
using UnityEngine;


public class FPSGraph : MonoBehaviour
{
    public Vector2 graphPosition;
    public int stepCount = 256;
    public float stepWidth = 1;

    public float stepYPerMS = 2;
    public float smoothAVG = 3;
    public bool graphActive = true;


    public Texture2D lineTexture;
    float[] deltas;
    int lastStepCount;


}
