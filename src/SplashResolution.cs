/*
 * On the macOS player only, and only when it starts in fullscreen, drops out of fullscreen and
 * sets it again after two frames. It uses the saved "Resolution" setting, stored as "WxH", and
 * otherwise the last entry in Screen.resolutions or the current resolution. The chosen size is
 * written back to the settings and saved.
 */
using System;
using UnityEngine;

public class SplashResolution : MonoBehaviour
{
    // Use this for initialization
    void Start()
    {
        StartCoroutine(StartRoutine());
    }

    System.Collections.IEnumerator StartRoutine()
    {
        
        if (Screen.fullScreen && Application.platform == RuntimePlatform.OSXPlayer)
        {
            SettingsGroup graphicSettings = UserSettings.GetSettings(UserSettings.Type.Graphics);
            string res = graphicSettings.GetString("Resolution", string.Empty);
            // For example, "1920x1080" gives w 1920 and h 1080. An empty or malformed value leaves
            // resolution[1] out of range; the exception is caught and logged.
            string[] resolution = res.Split('x');
            int w = 0;
            int h = 0;
            try {
                w = Utils.ParseInt(resolution[0], 0);
                h = Utils.ParseInt(resolution[1], 0);
            } catch (Exception e) {
                Debug.LogWarning("There's no default resolution: " + e.Message);
            }

            // no resolution setting
            if(w == 0 || h == 0) {
                if (Screen.resolutions.Length >= 1) {
                    w = Screen.resolutions[Screen.resolutions.Length - 1].width;
                    h = Screen.resolutions[Screen.resolutions.Length - 1].height;
                } else {
                    Debug.LogWarning("There are no resolutions!");
                    Resolution r = Screen.currentResolution;
                    w = r.width;
                    h = r.height;
                }

            }

            Screen.fullScreen = false;
            // Two frames pass after leaving fullscreen before fullscreen is set again at the
            // chosen size.
            yield return null;
            yield return null;
            Screen.SetResolution(w, h, true);
            graphicSettings.Set("Resolution", w + "x" + h);//override the setting to set the fullscreen resolution properly
            UserSettings.Save();
            yield return null;
        }
    }

    // Update is called once per frame
    void Update()
    {

    }
}
