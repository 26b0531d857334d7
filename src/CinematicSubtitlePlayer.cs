/*
 * Shows timed subtitle lines for one cinematic subscene on a UI Text, driven frame by frame from
 * Update. Init must be called first. It finds or creates a canvas, pulls the lines for the chosen
 * language from CinematicSubtitles data into a queue, and locates the text and timer elements. A
 * two-state machine then shows each line once the time since Init reaches its start and moves on
 * when it reaches its end, until the queue is empty and OnEnd clears the display.
 */
using UnityEngine;

using QiHe.Yaml.Grammar;

using System.Linq;
using System.Collections.Generic;
using System.Collections;
using UnityEngine.UI;
using System;

public class CinematicSubtitlePlayer : MonoBehaviour
{
    enum SubtitleState
    {
        NONE,
        PLAYING
    }

    /// <summary>
    /// Lines still to be shown; the one on screen or waiting to start is dequeued into currentLine.
    /// </summary>
    private Queue<CinematicSubtitles.SubtitleLine> lines = new Queue<CinematicSubtitles.SubtitleLine>();
    private SubtitleState state;
    CinematicSubtitles.SubtitleLine[] subtitleLines;
    private Text uiText;
    private string currentRaceFileName = string.Empty;
    private string currentSubsceneName = string.Empty;

    /// <summary>
    /// Seconds since Init, not since the current line began, so line start and end times are
    /// offsets from Init.
    /// </summary>
    private float elapsedTime;
    private CinematicSubtitles.SubtitleLine currentLine = null;
    private bool ended = false;
    private Text timer = null;
    private Canvas canvas;

    static bool yamlLoaded = false;
    public void Init(string raceFileName, string subScenename, Language subtitleLanguage, Canvas canvas)
    {
        // Clears any earlier run first, so Init can be called again on the same component.
        Reset();

        // Without a supplied canvas, a generic prefab is instantiated under this object and all
        // its children are moved to the Default layer; if the prefab is missing, Init returns
        // before loading any lines.
        if (canvas == null) {
            string path = "ContentPrefabs/UI/Generic SubtitlePlayer UI";
                    var subtitlePrefab = AssetManager.Get().Resource<GameObject>(path , false);
                    if (subtitlePrefab == null) {
                        UnityEngine.Debug.LogWarning("[CinematicSubtitlePlayer] Can not find Resource from path: "+path +" . Return!");
                        return;
                    }
                    else {
                        var rtInstance = GameObject.Instantiate(subtitlePrefab);
                        rtInstance.transform.SetParent(transform);
                        rtInstance.transform.localPosition = Vector3.zero;
                        rtInstance.transform.localScale = new Vector3(1.0f, 1.0f, 1.0f);

                        this.canvas = rtInstance.GetComponentsInChildren<Canvas>(true).FirstOrDefault();
                        
                        rtInstance.GetComponentsInChildren<Transform>(true).ToList().ForEach(m => {
                                    m.gameObject.layer = LayerMask.NameToLayer("Default");
                        });
                    }
        } 
        else {
            this.canvas = canvas;
        }
                
        currentRaceFileName = raceFileName;

        currentSubsceneName = subScenename;

        // Any lookup can miss: no data for the file, no such subscene, or no lines for the
        // language name. The queue then stays empty and the player ends at once.
        if (SerializedData<CinematicSubtitles>.Has(raceFileName) == true)
        {
            var data = SerializedData<CinematicSubtitles>.Get(currentRaceFileName);
            if (data != null)
            {
                var subscene = data.GetSubScene(currentSubsceneName);
                if (subscene != null)
                {
                    subtitleLines = subscene.GetSubtitleLine(subtitleLanguage.Name);
                    if(subtitleLines != null)
                    {
                        for (int i = 0; i < subtitleLines.Length; i++)
                        {
                            lines.Enqueue(subtitleLines[i]);
                        }
                    }
                }
            }
        }

        // The text element is found by name, "SubtitlesText" first and "Subtitle" as fallback,
        // including inactive children.
        uiText = this.canvas.transform.gameObject.GetComponentsInChildren<Text>(true).FirstOrDefault(m => m.gameObject.name == "SubtitlesText");
        
        if (uiText == null)
        {
            uiText = this.canvas.transform.gameObject.GetComponentsInChildren<Text>(true).FirstOrDefault(m => m.gameObject.name == "Subtitle");
        }

        timer = this.canvas.transform.gameObject.GetComponentsInChildren<Text>(true).FirstOrDefault(m => m.gameObject.name == "Timer");
        if (timer != null)
        {
            timer.gameObject.SetActive(false);
        }

        // With no lines the player ends immediately, so Update does nothing.
        if (lines.Count > 0)
        {
            currentLine = lines.Dequeue();
        }
        else
        {
            OnEnd();
        }

        FontLocalizator fontLocalizator = uiText.gameObject.GetComponent<FontLocalizator>();
        if (fontLocalizator == null)
        {
            // Added on demand so the subtitle font follows the current subtitle language.
            fontLocalizator = uiText.gameObject.AddComponent<FontLocalizator>();
        }
        fontLocalizator.ChangeFonts(Localization.Get().GetCurrentSubtitleLanguage());

        SettingsGroup settings = UserSettings.GetSettings(UserSettings.Type.Interface);
        // Subtitles stay hidden unless the user setting is on; it defaults to false.
        bool showSubtitles = settings.GetBool("ShowSubtitles",false);
        SetVisible(showSubtitles);
    }

