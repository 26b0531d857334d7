/*
 * Draws an object's orbit as a flat ring around the NavNodeVisual of its planet's home star, as a
 * sibling object. Initialize, called at Start or by Show, builds the ring turned toward a target
 * point, adds distance blending and registers the ring with a DistanceDisable when one is found.
 * Show and Hide toggle the ring, and destroying this object removes it.
 */
using UnityEngine;

public class OrbitTrailCreator : MonoBehaviour {

	public Material orbitMaterial;
	[Range(1, 96)]
	public int numRingSides = 64;
	public float arcStart = 0.0f;
	public float ringThick = 0.2f;
	public float arcLen = 360.0f;
	public GameObject goOrbit; 

	void Start () {
		Initialize();
	}	

	void OnDestroy()
	{
		RemoveOrbitTrail();
	}

	public void Show()
	{
		// The ring is rebuilt if it was never made or has since been destroyed.
		if(goOrbit == null)
		{
			Initialize();
		}
		if(goOrbit)
		{			
			goOrbit.gameObject.SetActive(true);
		}
	}

	public void Hide()
	{
		if(goOrbit)
		{			
			goOrbit.gameObject.SetActive(false);
		}
	}

	void Initialize()
	{
		if(goOrbit != null)
		{
			return;
		}
		PlanetInfo pInfo = GetComponent<PlanetInfo>();
		StageGalaxyView sgv = GameStage.Ref.GetStage<StageGalaxyView>();
		Vector3 aroundPoint = sgv.Get<NavNodeVisual>(pInfo.planetObj.obj.homeStar.ID).transform.position;
		Vector3 orientedTo = transform.parent.position;
		Orbiter o = GetComponent<Orbiter>();
		// An Orbiter's final target overrides the parent position as the point the ring is turned
		// toward.
		if(o != null)
		{
			orientedTo = o.GetFinalTarget().position;
		}
		else
		{
			orientedTo = transform.parent.position;
		}
		GenerateOrbitTrail(aroundPoint, orientedTo);	
		if(goOrbit != null){
			DistanceDisable dd = GetComponent<DistanceDisable>();
			if(dd == null)
			{
				dd = transform.parent.GetComponent<DistanceDisable>();
			}
			if(dd != null)
				dd.AddGameObject(goOrbit);
		}
	}

	public void GenerateOrbitTrail(Vector3 aroundPoint, Vector3 orientedTo)
	{
		// The radius is this object's current distance from the ring centre.
		float dist = Vector3.Magnitude(transform.position - aroundPoint);
		goOrbit = new GameObject();
		goOrbit.transform.parent = gameObject.transform.parent;
		goOrbit.transform.position = aroundPoint;
		goOrbit.name = "Orbit for " + gameObject.name;
		MeshFilter mf_2 = goOrbit.AddComponent<MeshFilter>();
		MeshRenderer mr_2 = goOrbit.AddComponent<MeshRenderer>();
		mr_2.material = orbitMaterial;		
		mr_2.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
		mr_2.receiveShadows = false;
		mr_2.useLightProbes = false;
		mr_2.reflectionProbeUsage = UnityEngine.Rendering.ReflectionProbeUsage.Off;
		mf_2.mesh = CreateRingMesh(dist, numRingSides);
		DistanceBlendingMesh dbm = goOrbit.AddComponent<DistanceBlendingMesh>();
		dbm.innerBlend = 1.0f;
		dbm.outterBlend = 0.0f;
		dbm.innerDistance = 140.0f;
		dbm.outterDistance = 250.0f;
		dbm.useLinearBlend = true;
		// Yaw about y from the XZ offset between this object and orientedTo; when orientedTo lies
		// straight along -x from the object, the angle is 0.
		float angle = Mathf.Atan2 (orientedTo.z - transform.position.z, transform.position.x - orientedTo.x) * Mathf.Rad2Deg;
		goOrbit.transform.localRotation = Quaternion.Euler(0.0f, angle, 0.0f);
	}

	public void RemoveOrbitTrail()
	{
		if(goOrbit != null)
			Destroy(goOrbit);
	}
	
	public Mesh CreateRingMesh(float radius, int sides=24)
	{
		float haft_thick = ringThick / 2.0f;
		Mesh m = new Mesh();
		m.name = "OrbitRing";
		
		// Each side adds an inner and an outer vertex at radius minus and plus half of ringThick,
		// with v of 0 inside and 1 outside.
		int nbVertices = sides * 2;//2 vertices every side
		
		Vector3[] vertices = new Vector3[nbVertices];
		int[] triangles = new int[nbVertices * 3];
		Vector2[] uvs = new Vector2[nbVertices];
		
		float radiusInner = radius - haft_thick;
		float radiusOuter = radius + haft_thick;
		
		// Vertices sit at side centres on an arc of arcLen centred on arcStart; with 0, 360 and 64
		// sides, the arc starts at -177.1875 and each step adds 5.625 degrees.
		float angle = arcStart - arcLen / 2.0f + (arcLen / sides / 2.0f);//start at the left
		
		int v = 0;
		for(int current = 0;current< sides;current++){
			
			float rad = Mathf.Cos(angle * Mathf.Deg2Rad);
			float rad2 = Mathf.Sin(angle * Mathf.Deg2Rad);
			
			vertices[v] = new Vector3(radiusInner * rad, 0.0f, radiusInner * rad2);
			vertices[v+1] = new Vector3(radiusOuter * rad, 0.0f, radiusOuter * rad2);
			uvs[v] = new Vector2((float)current/sides, 0.0f);
			uvs[v+1] = new Vector2((float)current/sides, 1.0f);
			
			v+=2;
			angle += arcLen / sides;
		}
		
		v=0;
		// Only sides minus one quads are built, so the last pair is not joined back to the first;
		// spare triangle entries stay zero.
		for(int current = 0;current<sides-1;current++)
		{
			int c = (current)*2;
			int n = (current+1)*2;
			
			triangles[v++] = c;
			triangles[v++] = n;
			triangles[v++] = c+1;
			
			triangles[v++] = c+1;
			triangles[v++] = n;
			triangles[v++] = n+1;
		}
		
		m.vertices = vertices;
		m.triangles = triangles;
		m.uv = uvs;
		
		m.RecalculateNormals();
		return m;		
	}
}
