/*
 * Drives hologram shader parameters on every non-null renderer in CharacterMesh. Start can write
 * height, gradient and scale values taken from the transform. Update keeps setting a transparency
 * offset and, while animate is on, eases _BackgroundLerp2 toward FinalValue. Animate fades that
 * value in, and DestroyAnimated fades it out and then destroys the GameObject.
 */
using System.Collections;
using UnityEngine;

public class HologramCharPosOffset : MonoBehaviour {

    public Renderer[] CharacterMesh;
    public float AnimSpeed = 0.35f;

    private float posValue = 0f;
    private float posValue2 = 0f;
    private float posValue3 = 0f;

    private float InitialValue = 0;
    private float FinalValue = 1f;
    private bool animate = false;

    public bool StartUpdate = true;
    public bool ApplyOffset = false;
    public float ElectedOffset = 0f;
    public float ElectorsOffset = -1.8f;

    public void Start() {
        if (StartUpdate && ApplyOffset) {
            UpdateMeshPosition();
        }
    }

    public void Update() {
		if (ApplyOffset) {
			// Positive world z selects ElectorsOffset, otherwise ElectedOffset, and this is
			// rewritten every frame so it follows the object's movement.
			if(this.transform.position.z > 0) {
				SetTransparentOffset(ElectorsOffset);
			}
			else {
				SetTransparentOffset(ElectedOffset);
			}
		}

        if (animate) {

			foreach (Renderer renderer in CharacterMesh) {
				if (renderer == null) {
					continue;
				}

				if (renderer.gameObject.GetComponent<HighlightingSystem.Highlighter>()) {
					renderer.gameObject.GetComponent<HighlightingSystem.Highlighter>().ReinitMaterials();
					renderer.gameObject.GetComponent<HighlightingSystem.Highlighter>().ConstantOn(new Color(0f, 0.78f, 1f, 1f));
				}

				foreach (Material material in renderer.materials) {
					// Moves toward FinalValue by the fraction Time.deltaTime * AnimSpeed of the
					// remaining gap; at 60 fps with AnimSpeed 0.35 that is about 0.6% per step.
					InitialValue = Mathf.Lerp(InitialValue, FinalValue, Time.deltaTime * AnimSpeed);
					// Snaps to the target once within 0.05 and clears animate, which also ends the
					// wait in DestroyExt.
					if (Mathf.Abs(FinalValue - InitialValue) <= 0.05f) {
						InitialValue = FinalValue;
						animate = false;
					}
					material.SetFloat("_BackgroundLerp2", InitialValue);
				}
			}
        }
    }

	public void SetTransparentOffset(float Offset) {
		foreach (Renderer renderer in CharacterMesh) {
			if(renderer == null) {
				continue;
			}
			foreach (Material material in renderer.materials) {
				material.SetFloat("_TransparentOffset", Offset);
			}
		}
	}

    public void UpdateMeshPosition() {
        posValue2 = this.transform.position.y * this.transform.lossyScale.y * 0.4f;
        posValue3 = this.transform.lossyScale.y;
        posValue = this.transform.position.y * 0.72f;

        foreach(Renderer renderer in CharacterMesh) {
			if (renderer == null) {
				continue;
			}

			foreach (Material material in renderer.materials) {
                // Makes both offsets negative on the first material; after that posValue is no
                // longer positive, so later materials get the same values. For y = 2 and scale 1,
                // posValue 1.44 becomes -1.44 and posValue2 0.8 becomes -0.8.
                if (posValue > 0) {
                    posValue *= -1;
                    posValue2 *= -1;
                }

                // posValue2 is zero when y or the y scale is zero, and a fixed -0.9 is used then.
                if (posValue2 == 0) {
                    material.SetFloat("_HeightOffset", -0.9f);
                } else {
                    material.SetFloat("_HeightOffset", posValue2);
                }

                material.SetFloat("_GradientOffset", posValue);
                material.SetFloat("_HologramScale", posValue3);
            }
        }
    }

    public void Animate() {
        FinalValue = 1f;
        InitialValue = 0;
        animate = true;
    }

    public void DestroyAnimated() {
        FinalValue = 0;
        InitialValue = 1f;
        AnimSpeed = 1.2f;
        animate = true;

        StartCoroutine(DestroyExt());
    }

    private IEnumerator DestroyExt() {
        // animate is only cleared in Update when a material reaches the target, so with no
        // non-null renderer holding a material this loop keeps waiting.
        while(animate) {
            yield return null;
        }

        Destroy(this.gameObject);
    }
}
