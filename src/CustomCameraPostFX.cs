/*
 * Blurs a quarter-size copy of each frame, mixes it with a full-size accumulation buffer through a
 * per-instance material, and drives fade, motion-blur and tone values from animation curves. On
 * each render, OnRenderImage advances the curves through UpdatePostFX and then pushes the results
 * to the shader as properties. The curve length is the playing Animation clip's length, or
 * defaultPostEffectLength otherwise. LateUpdate separately sets letterbox lines and camera FOV
 * from the screen aspect when cinematicMode is on. Start must run first, because SetBlackLines,
 * Reset and rendering only touch the shader once the copied material exists.
 */
using UnityEngine;

public class CustomCameraPostFX : MonoBehaviour
{
  /// <summary>
  /// Scales the fade clocks and the per-frame step of the tone colour lerp.
  /// </summary>
  public float fadeSpeed = 1f;
  public float speedBlurAdjust = 1f;
  public float desaturate = 1f;
  public int blurIterations = 3;
  public float blurSpread = 0.6f;
  public Material material;
  public Animation anim;
  public float defaultPostEffectLength;
  public AnimationCurve fadeIn;
  public bool isFadeIn;
  public AnimationCurve fadeOut;
  public bool isFadeOut;
  public AnimationCurve speedBlurCtr;
  public Color toneColor;
  public float blendTone;
  public AnimationCurve toneCtr;
  public Shader blurShader;
  public Texture2D[] texture;
  public bool isOnTurn;
  /// <summary>
  /// Static, so every instance shares one blur material; materialBlur builds it on first use.
  /// </summary>
  private static Material m_Material;
  /// <summary>
  /// Full-size buffer that keeps the previous output; it is rebuilt whenever the source size
  /// changes.
  /// </summary>
  private RenderTexture accumTexture;
  /// <summary>
  /// Copy of material made in Start, so property changes stay on this copy instead of the assigned
  /// asset.
  /// </summary>
  private Material effect;
  [HideInInspector]
  public bool ultraWideMode;
  public bool updateFov;
  public bool cinematicMode;
  /// <summary>
  /// Sent as _UVFix; Update rewrites z and w every frame.
  /// </summary>
  private Vector4 uvFix = new Vector4(1f, -1f, 0.0f, 0.0f);
  /// <summary>
  /// Sent as _Accum; Reset sets it to speedBlurAdjust and UpdateMotionBlur then drives it from
  /// speedBlurCtr.
  /// </summary>
  private float blurMotionStep = 0.1f;
  private Color tone;
  /// <summary>
  /// Sent as _FadeInOut; Reset sets it to 1.
  /// </summary>
  private float fade;
  private float fadeInTime;
  private float fadeOutTime;
  private float motionTime;
  private float toneTime;
  private bool activeFadeIn;
  private bool activeFadeOut;
  private bool bottomHide;
  public float fovFactor = 1.3f;
  /// <summary>
  /// FOV read in Start, used as the base when updateFov is off.
  /// </summary>
  private float InitialCameraFOV;

  /// <summary>
  /// Each fade event fires at most once per subscription, because the fade code sets it to null
  /// right after invoking it, so listeners must subscribe again for the next fade.
  /// </summary>
  public event CustomCameraPostFX.OnFadeInStart FadeInStart;

  public event CustomCameraPostFX.OnFadeInMiddle FadeInMiddle;

  public event CustomCameraPostFX.OnFadeInEnd FadeInEnd;

  public event CustomCameraPostFX.OnFadeOutStart FadeOutStart;

  public event CustomCameraPostFX.OnFadeOutMiddle FadeOutMiddle;

  public event CustomCameraPostFX.OnFadeOutEnd FadeOutEnd;

  public void HideBottomBlur()
  {
    this.bottomHide = true;
  }

  public void ShowBottomBlur()
  {
    this.bottomHide = false;
  }

  /// <summary>
  /// Does nothing until Start has created effect.
  /// </summary>
  public void SetBlackLines(float val)
  {
    if (!(bool) this.effect)
      return;
    this.effect.SetFloat("_BlackLines", val);
  }

  public void Start()
  {
    this.InitialCameraFOV = this.GetComponent<Camera>().fieldOfView;
    // The copy must exist before Reset so that Reset can push its starting values to the shader.
    this.effect = new Material(this.material);
    this.Reset();
  }

