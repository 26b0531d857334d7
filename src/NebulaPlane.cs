/*
 * Builds one mesh of three quads, front, middle and far, sized and placed by the three *Sz
 * vectors, and each frame copies the nebula's Velocity into this renderer's material. Each layer's
 * rotation value goes into the y of its vertex normals, and the layers differ in the normals' x
 * and z, so the shader receives per-layer values through the normals. nebula must be assigned
 * before Update runs.
 */
using UnityEngine;



public class NebulaPlane : MonoBehaviour {
	
	public Nebula nebula;
	
	/// <summary>
	/// x and y are the quad's half-width and half-height; z is its depth.
	/// </summary>
	public Vector3 frontSz = new Vector3(1,1,-1);
	public float frontRotation = 1.0f;
	
	public Vector3 middleSz = new Vector3(1.5f,1.5f,0);
	public float middleRotation = 1.0f;
	
	public Vector3 farSz = new Vector3(2,2,1);
	public float farRotation = 1.0f;
	
	
	
	// Vertex data for quad mesh
	private Vector3[] newVertices;
	private Vector3[] newNormals;
	private Vector2[] newUV;
	private int    [] newTriangles;
	
	void Start () {
		
		newVertices = new Vector3[] {
			new Vector3(){x=-frontSz.x,y=-frontSz.y,z = frontSz.z},
			new Vector3(){x=-frontSz.x,y=frontSz.y,z = frontSz.z},
			new Vector3(){x=frontSz.x, y=frontSz.y,z = frontSz.z},
			new Vector3(){x=frontSz.x, y=-frontSz.y,z = frontSz.z},
			
			new Vector3(){x=-middleSz.x,y=-middleSz.y,z = middleSz.z},
			new Vector3(){x=-middleSz.x,y=middleSz.y,z = middleSz.z},
			new Vector3(){x=middleSz.x, y=middleSz.y,z = middleSz.z},
			new Vector3(){x=middleSz.x, y=-middleSz.y,z = middleSz.z},
			
			new Vector3(){x=-farSz.x,y=-farSz.y,z = farSz.z},
			new Vector3(){x=-farSz.x,y=farSz.y,z = farSz.z},
			new Vector3(){x=farSz.x, y=farSz.y,z = farSz.z},
			new Vector3(){x=farSz.x, y=-farSz.y,z = farSz.z},
        };
		
		float  x= 0.0f;

		// The normals carry layer data rather than unit directions: front (0, r, 0), middle (0, r,
		// 1), far (1, r, 0).
		newNormals = new Vector3[] {
			new Vector3(){x=0.0f,y=frontRotation,z = x },
			new Vector3(){x=0.0f,y=frontRotation,z = x },
			new Vector3(){x=0.0f, y=frontRotation,z = x },
			new Vector3(){x=0.0f, y=frontRotation,z = x },
				
			new Vector3(){x=0.0f,y=middleRotation,z = 1.0f},
			new Vector3(){x=0.0f,y=middleRotation,z = 1.0f},
			new Vector3(){x=0.0f, y=middleRotation,z = 1.0f},
			new Vector3(){x=0.0f, y=middleRotation,z = 1.0f},
			
			new Vector3(){x=1.0f,y=farRotation,z = x },
			new Vector3(){x=1.0f,y=farRotation,z = x },
			new Vector3(){x=1.0f, y=farRotation,z = x },
			new Vector3(){x=1.0f, y=farRotation,z = x },
        };
		
		// Each quad spans the full texture, with u rising along y and v rising along x.
		newUV = new Vector2[] {
			new Vector2(){x=0.0f, y=0.0f},
			new Vector2(){x=1.0f, y=0.0f},
			new Vector2(){x=1.0f, y=1.0f},
			new Vector2(){x=0.0f, y=1.0f},
			
			new Vector2(){x=0.0f, y=0.0f},
			new Vector2(){x=1.0f, y=0.0f},
			new Vector2(){x=1.0f, y=1.0f},
			new Vector2(){x=0.0f, y=1.0f},
			
			new Vector2(){x=0.0f, y=0.0f},
			new Vector2(){x=1.0f, y=0.0f},
			new Vector2(){x=1.0f, y=1.0f},
			new Vector2(){x=0.0f, y=1.0f},
			
        };

		// Far quad first, then middle, then front. Each quad is wound clockwise when seen from the
		// -z side, which Unity treats as front-facing.
		newTriangles = new int[] {
			8,9,10,		8,10,11, 
			4,5,6,		4,6,7, 
			0,1,2,		0,2,3};
		
		Mesh mesh = new Mesh();
		mesh.vertices = newVertices;
		mesh.normals = newNormals;
		mesh.uv = newUV;
		mesh.triangles = newTriangles;
		
		
		MeshFilter filter = GetComponent<MeshFilter>();
		filter.sharedMesh = mesh;
		mesh.RecalculateBounds();
		mesh.Optimize();

	}

	void Update () {
		// Keeps this plane's _Velocity in step with the nebula sphere mesh.
		GetComponent<Renderer>().material.SetFloat("_Velocity", nebula.Velocity);
	}
}
