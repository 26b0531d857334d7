using UnityEngine;

/// <summary>
/// Builds a fan mesh: vertex 0 is the centre and vertices 1 to SideCount lie on spokes whose length
/// follows SideValues.
/// </summary>
public class GeometryDrawer : MonoBehaviour {
	public float GeometryRotation = 0;
	public float GeometryScale = 2;
	public bool AutoCalculateRotation = true;
	public int SideCount = 8;
	
	public float StartOffset = 0.2f;
	
	protected float SeparationAngle = 0;
	protected float[] SideValues;
	protected Mesh GeometryMesh;
	protected Vector3 FirstVectorDir = Vector3.up; //Dir Init Vector
	 
	protected Vector3[] Vertices;
	protected int[] Triangles;
	 
	protected MeshCollider meshCollider;
	
	public virtual void Awake()
	{
		// Eight values are hardcoded, so SideCount above 8 would index past the end.
		SideValues = new float[]{1,1,1,1,1,1,1,1};
		SetInitValues(SideValues);
	}
	
	public void SetInitValues(float[] InitValues)
	{
		SideValues = InitValues;
		CreateGeometry ();
	}
	
	//gets a SepAng,GeomRot,GeomScale,SideCount,StartOffset
	public void CreateGeometry()
	{
		UpdateRotation();
		meshCollider = this.GetComponent<MeshCollider>();
		//Set Geom mesh to referenced filter for further updates
		this.GetComponent<MeshFilter>().mesh = GeometryMesh = new Mesh();
		GeometryMesh.Clear();
		//Vertices and Triangles creating with a defined geometry and sides number
		Vertices = new Vector3[SideCount+1];
		Triangles = new int[SideCount*3];
		int currT = 1;
		//Each vertex gets a position and a triangle is described for it
		for(int i=1; i < Vertices.Length; ++i)
		{
			Vertices[i] = FormWantedVector(i-1,SideValues[i-1]);
			// Each triangle is (0, i, i+1); Triangles[currT-1] stays 0 by default, so the centre
			// is never written explicitly.
			Triangles[currT] = i;
			Triangles[currT +1] = i+1;
			currT +=3;			
		}
		//Last index triangle is set manually
		Triangles[Triangles.Length-1] = 1;
		//Final set to mesh
		GeometryMesh.vertices = Vertices;
		GeometryMesh.triangles = Triangles;	
		
		//Colidre
		meshCollider.sharedMesh = null;
		meshCollider.sharedMesh = GetComponent<MeshFilter>().sharedMesh;
	}
	
	protected Vector3 FormWantedVector(int vertexIndex,float sideVal){
		//we need a rotation to know where to put the vertex
		Quaternion WantedRotation = Quaternion.Euler(0,0,SeparationAngle*(vertexIndex) + GeometryRotation);
		//now we calc in which distance the vertex is appointed
		float sizeWanted = GeometryScale * (StartOffset + (sideVal*(1-StartOffset)));
		 
		return WantedRotation * FirstVectorDir * sizeWanted;
	}
	
	public void UpdateRotation(){
		// Negative spacing lays the spokes clockwise; auto rotation turns them by half a step so
		// no spoke sits straight up.
		SeparationAngle = -360f/SideCount;
		if(AutoCalculateRotation) GeometryRotation =  SeparationAngle/2;
	}
	
	 
	public float[] GetValues(){
		return SideValues;
	}
	 
	public Vector3[] GetVertices(){
		return Vertices;
	}
	
	public Vector3 GetVertexScreenPos(Camera camUsing,int sideIndex){
		// Adds the position only, so this assumes the transform is neither rotated nor scaled.
		return camUsing.WorldToScreenPoint(Vertices[sideIndex] + transform.position);
	}
}
