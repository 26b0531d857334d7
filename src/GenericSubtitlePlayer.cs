using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Shows subtitles on a UI prefab it creates under its own object: one text key set directly, or
/// the timed lines of a GenericSubtitle, each shown from its start to its end time. An optional
/// "Timer" text counts the seconds since StartTimer.
/// </summary>
public class GenericSubtitlePlayer : MonoBehaviour
{
    private GameObject ui;
    private UILayer layer;
    private Text uiText;
    private Text timer;
    private Vector3 originalTextPosition;

    private Queue<GenericSubtitle.GenericSubtitleLine> lines = new Queue<GenericSubtitle.GenericSubtitleLine>();
    private GenericSubtitle.GenericSubtitleLine currentLine;
    private bool lineShown;
    private float elapsedTime;

    private bool timerRunning;
    private float timerTime;

    /// <summary>
    /// The text is the child named "SubtitlesText", or else "Subtitle"; the prefab's UILayer, when
    /// it has one, plays the show and hide animations.
    /// </summary>
    public void Create(string prefabPath)
    {
        GameObject prefab = AssetManager.Get().Resource<GameObject>(prefabPath, false);
        if (prefab == null)
        {
            Debug.LogWarning("[GenericSubtitlePlayer] Can not find Resource from path: " + prefabPath);
            return;
        }

        ui = Instantiate(prefab);
        ui.transform.SetParent(transform);
        ui.transform.localPosition = Vector3.zero;
        ui.transform.localScale = Vector3.one;

        layer = ui.GetComponentInChildren<UILayer>(true);
        Text[] texts = ui.GetComponentsInChildren<Text>(true);
        uiText = texts.FirstOrDefault(m => m.gameObject.name == "SubtitlesText");
        if (uiText == null)
            uiText = texts.FirstOrDefault(m => m.gameObject.name == "Subtitle");
        timer = texts.FirstOrDefault(m => m.gameObject.name == "Timer");

        if (uiText != null)
            originalTextPosition = uiText.rectTransform.anchoredPosition;
        if (timer != null)
            timer.gameObject.SetActive(false);
        SetText(string.Empty);
    }

    /// <summary>
    /// An empty key clears the text and hides the layer; a line shows it when the subtitles are on
    /// (the Interface setting ShowSubtitles).
    /// </summary>
    public void SetText(string textKey)
    {
        if (uiText != null)
            uiText.text = string.IsNullOrEmpty(textKey) ? string.Empty : Localization.Get().GetCurrentSubtitleLanguage().GetText(textKey);
        if (string.IsNullOrEmpty(textKey))
            Hide();
        else if (UserSettings.GetSettings(UserSettings.Type.Interface).GetBool("ShowSubtitles", false))
            Show();
    }

    public void Show()
    {
        if (ui == null)
            return;
        ui.SetActive(true);
        if (layer != null)
        {
            layer.gameObject.SetActive(true);
            layer.OnEnterAction();
        }
    }

    /// <summary>
    /// Plays the layer's exit animation unless immediate, in which case it hides at once.
    /// </summary>
    public void Hide(bool immediate = false)
    {
        if (ui == null)
            return;
        if (layer != null && !immediate)
            layer.OnExitAction();
        else
            ui.SetActive(false);
    }

    public void Play(GenericSubtitle subtitles)
    {
        Stop();
        foreach (GenericSubtitle.GenericSubtitleLine line in subtitles.GetSubtitleLines())
            lines.Enqueue(line);
        NextLine();
    }

    public void Stop()
    {
        lines.Clear();
        currentLine = null;
        SetText(string.Empty);
    }

    public void ShowTimer(bool show)
    {
        if (timer != null)
            timer.gameObject.SetActive(show);
    }

    public void StartTimer()
    {
        timerTime = 0f;
        timerRunning = true;
    }

    public void StopTimer()
    {
        timerRunning = false;
    }

    public Text GetSubtitleUIText()
    {
        return uiText;
    }

    public Vector3 GetOriginalUITextAnchoredPosition()
    {
        return originalTextPosition;
    }

    void Update()
    {
        if (timerRunning)
        {
            timerTime += Time.deltaTime;
            if (timer != null)
                timer.text = timerTime.ToString("0.00");
        }

        if (currentLine == null)
            return;

        elapsedTime += Time.deltaTime;
        if (!lineShown && elapsedTime >= currentLine.GetStartTime())
        {
            SetText(currentLine.GetKey());
            lineShown = true;
        }
        if (lineShown && elapsedTime >= currentLine.GetEndTime())
        {
            SetText(string.Empty);
            NextLine();
        }
    }

    /// <summary>
    /// Line times count from Play.
    /// </summary>
    private void NextLine()
    {
        if (currentLine == null)
            elapsedTime = 0f;
        currentLine = lines.Count > 0 ? lines.Dequeue() : null;
        lineShown = false;
    }
}
