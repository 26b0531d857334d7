/*
 * Pulses the outline colour of a skinned mesh's material between two guard colours, once Set has
 * supplied the renderer and colours; until then Update does nothing. Each frame it also rewrites
 * _AddLight with the value it first read from the material, and advances a timer that wraps after
 * guardColorLerpTime.
 */
using UnityEngine;

public class FleetIconGuard : MonoBehaviour
{
  Color minGuardColor;
  Color maxGuardColor;
  float guardColorLerpTime;
  SkinnedMeshRenderer rendererToApply;
  float currentGuardColorTime;

  bool started = false;
  float normalFactor = 0;

  public void Set(FleetIconCommon fic, SkinnedMeshRenderer rendererToApply)
  {
    this.rendererToApply = rendererToApply;
    this.minGuardColor = fic.minGuardColor;
    this.maxGuardColor = fic.maxGuardColor;
    this.guardColorLerpTime = fic.guardColorLerpTime;
    started = true;
  }

  public virtual void Update()
  {
    if (started)
    {
      // Zero means not yet captured, so a material whose stored value is 0 is read again every
      // frame.
      if (normalFactor == 0)
        normalFactor = rendererToApply.material.GetFloat("_AddLight");
      rendererToApply.material.SetFloat("_AddLight", normalFactor);

      // Color.Lerp clamps its factor to 0..1, so the raw seconds here saturate after one second in
      // each half.
      if (currentGuardColorTime <= guardColorLerpTime*0.5f)
        rendererToApply.material.SetColor("_OutlineColor", Color.Lerp(minGuardColor, maxGuardColor, currentGuardColorTime));
      else
        rendererToApply.material.SetColor("_OutlineColor", Color.Lerp(maxGuardColor, minGuardColor, currentGuardColorTime - guardColorLerpTime*0.5f));

      currentGuardColorTime += Time.deltaTime;
      if (currentGuardColorTime > guardColorLerpTime)
        currentGuardColorTime = 0;
    }
  }
}
