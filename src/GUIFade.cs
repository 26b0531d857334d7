/*
 * Full-screen colour overlay that fades over time: SetFade picks the fade-in or fade-out curve and
 * duration and resets the timer, Update advances the timer toward the duration, and OnGUI draws a
 * stretched white texture tinted with color, its alpha taken from the curve at timer divided by
 * duration.
 */
using UnityEngine;

public class GUIFade : MonoBehaviour
{
    public bool resetOnEnable = true;
    public bool fadeToBlack;

    [Space(10)]
    public float fadeInDuration = 1;
    public AnimationCurve fadeInCurve = AnimationCurve.Linear(0, 1, 1, 0);

    [Space(5)]
    public float fadeOutDuration = 1;
    public AnimationCurve fadeOutCurve = AnimationCurve.Linear(0, 0, 1, 1);

    public bool autoDestroyOnComplete = false;
    public Color color = Color.black;

    private float timer;
    private Texture2D blank;
    private AnimationCurve anim;
    private float duration;

    public void Awake()
    {
        blank = new Texture2D(1, 1);
        blank.SetPixel(0, 0, new Color(1f, 1f, 1f, 1f));
        blank.Apply();

        SetFade(fadeToBlack);
    }

    public void OnEnable()
    {
        if (resetOnEnable)
        {
            SetFade(fadeToBlack);
        }
    }

    public void SetFade(bool fadeToBlack)
    {
        timer = 0;
        anim = fadeToBlack ? fadeOutCurve : fadeInCurve;
        duration = fadeToBlack ? fadeOutDuration : fadeInDuration;
    }

    public void Update()
    {
        // Unscaled time keeps the fade running even when the time scale is zero.
        timer = Mathf.MoveTowards(timer, duration, Time.unscaledDeltaTime);
    }

    public void OnGUI()
    {
        color.a = anim.Evaluate(timer / duration);

        if (color.a != 0)
        {
            GUI.color = color;
            GUI.DrawTexture(new Rect(0, 0, Screen.width, Screen.height), blank);
        }

        // MoveTowards lands exactly on duration, so this equality holds once the fade has
        // finished.
        if (autoDestroyOnComplete && timer == duration)
        {
            Destroy(this);
        }
    }
}
