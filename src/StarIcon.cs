/*
 * Renders one star of the galaxy map and the objects orbiting it. Setting StarData names the
 * GameObject and caches the star's largest orbit radius. Each Update fades the empire ring's tint
 * from the camera zoom. While isCameraFocused is set, Update also counter-scales the star effect,
 * planets and warp gates against this object's scale. SetEmpireRing and ClearEmpireRing fill and
 * reset arc slots on the ring material, and CalculateWarpgateAngle caches the smallest angular gap
 * between the star's warp gates.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Backend.Core;

public class StarIcon : MonoBehaviour
{
    public GalaxyTargeteable targeteable;

    public PlanetInfo[] planets;
    public GameObject[] warpGates;

    public GameObject star; // FX star object

    public GameObject empireRing;
    private Renderer empireRingRender;
    private Color ringColor;

    public GameObject blockMarker;

    public Color planetLockAmbient = Color.black;

    private GalaxyCamera cameraController;
    private float initialScale;
    private bool scaleStored = false;

    public Texture inRangeIcon;
    public Texture treasureIcon;
    public TextMesh name3D;
    public Texture nameFontTexture;
    public bool showInRangeIcon = false;
    public float baseNameAngle = -0.146f;
    public float angleCorrection = 0.003f;
    private bool isCameraFocused = false;
    public float lightRange = 10f;
    public float minArcLength = -1f;
    private ID<Backend.Galaxy.Star> starData;
    private float biggerOrbitRadius;

    public float GetBiggerOrbitRadius() { return biggerOrbitRadius; }

    /// <summary>
    /// Assign this before calling GetBiggerOrbitRadius; until then the cached radius is 0.
    /// </summary>
    public ID<Backend.Galaxy.Star> StarData { 
        get { 
            return starData;
        } 
        set { 
            this.starData = value;
			this.name = starData.obj.Name;
            this.biggerOrbitRadius = starData.obj.GetBiggerOrbitRadius();
		}     
	}

    public BlockMarker GetBlockMarker() { return star.GetComponent<BlockMarker>(); }

    void Start()
    {
        cameraController = GameStage.Ref.GetStage<StageGalaxyView>().galaxyCameraController;
        empireRingRender = empireRing.GetComponent<Renderer>();
        ringColor = new Color(1f, 1f, 1f, cameraController.zoom);
    }

    void Update()
    {
        if (isCameraFocused)
        {
            // The star's scale is captured only once, on the first focused frame, so later frames
            // divide the original size and not an already compensated one. For example, a star at
            // scale 2 under this object at scale 4 becomes 0.5, which keeps its world size at 2.
            if (!scaleStored)
            {
                this.initialScale = star.transform.localScale.x;
                scaleStored = true;
            }

            star.transform.localScale = new Vector3(initialScale / transform.localScale.x, initialScale / transform.localScale.y, initialScale / transform.localScale.z);
            foreach (PlanetInfo planet in this.planets)
            {
                if (planet != null)
                {
                    // Asteroid fields keep their scale; the parent's x scale is passed to their
                    // material instead.
                    AsteroidField af = planet.GetComponent<AsteroidField>();
                    if (af == null)
                    {
                        planet.transform.localScale = new Vector3(1 / transform.localScale.x, 1 / transform.localScale.y, 1 / transform.localScale.z);
                    }
                    else
                    {
                        af.meshRenderer.material.SetFloat("_RadioCtr", transform.localScale.x);
                    }
                }
            }

            foreach (GameObject gate in this.warpGates)
            {
                if (gate != null) { gate.transform.localScale = new Vector3(1 / transform.localScale.x, 1 / transform.localScale.y, 1 / transform.localScale.z); }
            }

            
            Light[] lights = GetComponentsInChildren<Light>();
            foreach (Light light in lights)
            { 
                if (light.gameObject.name == "SunLIGHT")
                {
                    light.range = this.lightRange * transform.localScale.x;
                }
            }
            

        }

        if (cameraController != null)
        {
            float f = 0.4636f;
            // Zoom at or below 0.4636 gives alpha 0 and zoom 1 gives 1. Zoom 0.7318 gives (0.7318
            // - 0.4636) / 0.5364 = 0.5.
            ringColor.a = Mathf.Max(cameraController.zoom - f, 0) / (1 - f);
            empireRingRender.material.SetColor("_TintColor", ringColor);
        }
    }

    /// <summary>
    /// Index 0 writes _ArcA and index 2 writes _ArcC, with the colour in xyz and the angle in w.
    /// _ArcSize is a single value, so each call sets the size for every slot.
    /// </summary>
    public void SetEmpireRing(int index, Color color, float angle, float arcSize)
    {
        Material mat = empireRing.GetComponent<Renderer>().material;

        mat.SetFloat("_ArcSize", arcSize * 0.5f);

        string param = "_Arc" + (char)('A' + index);
        mat.SetVector(param, new Vector4(color.r, color.g, color.b, angle));
    }

    public void ClearEmpireRing()
    {
        empireRingArcIndex = 0;
        Material mat = empireRing.GetComponent<Renderer>().material;

        mat.SetFloat("_ArcSize", 0);
        mat.SetFloat("_Full", 0);

        for (int i = 0; i < 8; ++i)
        {
            string param = "_Arc" + (char)('A' + i);
            mat.SetVector(param, Vector4.zero);
        }
    }

    public int empireRingArcIndex = 0;

    public float CalculateWarpgateAngle()
    {
        // A value of -1 means no gap is cached yet; any other value is returned at once.
        if (minArcLength != -1)
            return minArcLength;

        var starView = GameStage.Ref.GetStage<StageGalaxyView>();
        List<float> angles = new List<float>();

        foreach (Backend.Galaxy.Warpgate warpgate in StarData.obj.GetWarpgates())
        {
            if (!starView.warpGates.ContainsKey(warpgate.ID))
                continue;

            WarpGateVisual gateVis = starView.warpGates[warpgate.ID];

            Vector3 targetPos = this.gameObject.transform.position - gateVis.gameObject.transform.position;
            // The angle is in radians, from the vector that points from the gate to the star, with
            // x negated.
            float angle = Mathf.Atan2(targetPos.z, -targetPos.x);

            angles.Add(angle);
        }

        angles.Sort((float a, float b) => { if (a < b) return -1; else if (a > b) return 1; return 0; });

        // With zero or one gate, PI/2 is returned without caching, so the next call measures
        // again.
        if (angles.Count < 2)
            return Mathf.PI * 0.5f;

        float minDelta = float.MaxValue;

        for (int i = 0; i < angles.Count - 1; ++i)
        {
            // Neighbouring angles after sorting are compared here; the gap between the last
            // and first angle is checked after the loop. Mathf.DeltaAngle works in degrees, while
            // Atan2 yields radians.
            float delta = Mathf.DeltaAngle(angles[i], angles[i + 1]);

            if (delta < minDelta)
                minDelta = delta;
        }

        // This is the gap across the wrap point. For sorted angles -3 and 3 it is -3 + 2π - 3 ≈
        // 0.283.
        float wrapDelta = angles[0] + 2f * Mathf.PI - angles[angles.Count - 1];
        if (wrapDelta < minDelta)
            minDelta = wrapDelta;

        // Once cached, later calls return this value even if more gates become registered.
        minArcLength = minDelta;
        return minDelta;
    }
}
