/*
 * Makes a galaxy-map object targetable: it links the visual to its backend celestial body, owns an
 * optional selection marker, and raises events on selection and cursor hover. Start finds the body
 * by checking a PlanetInfo on the object or its parent, then a star, anomaly or warp-gate visual
 * on the parent, and records a radius that sizes the marker. Update widens the sphere collider
 * while the camera shows the galaxy zoom. It also scales and shows the marker only while
 * showInRangeIcon is set. Highlight and Downlight change nothing but the marker's tint alpha.
 */
using Backend;
using Backend.Galaxy;
using Backend.Settlements;
using UnityEngine;

public class GalaxyTargeteable : MonoBehaviour
{
    public delegate void StatusChangeDelegate(GalaxyTargeteable affected, bool newStatus);

    private Backend.Galaxy.CelestialBody body;

    private GalaxyCamera cameraController;

    public FleetIconStarSystem2 iconStarSystem;

    public FleetIconGalaxy iconGalaxy;

    public bool showInRangeIcon;

    public float radius = 1f;

    public bool canBeLocked = true;

    public bool shouldHaveSelectionIcon = true;

    public GalaxyVisualSettings visualSetup;

    private float planetRadius = 1f;

    public GameObject selectionIcon;

    private float colisionRadiusMultiplier = 3f;

    private VisualDevelopData develop;

    private bool wasZoomShowingGalaxy;

    private SphereCollider sphereCollider;

    private bool hasSelectorIcon;

    private Vector3 lastScaleSet = new Vector3(-1f, -1f, -1f);

    private float galaxyViewColisionRadius;

    private float starSystemColisionRadius;

    private Renderer iconRender;

    public Backend.Galaxy.CelestialBody Body => body;

    public NavigationNode NavNode => body;

    public event StatusChangeDelegate OnSelectedChange;

    public event StatusChangeDelegate OnCursorOverChange;

    public virtual FleetIconStarSystem2 GetFiss()
    {
        return iconStarSystem;
    }

    public virtual FleetIconGalaxy GetFig()
    {
        return iconGalaxy;
    }

    public virtual VisualDevelopData GetDevelopment()
    {
        return develop;
    }

    public virtual bool IsFleetIcon()
    {
        // An object counts as a fleet icon when either icon reference is assigned; subclasses may
        // override this.
        return iconStarSystem != null || iconGalaxy != null;
    }

    public bool IsNavNode()
    {
        return NavNode != null;
    }

    public bool IsNodeDevelopment()
    {
        return IsNavNode() && NavNode.GetSettlement() != null && NavNode.GetSettlement() is NodeDevelopment;
    }

    public string GetName()
    {
        // Fleet icons report their parent object's name, and everything else reports the node's
        // name, which needs a body resolved in Start.
        return IsFleetIcon() ? base.transform.parent.gameObject.name : NavNode.Name;
    }

    public virtual void Start()
    {
        cameraController = GameStage.Ref.GetStage<StageGalaxyView>().galaxyCameraController;
        PlanetInfo component = GetComponent<PlanetInfo>();
        if (component == null && base.transform.parent != null)
        {
            component = base.transform.parent.GetComponent<PlanetInfo>();
        }
        // If the PlanetInfo holds something that is not a celestial body, body is not set here and
        // the search moves on to the star visual.
        if (component != null && component.planetObj.obj is Backend.Galaxy.CelestialBody)
        {
            body = component.planetObj.obj;
            planetRadius = component.planetObj.obj.GetRadius() * visualSetup.scalePlanets;
        }
        else
        {
            StarIcon starVisual = GetStarVisual();
            if (starVisual != null)
            {
                body = starVisual.StarData.obj;
                // A star's radius is used as is, without the scalePlanets factor that planets get.
                planetRadius = starVisual.StarData.obj.GetRadius();
            }
            else if (base.transform.parent != null)
            {
                AnomalyVisual component2 = base.transform.parent.GetComponent<AnomalyVisual>();
                if (component2 != null)
                {
                    body = component2.AnomalyData.obj;
                    // Anomalies and warp gates have no radius of their own, so a fixed 0.028 is
                    // used; warp gates also apply their own scale.
                    planetRadius = 0.028f;
                }
                else
                {
                    WarpGateVisual component3 = base.transform.parent.GetComponent<WarpGateVisual>();
                    if (component3 != null)
                    {
                        body = component3.WarpgateSource;
                        planetRadius = 0.028f * visualSetup.scaleWarpgates;
                    }
                }
            }
        }
        if (selectionIcon == null && visualSetup != null && shouldHaveSelectionIcon)
        {
            // Stars get the galaxy selector prefab and every other body the regular one; the copy
            // is parented here and placed at height zero below this object.
            selectionIcon = ((!(body is Star)) ? UnityEngine.Object.Instantiate(visualSetup.Selector) : UnityEngine.Object.Instantiate(visualSetup.GalaxySelector));
            selectionIcon.transform.parent = base.transform;
            selectionIcon.transform.position = new Vector3(base.transform.position.x, 0f, base.transform.position.z);
            // The renderer may sit on the selector root or on a child, and whichever is found is
            // cached for the tint changes.
            if (selectionIcon.GetComponent<Renderer>() == null)
            {
                iconRender = selectionIcon.GetComponentInChildren<Renderer>();
            }
            else
            {
                iconRender = selectionIcon.GetComponent<Renderer>();
            }
            // The marker starts dimmed at selectorLow and hidden; Update shows it later.
            Color color = iconRender.material.GetColor("_TintColor");
            color.a = visualSetup.selectorLow;
            iconRender.material.SetColor("_TintColor", color);
            selectionIcon.SetActive(value: false);
        }
        sphereCollider = GetComponent<SphereCollider>();
        if (sphereCollider != null)
        {
            starSystemColisionRadius = sphereCollider.radius;
            // In galaxy zoom the collider radius is three times the authored one, e.g. 0.5 becomes
            // 1.5.
            galaxyViewColisionRadius = starSystemColisionRadius * colisionRadiusMultiplier;
        }
        // Cached so that Highlight, Downlight and Update skip all marker work when no marker was
        // created.
        hasSelectorIcon = selectionIcon != null;
    }