  private void CheckAspect()
  {
    int width = Screen.width;
    int height = Screen.height;
    float aspectRatio = (float) width / height;
    // 2560x1080 gives about 2.37 and counts as ultra-wide; 1920x1080 gives the same float as the
    // constant, so it does not.
    if ((double) aspectRatio > 1.7777777910232544)
      this.ultraWideMode = true;
    else
      this.ultraWideMode = false;
  }

  public void LateUpdate()
  {
    this.CheckAspect();
    if (this.ultraWideMode)
    {
      // With cinematicMode off, neither the black lines nor the FOV are touched.
      if (!this.cinematicMode)
        return;
      this.SetBlackLines(0.0f);
      // With updateFov on, the current FOV is divided again every frame, so 60 becomes about 46.2
      // and then 35.5. Otherwise it is recomputed each frame from the initial value: 60/1.3 ≈
      // 46.2.
      if (this.updateFov)
        this.GetComponent<Camera>().fieldOfView = this.GetComponent<Camera>().fieldOfView / this.fovFactor;
      else
        this.GetComponent<Camera>().fieldOfView = this.InitialCameraFOV / this.fovFactor;
    }
    else
    {
      if (!this.cinematicMode)
        return;
      // Narrower screens get black lines of 0.12 and the initial FOV back.
      this.SetBlackLines(0.12f);
      if (this.updateFov)
        this.GetComponent<Camera>().fieldOfView = this.GetComponent<Camera>().fieldOfView;
      else
        this.GetComponent<Camera>().fieldOfView = this.InitialCameraFOV;
    }
  }

  public void Update()
  {
    // No anti-aliasing gives _UVFix (1,-1,1,-1); any anti-aliasing level gives (1,-1,0,1).
    if (QualitySettings.antiAliasing == 0)
    {
      this.uvFix.z = 1f;
      this.uvFix.w = -1f;
    }
    else
    {
      this.uvFix.z = 0.0f;
      this.uvFix.w = 1f;
    }
  }

  /// <summary>
  /// Reset restarts every clock and sets fade to 1; UpdateFadeOut picks up isFadeOut on the next
  /// curve update.
  /// </summary>
  public void StartFadeOut(float fadedefaultPostEffectLength = 1.4f)
  {
    this.defaultPostEffectLength = fadedefaultPostEffectLength;
    this.Reset();
    this.isFadeOut = true;
  }

  public void OnRenderImage(RenderTexture source, RenderTexture destination)
  {
    float length = this.defaultPostEffectLength;
    // A playing Animation clip's length overrides defaultPostEffectLength.
    if ((bool) this.anim && this.anim.isPlaying)
      length = this.anim.clip.length;
    // Skipping the update at zero or negative length keeps the time/length divisions in the update
    // methods from dividing by zero.
    if ((double) length > 0.0)
      this.UpdatePostFX(length);
    if (this.effect == null)
      return;
    // A 1920x1080 source gives a 480x270 blur target.
    int width = (int) (source.width * 0.25);
    int height = (int) (source.height * 0.25);
    RenderTexture temporary1 = RenderTexture.GetTemporary(width, height, 0);
    this.DownSample4x(source, temporary1);
    // Each pass blurs into a fresh temporary and releases the previous one, so only the latest
    // result stays held.
    for (int index = 0; index < this.blurIterations; ++index)
    {
      RenderTexture temporary2 = RenderTexture.GetTemporary(width, height, 0);
      this.FourTapCone(temporary1, temporary2, index);
      RenderTexture.ReleaseTemporary(temporary1);
      temporary1 = temporary2;
    }
    // A new buffer is seeded with the current frame so the first blend has real content.
    if (this.accumTexture == null || this.accumTexture.width != source.width || this.accumTexture.height != source.height)
    {
      Object.DestroyImmediate(this.accumTexture);
      this.accumTexture = new RenderTexture(source.width, source.height, 0);
      this.accumTexture.hideFlags = HideFlags.HideAndDontSave;
      Graphics.Blit(source, this.accumTexture);
    }
    Color color;
    float toneBlend;
    float desaturation;
    // Tone, blend and desaturation apply only during a turn outside UIStateCombat; otherwise the
    // values are black, a blend of 1 and no desaturation.
    if (this.isOnTurn && (UIManager.Get().GetCurrentState().GetType() != typeof (UIStateCombat)))
    {
      toneBlend = this.blendTone;
      color = this.toneColor;
      desaturation = this.desaturate;
    }
    else
    {
      toneBlend = 1f;
      color = Color.black;
      desaturation = 0.0f;
    }
    this.effect.SetFloat("_Desat", desaturation);
    // Eases toward the target colour. At fadeSpeed 1 and 60 fps each frame covers about 1/60 of
    // the remaining gap.
    this.effect.SetColor("_ToneMap", Color.Lerp(this.effect.GetColor("_ToneMap"), color, this.fadeSpeed * Time.deltaTime));
    this.effect.SetFloat("_TBlend", toneBlend);
    this.effect.SetTexture("_MainTex", this.accumTexture);
    this.effect.SetTexture("_BlurTex", temporary1);
    this.effect.SetFloat("_Accum", this.blurMotionStep);
    this.effect.SetFloat("_FadeInOut", this.fade);
    this.effect.SetVector("_UVFix", this.uvFix);
    // Tells Unity that rendering into accumTexture without clearing it is expected, since its old
    // contents feed the blend.
    this.accumTexture.MarkRestoreExpected();
    // The blended result stays in accumTexture for the next frame and is then copied to the
    // screen.
    Graphics.Blit(source, this.accumTexture, this.effect);
    RenderTexture.ReleaseTemporary(temporary1);
    Graphics.Blit(this.accumTexture, destination);
  }

