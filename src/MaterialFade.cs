/*
 * Animates one float shader property from InitialValue toward FinalValue once a Delay has run out,
 * on one material slot or on every material of this renderer that has the property. On start, and
 * whenever SetActive is called, any Highlighter on the object is re-initialised to a constant
 * highlight colour. Reset restarts the fade, and SetActive toggles both rendering and the
 * animation.
 */
using UnityEngine;


public class MaterialFade : MonoBehaviour {
	public float FinalValue;
	private float TempValue;
	public float Delay;


	private Renderer rendererComp;

	public int IntMaterial = -1;
	public string MatProperty = "_TintColor";


	public float InitialValue = 1;
	/// <summary>
	/// Runs from 1 down; Lerp clamps it, so once it goes below 0 the value simply stays at
	/// FinalValue.
	/// </summary>
	private float TempLerp = 1;
	public float Speed = 1;

	private bool active = true;
    
    public bool FixShipsHologram;
    // for heated weapons if the renderer has more than the hull material
    public bool UseMaterialArray;

    Color HighlightColor = new Color(0, 0.78f, 1, 1);
	void Start () {

		rendererComp = GetComponent<Renderer>();

		TempValue = InitialValue;
		if(rendererComp != null && IntMaterial >= 0 && IntMaterial < rendererComp.materials.Length)
			rendererComp.materials[IntMaterial].SetFloat(MatProperty, TempValue);

		if(GetComponent<HighlightingSystem.Highlighter>())
		{
			GetComponent<HighlightingSystem.Highlighter>().ReinitMaterials();
			GetComponent<HighlightingSystem.Highlighter>().ConstantOn(HighlightColor);
		}

		if(FixShipsHologram)
		{
			if (rendererComp != null){
				rendererComp.material.SetFloat("_ColorIntensity", 0.2f);
				rendererComp.material.SetFloat("_TextureFactor", 0.5f);
				rendererComp.material.SetFloat("_LightFactor", 1.0f);
            }
		}
	}
	
	/// <summary>
	/// Restarts the fade from InitialValue; Delay is not restored, so once it has run out the fade
	/// restarts immediately.
	/// </summary>
	public void Reset()
	{
		TempValue = InitialValue;
		TempLerp = 1.0f;
	}

	public void SetActive(bool value = true)
	{
		GetComponent<Renderer>().enabled = value;
		active = value;
		
		if(GetComponent<HighlightingSystem.Highlighter>())
		{
			GetComponent<HighlightingSystem.Highlighter>().ReinitMaterials();
			GetComponent<HighlightingSystem.Highlighter>().ConstantOn(HighlightColor);
		}
	}

	// Update is called once per frame
	void Update () {

		if(!active) return;

		if(Delay <= 0) {

			// With Speed 2, after 0.25 s TempLerp is 0.5 and the value is halfway between the two;
			// FinalValue is reached after 1/Speed = 0.5 s.
			TempLerp -= Time.deltaTime * Speed;
			TempValue = Mathf.Lerp(FinalValue, InitialValue, TempLerp);

			if(rendererComp != null && IntMaterial < rendererComp.materials.Length){

				if ( !UseMaterialArray )
				{
					if (IntMaterial >= 0 && rendererComp.materials[IntMaterial].HasProperty(MatProperty))
						rendererComp.materials[IntMaterial].SetFloat(MatProperty, TempValue);
				}
				else
				{
					// multiple materials
					foreach (Material mat in rendererComp.materials)
					{
						if ( mat.HasProperty(MatProperty) )
							mat.SetFloat( MatProperty, TempValue );
					}
				}

			}
		}
		else Delay -=Time.deltaTime;
	}
}
