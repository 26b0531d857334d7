/*
 * Drives a float property on one of the renderer's materials through fadeCurve, sampling the curve
 * from 0 to 1 over TimeCurve seconds after Delay.
 */
using UnityEngine;

public class MaterialFaderCurve : MonoBehaviour
{

    public int IntMaterial = 0;
    float TempValue;
    float TempLerp;
    public string MatProperty = "_TintColor";
    public AnimationCurve fadeCurve;
    public float Delay = 0;
    public float TimeCurve = 1;

    // Use this for initialization
    void Start()
    {
        TempLerp = TimeCurve;
        TempValue = TempLerp;
        GetComponent<Renderer>().materials[IntMaterial].SetFloat(MatProperty, fadeCurve.Evaluate(0));
    }

    // Update is called once per frame
    void Update()
    {

        if (Delay <= 0)
        {
            // TempLerp counts down from TimeCurve, so the curve input rises from 0 to 1. With
            // TimeCurve 2, the input is 0.25 after 0.5 s, and Lerp clamps it at 1 afterwards.
            float fade = fadeCurve.Evaluate(Mathf.Lerp(1, 0, TempLerp / TempValue));
            TempLerp = TempLerp - Time.deltaTime;

            GetComponent<Renderer>().materials[IntMaterial].SetFloat(MatProperty, fade);


        }
        else
            Delay = Delay - Time.deltaTime;

    }
}
