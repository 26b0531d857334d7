/*
 * Publishes flare values to all shaders: a fixed _ScaleFlareBlend once at start, and each frame
 * _FlareBlend as a tenth of the XY-plane distance to the main camera.
 */
using UnityEngine;

public class FlareBehavior : MonoBehaviour
{

    public Camera cam;
    public float blendFactor;

    void Start()
    {
        Shader.SetGlobalFloat("_ScaleFlareBlend", blendFactor);
    }

    void Update()
    {
        Vector2 dist1 = new Vector2(Camera.main.transform.position.x, Camera.main.transform.position.y);
        Vector2 dist2 = new Vector2(transform.position.x, transform.position.y);
        // Z is ignored; a 50-unit distance in XY gives 5.
        Shader.SetGlobalFloat("_FlareBlend", Mathf.Abs(Vector2.Distance(dist1, dist2) * 0.1f));


    }
}