    private void Reset()
    {
        ended = false;
        elapsedTime = 0.0f;
        // Re-enables the component so Update runs again after an earlier run.
        enabled = true;
        ChangeState(SubtitleState.NONE);
        lines.Clear();
    }

    void Update()
    {

        FSM();

        ShowTimer();
    }

    void FSM()
    {
        // Does nothing before Init has set a first line or after the end.
        if (currentLine == null || ended)
            return;

        elapsedTime += Time.deltaTime;

        // At most one transition happens per frame. Example: a line with start 2 and end 5 shows
        // its text on the first frame where elapsedTime reaches 2 and is replaced on the first
        // frame at or past 5.
        switch (state)
        {
            case SubtitleState.NONE:
                {
                    if (elapsedTime >= currentLine.GetStartTime())
                    {
                        // The key is resolved through the current subtitle language at display
                        // time, not at Init.
                        var text = Localization.Get().GetCurrentSubtitleLanguage().GetText(currentLine.GetKey());
                        if (uiText != null)
                        {
                            uiText.text = text;
                        }

                        ChangeState(SubtitleState.PLAYING);
                    }
                    break;
                }

            case SubtitleState.PLAYING:
                {
                    if (elapsedTime >= currentLine.GetEndTime())
                    {
                        // A next line whose start time has already passed appears on the following
                        // frame.
                        OnNextSubtitleLine();
                    }

                    break;
                }
        }
    }


    private void ChangeState(SubtitleState newState)
    {
        state = newState;
    }

    private void OnNextSubtitleLine()
    {
        // The text is cleared between lines so nothing shows in the gap before the next start
        // time.
        if (lines.Count > 0)
        {
            currentLine = lines.Dequeue();
            ChangeState(SubtitleState.NONE);

            if (uiText != null)
            {
                uiText.text = string.Empty;
            }
        }
        else
        {
            OnEnd();
        }
    }

    public CinematicSubtitles.SubtitleLine[] GetSubtitleLines()
    {
        return subtitleLines;
    }

    void OnEnd()
    {
        // The flag makes repeated calls, such as Exit after a natural end, do nothing.
        if (ended)
            return;

        ended = true;
        if (uiText != null)
        {
            uiText.text = string.Empty;
        }

        if (timer != null)
        {
            timer.text = string.Empty;
        }

        lines.Clear();
    }

    void ShowTimer()
    {
    }

    public Canvas GetCanvas() { return canvas; }
    public Text GetUIText() { return uiText; }

    /// <summary>
    /// Hides or shows the whole canvas object, not only the text.
    /// </summary>
    public void SetVisible(bool visible)
    {
        if (canvas != null)
        {
            canvas.gameObject.SetActive(visible);
        }
    }

    public void ShowTimer(bool show)
    {
        if (timer != null)
        {
            timer.gameObject.SetActive(show);
        }
    }

    public void Exit()
    {
        OnEnd();
    }
}
