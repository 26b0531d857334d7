/*
 * Fades a renderer's material color between colorStart and colorEnd over duration seconds, shaped
 * by fadingRate. FadeIn and FadeOut show the renderer and restart the clock. Update runs the curve
 * forward for a fade in and backward for a fade out. A finished fade in hides the renderer through
 * Reset, while a fade out stays active at its final color.
 */
using UnityEngine;

[RequireComponent(typeof(Renderer))]
public class FadeTransition : MonoBehaviour {

    public bool IsActive {
        get {
            return active && Progress < 1;
        }
    }

    public bool IsDone {
        get {
            return active && Progress >= 1;
        }
    }

    public float Progress {
        get {
            // Clamped to 1, so 0.5 s into a 2 s fade gives 0.25.
            return Mathf.Min((Time.time - timeStamp) / duration, 1);
        }
    }

    public Color colorStart = Color.red;
    public Color colorEnd = Color.green;
    public float duration = 1;

    public AnimationCurve fadingRate;

    private float timeStamp;
    private bool active;
    private bool fadeIn = true;

    public void FadeIn() {
        GetComponent<Renderer>().enabled = true;
        timeStamp = Time.time;
        active = true;
        fadeIn = true;
    }

    public void FadeOut() {
        GetComponent<Renderer>().enabled = true;
        timeStamp = Time.time;
        active = true;
        fadeIn = false;
    }

    public void Reset() {
        GetComponent<Renderer>().enabled = false;
        active = false;
        timeStamp = 0;
    }

    void Update() {
        if (!active) return;

        GetComponent<Renderer>().material.color = Color.Lerp(
            colorStart, colorEnd, fadingRate.Evaluate((fadeIn) ? (Progress) : (1.0f - Progress))
        );

        if (fadeIn && IsDone) {
            Reset();
        }
    }
}
