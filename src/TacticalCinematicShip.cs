using System;
using UnityEngine;

/// <summary>
/// Put on a formation slot: once the delay has passed it spawns the warp effect at the ship, plays
/// the hull's warp sound if one exists, and shakes the intro camera.
/// </summary>
public class TacticalCinematicShip : MonoBehaviour
{
    public float delay = 0.0f;
    public WeaponEffectStep warpEffect = null;

    private float timer = 0.0f;
    private bool fired = false;
    private GameObject warpEffectInstance = null;

    public float shakeDuration = 0.6f; // time the shake should take (in seconds)
    public Vector2 shakeStrength = new Vector2(3.0f,3.0f); // amount by which the camera will shake
    public Vector3 shakeStrengthRot = new Vector3(0.0f,0.0f); // amount by which the camera will shake
    public Vector2 shakeFreq = new Vector2(65.0f, 65.0f);      // how fast the camera will shake
    public Vector3 shakeFreqRot = new Vector3(0.0f,0.0f,0.0f);      // how fast the camera will shake

    void Start()
    {
        // An empty slot holds no ship, so the component removes itself rather than warping
        // nothing.
        if (this.transform.childCount == 0)
        {
            Destroy(this);
            return;
        }

        // Calling Update now lets a zero delay fire on the first frame.
        this.Update();

    }

    void OnDestroy()
    {
        if(warpEffectInstance != null)
        {
            Destroy(this.warpEffectInstance);
        }
    }

	// Update is called once per frame
    void Update()
    {
        // The effect fires only once, on the frame the timer first reaches the delay, and later
        // frames do nothing.
        if (!fired)
        {
            timer += Time.deltaTime;
            // after delay show Effect
            if(timer >= delay)
            {
                fired = true;
                if(this.warpEffect != null)
                {
                    var shipVisual = this.GetComponentInChildren<TacticalShipVisual>();

                    this.warpEffectInstance = (GameObject)Instantiate(this.warpEffect.gameObject, shipVisual.transform.position, shipVisual.transform.rotation);
                    // The effect is parented to the slot so it moves together with the intro rig.
                    this.warpEffectInstance.transform.parent = shipVisual.transform.parent;

                    string intro = "TSND_" + shipVisual.Ship.blueprint.hull.introSlot.ToUpper() + "_WARP";
                    if(LinkTable.Get().HasLink(intro))
                    {
                        AudioManager.Ref.Play(intro, null, false);
                    }
                }

                GetComponentInParent<TacticalCinematicIntro>().DoShake(this.shakeDuration, this.shakeStrength, this.shakeFreq, this.shakeStrengthRot, this.shakeFreqRot);
            }
        }
	}
}
