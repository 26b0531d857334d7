/*
 * Builds a galaxy dust cloud as one dynamic mesh of quads. The quads are placed either along a
 * logarithmic spiral with arms and noise (GenerateSpiral) or on the triangles of a template mesh
 * (GenerateSpiralFromMesh). Update spreads setup over several frames: it builds the mesh once the
 * universe has stars, then looks up the view object and the camera. After that it copies this
 * transform, zoom-driven material values and visibility onto the separate dust object. The vertex,
 * UV, color and index arrays stay in fields so UpdateSizes can rewrite them in place, and minNs,
 * maxNs, svHeight, roll, sep and densityB hold the settings of the last build so later edits can
 * be detected.
 */
using UnityEngine;
using Backend.Core;

public class GalaxyDust : MonoBehaviour {
	public Mesh meshMolder;
	public Material material;
	public Transform trans;

	public bool updateChanges;
	public float swirl;
	
	/// <summary>
	/// Each particle takes four consecutive entries in these arrays and six in newTriangles.
	/// </summary>
	private Vector3[] newVertices;
	private Vector2[] newUV;
	/// <summary>
	/// Vertex colors carry particle data, not tint: red is the size, green a random value in 0..1,
	/// and blue and alpha are each either 0 or 0.5.
	/// </summary>
	private Color[] sizes;
	private int[] newTriangles;
	
	/// <summary>
	/// Stays null until a generator runs, and Update waits on it.
	/// </summary>
	private GameObject go;
	
	private GalaxyCamera cam;
	private GameObject hide;
	//used to update the density
	private AnimationCurve densityB = new AnimationCurve();
	
	private float minNs, maxNs;
	private float svHeight;
	private float savedZoom=1;
	private float roll;
	private float sep;
	private bool isActive;
	/// <summary>
	/// Set after the first complete pass of Update, so the lookup and generation block and
	/// UpdateSizes run only until then.
	/// </summary>
	private bool noUpdate;
	
	//layer between large and minimum sizes
	public AnimationCurve sizeMinMax = new AnimationCurve();
	//variation between large and minimum sizes
	public AnimationCurve sizeRandom = new AnimationCurve();
	public float minSizeRange = 1;
	public float maxSizeRange = 1;
	
	//amplitude of noise
	public float maxNoiseRange = 1;
	public float minNoiseRange = 1;
	
	public float heightCtr = 1;
	
	//distribution of the height of the set
	public AnimationCurve height = new AnimationCurve();
	public AnimationCurve density = new AnimationCurve();
	//thickness (and shape)
	public AnimationCurve thick = new AnimationCurve();
	
	public AnimationCurve blendDistance = new AnimationCurve();
	public AnimationCurve sizeDistance = new AnimationCurve();
	
	/// <summary>
	/// With the value 2, x = r·cos(t+part) and z = −r·sin(t+part), so the spiral is round.
	/// </summary>
	private float skew = 2.0f;
	/// <summary>
	/// The particle index modulo cantArms picks the arm, and each arm is turned by 2π/cantArms.
	/// </summary>
	public float cantArms = 2.0f;
	[Range(1, 100)]
	public int particlesSize = 100;
	/// <summary>
	/// Particle count for GenerateSpiralFromMesh.
	/// </summary>
	public int meshParticlesSize = 1;
	public float centerSeparation = 2;
	
	/// <summary>
	/// Shared by all instances, so each generated dust object gets a distinct name suffix.
	/// </summary>
	static int DustGenerator=0;
	
	/// <summary>
	/// Used only for the noise angles; every other random draw uses UnityEngine.Random.
	/// </summary>
	GameRandom randomizer = new GameRandom(14000);
	
