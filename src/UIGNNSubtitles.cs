/*
 * Sets up a subtitles layer whose background and blur images are switched on at awake from two
 * flags, and hides it through an exit animation or, when already inactive, a direct jump to the
 * hidden state.
 */
using UnityEngine;
using UnityEngine.UI;
using System;

public class UIGNNSubtitles : UILayer
{
    public bool backgroundImageEnabled = false;
    public bool gausBlurEnabled = false;

    public UIGNNSubtitles()
    {

    }

    protected override void OnAwake()
    {   
        GetUIComponent<Image>("Background Image").gameObject.SetActive(backgroundImageEnabled);
        GetUIComponent<Image>("GausBlur Filter Image").gameObject.SetActive(gausBlurEnabled);
    }

    public override void OnExitAction(Action action = null)
    {
        if (gameObject.activeInHierarchy)
        {
            Action<string> callback = (trigger) => { gameObject.SetActive(false); if (action != null) { action(); } };
            PlayAnimation("Exit", callback);
        }
        else
        {
            // On this inactive path the passed action is never invoked.
            ResetAllAnimatorControllerTriggers();
            animatorController.Play("Hide");
        }
    }
}
