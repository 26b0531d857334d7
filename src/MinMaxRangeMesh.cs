/*
 * Keeps a flat ring drawn on the XZ plane and rebuilds its mesh only when radius or thickness
 * change. It tints a per-object copy of its material while remembering the starting tint.
 */
using UnityEngine;

/// <summary>
/// Provide a handle to an instance of line object that is rendered in world space.
/// </summary>
public class MinMaxRangeMesh : MonoBehaviour
{
	public int sides           = 128;    // Number of sides of the mesh

	/// <summary>
	/// The tint read in Awake; SetColor does not change it, so callers can restore it.
	/// </summary>
	public Color OriginalColor {
		get {
			return color;
		}
	}

	public bool Visible
	{
		get {
			return render.enabled;
		}
	}

	MeshRenderer render;
	
	float radius;
	float thickness;
	Color color;

	public void Awake()
	{
		render = GetComponent<MeshRenderer>();
		render.sharedMaterial = new Material(render.material);
		color = render.sharedMaterial.GetColor("_TintColor");
	}

	public void SetColor(Color color) 
	{
		render.sharedMaterial.SetColor("_TintColor", color);
	}
	

	public void SetVisibility(bool visible)
	{
		render.enabled = visible;
	}

	public void Refresh(float radius, float thickness)
	{
		if (this.radius != radius || this.thickness != thickness)
		{
			this.radius = radius;
			this.thickness = thickness;
			// The ring's band runs from radius - thickness to radius + thickness, so thickness is
			// half its width.
			GetComponent<MeshFilter>().mesh = CreateRingMesh(radius, thickness, sides);
		}
	}

	Mesh CreateRingMesh( float radius, float thickness, int sides = 64)
	{
		float start   = 0F;
		float arc     = 360F;

		Mesh mesh = new Mesh();
		mesh.name = "MinMaxRangeMesh";

		int vertexCount = sides * 2;

		Vector3[] vertices = new Vector3[vertexCount];
		int[] indices = new int[vertexCount * 3];
		Vector2[] uv = new Vector2[vertexCount];
		
		
		float innerSize = radius - thickness;
		float outerSize = radius + thickness;
		

		// The sides points split 360 degrees into sides - 1 steps, starting half a step past -180.
		// The last point therefore lands a full turn after the first and closes the ring. With 128
		// sides the step is about 2.835 degrees.
		float offsetPerSide = arc / (sides - 1);
		float currentOffset = start - (arc / 2) + (offsetPerSide / 2);


		int vertexIndex = 0;
		for(int i = 0; i < sides; i++)
		{

			float r_cosForGrid = Mathf.Cos(currentOffset * Mathf.Deg2Rad);
			float r_sinForGrid = Mathf.Sin(currentOffset * Mathf.Deg2Rad);

			//vertices
			vertices[vertexIndex + 0] = new Vector3( innerSize * r_cosForGrid, 0f, innerSize * r_sinForGrid);
			vertices[vertexIndex + 1] = new Vector3( outerSize * r_cosForGrid, 0f, outerSize * r_sinForGrid);


			//uvs
			uv[vertexIndex + 0] = new Vector2((float)i / sides, 0);
			uv[vertexIndex + 1] = new Vector2((float)i / sides, 1);

			vertexIndex += 2;
			currentOffset += offsetPerSide;
		}


		vertexIndex = 0;
		// Each step between two neighbouring points makes two triangles joining their inner and
		// outer vertices.
		for(int i = 0; i < sides-1; i++)
		{
			int p0 = i*2 + 0;
			int p1 = (i+1)*2 + 0;
			
			indices[vertexIndex++] = p0 + 0;
			indices[vertexIndex++] = p1 + 0;
			indices[vertexIndex++] = p0 + 1;
			indices[vertexIndex++] = p0 + 1;
			indices[vertexIndex++] = p1 + 0;
			indices[vertexIndex++] = p1 + 1;

		}


		mesh.vertices = vertices;
		mesh.triangles = indices;
		mesh.uv = uv;

		mesh.RecalculateNormals();

		return mesh;
	}
	
}
