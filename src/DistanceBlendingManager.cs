/*
 * Collects the lights and renderers handed over by distance-blending components into shared
 * configurations. Each frame in the galaxy view, it fades them by the camera's height above this
 * object. Renderers with equal blend settings, color, texture, shader and UV scroll share one
 * cloned material and one config, so a single SetColor call updates all of them. Lights are
 * grouped the same way and have their intensity set directly. The static self is assigned in
 * Awake, so Get returns null to any caller that runs before that.
 */
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;

partial class DistanceBlendingManager : MonoBehaviour
{
    public static DistanceBlendingManager self = null;

    /// <summary>
    /// Keyed by the text GroupBlender builds; each value owns the shared material and the set of
    /// components it drives.
    /// </summary>
    public Dictionary<string, BlendingBaseConfig> blendingCache = new Dictionary<string, BlendingBaseConfig>();
    /// <summary>
    /// A snapshot of a blending component's settings, taken at construction. For renderers it also
    /// holds a clone of the shared material and that material's starting color.
    /// </summary>
    public class BlendingBaseConfig
    {
        public BlendingBaseConfig(Component c, DistanceBlendingBase blendingBase,
            DistanceBlendingType type = DistanceBlendingType.Renderer)
        {
            this.type = type;
            if ((type & DistanceBlendingType.Renderer) != 0)
            {
                // The cast throws if the type flags say Renderer but the component is something
                // else.
                Renderer r = (Renderer)c;
                // Update recolors this clone and not the original asset, so the project material
                // keeps its values.
                material = new Material(r.sharedMaterial);
                property = blendingBase.GetMaterialColorProperty();
                color = material.GetColor(property);
                if (blendingBase is DistanceBlendingMesh)
                    autodisableMesh = (blendingBase as DistanceBlendingMesh).autodisableMesh;
                // Only the presence and scroll speed of a UVAnimator are recorded; Update advances
                // the texture offset from that speed.
                Component ctrls = GetUVAnimator(r, out animInc);
                animate = ctrls != null;
            }

            innerBlend = blendingBase.innerBlend;
            outterBlend = blendingBase.outterBlend;

            // OverrideAlpha makes the material's own alpha one end of the range. With alpha 0.6,
            // innerBlend becomes 0.6, or outterBlend does when Inverted is also set.
            if ((type & DistanceBlendingType.OverrideAlpha) != 0)
            {
                if ((type & DistanceBlendingType.Inverted) != 0)
                    outterBlend = color.a;
                else
                    innerBlend = color.a;
            }
            innerDistance = blendingBase.innerDistance;
            outterDistance = blendingBase.outterDistance;
            useLinearBlend = blendingBase.useLinearBlend;
            blend = blendingBase.blend;
        }
        public Material material; // clone of the original
        public Color color;
        public string property;
        /// <summary>
        /// Value between 0 and 1 (it represents the percentage of alpha) <b>OR</b>
        /// a value that represents the brightness of the color of the light.
        /// </summary>
        public float innerBlend, outterBlend;
        public float innerDistance, outterDistance;
        public bool useLinearBlend;
        public bool autodisableMesh = true; // by default is always true.

        public DistanceBlendingType type;
        public AnimationCurve blend;
        /// <summary>
        /// The last on/off state pushed to targets. It starts false, so the first Update that
        /// computes a value above 0.01 switches the targets on.
        /// </summary>
        public bool enabled;

        public bool animate;
        /// <summary>
        /// animInc is scroll per second; animOff accumulates it and is written to _MainTex.
        /// </summary>
        public Vector2 animInc, animOff;
        /// <summary>
        /// Components sharing this config; destroyed ones compare equal to null and are skipped in
        /// Update.
        /// </summary>
        public HashSet<Component> targets = new HashSet<Component>();
    }
    /// <summary>
    /// -1 makes the first Update in the galaxy view compute values, unless the height is exactly
    /// -1.
    /// </summary>
    private float lastCamDist = -1f;