  public void Reset()
  {
    // The active flags mirror the public isFadeIn and isFadeOut at reset time.
    this.activeFadeIn = this.isFadeIn;
    this.activeFadeOut = this.isFadeOut;
    this.fade = 1f;
    this.motionTime = 0.0f;
    this.toneTime = 0.0f;
    this.fadeInTime = 0.0f;
    this.fadeOutTime = 0.0f;
    this.blurMotionStep = this.speedBlurAdjust;
    this.tone = Color.black;
    // Reset also clears isOnTurn, so the turn tone stops until isOnTurn is set again.
    this.isOnTurn = false;
    if (!(this.effect != null))
      return;
    this.effect.SetColor("_ToneMap", this.tone);
    this.effect.SetFloat("_Accum", this.blurMotionStep);
    this.effect.SetFloat("_FadeInOut", this.fade);
  }

  public void UpdatePostFX(float length)
  {
    // Fade-in runs before fade-out; fade-out waits while activeFadeIn, which is set at the start
    // of UpdateFadeIn, is true.
    this.UpdateBlurMask();
    this.UpdateFadeIn(length);
    this.UpdateFadeOut(length);
    this.UpdateTone(length);
    this.UpdateMotionBlur(length);
  }

  public void FourTapCone(RenderTexture source, RenderTexture dest, int iteration)
  {
    // With blurSpread 0.6, the taps sit at ±0.5, ±1.1 and ±1.7 on iterations 0, 1 and 2.
    float tapOffset = 0.5f + iteration * this.blurSpread;
    Graphics.BlitMultiTap(source, dest, this.materialBlur, new Vector2(-tapOffset, -tapOffset), new Vector2(-tapOffset, tapOffset), new Vector2(tapOffset, tapOffset), new Vector2(tapOffset, -tapOffset));
  }

  protected Material materialBlur
  {
    get
    {
      // After OnDisable destroys the shared material, Unity's null check reports it as null, so it
      // is rebuilt on the next use.
      if (CustomCameraPostFX.m_Material == null)
      {
        this.blurShader = Shader.Find("Hidden/BlurEffectConeTap");
        CustomCameraPostFX.m_Material = new Material(this.blurShader);
        CustomCameraPostFX.m_Material.hideFlags = HideFlags.DontSave;
      }
      return CustomCameraPostFX.m_Material;
    }
  }

  protected void OnDisable()
  {
    Object.DestroyImmediate(this.accumTexture);
    if (!(CustomCameraPostFX.m_Material != null))
      return;
    Object.DestroyImmediate(CustomCameraPostFX.m_Material);
  }

  private void DownSample4x(RenderTexture source, RenderTexture dest)
  {
    // Four diagonal taps one texel out while writing into the quarter-size target.
    float tapOffset = 1f;
    Graphics.BlitMultiTap(source, dest, this.materialBlur, new Vector2(-tapOffset, -tapOffset), new Vector2(-tapOffset, tapOffset), new Vector2(tapOffset, tapOffset), new Vector2(tapOffset, -tapOffset));
  }

