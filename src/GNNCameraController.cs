using System.Collections.Generic;
using Newtonsoft.Json;
using UnityEngine;
using UnityEngine.Events;
using System.Linq;
using System;

/// <summary>
/// Plays news camera animations through named Animator triggers. It also switches cameras and runs
/// the black fade.
/// </summary>
public class GNNCameraController : MonoBehaviour
{
    /* Component Parameters */
    public GNNCameraSwitch cameraSwitch;
    /* Component method calls */
    private Animator animatorController;
    private BlackFade blackFadeCamera;
    private Dictionary<string, int> hashedCameraTriggers = new Dictionary<string, int>();
    private Action onIntroductionAnimationEnd = null;

    private void Awake()
    {
        /* Firt hash and get all animator component triggers. */
        animatorController = gameObject.GetComponent<Animator>();
        blackFadeCamera = gameObject.GetComponentInChildren<BlackFade>();
        // Only Trigger parameters are cached, as name to hash. Add throws if two triggers share a
        // name.
        foreach (var parameter in animatorController.parameters)
        {
            if (parameter.type != AnimatorControllerParameterType.Trigger)
                continue;
            hashedCameraTriggers.Add(parameter.name, parameter.nameHash);
        }
    }

    public void SetIntroductionAnimationEndCallback(Action action)
    {
        onIntroductionAnimationEnd = action;
    }

    private void ActionEnded()
    {
        Debug.Log("[GNNCameraController] ActionEnded()");
        // The callback is optional and runs on every call, not just the first.
        if (onIntroductionAnimationEnd != null)
        {
            onIntroductionAnimationEnd();
        }
    }

    public void SetTrigger(string trigger)
    {
        /* Before set anything check if the trigger exists in animator controller. */
        if (!hashedCameraTriggers.ContainsKey(trigger))
        {
            string warn = "[GNNCameraController] AnimatorController Name: {0} not contains Trigger Parameter with name: {1}. Return and do not play nothing!";
            warn = StringEnrichment.Format(warn, animatorController.name, trigger);
            Debug.LogWarning(warn);
            return;
        }
        /* O the trigger setting in getting hash code. */
        this.animatorController.SetTrigger(hashedCameraTriggers[trigger]);
    }
    
    public void ResetAnimator()
    {
        /* Get all animator setted triggers paramters which was hashed before. */
        string[] animatorParameters = this.hashedCameraTriggers.Keys.ToArray();
        /* Reset all of this. */
        foreach (var param in animatorParameters)
        {
            // Resets only the cached triggers. Other parameter types keep their values.
            animatorController.ResetTrigger(hashedCameraTriggers[param]);
        }
    }

    public void SwitchCamera(int camera)
    {
        this.cameraSwitch.SwitchCamera = camera;
    }

    public void PrepareBlackFade()
    {
        if (GetCameraBlackFadeComponent() != null)
        {
            GetCameraBlackFadeComponent().gameObject.SetActive(true);
            GetCameraBlackFadeComponent().SetDefaultState();
            // Leaves the fade at its start state but disabled, so nothing runs until PlayBlackFade
            // enables and resets it.
            GetCameraBlackFadeComponent().enabled = false;
        }
    }

    public void PlayBlackFade()
    {
        if (GetCameraBlackFadeComponent() != null)
        {
            GetCameraBlackFadeComponent().enabled = true;
            GetCameraBlackFadeComponent().Reset();
        }
    }

    /// <summary>
    /// Get main black fade effect script attached to this gameobject. Search on all childs
    /// </summary>
    /// <returns></returns>
    public BlackFade GetCameraBlackFadeComponent()
    {
        if (this.blackFadeCamera == null)
        {
            // Searches inactive children too, which the lookup in Awake does not. A fade object
            // that was inactive at Awake is still found here.
            blackFadeCamera = this.gameObject
              .GetComponentsInChildren<BlackFade>(true)
              .FirstOrDefault();
        }
        return this.blackFadeCamera;
    }

    /// <summary>
    /// Get all animator controller Trigger parameters.
    /// </summary>
    /// <returns></returns>
    public AnimatorControllerParameter[] GetAnimatorControllerParameters()
    {
        if (animatorController == null)
        {
            // Covers calls made before Awake has fetched the Animator.
            animatorController = gameObject.GetComponent<Animator>();
        }
        return animatorController.parameters;
    }
}
