/*
 * Builds a flat ribbon mesh through points added with SetPosition. Each consecutive pair of points
 * becomes a quad of four vertices pushed sideways by the width. Quad i gets no triangles when i
 * was recorded as unconnected. The point lists and the fixed-size vertex, UV and index arrays are
 * shared state that UpdateMeshData writes into the mesh after every change.
 */
using UnityEngine;
using System.Collections.Generic;

public class CustomLineRender : MonoBehaviour {
	
	public Material mat;
	public float widthStart = 1.0f;
	private float wStart = 1.0f;
	private List<int> uconnect;
	private List<Vector3> connect;
	private Vector3[] vertexes;
	private Vector2[] uvs;
	private int[] indexes;
	private Mesh mesh = null;
	private MeshRenderer mr;
	private MeshFilter mf;
	private int lineSz;
	/// <summary>
	/// Growth step of the buffers, in segments; each segment takes four vertices, four UVs and six
	/// indices.
	/// </summary>
	private const int kDefaultLines = 25;
	// Use this for initialization
	void Awake () {
		mf = transform.gameObject.AddComponent<MeshFilter>();
		mr = transform.gameObject.AddComponent<MeshRenderer>();
		mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
		mr.receiveShadows = false;
		Material m = new Material(Shader.Find("Moo/Empire Line"));
		m.CopyPropertiesFromMaterial(mat);
		mr.material = m;
        mesh = new Mesh();
        mesh.name = "CustomQuad";
        mesh.vertices = vertexes;
        mesh.uv = uvs;
        mesh.uv2 = uvs;
        mesh.uv2 = uvs;
        mesh.normals = vertexes;
        mesh.triangles = indexes;
        mf.mesh = mesh;	
		CreateDefault(kDefaultLines);
	}
	
	// Update is called once per frame
	void Update () {
		// Caching the width means the mesh is rebuilt only on frames where widthStart changed, for
		// example through SetWith.
		if(wStart != widthStart)
		{
		    wStart = widthStart;
		    UpdateMeshData();
		}
	}
	
	public void SetMaterial(Material m)
	{
	}

	public void SetColor(Color col)
	{
		if(mr.material)
		{		
			mr.material.SetColor("_TintColor", col);
		}
	}

	public void SetWith(float ws)
	{
		widthStart = ws;
	}

	public void Reset()
	{
		connect.Clear();
		uconnect.Clear();
		for(int i=0;i< indexes.Length;i++)
		{
			indexes[i] = 0;
		}
		for(int i=0;i< vertexes.Length;i++)
		{
			vertexes[i] = Vector3.zero;
		}		
		mesh.vertices = vertexes;
		mesh.triangles = indexes;
		mesh.uv2 = uvs;
		mesh.uv2 = uvs;
		mesh.normals = vertexes;
		mesh.uv = uvs;
		mesh.Optimize();
	}
	
	public void SetPosition(int idx, Vector3 pos, bool connected)
	{
		// Past capacity, the buffers are recreated 25 segments larger and the old point lists are
		// appended to the new ones, so earlier points survive.
		if(idx > lineSz)
		{
			List<int> oldUconnect = uconnect;
			List<Vector3> oldConnect = connect;
			CreateDefault(lineSz + kDefaultLines);
			uconnect.AddRange(oldUconnect);
			connect.AddRange(oldConnect);
		}
		
		connect.Add(pos);
		// Recording idx makes UpdateMeshData skip the triangles of the quad with that number.
		if(!connected)
		{
			uconnect.Add(idx);
		}
		UpdateMeshData();
	}

	private void CreateDefault(int size)
	{
		uconnect = new List<int>(size);
		connect = new List<Vector3>(size);
		Vector3[] v = new Vector3[4 * size];
		Vector2[] u = new Vector2[4 * size];
		int[] i = new int[6 * size];
		vertexes = v;
		uvs = u;
		indexes = i;
		lineSz = size;
	}
	
	private void UpdateMeshData()
	{
		int idx = 0;
		//Get pontos
		for(int i=0;i<connect.Count-1;i++)
		{
			Vector3 p = connect[i];
			Vector3 pn = connect[i+1];
			
			// The offset is perpendicular to world up and the segment; from (0,0,0) to (1,0,0)
			// with width 1, n is (0,0,-1).
			Vector3 n = Vector3.Cross(Vector3.up, pn - p).normalized;
			n *= wStart;
			
			Vector2 uv = Vector2.zero;
			if(idx%2 == 1)
				uv.y = 1;
			vertexes[idx] = p+n; uvs[idx] = uv;
			vertexes[idx+1] = p-n; uv.x = 1; uvs[idx+1] = uv;
			vertexes[idx+2] = pn+n; uv.x = 0; uv.y = 1; uvs[idx+2] = uv;
			vertexes[idx+3] = pn-n; uv.x = 1;  uvs[idx+3] = uv;
			idx += 4;
		}
		int nq = (idx/2)-1;
		int c=0;
		int t=0;
		for(int i=0;i< indexes.Length;i++)
		{
			indexes[i] = 0;
		}
		// Quad i uses vertices 4i to 4i+3 as two triangles; the loop stops once 6i passes the
		// index array.
		for(int i=0;i<nq;i++)
		{
			if(uconnect.Contains(i))
				continue;
			t = i*6;
			c = i*4;
			if(t >= indexes.Length)
				break;
			indexes[t] = c;
			indexes[t+1] = c+1;
			indexes[t+2] = c+2;
			indexes[t+3] = c+1;
			indexes[t+4] = c+2;
			indexes[t+5] = c+3;
		}
		mesh.vertices = vertexes;
		mesh.uv = uvs;
		mesh.uv2 = uvs;
		mesh.uv2 = uvs;
		mesh.normals = vertexes;
		mesh.triangles = indexes;
		mesh.Optimize();	
	}
}