    public static DistanceBlendingManager Get()
    {
        return self;
    }

    public void Awake()
    {
        self = this;
    }

    /// <summary>
    /// Registers a light, then destroys the blending component. Object.Destroy takes effect only
    /// after the current update loop, so a caller looping over several lights can still pass the
    /// same component.
    /// </summary>
    public void InterchangeMaterial(Light l, DistanceBlendingBase blendingBase, DistanceBlendingType type)
    {
        GroupBlender(l, blendingBase, type);
        UnityEngine.Object.Destroy(blendingBase);
    }

    /// <summary>
    /// A renderer whose material lacks the color property keeps its material; in both cases the
    /// blending component is disabled, not destroyed.
    /// </summary>
    public void InterchangeMaterial(Renderer r, DistanceBlendingBase blendingBase, DistanceBlendingType type)
    {
        if (r.sharedMaterial.HasProperty(blendingBase.GetMaterialColorProperty()))
        {
            // The renderer now draws with the cached clone, which may belong to an earlier
            // renderer with the same key.
            r.sharedMaterial = GroupBlender(r, blendingBase, type);
            // "borrow" the animator, we should never reset it as we don't store the had it before.
            Vector2 dummy;
            // Removes the UVAnimator once its speed has been copied into the config that now
            // drives the offset.
            Component autodisable = GetUVAnimator(r, out dummy);
            if (autodisable != null)
                UnityEngine.Object.Destroy(autodisable);
        }
        blendingBase.enabled = false;
    }

    /// <summary>
    /// The UV animator on the renderer's object and its scroll per second; null and zero without
    /// one.
    /// </summary>
    static Component GetUVAnimator(Renderer r, out Vector2 increment)
    {
        UVAnimator animator = r.GetComponent<UVAnimator>();
        increment = animator != null ? animator.UVSpeed : Vector2.zero;
        return animator;
    }

    /// <summary>
    /// Builds a config and turns its cache-relevant values into a text key. If that key is already
    /// cached, the stored config is used and the new clone is discarded. The component joins that
    /// config's targets either way, and the config's material is returned.
    /// </summary>
    private Material GroupBlender(Component c, DistanceBlendingBase blendingBase, DistanceBlendingType type)
    {
        BlendingBaseConfig cfg = new BlendingBaseConfig(c, blendingBase, type);

        StringBuilder key = new StringBuilder();
        // shader and component specific values
        if ((type & DistanceBlendingType.Renderer) != 0)
        {
            key.Append(cfg.color.ToString());
            key.Append(cfg.property);
            key.Append(cfg.material.mainTexture != null ? cfg.material.mainTexture.name : "null");
            key.Append(cfg.material.shader.name);
            key.Append(cfg.animate);
            key.Append(cfg.animInc.ToString());

            if (blendingBase is DistanceBlendingMesh)
            {
                key.Append((blendingBase as DistanceBlendingMesh).autodisableMesh);
            }
        }

        /// distance based values                
        key.Append(cfg.innerBlend);
        key.Append(cfg.outterBlend);
        key.Append(cfg.innerDistance);
        key.Append(cfg.outterDistance);
        // Curve mode samples the curve at five points, rounded to twentieths: 0.52 (10.4) and 0.49
        // (9.8) both append 10, so curves that close share a config.
        if (!cfg.useLinearBlend)
        {
            key.Append((int)Math.Round(cfg.blend.Evaluate(0f) * 20));
            key.Append((int)Math.Round(cfg.blend.Evaluate(.25f) * 20));
            key.Append((int)Math.Round(cfg.blend.Evaluate(.5f) * 20));
            key.Append((int)Math.Round(cfg.blend.Evaluate(.75f) * 20));
            key.Append((int)Math.Round(cfg.blend.Evaluate(1f) * 20));
        }


        string cacheKey = key.ToString();
        BlendingBaseConfig equiv = null;
        if (!blendingCache.TryGetValue(cacheKey, out equiv))
        {
            equiv = cfg;
            blendingCache.Add(cacheKey, equiv);
        }

        if (!equiv.targets.Contains(c))
            equiv.targets.Add(c);

        // For lights no material is ever set, so this is null and the light overload ignores it.
        return equiv.material;
    }