  private void UpdateFadeIn(float length)
  {
    // Refreshed every frame so that clearing isFadeIn below ends the fade on the next update.
    this.activeFadeIn = this.isFadeIn;
    if (this.fadeIn == null)
    {
      Debug.LogWarning("FadeIn Animation Curve not setted.");
    }
    else
    {
      if (this.fadeIn.length <= 0 || !this.activeFadeIn)
        return;
      this.fadeInTime += this.fadeSpeed * Time.deltaTime;
      // At fadeSpeed 1 and length 1.4, the curve is sampled at 0.5 after 0.7 s.
      float time = this.fadeInTime / length;
      this.fade = this.fadeIn.Evaluate(time);
      // Start fires only when the curve gives exactly 0, Middle fires at 0.5 or above, and End
      // fires at 1 or above.
      if (this.fade == 0.0 && this.FadeInStart != null)
      {
        this.FadeInStart();
        this.FadeInStart = null;
      }
      if (this.fade >= 0.5 && this.FadeInMiddle != null)
      {
        this.FadeInMiddle();
        this.FadeInMiddle = null;
      }
      if (this.fade < 1.0)
        return;
      if (this.FadeInEnd != null)
      {
        this.FadeInEnd();
        this.FadeInEnd = null;
      }
      this.isFadeIn = false;
    }
  }

  private void UpdateFadeOut(float length)
  {
    this.activeFadeOut = this.isFadeOut;
    if (this.fadeOut == null)
    {
      Debug.LogWarning("FadeOut Animation Curve not setted.");
    }
    else
    {
      if (this.fadeOut.length <= 0 || !this.activeFadeOut)
        return;
      // This clock keeps running during a fade-in, so when the fade-in ends the fade-out curve is
      // sampled at the time already gathered.
      this.fadeOutTime += this.fadeSpeed * Time.deltaTime;
      if (this.activeFadeIn)
        return;
      float time = this.fadeOutTime / length;
      this.fade = this.fadeOut.Evaluate(time);
      // Start fires once fade drops below 1, Middle fires at 0.5 or below, and End fires at 0 or
      // below, which also clears isFadeOut.
      if (this.fade < 1.0 && this.FadeOutStart != null)
      {
        this.FadeOutStart();
        this.FadeOutStart = null;
      }
      if (this.fade <= 0.5 && this.FadeOutMiddle != null)
      {
        this.FadeOutMiddle();
        this.FadeOutMiddle = null;
      }
      if (this.fade > 0.0)
        return;
      if (this.FadeOutEnd != null)
      {
        this.FadeOutEnd();
        this.FadeOutEnd = null;
      }
      this.isFadeOut = false;
    }
  }

  private void UpdateTone(float length)
  {
    if (this.toneCtr == null)
    {
      Debug.LogWarning("Tone Animation Curve not setted.");
    }
    else
    {
      if (this.toneCtr.length <= 0)
        return;
      // Advances toneTime by real frame time while the curve has keys.
      this.toneTime += Time.deltaTime;
    }
  }

  private void UpdateMotionBlur(float length)
  {
    if (this.speedBlurCtr == null)
    {
      Debug.LogWarning("MotionBlur Animation Curve not setted.");
    }
    else
    {
      if (this.speedBlurCtr.length <= 0)
        return;
      this.motionTime += Time.deltaTime;
      // Samples the curve at elapsed time divided by length, so the curve spans 0 to 1.
      this.blurMotionStep = this.speedBlurCtr.Evaluate(this.motionTime / length);
    }
  }

  private void UpdateBlurMask()
  {
    // Index 0 is used when the top bar shows and the bottom is hidden, index 1 when the bottom bar
    // shows and is not hidden, and index 2 when both bars show and the bottom is not hidden, which
    // overrides the first two.
    if (!(bool) this.effect || this.texture.Length <= 0)
      return;
    if (UIManager.Get().GetCurrentState().ContainsSWF<SWFEmpireTopBar>() && this.bottomHide)
      this.effect.SetTexture("_BlurMask", this.texture[0]);
    if (UIManager.Get().GetCurrentState().ContainsSWF<SWFEmpireBottomBar>() && !this.bottomHide)
      this.effect.SetTexture("_BlurMask", this.texture[1]);
    if (!UIManager.Get().GetCurrentState().ContainsSWF<SWFEmpireTopBar>() || !UIManager.Get().GetCurrentState().ContainsSWF<SWFEmpireBottomBar>() || this.bottomHide)
      return;
    this.effect.SetTexture("_BlurMask", this.texture[2]);
  }

  public delegate void OnFadeInEnd();

  public delegate void OnFadeInMiddle();

  public delegate void OnFadeInStart();

  public delegate void OnFadeOutEnd();

  public delegate void OnFadeOutMiddle();

  public delegate void OnFadeOutStart();
}
