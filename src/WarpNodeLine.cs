/*
 * Draws a lane between two points as two stretched quads, one dotted and one solid, and crossfades
 * them with the camera zoom. Initialize orients and scales the quads and tiles their textures by
 * length. Update computes a zoom fraction and, only when it changes, sets the dotted tint alpha to
 * 1 minus the fraction and the solid tint alpha to the fraction, in red or blue.
 */
using UnityEngine;
using Backend;

public class WarpNodeLine : MonoBehaviour
{
	public MeshRenderer lineDotted;
	public MeshRenderer lineFull;
	public Color blueColorDotted;
	public Color blueColorFull;
	public Color redColorDotted;
	public Color redColorFull;

	public float lineThickness = 0.05f;
	public float repeatFactor = 3.8f;

	private bool isRedLane;

	private float lastAlpha = -1;
	
	public void Awake()
	{
		// Each line gets its own material copy, so per-lane tiling and tint do not touch other
		// users of the original material.
		lineDotted.sharedMaterial = new Material(lineDotted.material);
		lineFull.sharedMaterial = new Material(lineFull.material);
	}

	public void Initialize(Vector3 from, Vector3 to, bool isRedLane)
	{
		this.isRedLane = isRedLane;

		Quaternion look = Quaternion.LookRotation(to - from);
		transform.rotation = look;

		Vector3 diff = from - to;
		Vector3 dir = diff.normalized;
		float size = diff.magnitude;

		// Stretch line
		lineDotted.transform.parent.localScale = (size * Vector3.forward) + new Vector3(lineThickness * 1.2f, 1, 0);
		lineFull.transform.parent.localScale = (size * Vector3.forward) + new Vector3(lineThickness * 1.2f, 1, 0);
		// Moving by -dir * size / 2 equals (to - from) / 2, the midpoint, and is converted into
		// local space by the inverse rotation.
		lineDotted.transform.parent.localPosition = Quaternion.Inverse(transform.rotation) * (-dir * size / 2);
		lineFull.transform.parent.localPosition = Quaternion.Inverse(transform.rotation) * (-dir * size / 2);

		// Stop the line from shrinking when rotating (why is this not the default behaviour??)
		var bounds = lineDotted.GetComponent<MeshFilter>().mesh.bounds;
		// Setting the extents to the full size doubles the bounding box.
		bounds.extents = bounds.size;
		lineDotted.GetComponent<MeshFilter>().mesh.bounds = bounds;

		bounds = lineFull.GetComponent<MeshFilter>().mesh.bounds;
		bounds.extents = bounds.size;
		lineFull.GetComponent<MeshFilter>().mesh.bounds = bounds;

		// Tile texture
		lineDotted.sharedMaterial.SetTextureScale("_MainTex", new Vector2(1, repeatFactor * size));
		lineFull.sharedMaterial.SetTextureScale("_MainTex", new Vector2(1, repeatFactor * size));
	}

	public void Update()
	{
		GalaxyCamera galaxyCamera = GameStage.Ref.GetStage<StageGalaxyView>().galaxyCameraController;

		float altZoomDistanceRange = galaxyCamera.altZoomSystemDistanceFar / (galaxyCamera.altZoomGalaxyDistance - galaxyCamera.altZoomSystemDistanceNear);

		//  Percent value between 0,1 where a value of 1 means the Galaxy camera has reached the maximun zoom in distance for clasing and 0 represent being at ViewSystem camera zoom.
		float cameraAltPercent = Mathf.Clamp01(galaxyCamera.zoom / altZoomDistanceRange);

		// lastAlpha starts at -1, so the first Update always applies colours.
		if (cameraAltPercent == lastAlpha)
			return;
		lastAlpha = cameraAltPercent;

        Color _colorDotted = isRedLane ? redColorDotted : blueColorDotted;
        Color _colorFull = isRedLane ? redColorFull : blueColorFull;

        _colorDotted.a *= 1-cameraAltPercent;
        _colorFull.a *= cameraAltPercent;

        lineDotted.sharedMaterial.SetColor("_TintColor", _colorDotted);
        lineFull.sharedMaterial.SetColor("_TintColor", _colorFull);
	}
}