    public StarIcon GetStarVisual()
    {
        return (!(base.transform.parent != null)) ? null : base.transform.parent.GetComponent<StarIcon>();
    }

    public virtual bool IsSelectable()
    {
        return true;
    }

    public virtual void OnSelect()
    {
        if (this.OnSelectedChange != null)
        {
            this.OnSelectedChange(this, newStatus: true);
        }
    }

    public virtual void OnUnselect()
    {
        if (this.OnSelectedChange != null)
        {
            this.OnSelectedChange(this, newStatus: false);
        }
    }

    public virtual void DrawCursorOverFeedback(bool isOver)
    {
        if (isOver)
        {
            Highlight();
        }
        else
        {
            Downlight();
        }
        if (this.OnCursorOverChange != null)
        {
            this.OnCursorOverChange(this, isOver);
        }
    }

    public void Highlight()
    {
        if (hasSelectorIcon && (bool)visualSetup)
        {
            Color color = iconRender.material.GetColor("_TintColor");
            color.a = visualSetup.selectorHigh;
            iconRender.material.SetColor("_TintColor", color);
        }
    }

    public void Downlight()
    {
        if (hasSelectorIcon && (bool)visualSetup)
        {
            Color color = iconRender.material.GetColor("_TintColor");
            color.a = visualSetup.selectorLow;
            iconRender.material.SetColor("_TintColor", color);
        }
    }

    public void SetDevelopmentStructure(VisualDevelopData d)
    {
        develop = d;
    }

    public virtual void Update()
    {
        // For stars, the collider lookup is retried every frame until one is found, and its radii
        // are captured then.
        if (sphereCollider == null && IsNavNode() && NavNode is Star)
        {
            sphereCollider = GetComponent<SphereCollider>();
            if (sphereCollider != null)
            {
                starSystemColisionRadius = sphereCollider.radius;
                galaxyViewColisionRadius = starSystemColisionRadius * colisionRadiusMultiplier;
            }
        }
        if (cameraController == null)
        {
            cameraController = GameStage.Ref.GetStage<StageGalaxyView>().galaxyCameraController;
        }
        // The collider radius is switched only when the zoom mode differs from the previous
        // frame's mode.
        if (sphereCollider != null && wasZoomShowingGalaxy != cameraController.IsZoomShowingGalaxy())
        {
            if (cameraController.IsZoomShowingGalaxy())
            {
                sphereCollider.radius = galaxyViewColisionRadius;
            }
            else
            {
                sphereCollider.radius = starSystemColisionRadius;
            }
        }
        wasZoomShowingGalaxy = cameraController.IsZoomShowingGalaxy();
        if (!showInRangeIcon)
        {
            if (hasSelectorIcon && selectionIcon.activeSelf)
            {
                selectionIcon.SetActive(value: false);
            }
        }
        else if (hasSelectorIcon)
        {
            // Marker size is base plus radius times multiplier times (1 + zoom times factor); e.g.
            // base 0.1, radius 0.5, multiplier 2, zoom 1 and factor 0.5 give 1.6, which is then
            // capped at markerScaleMax.
            float markerScale = visualSetup.markerBaseSize + planetRadius * visualSetup.markerPlanetMultiplier * (1f + cameraController.zoom * visualSetup.markerZoomFactor);
            // A star seen in galaxy zoom always uses the maximum size, and every other case is
            // clamped to it.
            markerScale = ((!cameraController.IsZoomShowingGalaxy() || !(Body is Star)) ? Mathf.Min(visualSetup.markerScaleMax, markerScale) : visualSetup.markerScaleMax);
            // Dividing by this object's local scale offsets it, so the marker's size does not
            // depend on that scale. lastScaleSet starts at -1, so the first pass always writes the
            // scale.
            Vector3 markerLocalScale = Utils.DivideVector3(Vector3.one * markerScale, base.transform.localScale);
            if (markerLocalScale != lastScaleSet)
            {
                lastScaleSet = markerLocalScale;
                selectionIcon.transform.localScale = markerLocalScale;
            }
            if (!selectionIcon.activeSelf)
            {
                selectionIcon.SetActive(value: true);
            }
        }
    }
}
