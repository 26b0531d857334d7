/*
 * Holds the settings for fading a renderer by camera distance. At Start it passes its renderer and
 * itself to DistanceBlendingManager's InterchangeMaterial. Subclasses may supply another renderer
 * or another color property name, which defaults to _TintColor.
 */
using UnityEngine;

public class DistanceBlendingBase : MonoBehaviour {
	[Range(0f, 1f)]
	public float	outterBlend = 0.0f;
	[Range(0f, 1f)]
	public float	innerBlend = 1.0f;
	public float 	innerDistance = 4.0f;
	public float 	outterDistance = 20.0f;
	public bool 	useLinearBlend = true;
	public AnimationCurve blend = AnimationCurve.EaseInOut(0, 0, 1, 1);
    public float camDist;
    public bool useRealDistance;
    
    public virtual void Start()
    {
		DistanceBlendingManager.Get().InterchangeMaterial(GetRenderer(), this, DistanceBlendingType.Renderer);
    }
    public virtual Renderer GetRenderer()
    {
        return GetComponent<Renderer>();
    }
    public virtual string GetMaterialColorProperty()
    {
        return "_TintColor";
    }
}
