/*
 * Sends a comet across the view in repeated passes. Each pass picks a random angle around the
 * camera container's forward axis and places the comet radio units back along that direction, dist
 * ahead and randomly up or down. Each frame it then moves by speed until it has travelled twice
 * radio, and the next pass begins. The comet's scale shrinks as the galaxy camera zooms.
 */
using UnityEngine;

public class Comet : MonoBehaviour {

	public GalaxyCamera gCam;
	public Transform camPos;
	public Vector2 blink = Vector2.one;
	public Vector2 startAndArc = Vector2.one;
	public float radioOffset = 100.0f;
	public float dist = 10.0f;
	public float radio = 100.0f;
	public float speed = 1.0f;
	private Vector3 oPos;
	private Vector3 direction;
	private Vector3 scale;
	private bool running = false;
	
	// Use this for initialization
	void Start () {
		scale = transform.localScale;
		camPos = GameObject.Find("MainCameraContainer").transform;
	}
	
	// Update is called once per frame
	void Update () {	
		
		if(camPos != null && gCam != null)
		{		
			if(!running)
			{
				float a = Random.Range(startAndArc.x, startAndArc.y);
				Quaternion q = Quaternion.AngleAxis(a, camPos.transform.forward);
				direction = q * camPos.transform.right;
				direction.Normalize(); 
				transform.rotation = q;			
				transform.position = camPos.transform.position - direction * radio + camPos.transform.forward * dist + camPos.transform.up * Random.Range(-radioOffset, radioOffset);
				oPos = transform.position;				
				running = true;
				transform.gameObject.GetComponent<Renderer>().material.SetFloat("_BlinkSpd", Random.Range(blink.x, blink.y));
			}
			else
			{
				transform.position = transform.position + direction * speed;
				if(Vector3.Distance(oPos, transform.position) >= radio * 2)
				{
					running = false;
				}
			}	
			// A zoom of 1 halves the starting scale and a zoom of 0 keeps it.
			transform.localScale = scale - scale * gCam.zoom * 0.5f; 
		}
	}
}
