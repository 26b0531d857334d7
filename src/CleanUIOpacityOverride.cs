/*
 * At Start, records the alpha of a Graphic on this object as OpacityOverride; without a Graphic
 * the value is left unchanged.
 */
using UnityEngine;
using UnityEngine.UI;

public class CleanUIOpacityOverride : MonoBehaviour {
    public float OpacityOverride { get; set; }

    // Use this for initialization
    protected void Start () {
        var g = GetComponent<Graphic>();
        if(g != null)
        {
            OpacityOverride = g.color.a;
        }
    }
}
