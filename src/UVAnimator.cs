/*
 * Scrolls the main texture by adding UVSpeed times elapsed seconds to an offset that starts at
 * UVOffset, and writes it to the material each frame.
 */
using UnityEngine;

public class UVAnimator : MonoBehaviour 
{

    public Vector2 UVSpeed = new Vector2();
    public Vector2 UVOffset = new Vector2();

    private Vector2 ActualOffset = new Vector2();
	
	// Use this for initialization
	void Start () 
    {

        ActualOffset = UVOffset;
	}
	
	// Update is called once per frame
	void Update () 
    {
        ActualOffset.x += Time.deltaTime * UVSpeed.x;
        ActualOffset.y += Time.deltaTime * UVSpeed.y;

        GetComponent<MeshRenderer>().material.SetTextureOffset("_MainTex", ActualOffset);
	
	}
}