    public void Update()
    {
        // Blending runs only while the galaxy view is the current stage.
        if (!(GameStage.Ref.CurrentStage is StageGalaxyView)) return;

        // Only vertical separation counts: the camera's y minus this manager's y.
        float cdist = GameStage.Ref.cameraObj.position.y - transform.position.y;

        // An unchanged height means no color or intensity changes; only UV scrolling continues,
        // using this frame's deltaTime.
        if (cdist == lastCamDist)
        {
            foreach (BlendingBaseConfig cfg in blendingCache.Values)
            {
                // might not update on the intended frame time, but that's fine, no need for synchrony.
                if (cfg.animate)
                {
                    cfg.animOff += (cfg.animInc * Time.deltaTime);
                    cfg.material.SetTextureOffset("_MainTex", cfg.animOff);
                }
            }
            return;
        }

        lastCamDist = cdist;

        foreach (BlendingBaseConfig cfg in blendingCache.Values)
        {
            // Decide if we enable or not the object
            bool renderer = (cfg.type & DistanceBlendingType.Renderer) != 0;
            // for each renderer we have, compute the new color value.
            float innerVal = cfg.innerBlend;
            float outterVal = cfg.outterBlend;

            float colVal;
            if (cdist < cfg.innerDistance)
                colVal = innerVal;
            else if (cdist > cfg.outterDistance)
                colVal = outterVal;
            else
            {
                // Equal distances would divide by zero, so that case keeps the inner value.
                if (cfg.outterDistance != cfg.innerDistance)
                {
                    float progress = (cdist - cfg.innerDistance) / (cfg.outterDistance - cfg.innerDistance);
                    float delta = outterVal - innerVal;
                    if (cfg.useLinearBlend)
                    {
                        // Quadratic ease-out. With inner 0, outer 1 and progress 0.5, 0 - (1 × 0.5
                        // × -1.5) gives 0.75; progress 0 gives the inner value and progress 1 the
                        // outer.
                        colVal = innerVal - (delta * progress * (progress - 2));
                    }
                    else colVal = innerVal + (cfg.blend.Evaluate(progress) * delta);
                }
                else colVal = innerVal;
            }

            // Values at or below 0.01 count as invisible; targets are switched only when this
            // result changes, not every frame.
            bool enable = colVal > .01f;
            if (cfg.enabled != enable)
            {
                cfg.enabled = enable;
                // enable/disable targets
                if (renderer)
                {
                    // Renderers with autodisableMesh off stay enabled and only fade; lights are
                    // always switched.
                    if (cfg.autodisableMesh)
                    {
                        // disabling components is faster than destroying components.
                        foreach (Renderer r in cfg.targets) if (r != null) r.enabled = enable;
                    }
                }
                else
                {
                    // enable/disable targets
                    foreach (Light l in cfg.targets) if (l != null) l.enabled = enable;
                }
            }
            if (renderer) // Renderer
            {
                // Only alpha changes; RGB comes from the color captured at registration. Because
                // the material is shared, every target shows the new alpha.
                Color c = cfg.color;
                c.a = colVal;
                cfg.material.SetColor(cfg.property, c);
                if (cfg.animate)
                {
                    cfg.animOff += (cfg.animInc * Time.deltaTime);
                    cfg.material.SetTextureOffset("_MainTex", cfg.animOff);
                }
            }
            else // Light
            {
                // For lights the blended value is used directly as intensity.
                foreach (Light light in cfg.targets)
                {
                    if (light != null)
                        light.intensity = colVal;
                }
            }
        }
    }
}
