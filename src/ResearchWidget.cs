 using UnityEngine;

/// <summary>
/// Logic of the Inner part of the research widget.
/// </summary>
public class ResearchWidget : GeometryDrawer {
	
	private Camera camUsing;
	
	//in order to it works we need to be just over a vertex.
	private int overVertexIndex = 1;
	private bool dragginVertex;
	 
	public bool LockedToAdd = false;
	 
	public GameObject unSelectionPrefab;
	/// <summary>
	/// One marker per side; its length has to match SideCount for the Update loop.
	/// </summary>
	private GameObject[] unSelections = new GameObject[8];
	
	public override void Awake()
	{
		//Spawn childs selections
		for(int i =0;i<unSelections.Length;++i){
			unSelections[i] = GameObject.Instantiate(unSelectionPrefab);
			unSelections[i].name = "unselection 0"+(i+1);
			unSelections[i].transform.parent = this.transform;
		}
		
		// Eight sides of 0.125 sum to 1.
		SideValues = new float[]{0.125f,0.125f,0.125f,0.125f,0.125f,0.125f,0.125f,0.125f};
		
		SetInitValues(SideValues);
	}
	
	public void Update(){
		//Updates sub selevtions position
		for(int i = 0; i < unSelections.Length;++i) unSelections[i].transform.position = Vertices[i+1]+gameObject.transform.position;
		
		//Is someone dragging?
		if(dragginVertex) ProcessDrag();
		else ProcessOver();
		
	}
	
	//Get the closer vertex to our position
	private void ProcessOver()
	{
		//Vertex postion
		float vertexOverInput = 9999;
		//Initial raycast ray
		Ray ray = camUsing.ScreenPointToRay (GameInput.Get().GetInputPosition());
		RaycastHit hit;
		if(Physics.Raycast(ray,out hit,20f,1<<LayerMask.NameToLayer("researchagonOuter")))
		{
			//For each vertices
			for(int i = 1; i < Vertices.Length;++i)
			{
				//the hit is relocalized to the widget space
				Vector3 hitLocBack = hit.point - transform.position;
				//then compared if the actual index is closer than the last one
				float dist = Vector3.Distance(hitLocBack, Vertices[i]);
				if( dist < vertexOverInput)
				{
					overVertexIndex = i;
					vertexOverInput = dist;
				}
			}
			
			//click detection to apply drag
			if(Input.GetMouseButtonDown(0))
			{
				dragginVertex = true;
			}
		}
		else
		{
			//no input over widget
		}
	}
	
	//Applies changes to mesh
	private void ProcessDrag()
	{
		//Initial raycast ray
		Ray ray = camUsing.ScreenPointToRay (	GameInput.Get().GetInputPosition());
		RaycastHit hit;
		if(Physics.Raycast(ray,out hit,20f,1<<LayerMask.NameToLayer("researchagonOuter")))
		{
			 
			//Get the vector where the vertex will be stored over this axis
			Vector3 vectorBase = FormWantedVector(overVertexIndex-1,2);
			
			//Get the vector of the hit in relation to our widget position
			Vector3 hitLocBack = hit.point - transform.position;
			
			//project it down to our axis
			Vector3 projectedOnAxis = Vector3.Project(hitLocBack,vectorBase);
			
			//get the dot product between widget position and projected axis
			float f = Vector3.Dot(hitLocBack.normalized,vectorBase.normalized);
			//get the angle with the arccosine
			float ang = Mathf.Acos(f) * Mathf.Rad2Deg;
			
			//project smallness is the result of our manipulation with axis
			float projectedSmallness = projectedOnAxis.magnitude;
			
			//if the angle is not wierd we continue
			if(ang < 90)
			{
				//we clamp that cursersmall,it can't be out of desired area
				projectedSmallness = Mathf.Clamp(projectedSmallness,StartOffset*GeometryScale,GeometryScale);
				//proces a normalized value from 0 to 1 of the vertex as a percent
				//knowing the scale and the startoffset
				//scale - start = total
				float total = 1-StartOffset;
				//value / scale = percentOfScale
				float percentOfScale = projectedSmallness / GeometryScale;
				//(percentOfScale - StartOffset) / total = normalizedPosition
				float normalizedPosition = (percentOfScale-StartOffset)/total;
				
				// While locked, a side may only shrink, which stops the total growing past the
				// cap.
				if(!LockedToAdd || !(SideValues[overVertexIndex-1] < normalizedPosition))
				{
					//store vertex and values
					Vertices[overVertexIndex] = FormWantedVector(overVertexIndex-1,normalizedPosition);
					SideValues[overVertexIndex-1] = normalizedPosition;
				}
			}
		}
		//final to mesh
		GeometryMesh.vertices = Vertices;
 
		//End drag
		if(Input.GetMouseButtonUp(0))
		{
			dragginVertex = false;
		}
	}
	
	
	public void SetCameraUsing(Camera cam){
		camUsing = cam;
	}
	
	/// <summary>
	/// index is a side index from 0; Vertices is offset by one for the centre.
	/// </summary>
	public void SetSideValue(int index, float val)
	{
		Vertices [index+1]		= FormWantedVector(index,val);
		SideValues[index] 		= val;
		GeometryMesh.vertices 	= Vertices;
	}
	
	/// <summary>
	/// Only the vertices are updated; SideValues is expected to be the same array already changed
	/// in place by the caller.
	/// </summary>
	public void SetSideValues(float[] val)
	{
		for(int i = 1; i < Vertices.Length; ++i)
		{
			Vertices[i]= FormWantedVector(i-1,val[i-1]);
		}
		GeometryMesh.vertices = Vertices;
	}
	
	public float CalculateSidesAccums()
	{
		float[] vals 	= GetValues();
		float fullVal 	= 0;
		for(int i =0;i<vals.Length;++i) fullVal += vals[i];
		
		return fullVal;
	}
	
	public void _asd(object o)
	{
		Debug.Log(o + "\n");
	}
}
