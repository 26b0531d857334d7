/*
 * Unity stage that plays a queue of news-broadcast events, each a MessageGNNEvent handed to a
 * child GNNDirectorController that drives the scene and reports progress through callbacks wired
 * in InitStage. Update runs a small state machine: INTRODUCTION waits for the intro duration, or
 * for both the narrator-audio and camera-intro signals, and then starts the event. When the
 * director finishes a sequence, the next queued event plays at once; if the queue is empty, ENDING
 * waits endingDelay and calls End. The skip button and the ending path share EndEvent, and End
 * tears down the UI states, pops the stage and resets the fields so the stage can be launched
 * again. GNNRankings, below, loads a table from turns to ranking types out of YAML.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using Backend;

public class StageGNNView : Stage
{
    private const string gnnEventYAMLPath = "GameplayData/GNNEvent";
    private const string gnnEventDLCYAMLPath = "GameplayData/GNNEventDLC";
    private const string MUSIC_FOLDER = "Audio/Music/GNN/";

    public Transform globalsChild;

    public VideoTexture video;

    public static string Identifier = "GNNScreen";

    /// <summary>
    /// Static, so it is shared by all instances; it selects the random source in GetRandomInt and
    /// stops OnFinishEvent from entering ENDING, and Reset sets it back to false.
    /// </summary>
    private static bool debugMode = false;

    /// <summary>
    /// Static, so the voice-language check in Launch spans stage instances.
    /// </summary>
    private static string lastVoiceLanguageShortName = string.Empty;

    private GNNDirectorController gnnDirector;
    /// <summary>
    /// A single timer serves both INTRODUCTION and ENDING, and each transition zeroes it.
    /// </summary>
    private float elapsedTime;
    /// <summary>
    /// Both this flag and cameraIntroductionEnded must be true to end the intro before its full
    /// duration; FSM clears both when it starts the event.
    /// </summary>
    private bool narratorAudioclipEnded = false;
    private bool cameraIntroductionEnded = false;
    /// <summary>
    /// Makes OnCameraPreRenderer do its work only once; only Reset clears it.
    /// </summary>
    private bool onPreRenderer = false;
    private SWFGNN swfGNN;
    private GenericSubtitlePlayer subtitlePlayer;
    /// <summary>
    /// One-shot action run by the next effective camera pre-render and then dropped.
    /// </summary>
    private System.Action onCameraPrerendererAction;
    /// <summary>
    /// PlayIntroduction plays the entry at index 0, resolved under MUSIC_FOLDER.
    /// </summary>
    private string[] musicPaths = { "14 V01GNN", "10 - Galactic News" };
    private AudioSourceConfig backgroundMusicAudioSource = null;

    /// <summary>
    /// False when no GameStage exists at Awake, meaning the stage runs standalone; this flag
    /// changes Start, destruction and the handling of the video ending.
    /// </summary>
    private bool playingOnGame = true;
    private float endingDelay = 3.15f;

    /// <summary>
    /// FIFO of pending events: AddMessage enqueues, Launch and PlayNextEvent dequeue, and End
    /// clears it.
    /// </summary>
    private Queue<MessageGNNEvent> messages = new Queue<MessageGNNEvent>();

    private State currentState = State.INTRODUCTION;
    /// <summary>
    /// NONE and END have no case in FSM, so Update does nothing in those states.
    /// </summary>
    private enum State
    {
        NONE = 0,
        INTRODUCTION = 1,
        ROBOTS_TALK = 2,
        ENDING = 3,
        END = 4
    }

    #region Stage
    public void Awake()
    {
        // The mode must be known before InitStage, which reads playingOnGame.
        if (GameStage.Ref == null)
        {
            playingOnGame = false;
        }
        InitStage();
    }

    /// <summary>
    /// The first pre-render after a Reset notifies the director and runs any pending action; later
    /// pre-renders do nothing until the flag is cleared again.
    /// </summary>
    void OnCameraPreRenderer()
    {
        if (!onPreRenderer)
        {
            onPreRenderer = true;
            gnnDirector.OnCameraPreRenderer();

            if (onCameraPrerendererAction != null)
            {
                onCameraPrerendererAction();
                onCameraPrerendererAction = null;
            }
        }
    }

    public override void Start()
    {
        // Standalone, base.Start is skipped and DebugLaunch is called instead, and its body is
        // empty.
        if (playingOnGame)
        {
            base.Start();
        }
        else
        {
            DebugLaunch();
        }
    }

    public override void OnStagePreEnable()
    {
        AudioManager.Ref.StopChannel("VO", true);
    }

    public override void OnStageLoaded()
    {
        base.OnStageLoaded();
        // Registered on load and unregistered on destroy in both modes, while the base destroy
        // runs only in game.
        Localization.Get().Messages.RegisterObserver(this, -1);
    }

    public override void OnStageDestroyed()
    {
        if (playingOnGame)
        {
            base.OnStageDestroyed();
        }
        Localization.Get().Messages.UnregisterObserver(this, -1);
    }

    public void OnSWFBlackFadeEnded()
    {
        video.GetComponent<Renderer>().enabled = false;
    }

    /// <summary>
    /// The callbacks are wired only once, while the director field is still empty. If no director
    /// is found, the method returns before it sets up the UI, the video or the pre-render hook. It
    /// ends in NONE, so nothing advances until PlayIntroduction sets INTRODUCTION.
    /// </summary>
    private void InitStage()
    {
        if (gnnDirector == null)
        {
            gnnDirector = gameObject.transform.GetComponentInChildren<GNNDirectorController>();
            if (gnnDirector == null)
            {
                Debug.LogError("[StageGNNView] GNN Director Controller not find!. Return!");
                return;
            }
            gnnDirector.SetOnPlayGNNEventStepCallback(OnPlayGNNEventStep);
            gnnDirector.SetOnFinishGNNEventStepCallback(OnFinishStep);
            gnnDirector.SetOnFinishGNNSequenceCallback(OnFinishSequence);

            gnnDirector.SetNarratorAudioclipEndCallback(OnNarratorAudioclipEnd);
            gnnDirector.SetStartGNNEventTestCallback(StartGNNEventDebugTest);

            gnnDirector.SetPlaySubtitlesCallback(PlaySubtitles);
            gnnDirector.SetSendSubtitlesCallback(SendSubtitlesToUI);
            gnnDirector.SetCameraAnimationIntroductionEndCallback(CameraFBXAnimationIntroductionEnd);
        }

        if (!playingOnGame)
        {
            InitGlobalsComponents();
        }

        PushUIGNNState();
        video.SetOnFinishCallback(OnMovieTextureGNNIntroductionEnd);
        video.Stop();
        video.SetVisible(false);
        gameObject.transform.GetComponentInChildren<CameraPreRendererHelper>().SetPreRenderCallback(OnCameraPreRenderer);
        ChangeState(State.NONE);
    }

    private void InitGlobalsComponents()
    {
        if (!playingOnGame)
        {
            if (globalsChild == null)
            {
                // If the inspector did not assign globalsChild, standalone mode looks it up by the
                // child path GNN/Globals.
                globalsChild = transform.FindChild("GNN").FindChild("Globals");
            }
            globalsChild.gameObject.SetActive(true);
        }
    }

    /// <summary>
    /// Pops in-game options if they are on top, then pushes ClearScreen and GNN only when GNN is
    /// not already current, so repeated calls don't stack states; End pops them in reverse order.
    /// </summary>
    private void PushUIGNNState()
    {
        if (UIManager.Get().GetCurrentState() == UIManager.Get().GetState<UIStateInGameOptions>())
        {
            UIManager.Get().PopState<UIStateInGameOptions>(true);
        }

        if (UIManager.Get().GetCurrentState() != UIManager.Get().GetState<UIStateGNN>())
        {
            UIManager.Get().PushState<UIStateClearScreen>();
            UIManager.Get().PushState<UIStateGNN>();
            UIManager.Get().GetState<UIStateGNN>().SetOnSkipCallback(OnSkipButton);

            swfGNN = UIManager.Get().GetState<UIStateGNN>().GNN;
            swfGNN.onBlackFadeEnded = OnSWFBlackFadeEnded;
            swfGNN.onStarEndDelegate = OnSWFGNNStartEnded;
            swfGNN.showSkipButtonCallback = ShowSkipButton;
            SetDefaultUIState();
        }

        if (subtitlePlayer != null)
        {
            // Subtitles from an earlier event are hidden immediately.
            subtitlePlayer.Hide(true);
        }
    }

    /// <summary>
    /// Requires at least one queued message, because Queue.Dequeue throws InvalidOperationException
    /// when the queue is empty.
    /// </summary>
    public void Launch()
    {
        //Check if Voice Language has changed since last visit.
        if (lastVoiceLanguageShortName != Localization.Get().GetCurrentVoiceLanguage().ShortName)
        {
            // Event YAML is reloaded with the voice-language override active and the asset cache
            // off, so its assets resolve for the new language; both settings are then restored.
            AssetManager.Get().SetLanguageOverride(Localization.Get().GetCurrentVoiceLanguage());
            AssetManager.Get().UseCache = false;
            YamlHelper.LoadYamls(new List<string> { gnnEventYAMLPath, gnnEventDLCYAMLPath });
            AssetManager.Get().UseCache = true;
            AssetManager.Get().ClearLanguageOverride();
            lastVoiceLanguageShortName = Localization.Get().GetCurrentVoiceLanguage().ShortName;
        }

        SortMessages();
        PushUIGNNState();
        gnnDirector.SetDebugMode(false);

        // Passed to the director with the event: it calls OnLaunch and schedules PlayIntroduction
        // for the next camera pre-render.
        System.Action action = () =>
        {
            gnnDirector.OnLaunch();
            onCameraPrerendererAction = PlayIntroduction;
        };

        if (subtitlePlayer != null)
        {
            subtitlePlayer.Stop();
        }
        gnnDirector.PrepareGNNEvent(messages.Dequeue(), action);
    }

    public void DebugLaunch()
    {
    }
    #endregion

    #region UI
    private void SetDefaultUIState()
    {
        swfGNN.GoToAndStop(1);
        swfGNN.HideImage();
        swfGNN.Stop();
    }
    #endregion

    #region Debug
    private void OnDebugPlayEventButton(MessageGNNEvent message)
    {
        PushUIGNNState();

        if (subtitlePlayer != null)
        {
            subtitlePlayer.Stop();
        }
        gnnDirector.PrepareGNNEvent(message, PlayIntroduction);
    }

    /// <summary>
    /// Debug path that enqueues all events and starts the first intro at once instead of waiting
    /// for a pre-render.
    /// </summary>
    private void OnDebugPlayAllEventsButton(IEnumerable<MessageGNNEvent> _messages)
    {
        foreach(MessageGNNEvent msg in _messages)
        {
            AddMessage(msg);
        }

        PushUIGNNState();

        if (subtitlePlayer != null)
        {
            subtitlePlayer.Stop();
        }
        gnnDirector.PrepareGNNEvent(messages.Dequeue(), null);
        PlayIntroduction();
    }
    #endregion

    #region Internal Stuff
    #region State_Operations
    private void ChangeState(State newState)
    {
        currentState = newState;
    }

    private void ResetTimer()
    {
        elapsedTime = 0;
    }
    #endregion

    #region EventsFlow & Music

    public void PlayIntroduction()
    {
        // Entering INTRODUCTION with a zeroed timer starts the intro countdown in FSM.
        ChangeState(State.INTRODUCTION);

        video.SetVisible(false);
        string musicRelativePath = musicPaths[0];
        PlayMusic(musicRelativePath);
        elapsedTime = 0f;

        gnnDirector.PrepareIntroductionAndPlay();
    }

    public void StartGNNEvent()
    {
        gnnDirector.StartGNNEvent();
        ChangeState(State.ROBOTS_TALK);
    }

    /// <summary>
    /// Same as StartGNNEvent, but it also stops and hides the video first.
    /// </summary>
    public void StartGNNEventDebugTest()
    {
        video.Stop();
        video.SetVisible(false);

        gnnDirector.StartGNNEvent();
        ChangeState(State.ROBOTS_TALK);
    }
    #endregion
    #endregion

    #region FSM
    #region Update

    public override void Update()
    {
        FSM();
    }

    void FSM()
    {
        // Example: with an intro duration of 10 s, if the narrator and camera intro both finish at
        // 6 s the event starts at 6 s, otherwise at 10 s. In ENDING, after 3.15 s EndEvent ends
        // the stage, or it plays the next event if one was queued during the delay, and the state
        // becomes END.
        switch (currentState)
        {
            case State.INTRODUCTION:
                {
                    elapsedTime += Time.deltaTime;
                    if (elapsedTime >= gnnDirector.GetCurrentIntroductionDuration() || (narratorAudioclipEnded && cameraIntroductionEnded))
                    {
                        elapsedTime = 0;
                        narratorAudioclipEnded = false;
                        cameraIntroductionEnded = false;

                        StartGNNEvent();
                    }
                }
                break;
            case State.ROBOTS_TALK:
                {
                }
                break;
            case State.ENDING:
                {
                    elapsedTime += Time.deltaTime;
                    if (elapsedTime >= endingDelay)
                    {
                        elapsedTime = 0;
                        EndEvent();
                        ChangeState(State.END);
                    }
                }
                break;
        }
    }
    #endregion
    #endregion

    /// <summary>
    /// Loads the clip under MUSIC_FOLDER and plays it on the Music/GNN channel, keeping the handle
    /// for StopBackgroundMusic.
    /// </summary>
    private void PlayMusic(string relativePath)
    {
        string musicPath = MUSIC_FOLDER + relativePath;
        AudioClip ac = AssetManager.Get().Resource<AudioClip>(musicPath, true);

        string audioChannelName = "Music/GNN";
        string audioSourcePath = "Audio/AudioSources/GenericMusic";

        backgroundMusicAudioSource = AudioManager.Ref.PlayDirect(ac, null, audioChannelName, audioSourcePath);
    }

    /// <summary>
    /// Requires a prior PlayMusic call, because the handle is null until then.
    /// </summary>
    public void StopBackgroundMusic()
    {
        backgroundMusicAudioSource.Stop();
    }

    #region FlowCallbacks

    private void OnPlayGNNEventStep()
    {
    }

    private void OnFinishStep()
    {
    }

    private void OnFinishSequence()
    {
        OnFinishEvent();
    }

    /// <summary>
    /// With events still queued, the next one plays immediately; otherwise the stage enters ENDING,
    /// unless debugMode is set, in which case it stays in its current state.
    /// </summary>
    private void OnFinishEvent()
    {
        elapsedTime = 0f;

        if (messages.Count > 0)
        {
            PlayNextEvent();
        }
        else if (!debugMode)
        {
            ChangeState(State.ENDING);
        }
    }
    #endregion

    #region GNNEvent_FlowController_Callbacks
    /// <summary>
    /// In game, the video end is broadcast as a message; standalone, the SWF fades to black, and
    /// OnSWFBlackFadeEnded then hides the video renderer. Both paths count as the end of the camera
    /// intro.
    /// </summary>
    private void OnMovieTextureGNNIntroductionEnd()
    {
        if (playingOnGame)
        {
            Backend.Core.Client.Get().DispatchMessage(new MessageOnVideoEnded("gnn"));
        }
        else
        {
            swfGNN.FadeToBlack();
        }

        OnFrontendIntroductionEnd();
    }

    private void CameraFBXAnimationIntroductionEnd()
    {
        OnFrontendIntroductionEnd();
    }

    private void OnSWFGNNStartEnded()
    {
    }

    private void OnFrontendIntroductionEnd()
    {
        cameraIntroductionEnded = true;
    }

    private void OnNarratorAudioclipEnd()
    {
        narratorAudioclipEnded = true;
    }
    #endregion

    #region GNNUI_Manager_Callbacks

    private void ShowSkipButton()
    {
        // The label reads Next while more events are queued and Skip on the last one.
        string name = (messages.Count > 0) ? Localization.Get().GetText("FE_GNN_UI_NEXT_BUTTON") : Localization.Get().GetText("FE_GNN_UI_SKIP_BUTTON");
        UIManager.Get().GetState<UIStateGNN>().ShowSkipButton(true);
        UIManager.Get().GetState<UIStateGNN>().SetSkipButtonLabel(name);
    }

    /// <summary>
    /// Skipping either ends the stage or moves to the next event, through EndEvent.
    /// </summary>
    private void OnSkipButton()
    {
        elapsedTime = 0f;
        EndEvent();
    }

    private void OnNextButton()
    {
        if (messages.Count > 0)
        {
            PlayNextEvent();
        }
    }

    /// <summary>
    /// Shared by the skip button and the ENDING timeout.
    /// </summary>
    private void EndEvent()
    {
        if (messages.Count == 0)
        {
            End();
        }
        else
        {
            PlayNextEvent();
        }
    }
    #endregion

    #region GNNEvent_Queue_Manager
    public void AddMessage(MessageGNNEvent messageGNNEvent)
    {
        messages.Enqueue(messageGNNEvent);
    }

    public int GetEnqueueMessagesCount()
    {
        return messages.Count;
    }

    /// <summary>
    /// Skips the intro: the event is prepared with no completion action and started directly in
    /// ROBOTS_TALK, and the skip label is refreshed for the remaining count.
    /// </summary>
    private void PlayNextEvent()
    {
        elapsedTime = 0f;
        if (subtitlePlayer != null)
        {
            subtitlePlayer.Stop();
        }
        gnnDirector.PrepareGNNEvent(messages.Dequeue(), null);

        video.Stop();
        video.SetVisible(false);
        StartGNNEvent();

        //We have not to wait the Ambassodor audio
        narratorAudioclipEnded = true;
        ShowSkipButton();
    }

    private void SortMessages()
    {
    }

    private void CreateUISubtitles()
    {
        // The subtitle player is added lazily, as a component on this object, the first time
        // subtitles are needed.
        subtitlePlayer = gameObject.AddComponent<GenericSubtitlePlayer>();
        subtitlePlayer.Create("ContentPrefabs/UI/UI Subtitles GNN");
    }

    /// <summary>
    /// Null subtitles are ignored; visibility follows the ShowSubtitles interface setting, read on
    /// every call and false when unset.
    /// </summary>
    public void PlaySubtitles(GenericSubtitle subtitles)
    {
        if (subtitles == null)
        {
            return;
        }

        if (subtitlePlayer == null)
        {
            CreateUISubtitles();
        }

        if (subtitlePlayer != null)
        {
            subtitlePlayer.Play(subtitles);
        }

        SettingsGroup setting = UserSettings.GetSettings(UserSettings.Type.Interface);
        bool showSubtitles = setting.GetBool("ShowSubtitles", false);
        if (subtitlePlayer != null)
        {
            if (showSubtitles)
            {
                subtitlePlayer.Show();
            }
            else
            {
                subtitlePlayer.Hide(false);
            }
        }
    }

    /// <summary>
    /// Same visibility rule as PlaySubtitles, then the text is set from the key.
    /// </summary>
    public void SendSubtitlesToUI(string textKey)
    {
        if (subtitlePlayer == null)
        {
            CreateUISubtitles();
        }

        SettingsGroup setting = UserSettings.GetSettings(UserSettings.Type.Interface);
        bool showSubtitles = setting.GetBool("ShowSubtitles", false);
        if (subtitlePlayer != null)
        {
            if (showSubtitles)
            {
                subtitlePlayer.Show();
            }
            else
            {
                subtitlePlayer.Hide(false);
            }

            subtitlePlayer.SetText(textKey);
        }
    }
    #endregion

    /// <summary>
    /// Returns the fields to their idle values and clears onPreRenderer so the next pre-render runs
    /// again; the queue is left alone, and End clears it first.
    /// </summary>
    private void Reset()
    {
        elapsedTime = 0f;
        debugMode = false;
        gnnDirector.SetDebugMode(false);
        onPreRenderer = false;
        video.Stop();
        video.SetVisible(false);
        ChangeState(State.NONE);

        if (subtitlePlayer != null)
        {
            subtitlePlayer.Stop();
            subtitlePlayer.Hide(true);
        }
    }

    /// <summary>
    /// Order matters: the skip callback is detached and the queue cleared before the director and
    /// fields reset, then the UI states are popped in the reverse of their push order around
    /// popping this stage and reporting the screen closed, and ambient music resumes.
    /// </summary>
    public override void End()
    {
        if (subtitlePlayer != null)
        {
            subtitlePlayer.SetText(string.Empty);
        }

        if (UIManager.Get().GetState<UIStateGNN>() != null)
        {
            UIManager.Get().GetState<UIStateGNN>().SetOnSkipCallback(null);
        }
        messages.Clear();
        gnnDirector.OnStageEnd();
        Reset();

        UIManager.Get().PopState<UIStateGNN>(true);
        GameStage.Ref.PopStage();
        Backend.Core.Client.Get().OnMessage(new MessageOnScreenClosed(Identifier));
        UIManager.Get().PopState<UIStateClearScreen>(true);
        AudioManager.Ref.Play("MUSIC_AMBIENT", null, false);
    }

    //auxiliar methods
    public static int GetRandomInt(int value)
    {
        // In normal mode the value comes from the universe's random stream 0. In debug mode it
        // comes from UnityEngine.Random.Range with int arguments, which excludes the upper bound
        // and gives 0 to value - 1.
        int result = 0;
        if (!debugMode)
        {
            GameRandom gameRandom = Backend.Core.Client.GetUniverse().GetRandom(0);
            result = gameRandom.Next(value);
        }
        else
        {
            result = Random.Range(0, value);
        }
        return result;
    }

    public override void OnMessage(Message message)
    {
        if (message is Localization.MessageOnLanguageChanged)
        {
            if (message.data != null && message.data.GetType() == typeof(Language))
            {
            }
        }
    }
}

[GameStaticData]
public class GNNRankings : SerializedData<GNNRankings>
{
    /// <summary>
    /// Maps each turn to the ranking types listed for it.
    /// </summary>
    private Dictionary<int, List<string>> rankingTypes = new Dictionary<int, List<string>>();
    //Method to get all Types for one turn
    public IEnumerable<string> GetRankingTypeByTurn(int turn)
    {
        // Turns without an entry give null, not an empty sequence, so callers must check for it.
        if (rankingTypes.ContainsKey(turn))
        {
            return rankingTypes[turn];
        }

        return null;
    }

    //YAML serialization methods
    public override void DeSerializeMappingEntry(QiHe.Yaml.Grammar.MappingEntry entry)
    {
        switch (((QiHe.Yaml.Grammar.Scalar)entry.Key).Text)
        {
            case "types":
                List<QiHe.Yaml.Grammar.DataItem> rankingEntries = ((QiHe.Yaml.Grammar.Sequence)entry.Value).Entries;
                // Each entry names one type and a list of mappings, each holding a turn number;
                // int.Parse throws on non-integer turns.
                foreach (QiHe.Yaml.Grammar.Mapping m in rankingEntries)
                {
                    string type = string.Empty;
                    List<int> turns = new List<int>();
                    foreach (QiHe.Yaml.Grammar.MappingEntry me in m.Entries)
                    {
                        switch (((QiHe.Yaml.Grammar.Scalar)me.Key).Text)
                        {
                            case "type":
                                type = ((QiHe.Yaml.Grammar.Scalar)me.Value).Text;
                                break;
                            case "turns":
                                List<QiHe.Yaml.Grammar.DataItem> turnEntries = ((QiHe.Yaml.Grammar.Sequence)me.Value).Entries;
                                foreach (QiHe.Yaml.Grammar.Mapping m2 in turnEntries)
                                {
                                    foreach (QiHe.Yaml.Grammar.MappingEntry me2 in m2.Entries)
                                    {
                                        switch (((QiHe.Yaml.Grammar.Scalar)me2.Key).Text)
                                        {
                                            case "turn":
                                                int turn = int.Parse(((QiHe.Yaml.Grammar.Scalar)me2.Value).Text);
                                                turns.Add(turn);
                                                break;
                                        }
                                    }
                                }
                                break;
                        }
                    }

                    // Example: type A with turns 3, -1 and 3 skips -1 and stores A twice under
                    // turn 3; duplicates are kept.
                    for (int i = 0; i < turns.Count; i++)
                    {
                        if (turns[i] < 0)
                        {
                            continue;
                        }

                        if (rankingTypes.ContainsKey(turns[i]))
                        {
                            rankingTypes[turns[i]].Add(type);
                        }
                        else
                        {
                            List<string> types = new List<string>();
                            types.Add(type);
                            rankingTypes.Add(turns[i], types);
                        }
                    }
                }
                break;
        }
    }
}
