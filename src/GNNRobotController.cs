/*
 * Drives a robot model's jaw bone from the loudness of a voice clip and manages its Animator
 * triggers and animation-event sounds. Talk copies the clip's interleaved samples into
 * audioClipData, starts playback through AudioManager and sets playing. While playing, FixedUpdate
 * turns the loudness around the current playback position into a 0–1 value and a rotation offset,
 * LateUpdate eases the jaw toward that pose, and Update ends the talk once the clip's length has
 * elapsed. Awake snapshots the speech settings, the default animator state, the trigger hashes and
 * the cut-animation marker, and Reset restores them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using static Backend.Civilizations.GNNEvent;

[UnityEngine.RequireComponent(typeof(UnityEngine.AudioSource))]
[UnityEngine.RequireComponent(typeof(UnityEngine.Animator))]
public class GNNRobotController : UnityEngine.MonoBehaviour
{
    #region SpeechSettings

    /// <summary>
    /// Tuning for the jaw movement; Awake copies these Inspector values into defaultSpeechSettings
    /// so RestoreLipSyncSettings can return to them.
    /// </summary>
    [System.Serializable]
    public class SpeechSettings
    {
        public int smoothTimes = 1;
        public int smoothNeighbours = 5;
        /// <summary>
        /// Used as the Slerp factor in LateUpdate; 1 snaps the jaw to its target each frame,
        /// smaller values ease toward it.
        /// </summary>
        public float jawSpeed = 1f;
        /// <summary>
        /// Absolute sample values below this count as silence in GetAverage, so background noise
        /// leaves the jaw closed.
        /// </summary>
        public float minTolerance = 0.1f;
        /// <summary>
        /// Width of the sample window averaged in GetAverage, counted in interleaved samples across
        /// all channels.
        /// </summary>
        public int promedyNeighbours = 2056;
        /// <summary>
        /// Multiplies each sample that passes minTolerance; GetAverage clamps it to between 1 and
        /// maxAmp.
        /// </summary>
        public float ampFactor = 3f;
    }

    #endregion

    #region Constants

    private const string defaultIdleTrigger = "idleGeneric01";

    #endregion

    #region Fields

    /// <summary>
    /// Only enables the log line in ActionEnded.
    /// </summary>
    [UnityEngine.HideInInspector()]
    public bool debugTestScene = false;

    public UnityEngine.Transform jawBone = null;

    /// <summary>
    /// Set by Talk or CloseJawRotZ and cleared by Reset; while set and not playing, LateUpdate
    /// holds the jaw closed each frame instead of leaving it to the animation.
    /// </summary>
    private bool talkLaunched = false;

    /// <summary>
    /// Closed and fully open jaw angles; the 19 degrees between them is the full range that
    /// loudness can open the jaw.
    /// </summary>
    public float closeJawRotZ = 266f;
    public float fullOpenJawRotZ = 285f;

    /// <summary>
    /// Sounds started by PlayAudio, keyed by audio name, so a replay or StopAudio can stop the
    /// previous instance.
    /// </summary>
    private Dictionary<string, AudioSourceConfig> audioSource = new Dictionary<string, AudioSourceConfig>();

    #endregion

    #region Properties

    public Action stepEndCallback = null;
    public Action audioEndCallback = null;
    public Action onCutAnimationCallback = null;
    public SpeechSettings speechSettings = new SpeechSettings();
    public Action onPlayVoiceFBXEvent = null;
    public Action onPlayMusicFBXEvent = null;

    UnityEngine.Animator animatorController;

    float lastAudioClipElapsedTime = 0;
    float currentSampleAverage = 0f;

    /// <summary>
    /// Offset in degrees added to closeJawRotZ; for example an average of 0.5 gives 0.5 × 19 = 9.5.
    /// </summary>
    float currentZRotation;
    bool playing;

    private SpeechSettings defaultSpeechSettings = new SpeechSettings();

    /// <summary>
    /// Full path hash of the layer 0 state active at Awake, replayed by SetDefaultState and by the
    /// first SetTrigger.
    /// </summary>
    private int defaultAnimatorHashedState = -1;

    #endregion

    #region Private Fields

    /// <summary>
    /// Interleaved samples of the clip given to Talk; it starts with a single element until a clip
    /// is loaded.
    /// </summary>
    private float[] audioClipData = new float[1];
    private UnityEngine.Vector3 initialLocalRotation = UnityEngine.Vector3.zero;

    private float currentAudioClipLength = 0;

    private Dictionary<string, int> hashedTriggers = new Dictionary<string, int>();
    /// <summary>
    /// Holds -1 only until the first successful SetTrigger, since nothing in this class sets it
    /// back.
    /// </summary>
    private int lastHashTrigger = -1;

    /// <summary>
    /// Descendant named "cutAnimation", whose local Y position is watched in LateUpdate.
    /// </summary>
    private UnityEngine.Transform cutAnimationTransform = null;

    private float maxAmp = 50000.0f;

    #endregion

    #region API Methods

    /// <summary>
    /// Snaps the jaw to the closed pose whatever the talking state.
    /// </summary>
    public void OnCameraPreRenderer()
    {
        jawBone.transform.localRotation = UnityEngine.Quaternion.Euler(0, closeJawRotZ, initialLocalRotation.z);
    }

    private void Awake()
    {
        // The defaults are taken before SetDefaultState runs, so they never include its halving of
        // ampFactor.
        defaultSpeechSettings.smoothTimes = speechSettings.smoothTimes;
        defaultSpeechSettings.smoothNeighbours = speechSettings.smoothNeighbours;
        defaultSpeechSettings.jawSpeed = speechSettings.jawSpeed;
        defaultSpeechSettings.minTolerance = speechSettings.minTolerance;
        defaultSpeechSettings.promedyNeighbours = speechSettings.promedyNeighbours;
        defaultSpeechSettings.ampFactor = speechSettings.ampFactor;

        animatorController = GetAnimatorController();
        // Must run before SetDefaultState, which replays this state.
        defaultAnimatorHashedState = animatorController.GetCurrentAnimatorStateInfo(0).fullPathHash;

        if (jawBone != null)
        {
            // The original Z Euler angle is kept as the third component of every jaw pose set by
            // this class.
            initialLocalRotation = jawBone.localRotation.eulerAngles;
            jawBone.localRotation = UnityEngine.Quaternion.LookRotation(initialLocalRotation);

            jawBone.transform.localRotation = UnityEngine.Quaternion.Euler(0, closeJawRotZ, initialLocalRotation.z);
        }

        // it is much faster to get the hashed triggers during awake time that getting each time a trigger is called
        foreach (var item in animatorController.parameters)
        {
            if (item.type == UnityEngine.AnimatorControllerParameterType.Trigger)
            {
                string key = item.name;
                int value = item.nameHash;

                // Trigger names are cached with their hashes so SetTrigger and ResetAllTriggers
                // can use the hashes directly.
                hashedTriggers.Add(key, value);
            }
        }

        // Includes inactive objects; the first match is used, or null if none exists, in which
        // case the cut callback never fires.
        cutAnimationTransform = base.transform.GetComponentsInChildren<UnityEngine.Transform>(true).Where<UnityEngine.Transform>((UnityEngine.Transform m) => m.gameObject.name == "cutAnimation").FirstOrDefault();

        SetDefaultState();
    }

    /// <summary>
    /// Stops talking, clears the timing and loudness state, and restarts the default animator state
    /// from its beginning.
    /// </summary>
    private void SetDefaultState()
    {
        playing = false;
        lastAudioClipElapsedTime = 0f;
        currentAudioClipLength = 0f;
        currentSampleAverage = 0f;
        
        int defaultStateHash = defaultAnimatorHashedState;

        animatorController.Play(defaultStateHash, 0, 0);

        // Each call halves the current ampFactor, so Reset restores the defaults first to halve it
        // only once; for example 3 becomes 1.5, while a default of 1 becomes 0.5 and is raised
        // back to 1 by the clamp in GetAverage.
        if (Localization.Get().GetCurrentVoiceLanguage().Name == "Russian")
        {
            speechSettings.ampFactor = speechSettings.ampFactor / 2;
        }
    }

    /// <summary>
    /// Fetches the Animator lazily, so GetAnimatorControllerParameters also works before Awake.
    /// </summary>
    private UnityEngine.Animator GetAnimatorController()
    {
        if (animatorController == null)
        {
            animatorController = base.gameObject.GetComponent<UnityEngine.Animator>();
        }
        return animatorController;
    }

    private void FixedUpdate()
    {
        if (!this.playing) return;

        // Reads the first sound playing on the "VO" channel, which need not be the clip passed to
        // Talk.
        ChannelSourceConfig findAudio = AudioManager.Ref.GetPlayingAudios("VO")?.FirstOrDefault();
        UnityEngine.AudioSource audio = findAudio != null ? findAudio.Source : null;

        // With no playing source, the previous average is kept and the jaw stays where it was.
        if (audio != null && audio.isPlaying && audio.timeSamples < audioClipData.Length)
        {
            // timeSamples counts frames, so multiplying by the channel count gives the matching
            // index in the interleaved data.
            currentSampleAverage = GetAverage(audio.timeSamples * audio.clip.channels, speechSettings.promedyNeighbours, audioClipData.Length, speechSettings.minTolerance, speechSettings.ampFactor);
        }

        currentSampleAverage = UnityEngine.Mathf.Clamp(currentSampleAverage, 0, 1.0f);
        currentZRotation = currentSampleAverage * (fullOpenJawRotZ - closeJawRotZ);
    }

    void Update()
    {
        if (!this.playing) return;

        lastAudioClipElapsedTime += UnityEngine.Time.deltaTime;

        // With a null clip Talk leaves the length at 0, so the talk ends and audioEndCallback
        // fires on the next Update.
        if (lastAudioClipElapsedTime >= currentAudioClipLength)
        {
            playing = false;
            currentAudioClipLength = 0f;
            if (audioEndCallback != null) audioEndCallback();
        }
    }

    /// <summary>
    /// Allow move the mouth bone with rotations
    /// </summary>
    public void LateUpdate()
    {
        // Runs after the Animator has written the pose for the frame, so these rotations override
        // the animated jaw.
        if (jawBone == null) return;

        if (this.playing)
        {
            jawBone.transform.localRotation = UnityEngine.Quaternion.Slerp(jawBone.transform.localRotation, UnityEngine.Quaternion.Euler(0, closeJawRotZ + currentZRotation, initialLocalRotation.z), speechSettings.jawSpeed);
        }
        else if (this.talkLaunched)
        {
            jawBone.transform.localRotation = UnityEngine.Quaternion.Euler(0, closeJawRotZ, initialLocalRotation.z);
        }
        
        if (cutAnimationTransform != null)
        {
            // NOTE: when fbx animation with title "CutAnimation" is called at local position y 1, we call cut animation callback
            if (cutAnimationTransform.localPosition.y > 0)
            {
                if (onCutAnimationCallback != null)
                {
                    onCutAnimationCallback();
                }
            }
        }
    }

    private void ActionEnded()
    {
        if (debugTestScene)
        {
            UnityEngine.Debug.Log("Callbak event listener: ActionEnded");
        }
    }


    /// <summary>
    /// Ask the robot to speak with an specific animation
    /// </summary>
    /// <param name="audioClip">The voice to be spoken</param>
    /// <param name="anchor">The key translation of the speech</param>
    public void Talk(UnityEngine.AudioClip audioClip, string anchor)
    {
        talkLaunched = true;

        currentAudioClipLength = 0;

        if (audioClip != null)
        {
            // GetData fills samples × channels floats, interleaved by channel.
            float[] samples = new float[audioClip.samples * audioClip.channels];
            audioClip.GetData(samples, 0);
            audioClipData = samples;

            //get the name adapted for the robot name restrictions
            string filteredName = anchor.Replace(" ", string.Empty);
            //Play voice with that gameObject having the robotController
            string mixerChannel = "VO/GNN/" + filteredName;
            string prefabRoute = "Audio/AudioSources/GNN/" + filteredName;

            AudioManager.Ref.PlayDirect(audioClip, null, mixerChannel, prefabRoute);
            currentAudioClipLength = audioClip.length;
        }

        lastAudioClipElapsedTime = 0f;
        playing = true;
    }

    /// <summary>
    /// Stops every sound on the "VO" channel, not only the talk clip, and closes the jaw at once.
    /// </summary>
    public void StopTalk()
    {
        playing = false;
        StopSound();
        currentSampleAverage = 0;

        if (jawBone != null)
        {
            jawBone.transform.localRotation = UnityEngine.Quaternion.Euler(0, closeJawRotZ, initialLocalRotation.z);
        }
    }

    /// <summary>
    /// Close the robot jaw
    /// </summary>
    public void CloseJawRotZ()
    {
        // Setting this keeps LateUpdate holding the jaw closed on later frames.
        talkLaunched = true;

        jawBone.transform.localRotation = UnityEngine.Quaternion.Euler(0, closeJawRotZ, initialLocalRotation.z);
    }

    /// <summary>
    /// Settings are restored before SetDefaultState so its language adjustment applies once to the
    /// defaults; clearing audioSource drops the stored sounds without stopping them, and clearing
    /// talkLaunched returns the jaw to the animation.
    /// </summary>
    public void Reset()
    {
        RestoreLipSyncSettings();
        RestoreJawBoneTransform();
        StopTalk();
        ResetAllTriggers();
        SetDefaultState();
        audioSource.Clear();
        talkLaunched = false;
    }

    private void RestoreJawBoneTransform()
    {
        if (jawBone != null)
        {
            jawBone.transform.localRotation = UnityEngine.Quaternion.Euler(0, closeJawRotZ, initialLocalRotation.z);
        }
    }

    /// <summary>
    /// Clears any pending trigger so it cannot fire after the default state is replayed.
    /// </summary>
    private void ResetAllTriggers()
    {
        Dictionary<string, int>.KeyCollection keys = hashedTriggers.Keys;
        foreach (var key in keys)
        {
            animatorController.ResetTrigger(hashedTriggers[key]);
        }
    }

    private void StopSound()
    {
        AudioManager.Ref.StopChannel("VO", false);
    }

    /// <summary>
    /// Set robot animation by trigger
    /// </summary>
    /// <param name="trigger">Trigger animation name</param>
    public bool SetTrigger(string trigger)
    {
        bool result = false;

        if (!string.IsNullOrEmpty(trigger))
        {
            if (hashedTriggers.ContainsKey(trigger))
            {
                int hashedTrigger = hashedTriggers[trigger];

                // NOTE: this is useful to force reset to the default idle
                // always when back to idle, assure a proper selection of each state delay
                // making it equitable at the moment of select a new trigger idle after selecting a custom trigger
                if (lastHashTrigger == -1)
                {
                    // we need to play it 1 time to force the flush of state transition
                    int defaultStateHash = defaultAnimatorHashedState;
                    // Because lastHashTrigger is never reset to -1, this replay of the default
                    // state happens only on the first successful call.
                    animatorController.Play(defaultStateHash, 0, 0);
                }

                animatorController.SetTrigger(hashedTrigger);
                lastHashTrigger = hashedTrigger;
                result = true;
            }
            else
            {
                string warningLog = "[GNNRobotController] AnimatorController Name: {0} not contains Trigger Parameter with name: {1}. Return and try to play another default random trigger!";
                warningLog = StringEnrichment.Format(warningLog, animatorController.name, trigger);
                UnityEngine.Debug.LogWarning(warningLog);
                result = false;
            }
        }

        return result;
    }

    #endregion

    #region Private Methods

    /// <summary>
    /// Averages the gated, amplified absolute samples in a window around currentIndex; for example
    /// with index 10000 and 2056 neighbours it sums samples 8972 to 11027 and divides by 2057.
    /// </summary>
    private float GetAverage(int currentIndex, int neighBours, int maxSamples, float minTolerance, float ampFactor = 1f)
    {
        ampFactor = UnityEngine.Mathf.Clamp(ampFactor, 1.0f, maxAmp);

        int startIndex = currentIndex - (neighBours / 2);
        // Both ends are clamped to the data length, so near the end the window shrinks, and a
        // window that collapses returns 0.
        startIndex = UnityEngine.Mathf.Clamp(startIndex, 0, maxSamples);

        int endIndex = currentIndex + (neighBours / 2);
        endIndex = UnityEngine.Mathf.Clamp(endIndex, 0, maxSamples);

        float average = 0f;
        for (int i = startIndex; i < endIndex; i++)
        {
            float value = UnityEngine.Mathf.Abs(audioClipData[i]);
            // With minTolerance 0.1 and ampFactor 3, a sample of 0.2 adds 0.6 and a sample of 0.05
            // adds 0.
            if (value < minTolerance)
            {
                value = 0f;
            }
            else
            {
                value *= ampFactor;
            }

            average += value;
        }

        return average / (endIndex - startIndex + 1);
    }

    private void SmoothArray(ref float[] array, int neighBours = 5)
    {
        for (int i = 0; i < array.Length; i++)
        {
            int startIndex = i - (neighBours / 2);
            startIndex = UnityEngine.Mathf.Clamp(startIndex, 0, array.Length);

            int endIndex = i + (neighBours / 2);
            endIndex = UnityEngine.Mathf.Clamp(endIndex, 0, array.Length);

            float result = 0f;
            for (int j = startIndex; j < endIndex; j++)
            {
                float value = array[j];
                result += value;
            }

            array[i] = result / (endIndex - startIndex);
        }
    }

    #endregion

    #region Public Methods

    public UnityEngine.AnimatorControllerParameter[] GetAnimatorControllerParameters()
    {
        return GetAnimatorController().parameters;
    }

    public void RestoreLipSyncSettings()
    {
        speechSettings.smoothTimes = defaultSpeechSettings.smoothTimes;
        speechSettings.smoothNeighbours = defaultSpeechSettings.smoothNeighbours;
        speechSettings.jawSpeed = defaultSpeechSettings.jawSpeed;
        speechSettings.minTolerance = defaultSpeechSettings.minTolerance;
        speechSettings.promedyNeighbours = defaultSpeechSettings.promedyNeighbours;
        speechSettings.ampFactor = defaultSpeechSettings.ampFactor;
    }

    /// <summary>
    /// Copies each value into the existing speechSettings object; the language halving in
    /// SetDefaultState is not applied here.
    /// </summary>
    public void SetLipSyncSettings(GNNRobotLipSyncSettings settings)
    {
        speechSettings.smoothTimes = settings.GetSmoothTimes();
        speechSettings.smoothNeighbours = settings.GetSmoothNeighbours();
        speechSettings.jawSpeed = settings.GetJawSpeed();
        speechSettings.minTolerance = settings.GetMinTolerance();
        speechSettings.promedyNeighbours = settings.GetPromedyNeighbours();
        speechSettings.ampFactor = settings.GetAmpFactor();
    }

    /// <summary>
    /// Expects "audioName" or "audioName, fxName"; fragments after the second are ignored and
    /// errors are only logged.
    /// </summary>
    private void PlayAudio(string parameter)
    {
        try
        {
            string audioName = string.Empty;
            string fxName = string.Empty;
            string[] parameterFragments = null;

            if (string.IsNullOrEmpty(parameter)) return;

            parameterFragments = parameter.Split(',');
            audioName = parameterFragments[0].Trim();

            if (string.IsNullOrEmpty(audioName)) return;

            List<string> pf = new List<string>(parameterFragments);
            pf.RemoveAt(0);
            fxName = string.Empty;
            if(pf.Count > 0)
            {
                fxName = pf[0].Trim();
            }

            AudioSourceConfig config = AudioManager.Ref.Play(audioName, null, false, fxName);
            // A replay under the same name first stops the earlier sound, then stores the new
            // config, even when that config is null.
            if (!audioSource.ContainsKey(audioName))
            {
                audioSource.Add(audioName, config);
            }
            else
            {
                if (audioSource[audioName] != null)
                {
                    audioSource[audioName].Stop();
                }
                audioSource[audioName] = config;
            }
        }
        catch (Exception e)
        {
            UnityEngine.Debug.LogException(e);
        }
    }

    /// <summary>
    /// Only the first comma fragment is used; the stopped entry stays in audioSource until Reset
    /// clears it.
    /// </summary>
    private void StopAudio(string parameter)
    {
        try
        {
            string audioName = string.Empty;
            string[] parameterFragments = null;

            if (string.IsNullOrEmpty(parameter)) return;

            parameterFragments = parameter.Split(',');
            audioName = parameterFragments[0].Trim();

            if (string.IsNullOrEmpty(audioName)) return;

            if (audioSource.ContainsKey(audioName) && audioSource[audioName] != null)
            {
                audioSource[audioName].Stop();
            }
        }
        catch (Exception e)
        {
            UnityEngine.Debug.LogException(e);
        }
    }

    /// <summary>
    /// Raises onPlayVoiceFBXEvent; ContainsPlayVoiceFBXEvent looks for animation events with this
    /// function name.
    /// </summary>
    private void PlayVoice()
    {
        if (onPlayVoiceFBXEvent != null) onPlayVoiceFBXEvent();
    }

    private void PlayMusic()
    {
        if (onPlayMusicFBXEvent != null) onPlayMusicFBXEvent();
    }

    /// <summary>
    /// Looks only at clips playing on layer 0 right now, checking whether any of them has a
    /// "PlayVoice" event.
    /// </summary>
    public bool ContainsPlayVoiceFBXEvent()
    {
        var clips = animatorController.GetCurrentAnimatorClipInfo(0);
        return clips.Any(m => m.clip.events.Any(e => e.functionName == "PlayVoice"));
    }

    /// <summary>
    /// Same check as ContainsPlayVoiceFBXEvent, for events named "PlayMusic".
    /// </summary>
    public bool ContainsPlayMusicFBXEvent()
    {
        var clips = animatorController.GetCurrentAnimatorClipInfo(0);
        return clips.Any(m => m.clip.events.Any(e => e.functionName == "PlayMusic"));
    }
    #endregion
}