	//Generate the apropiate mesh to the octave is going to be exported
	public void GenerateSpiral(int size)
	{
		var cont = 0;
		// Example: particlesSize 100 and size 2 give 200 particles, 800 vertices and 1200 indices.
		var len = particlesSize*size*4;
		newVertices = new Vector3[len];
		newUV = new Vector2[len];
		newTriangles = new int[particlesSize*size*6];//now its a quad instead of a triangle
		sizes = new Color[len];
		// Records the swirl and separation this mesh is built with, for the change check in
		// UpdateSizes.
		roll = swirl;
		sep = centerSeparation;

		//we use the particle size for optimization

		for(; cont < particlesSize*size; cont++)
		{
			Vector3 len2;

			// With cantArms 2, even indices sit on the arm at 0 and odd indices on the arm at π.
			var compCant = cont%cantArms;
			var part = compCant * (Mathf.PI*2)/cantArms;
			
			// The difference of two uniform values lies in −1..1 and clusters around 0.
			len2.y = Random.Range(0f,1f)-Random.Range(0f,1f);

			float ctr2 = cont/(float)(particlesSize*size);
			// The normalized index goes through the density curve and is capped at 1, so the curve
			// decides where along the spiral particles bunch.
			ctr2 = Mathf.Min(1, density.Evaluate(ctr2));
			// t runs from −roll·π to roll·π. With roll 1 and sep 0, ctr2 0.5 gives t = 0 and
			// radius 3, and ctr2 1 gives t = π and radius about 3·e^0.962 ≈ 7.85.
			var t=ctr2 * (2*roll) * Mathf.PI - roll*Mathf.PI;
			var dnsty = 3*Mathf.Exp((0.306349f + sep)*t);//0.306349f
			
			len2.x = dnsty*Mathf.Sin(t+part+(Mathf.PI/skew));
			len2.z = dnsty*Mathf.Cos(t+part+(Mathf.PI/2));

			//noise

			float phi = (float)(randomizer.NextDouble()*(Mathf.PI*2));
			float theta = (float)(randomizer.NextDouble()*(Mathf.PI*2));
			
			var ctr = cont/(float)(particlesSize*size);
			var hs = height.Evaluate(ctr);
			// The horizontal direction comes from two random angles and the vertical part from
			// heightCtr times the height curve. The whole vector is then scaled by the thickness
			// curve and a random amplitude in minNoiseRange..maxNoiseRange.
			Vector3 noise = new Vector3(Mathf.Cos(phi)* Mathf.Sin(theta), heightCtr*hs, Mathf.Cos (theta));
			noise*= thick.Evaluate(ctr)*Random.Range(minNoiseRange, maxNoiseRange);
			len2 += noise;
			
			//let now make it as a quad instaed
			var cont4 = 4*cont;
			var cont4P1 = 4*cont+1;
			var cont4P2 = 4*cont+2;
			var cont4P3 = 4*cont+3;
			
			// All four corners share the particle position and differ only by their UV corner.
			newVertices[cont4] = len2;
			newVertices[cont4P1] = len2;
			newVertices[cont4P2] = len2;
			newVertices[cont4P3] = len2;

			minNs = minNoiseRange;
			maxNs = maxNoiseRange;
			

			// The size is sizeMinMax at the normalized index, times a value between minSizeRange
			// and maxSizeRange picked by sizeRandom at a random point.
			float sizemimax = sizeMinMax.Evaluate(cont/(float)(particlesSize*size))*Mathf.Lerp(minSizeRange,maxSizeRange, sizeRandom.Evaluate(Random.Range(0.0f,1.0f)));
			// This is the integer overload, so the parity of the draw gives 0 or 0.5.
			float specialEffect = (Random.Range(0,1000)%2*0.5f);
			float specialEffecty = (Random.Range(0,1000)%2*0.5f);
			Color rgb = new Color(sizemimax, (float)(Random.Range(0.0f,1.0f)), specialEffect, specialEffecty);
			sizes[cont4] = rgb;
			sizes[cont4P1] = rgb;
			sizes[cont4P2] = rgb;
			sizes[cont4P3] = rgb;

			//UV MAP!
			newUV[cont4] = new Vector2() {x = 0, y = 0};
			newUV[cont4P1] = new Vector2() {x = 1, y = 0};
			newUV[cont4P2] = new Vector2() {x = 1, y = 1};
			newUV[cont4P3] = new Vector2() {x = 0, y = 1};

			var cont6 = 6*cont;
		
			// Triangles (0,1,2) and (0,2,3) cover the quad.
			newTriangles[cont6 + 0] = cont4;
			newTriangles[cont6 + 1] = cont4P1;
			newTriangles[cont6 + 2] = cont4P2;
			
			newTriangles[cont6 + 3] = cont4;
			newTriangles[cont6 + 4] = cont4P2;
			newTriangles[cont6 + 5] = cont4P3;
		}

		Mesh mesh= new Mesh();
		// Marked dynamic because UpdateSizes later rewrites vertices and colors.
		mesh.MarkDynamic();

		mesh.name = "Dust";
		mesh.vertices = newVertices;
		mesh.uv = newUV;
		mesh.colors = sizes;
		mesh.triangles = newTriangles;
		
		mesh.Optimize();
		go = new GameObject("GalaxyDust");
		var meshRendererTest = go.AddComponent<MeshRenderer>();
		var meshFilterTest = go.AddComponent<MeshFilter>();
		
		meshFilterTest.mesh = mesh;
		meshRendererTest.material = material;
		meshRendererTest.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
		meshRendererTest.receiveShadows = false;

		//variables needed
		minNs = minNoiseRange;
		maxNs = maxNoiseRange;
		svHeight = heightCtr;
		// AnimationCurve.keys returns a copy, so later edits to density do not alter this
		// snapshot.
		densityB.keys = density.keys;
	}
	
