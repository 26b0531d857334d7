/*
 * Draws a flat orbit ring around a body and fades its tint with the galaxy camera's zoom. Awake
 * must run before Initialize, because Initialize uses the renderer and material that Awake sets
 * up. Initialize builds the ring mesh from CreateRingMesh and leaves the object inactive. Update
 * then hides the ring when the camera shows the whole galaxy or SetVisibility turned it off, and
 * otherwise sets its alpha from the zoom.
 */
using UnityEngine;

public class OutterOrbit : MonoBehaviour
{
    public float repeatFactor = 40;
    public float thickness = 0.05f;
    public int sides = 128;
    public float radiusAdd = 0f;
    MeshRenderer render;
    Color color;
    public float nearAlpha = 0.1f;
    public float farAlpha = 0.2f;
    bool visible = true;

    GalaxyCamera cam;

    #region Monobehaviour

    public void Awake()
    {
        cam = GameStage.Ref.GetStage<StageGalaxyView>().galaxyCameraController;
        render = GetComponent<MeshRenderer>();
        // Gives this renderer its own material, so the tint changes in Update affect only this
        // ring.
        render.sharedMaterial = new Material(render.material);
    }

    public void Initialize(float radius)
    {
        GetComponent<MeshFilter>().mesh = CreateRingMesh(radius + radiusAdd, thickness, sides);
        // The texture repeats in proportion to the radius; for example, radius 2 with the default
        // factor 40 repeats it 80 times around the ring.
        render.material.SetTextureScale("_MainTex", new Vector2(repeatFactor * radius, 1));
        color = render.sharedMaterial.GetColor("_TintColor");
        // The ring starts inactive and has to be activated elsewhere.
        gameObject.SetActive(false);
    }

    public void SetVisibility(bool visible)
    {
        this.visible = visible;
    }

    public void Update()
    {
        if (cam.IsZoomShowingGalaxy() || !visible)
        {
            render.enabled = false;
            return;
        }

        render.enabled = true;

        float maxProportion = cam.altZoomSystemDistanceFar / (cam.altZoomGalaxyDistance - cam.altZoomSystemDistanceNear);
        // p runs from 0 at zoom 0 to 1 at maxProportion and is clamped beyond it.
        float p = Mathf.Clamp01(cam.zoom / maxProportion);

        // Alpha moves linearly from nearAlpha to farAlpha; with the defaults, p = 0.5 gives 0.15.
        color.a = nearAlpha + (farAlpha - nearAlpha) * p;
        render.sharedMaterial.SetColor("_TintColor", color);
    }

    #endregion

    /// <summary>
    /// Builds a band in the XZ plane with an inner and an outer vertex per step. thickness is the
    /// half-width, so the band spans radius ± thickness. sides must be at least 2, since it divides
    /// the arc.
    /// </summary>
    public Mesh CreateRingMesh(float radius, float thickness, int sides = 64)
    {
        var startAngle = 0.0f;
        var arc = 360.0f;

        var mesh = new Mesh();
        mesh.name = "OrbitRing";

        var nVertices = sides * 2;
        var vertices = new Vector3[nVertices];
        var tris = new int[(nVertices) * 3];
        var uvs = new Vector2[nVertices];

        var internalRadius = radius - thickness;
        var externalRadius = radius + thickness;

        // Despite the names, these are degrees. Steps of 360 / (sides - 1) put the last vertex
        // pair at the same angle as the first, which closes the ring.
        var deltaAngleRad = arc / (sides - 1);
        var elAngleRad = startAngle - arc / 2.0f + deltaAngleRad / 2.0f;

        var nVertex = 0;
        for (var i = 0; i < sides; i++)
        {
            var cos = Mathf.Cos(elAngleRad * Mathf.Deg2Rad);
            var sin = Mathf.Sin(elAngleRad * Mathf.Deg2Rad);

            vertices[nVertex] = new Vector3(internalRadius * cos, 0, internalRadius * sin);
            vertices[nVertex + 1] = new Vector3(externalRadius * cos, 0, externalRadius * sin);

            // u runs from 0 to (sides - 1) / sides, so it never reaches 1.
            uvs[nVertex] = new Vector2((float)i / sides, 0);
            uvs[nVertex + 1] = new Vector2((float)i / sides, 1);

            nVertex += 2;
            elAngleRad += deltaAngleRad;
        }

        nVertex = 0;
        for (var i = 0; i < (sides - 1); i++)
        {
            var d0 = i * 2;
            var d1 = (i + 1) * 2;

            // Each step adds two triangles joining pair i to pair i + 1.
            tris[nVertex++] = d0;
            tris[nVertex++] = d1;
            tris[nVertex++] = d0 + 1;
            tris[nVertex++] = d0 + 1;
            tris[nVertex++] = d1;
            tris[nVertex++] = d1 + 1;
        }
       
        mesh.vertices = vertices;
        mesh.triangles = tris;
        mesh.uv = uvs;
        mesh.RecalculateNormals();

        return mesh;
    }
}
