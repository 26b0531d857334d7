/*
 * Resizes a warp node's dot with camera zoom, from 0.5 at zoom 0 up to 1.0 once zoom reaches a
 * ratio of the camera's alt-zoom distances.
 */
using UnityEngine;

public class WarpNodeDot : MonoBehaviour
{
    public MeshRenderer A;
    private float dotNearScale = 0.5f;
    private float dotFarScale = 1.0f;

    void Awake()
    {

    }

    public void Initialize()
    {
        A.transform.parent.rotation = Quaternion.identity;
    }

    void Update()
    {
        GalaxyCamera camera = GameStage.Ref.GetStage<StageGalaxyView>().galaxyCameraController;
        float nearAltzoomDistance =  camera.altZoomSystemDistanceFar / (camera.altZoomGalaxyDistance - camera.altZoomSystemDistanceNear);
        // With a divisor of 2 and a zoom of 1, targetScale is 0.5 and the dot scale becomes 0.5 +
        // 0.5 × 0.5 = 0.75.
        float targetScale = Mathf.Clamp01(camera.zoom / nearAltzoomDistance);
        A.transform.localScale = Vector3.one * (dotNearScale + (dotFarScale - dotNearScale)*targetScale);
    }
}