	public void UpdateSizes()
	{
		// Returns when no mesh exists yet or when a template mesh is assigned.
		if(go == null || meshMolder != null) return; //updates only the rgba map

		var m = go.GetComponent<MeshFilter>().mesh;
		// Redraws every color with fresh random values and then clears the flag.
		if(updateChanges)
		{
		 	var cont=0;
			for(var l=sizes.Length/4;cont < l; cont++)//min and max size
			{
				
				var cont4 = 4*cont;
				
				float sizemimax = sizeMinMax.Evaluate(cont/(float)l)*Mathf.Lerp(minSizeRange,maxSizeRange, sizeRandom.Evaluate(Random.Range(0.0f,1.0f)));
				float specialEffect = (Random.Range(0,1000)%2*0.5f);
				float specialEffecty = (Random.Range(0,1000)%2*0.5f);
				Color rgb = new Color(sizemimax, (float)(Random.Range(0.0f,1.0f)), specialEffect, specialEffecty);
			
				sizes[cont4] = rgb;
				sizes[cont4+1] = rgb;
				sizes[cont4+2] = rgb;
				sizes[cont4+3] = rgb;
			}
			
			m.colors = sizes;
			
			updateChanges=false;
		}
		
		//change in height
		
		bool udp = false;
		var cont2 = 0;
		
		// Compares key values by index, only for indices present in both curves; key times are not
		// compared.
		foreach(var key in density.keys)
		{
			if((cont2 < densityB.keys.Length) && 
				densityB.keys[cont2].value != key.value)
			{
				udp = true;
				break;		
			}
			cont2 ++;
		}
		
		
		// Any changed setting rebuilds every position, while triangles, UVs and colors stay as
		// they are.
		if( 
			minNs != minNoiseRange ||
			maxNs != maxNoiseRange ||
			heightCtr != svHeight || 
	   		roll != swirl ||
	   		sep != centerSeparation ||
	   		udp ||
		   updateChanges
		   )
		{
			roll = swirl;
			
			for(var cont=0; cont < newVertices.Length/4;cont++)
			{ 
				
				Vector3 len2;
				var compCant = cont%cantArms;
				var part = compCant * (Mathf.PI*2)/cantArms;
				
				// The integer overload of Random.Range excludes its maximum, so y starts at −1 or
				// 0.
				len2.y = Random.Range(-1,1);

				float ctr2 = cont/(float)(newVertices.Length/4);
				ctr2 = Mathf.Min(1, density.Evaluate(ctr2));
				
				var t=ctr2 * (2*roll) * Mathf.PI - roll*Mathf.PI;
				var dnsty = 3*Mathf.Exp((0.306349f + sep)*t);//0.306349f
				
				len2.x = dnsty*Mathf.Sin(t+part+(Mathf.PI/skew));
				len2.z = dnsty*Mathf.Cos(t+part+(Mathf.PI/2));

				//noise
				
				float phi = (float)(randomizer.NextDouble()*(Mathf.PI*2));
				float theta = (float)(randomizer.NextDouble()*(Mathf.PI*2));
				
				var ctr = cont/(float)(newVertices.Length/4);
				var hs = height.Evaluate(ctr);
				
				Vector3 noise = new Vector3(Mathf.Cos(phi)* Mathf.Sin(theta), heightCtr*hs, Mathf.Cos(theta));
				
				noise *= thick.Evaluate(ctr)*Random.Range(minNoiseRange, maxNoiseRange);

				len2 += noise;
				
				//let now make it as a quad instaed
				
				var cont4 = 4*cont;
				var cont4P1 = 4*cont+1;
				var cont4P2 = 4*cont+2;
				var cont4P3 = 4*cont+3;
				
				newVertices[ cont4] = len2;
				newVertices[cont4P1] = len2;
				newVertices[cont4P2] = len2;
				newVertices[cont4P3] = len2;
			}
			// Assigning the array back is what pushes the new positions to the mesh.
			m.vertices = newVertices;
			// Refreshed snapshots mean no further rebuild until a setting changes again.
			minNs = minNoiseRange;
			maxNs = maxNoiseRange;
			svHeight = heightCtr;
			sep =  centerSeparation;
			densityB.keys = density.keys;
			
			updateChanges = false;
		}
	}
		
