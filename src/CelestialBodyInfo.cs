using UnityEngine;


using Backend.Core;
using Backend.Galaxy;

public class CelestialBodyInfo : MonoBehaviour
{
    public GalaxyTargeteable targeteable;

    public ID<CelestialBody> celestialBody;

    public MeshRenderer targetReticle;
    public MeshRenderer espionageReticle;

    public MeshRenderer baseRenderer;

    public GameObject bodyReference;
    public GameObject baseObject;
    public Camera[] camReferences;

    protected Material planetView;
    protected Material systemView;

    public StarIcon starVisual;

    public bool useInitialRandomRotation;

    public bool hasBeenVisited = false;

    private OnVisibleProxy visibleProxy;

    /// <summary>
    /// IsVisible reads the proxy cached here, which is only looked up when baseObject is assigned.
    /// </summary>
    public void Awake()
    {
        if (this.baseObject != null)
        {
            visibleProxy = baseObject.GetComponent<OnVisibleProxy>();
        }
    }

    public bool IsVisible()
    {
        return visibleProxy.IsVisible;
    }

    virtual public void Start()
    {
        //Apply a random initial rotation if required
        if (this.useInitialRandomRotation)
        {
            Quaternion auxRotation = this.transform.rotation;
            // The integer overload of Random.Range excludes its upper bound, so the yaw is a whole
            // degree from 0 to 359, with no pitch or roll.
            auxRotation.eulerAngles = new Vector3(0, Random.Range(0, 360), 0);
            this.transform.rotation = auxRotation;
        }
    }

    virtual public void Update()
    {
    }

    virtual public void Initialize(float scale, CelestialBody body)
    {
        if (this.bodyReference != null)
        {
            // Dividing by the parent's lossyScale per axis makes the model's world size equal to
            // scale whatever the parent's scale is. For example, scale 2 under a parent with
            // lossyScale 4 gives localScale 0.5, which is 2 in world space.
            Vector3 finalScale = new Vector3(scale / this.bodyReference.transform.parent.lossyScale.x, scale / this.bodyReference.transform.parent.lossyScale.y, scale / this.bodyReference.transform.parent.lossyScale.z);
            this.bodyReference.transform.localScale = finalScale;
            if (targeteable != null)
                targeteable.transform.localScale = finalScale * 0.87f;
        }

        // SetView later uses this icon's StarData.id to find the star in the galaxy view.
        starVisual = this.transform.parent.GetComponent<StarIcon>();

        this.celestialBody = new ID<CelestialBody>(body);
    }

    virtual public Camera GetViewCamera()
    {
        // Includes inactive children and returns the first camera found.
        return this.GetComponentsInChildren<Camera>(true)[0];
    }

    virtual public void SetMaterial(bool change)
    {
    }

    /// <summary>
    /// Passing true enables every renderer and light under baseObject and hides the star's galaxy
    /// icon, and false does the opposite. Nothing happens when baseObject is unset.
    /// </summary>
    public void SetView(bool locked)
    {
        if (this.baseObject != null)
        {
            Renderer[] rendererList = this.baseObject.GetComponentsInChildren<Renderer>(true);
            foreach (Renderer renderer in rendererList)
            {
                renderer.enabled = locked;
            }

            Light[] lightList = this.baseObject.GetComponentsInChildren<Light>(true);
            foreach (Light light in lightList)
            {
                light.enabled = locked;
            }

            StageGalaxyView galaxyView = GameStage.Ref.GetStage<StageGalaxyView>();
            if (galaxyView != null)
            {
                galaxyView.stars[this.starVisual.StarData.id].star.SetActive(!locked);
            }
        }
    }
}
