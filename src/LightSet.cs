/*
 * Pushes lighting parameters into its renderer's material every frame. It picks one of two
 * parameter sets depending on whether a planet UI state is present. Start caches the material
 * instance and its starting rim color, plus a direction from an ancestor five levels up to this
 * object. The galaxy set uses that direction as the light, and the planet set uses the fixed
 * lightDir. Start must run before Update, because both setups write through the cached material.
 */
using UnityEngine;

public class LightSet : MonoBehaviour {
	public Vector3 lightDir =  new Vector3(0.8f,-0.6f,-0.2f);
	private Material mat;
	public float innerPower = 0;
	public float innerBias =0;
	public float gradientPower =0;
	public float colormultiply = 0;
	public float normalMultiply;
	public float normalEdge;
	private Vector3 star;

	
	private Color rColor;
	public float rimPower;
	public float rimBias;
	public float gradient;
	public float cMul;
	public float nMul;

	public Vector3 StarPosition {
		get{
			return star;
		}
	}


	// Use this for initialization
	public void Start () {

		mat = GetComponent<Renderer>().material;
		
	    //find star
	    Transform star;
	    Transform planetBase = transform.parent;
	    Transform rotationPlanetMesh =  planetBase.transform.parent;
	    // Climbs five parent levels in total, and each level must exist for this chain to work, so
	    // the hierarchy depth is a precondition.
	    star = rotationPlanetMesh.transform.parent.transform.parent.transform.parent;
	    
	    if(star != null && this)
		this.star = (this.transform.position - star.transform.position).normalized;

		rColor = mat.GetColor("vRimColor");
	}
	
	// Update is called once per frame
	void Update () {
		if(UIManager.Get().GetState<UIStatePlanet>() == null)
			SetupForGalaxyView ();
		else
			SetupForPlanetView ();
	}

	private void SetupForPlanetView()
	{
		mat.SetVector("_LightDir", lightDir);

		mat.SetColor ("vRimColor", rColor);
		mat.SetFloat("fRimPower", rimPower);
		mat.SetFloat("fBias", rimBias);

		mat.SetFloat ("fRimPowerO", this.gradient);
		mat.SetFloat ("fBiasO", this.cMul);
		mat.SetFloat ("ring",this.nMul); //This is FLOAT!!!
		mat.SetFloat ("ring2",0); 
	}

	private void SetupForGalaxyView()
	{
		mat.SetVector("_LightDir", star);
		mat.SetFloat("fRimPower", innerPower);
		mat.SetFloat("fBias", innerBias);

		mat.SetFloat("fRimPowerO", gradientPower);
		mat.SetFloat("fBiasO", colormultiply);
		mat.SetFloat("ring", normalMultiply); // FLOAT

		float dir = 1.0f;
		// Flips the sign of the edge term when the object four levels up sits at a negative local
		// x or z. For example, x = 3 with z = -1 gives dir -1, while x = 3 with z = 1 keeps it at
		// 1.
		if(transform.parent.transform.parent.transform.parent.transform.parent.localPosition.x < 0.0f
		   || transform.parent.transform.parent.transform.parent.transform.parent.localPosition.z < 0.0f)
		    dir = -1.0f;

		mat.SetFloat ("ring2", this.normalEdge*dir);
	}
}