	public  void Update () {
		if(!noUpdate)
		{
			// Builds from the template mesh once stars exist, then returns so the lookups happen
			// on later frames.
			if(go == null && Client.GetUniverse() != null && Client.GetUniverse().Stars != null && Client.GetUniverse().Stars.Count>0)
			{
				GenerateSpiralFromMesh(0);
				material.SetFloat("_Aspect", GameStage.Ref.gameCamera.aspect);
				return;
			}
			
			if(hide == null)
			{
				// Found by name; its active state drives the dust object's.
				hide = GameObject.Find("Stage1 GalaxyView");
				return;
			}
			
			if(go == null)
			{
				return;
			}
			
			if(isActive != hide.activeInHierarchy)
			{
				isActive = hide.activeInHierarchy;
				go.SetActive(hide.activeInHierarchy);
			}
			// Returns once the camera is found, so the per-frame part starts on the next frame.
			if(cam == null && GameObject.Find("CameraController") != null)
			{
				cam = GameObject.Find("CameraController").GetComponent<GalaxyCamera>();
				
				return;
			}
		}
		
		if(cam == null)
		{
			return;
		}
		
		// Material parameters are pushed only when the zoom changes.
		if(savedZoom != cam.zoom && material !=  null && cam != null && go.activeInHierarchy)
		{
			
			material.SetFloat("atten", blendDistance.Evaluate(cam.zoom));//blend beetween scales
			material.SetFloat("_attenDst", sizeDistance.Evaluate(cam.zoom));//increase the size depending on the zoom
			
			savedZoom = cam.zoom;
		}
		
		// When the zoom shows neither star systems nor the galaxy, the renderer keeps its current
		// state.
		if (cam.IsZoomShowingStarSystems() && go.GetComponent<Renderer>().enabled) 
		{
			go.GetComponent<Renderer>().enabled = false;
		} 
		else if (cam.IsZoomShowingGalaxy() && !go.GetComponent<Renderer>().enabled) 
		{
			go.GetComponent<Renderer>().enabled = true;
		}

		// The dust object is not a child of this one, so its transform is copied every frame.
		var pos = transform.position;
		go.transform.position = pos;
		go.transform.rotation = transform.rotation;
		go.transform.localScale = transform.localScale;

		if(!noUpdate)
		{
			// Runs once, followed by noUpdate being set, which ends the setup checks.
			UpdateSizes();
			noUpdate = true;
		}
	}

