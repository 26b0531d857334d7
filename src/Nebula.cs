/*
 * Builds one mesh of 50 randomly sized, randomly offset UV spheres, each with its own vertex
 * colour, and each frame passes the light direction, the camera's y position and Velocity to the
 * renderer's material. Start fills the vertex, normal, colour and UV arrays sphere by sphere, adds
 * that sphere's triangles as it goes, and assigns everything to the mesh at the end. Update reads
 * l and cam without null checks, so both must be assigned.
 */
using UnityEngine;

using System;


/// <summary>
/// Start and Update also run in the editor, so the mesh is rebuilt outside Play mode too.
/// </summary>
[ExecuteInEditMode]
public class Nebula : MonoBehaviour {
	
	public Light l;
	public Camera cam;
	public float Velocity = 1.0f;
	

	void Start () {

		// Reuses an existing filter and shared mesh, so a repeated Start overwrites one mesh
		// instead of creating more.
		MeshFilter filter = gameObject.GetComponent<MeshFilter>();		if( filter == null ) { filter = gameObject.AddComponent<MeshFilter>(); }

		Mesh mesh = filter.sharedMesh;			if( mesh == null ) { mesh = new Mesh(); filter.sharedMesh = mesh; }

		// Clearing drops the old triangles, so the new vertex arrays are not checked against stale
		// indices.
		mesh.Clear();
		
		int colNum = 50;
		float size = 1;
		int numOfSegs = 24;
		int numOfStrips = 24;
		float noiseScale = 0.0f;
		
		// One sphere is a top pole, 24 rings of 25 vertices and a bottom pole: 25*24+2 = 602
		// vertices, or 30100 for 50 spheres.
		int vertsOfOneStripe = (numOfSegs+1)*numOfStrips+2;
		Vector3[] cube1 = new Vector3[vertsOfOneStripe * colNum];
		float piDiv = Mathf.PI;
		float PI2 = piDiv*2;

		Vector3[] normals = new Vector3[cube1.Length];
		Color[] colors = new Color[cube1.Length];
		Vector2[] uv = new Vector2[cube1.Length];	  
	  
		// Build vertices and UVs
		int curveLength = cube1.Length;
		int polysLength = curveLength*2;		
		
		int indexLength = polysLength*3;
		int[] polys = new int[indexLength];
		
		int indexPolys = 0;
		
		int i = 0;
		int xxx= 0;
		for ( i = 0; i < colNum ; i++) {
			// xxx stays 0 up to i = 25 and then counts up, so x = i - 2*xxx rises 0..25 and falls
			// back: i = 26 gives 24, and i = 49 gives 1.
			xxx+= i > colNum >> 1 ? 1 : 0;		
			Vector3 thisColor = Vector3.zero;
			int x = i-xxx*2;	
			float x1 = colNum*0.1f - i*0.1f;
			// size = 0.04*i, from 0 at i = 0 to 1.96 at i = 49. The radius size + R*(1 - size)
			// equals R at size 0 and exactly 1 at size 1 (i = 25).
			size = (colNum*0.1f-x1)*0.4f;
			float RandomSize = UnityEngine.Random.Range(0.0f,0.5f);
			
			cube1[0+i*vertsOfOneStripe] = Vector3.up * (size + (RandomSize - size * RandomSize));
			//Make one stripe
			for (int j = 0 ; j < numOfStrips; j++) {
				// Polar angles π/25 through 24π/25, so no ring lands on a pole.
				float stripStep = (piDiv*(j+1))/(numOfStrips + 1);
				float trigValue1 = Mathf.Sin(stripStep);
				float trigValue2 = Mathf.Cos(stripStep);
				// Make one segment
				for (int k = 0 ; k <= numOfSegs ; k++) {
					//We want to have 0 and 24 for k at the same place :)
					float segmentStep = (PI2*(k == numOfSegs ? 0 : k))/numOfSegs;
					float segtrigValue1 = Mathf.Sin(segmentStep);
					float segtrigValue2 = Mathf.Cos(segmentStep);
					Vector3 noise = new Vector3(UnityEngine.Random.Range(-1.0f,1.0f), UnityEngine.Random.Range(-1.0f,1.0f), UnityEngine.Random.Range(-1.0f,1.0f));
					// Ring point (sinθ cosφ, cosθ, sinθ sinφ) scaled by the radius. With
					// noiseScale at 0 the random noise adds nothing.
					cube1[k+j*(numOfSegs+1)+1+i*vertsOfOneStripe] = (new Vector3(trigValue1*segtrigValue2, trigValue2, trigValue1*segtrigValue1) +  noise*noiseScale)  * (size + (RandomSize - size * RandomSize))	;
				}
			}
			cube1[i*vertsOfOneStripe + vertsOfOneStripe-1] = Vector3.up * -(size + (RandomSize - size * RandomSize));
			for(int l=0;l<vertsOfOneStripe;l++) {
				// Normals are taken before the offset is added below, so they stay as outward
				// directions from the sphere's own centre.
				normals[l+i*vertsOfOneStripe] = cube1[l+i*vertsOfOneStripe].normalized;
			}
			
			// Adding x*π flips the signs of cos and sin for odd x, so neighbouring spheres land on
			// opposite sides of the axis.
			thisColor.x = x1*UnityEngine.Random.Range(0.6f,1.0f)*Mathf.Cos( x1 + x * 3.1415927f ) +	UnityEngine.Random.Range(-0.5f,0.5f) * size;
			thisColor.y = x1*UnityEngine.Random.Range(0.6f,1.0f)*Mathf.Sin( x1 + x * 3.1415927f ) +	UnityEngine.Random.Range(-0.5f,0.5f) * size;
			thisColor.z = x1 / 5  + UnityEngine.Random.Range(-1.0f,1.0f);	
			
			Color thisColor2 = new Color(thisColor.x, thisColor.y,thisColor.z);
			
			for(int l=0;l<vertsOfOneStripe;l++) {
				int index_colors = l+i*vertsOfOneStripe;
				colors[index_colors] = thisColor2;
				// The same vector serves as this sphere's colour and as its position offset.
				cube1[index_colors] = cube1[index_colors] + thisColor;
			}
			
			uv[0+i*vertsOfOneStripe] = Vector2.up;
			uv[i*vertsOfOneStripe + vertsOfOneStripe-1] = Vector2.zero;
			for (int j = 0; j < numOfStrips; j++) {
				for (int k=0 ; k <= numOfSegs; k++) {
					int index_Uv = k+j*(numOfSegs+1)+1+i*vertsOfOneStripe;
					uv[index_Uv] = new Vector2((float)k / numOfSegs, 1f - (float)(j+1)/(numOfStrips+1));
					// Every ring UV is shifted by (cos x1, sin x1); the poles keep (0,1) and
					// (0,0).
					uv[index_Uv].x =	uv[index_Uv].x + Mathf.Cos(x1);  
					uv[index_Uv].y =	uv[index_Uv].y + Mathf.Sin(x1); 
				}
			}		
			for(int segmentIndex= 0;segmentIndex < numOfSegs;segmentIndex++) {
				// Top cap: a fan from the top pole to the first ring.
				polys[indexPolys++] = segmentIndex + 2+i*vertsOfOneStripe;
				polys[indexPolys++] = segmentIndex + 1+i*vertsOfOneStripe;
				polys[indexPolys++] = 0+i*vertsOfOneStripe;
			}
			
			for (int j = 0; j < numOfStrips-1; j++) {
				for (int k=0 ; k < numOfSegs; k++) {
					
					// Each quad between ring j and ring j+1 is split into two triangles.
					int index_Polyn = k+j*(numOfSegs+1)+1+i*vertsOfOneStripe;
					int index_Polyn1 = index_Polyn + (numOfSegs+1);
					
					polys[indexPolys++] = index_Polyn;
					polys[indexPolys++] = index_Polyn+1;
					polys[indexPolys++] = index_Polyn1+1;
					
					polys[indexPolys++] = index_Polyn;
					polys[indexPolys++] = index_Polyn1+1;
					polys[indexPolys++] = index_Polyn1;
				}
			}
			
			for (int j = 0; j < numOfSegs; j++) {
				// Bottom cap: a fan from the bottom pole over the last ring, walking backward (j =
				// 0 gives 601, 599, 600 within the sphere).
				polys[indexPolys++] = vertsOfOneStripe-1+i*vertsOfOneStripe;
				polys[indexPolys++] = vertsOfOneStripe - (j+2)-1+i*vertsOfOneStripe;
				polys[indexPolys++] = vertsOfOneStripe - (j+1)-1+i*vertsOfOneStripe;
			}
		}
		
		
		mesh.vertices = cube1;
		mesh.normals = normals;
		mesh.colors = colors;
		mesh.uv = uv;
		// Triangles are set last so their indices are validated against the vertex array that is
		// already assigned.
		mesh.triangles = polys;
	}

	void Update () {
		// The normal direction is negated, and the camera's y position is sent as camZ.
		GetComponent<Renderer>().material.SetVector("lightDir", - l.transform.forward);
		GetComponent<Renderer>().material.SetFloat("camZ", cam.transform.position.y );
		GetComponent<Renderer>().material.SetFloat("_Velocity", Velocity);
	}
}
