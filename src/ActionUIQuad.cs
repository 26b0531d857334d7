/*
 * Slides and fades a screen quad sized from the screen width; the C key or SetVisible sets the
 * target visibility, and Get returns the most recently awakened instance.
 */
using UnityEngine;

public class ActionUIQuad : MonoBehaviour {
	static ActionUIQuad		self;

	private Material material;
	public float Size = 0.3f;
	public float MarginX = 0.05f;
	public float MarginY = 0.05f;



	float TargetVisible = 1.0f;
	float Visible = 1.0f;

	void Awake()
	{
		self = this;
	}

	public void SetVisible(float visible)
	{
		TargetVisible = visible;
	}

	public static ActionUIQuad Get()
	{
		return self;
	}

	// Use this for initialization
	void Start () {
		// Huge mesh bounds keep the quad from being frustum-culled as it moves.
		gameObject.GetComponentInChildren<MeshFilter>().mesh.bounds = new Bounds(Vector3.zero, Vector3.one * 9999f);
		material  = gameObject.GetComponentInChildren<MeshFilter>().GetComponent<Renderer>().material;
		gameObject.GetComponent<Renderer>().enabled = true;
	}
	
	// Update is called once per frame
	void Update () {
		if(Input.GetKeyDown(KeyCode.C))
		{
			// Any target other than exactly 1, such as SetVisible(0.5), toggles to 1.
			if(TargetVisible == 1.0f)
			{
				TargetVisible = 0.0f;
			}
			else
			{
				TargetVisible = 1.0f;
			}
		}

		// Closes deltaTime·10 of the gap per frame, about 17% at 60 fps.
		Utils_Tactical.Damp(ref Visible, TargetVisible, Time.deltaTime*10);

		material.SetFloat("_Alpha", Visible);

		float UnitSize = Screen.width*Size;

		float X = Screen.width*MarginX;
		float Y = Screen.width*MarginY;

		// At Visible 0 the quad shifts left by its full width.
		float OffsetX = X + (1.0f - Visible) * -UnitSize;
		float OffsetY = Y;

		transform.position = new Vector3(UnitSize/2.0f + OffsetX, -UnitSize /2.0f  - OffsetY, 0);
		transform.localScale = new Vector3(UnitSize, UnitSize, 1.0f);
	}


	public void Show(bool bShow)
	{
		gameObject.GetComponent<Renderer>().enabled = bShow;
	}
}