	public void GenerateSpiralFromMesh (int size)
	{
		//We're going to extract all points from last mesh in octaves
		//Octaves must be pow 2 based
		size = 1;
		
		// size has been forced to 1 above, so the particle count is meshParticlesSize.
		var triangles = meshMolder.triangles;
		var meshVertices = meshMolder.vertices;
		
		var cont=0;
		var triPos=0;

		var len = meshParticlesSize*size*4;
		
		newVertices = new Vector3[len];
		newUV = new Vector2[len];
		newTriangles = new int[meshParticlesSize*size*6];//now its a quad instead of a triangle
		sizes = new Color[len];
		
		roll = swirl;
		sep = centerSeparation;

		//we use the particle size for optimization
		
	    for(; cont < meshParticlesSize*size; cont++)
		{
			//pick a random triangle to place the point in
			
			triPos = Random.Range(0, triangles.Length-4);
			
			// Snaps the random index to the start of a triangle: with 36 indices, 7 becomes 6 and
			// 8 becomes 9. The range 0..Length−5 never reaches the last triangle.
			if(triPos%3 != 0)
			{
				if(triPos%3 == 1)
				{
					triPos--;
				}
				else if(triPos%3 == 2)
				{
					if(triPos+1 < triangles.Length-4)
					{
						triPos++;
					}
					else 
					{
						triPos--;
					}
				}
			}	
		
			// Only logs; sampling continues with the index as it is.
			if(triPos%3 != 0)
			{
				Debug.LogError("Triangles out of bounds!");
			}
			
			Vector3 len2;
			
			var cP = meshVertices[triangles[triPos]];
			var pP = meshVertices[triangles[triPos+1]];
			var pPP = meshVertices[triangles[triPos+2]];
			
			// Each point is (a+b)/4 + c/2, always inside the triangle. For example, a (0,0,0), b
			// (2,0,0) and c (0,0,4) give (0.5,0,2). Randomness lies only in which triangle is
			// picked, so repeated picks stack on one point.
			var pM = (pP + cP) * 0.5f;
			
			var dir = (pPP + pM) * 0.5f;
			
			len2 = dir;
			
			int cont4 = 4 * cont;
			
			newVertices[cont4] = len2;
			newVertices[cont4 + 1] = len2;
			newVertices[cont4 + 2] = len2;
			newVertices[cont4 + 3] = len2;
			
			
			
			minNs = minNoiseRange;
			maxNs = maxNoiseRange;
			
			
			float sizemimax = sizeMinMax.Evaluate(cont/(float)(meshParticlesSize*size))*Mathf.Lerp(minSizeRange,maxSizeRange, sizeRandom.Evaluate(Random.Range(0.0f,1.0f)));
			float specialEffect = (Random.Range(0,1000)%2*0.5f);
			float specialEffecty = (Random.Range(0,1000)%2*0.5f);
			Color rgb = new Color(sizemimax, (float)(Random.Range(0.0f,1.0f)), specialEffect, specialEffecty);
			sizes[cont4 + 0] = rgb;
			sizes[cont4 + 1] = rgb;
			sizes[cont4 + 2] = rgb;
			sizes[cont4 + 3] = rgb;
			
			//UV MAP!
			newUV[cont4 + 0] = new Vector2() {x=0, y=0};
			newUV[cont4 + 1] = new Vector2() {x=1, y=0};
			newUV[cont4 + 2] = new Vector2() {x=1, y=1};
			newUV[cont4 + 3] = new Vector2() {x=0, y=1};
			
			var cont6 = 6*cont;
			
			newTriangles[cont6 + 0] = cont4 + 0;
			newTriangles[cont6 + 1] = cont4 + 1;
			newTriangles[cont6 + 2] = cont4 + 2;
			
			newTriangles[cont6 + 3] = cont4 + 0;
			newTriangles[cont6 + 4] = cont4 + 2;
			newTriangles[cont6 + 5] = cont4 + 3;
		}
		
		Mesh mesh = new Mesh();
		mesh.MarkDynamic();
		mesh.name = "Dust";
		mesh.vertices = newVertices;
		mesh.uv = newUV;
		mesh.colors = sizes;
		mesh.triangles = newTriangles;
		
		mesh.Optimize();
		// Parented to this object's parent, so the dust object sits beside this one.
		go = new GameObject("GalaxyDust" + DustGenerator.ToString());
		go.transform.parent = transform.parent;
		DustGenerator ++;
		var meshRendererTest = go.AddComponent<MeshRenderer>();
		var meshFilterTest = go.AddComponent<MeshFilter>();
		
		meshFilterTest.mesh = mesh;
		meshRendererTest.material = material;
		meshRendererTest.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
		meshRendererTest.receiveShadows = false;

		//variables needed
		minNs = minNoiseRange;
		maxNs = maxNoiseRange;
		svHeight = heightCtr;

		densityB.keys = density.keys;
	}
}
