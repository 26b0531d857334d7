/*
 * Runs a two-anchor news broadcast: it turns serialized event data into a list of steps, chooses
 * which robot speaks and which camera shows each step, loads each step's voice clips, and plays
 * the steps in turn while driving the on-screen UI. The usual order is PrepareGNNEvent, which
 * resets the scene and builds the GNNSequence; then LoadAudioFiles; then the introduction; then
 * StartGNNEvent, which plays the first step. During a step, robot audio-end and animation events
 * call back into the sequence. The sequence advances the step index and fires callbacks, which the
 * controller forwards to outside listeners, while the controller's Update times the gaps between
 * steps and the narrator clip. The static instance set in Awake lets the nested classes reach the
 * controller's random source and clip loader. ManageTriggers keeps shuffled rounds of animation
 * trigger names, so groups of triggers rotate instead of repeating at random.
 */
using UnityEngine;
using UnityEngine.UI;
using System.Collections;
using System.Collections.Generic;
using Backend.Core;
using System.Linq;
using System.IO;
using Backend;
using Backend.Civilizations;
using GNNEventStep = Backend.Civilizations.GNNEvent.GNNEventStep;
using GNNEventData = Backend.Civilizations.GNNEvent.GNNEventData;
using GNNEventContext = Backend.Civilizations.GNNEvent.GNNEventContext;
using GNNIntroduction = Backend.Civilizations.GNNEvent.GNNIntroduction;


/// <summary>
/// Scene component that owns the two robot controllers and the camera controller. Awake must run
/// before anything uses the static instance: ManageTriggers, GNNSequence and LaunchCoroutine all
/// reach the controller through it.
/// </summary>
public class GNNDirectorController : MonoBehaviour
{
    /// <summary>
    /// Splits a group chain into trigger names. A name counts as a group only if its chain contains
    /// this separator.
    /// </summary>
    public const string TRIGGER_SEPARATOR = ",";

    #region PRIVATESDATA
    /// <summary>
    /// Length of robotController. It is also the exclusive bound passed to GetRandomInt, so a
    /// random anchor is 0 (male) or 1 (female).
    /// </summary>
    private const int ANCHOR_NUMBER = 2;
    private const int MALE_ANCHOR = 0;
    private const int FEMALE_ANCHOR = 1;
    /// <summary>
    /// Marks an anchor that is not yet decided. CreateGNNEventSequence replaces it with the event's
    /// anchor or with a random one.
    /// </summary>
    private const int RANDOM_ANCHOR = 2;

    /// <summary>
    /// A step cameraIndex of -1 switches the whole rest of the sequence to random picks from the
    /// active robot's row of cameraIndex.
    /// </summary>
    private const int RANDOM_CAMERA_INDEX = -1;

    /// <summary>
    /// Number of civilizations shown in a ranking step, applied through Take in
    /// GetBestScoresByType.
    /// </summary>
    private const int RANKING_CIVILIZATION_COUNT = 3;

    /// <summary>
    /// These intro defaults apply when the sequence has no introduction or the matching
    /// introduction field is empty. Camera number 5 is also where OnCameraPreRenderer points the
    /// camera.
    /// </summary>
    private const string defaultIntroductionCameraTrigger = "Intro";
    private const string defaultIntroductionRobotTrigger = "idleGeneric01";
    private const int defaultIntroductionCameraNumber = 5;

    /// <summary>
    /// Set in Awake. The nested classes and the static LaunchCoroutine reach the controller only
    /// through this field.
    /// </summary>
    private static GNNDirectorController instance = null;

    //Lip-Sync
    private GNNRobotController[] robotController = new GNNRobotController[ANCHOR_NUMBER];


    /// <summary>
    /// Outside listeners set through the public setters. The sequence's own callbacks go to the
    /// private On... methods, which forward to these.
    /// </summary>
    private System.Action onPlayGNNEventStep;
    private System.Action onFinishGNNSequence;
    private System.Action onFinishGNNEventStep;
    private System.Action startGNNEventTestCallback;
    private System.Action<GenericSubtitle> playSubtitlesCallback;
    private System.Action<string> sendSubtitlesCallback;
    private System.Action onNarratorAudioclipEnd;

    /// <summary>
    /// Negative means no narrator clip is being timed. PlayIntroduction stores the clip length here
    /// and Update fires onNarratorAudioclipEnd once elapsedTime reaches it.
    /// </summary>
    private float narratorAudioclipLength = -1.0f;

    //Robot 
    public Transform gnn_male_robot;
    public Transform gnn_female_robot;

    //Camera
    public Transform gnn_camera;

    /// <summary>
    /// Maps a space-monster name key from the event context to the name stem used in sound file
    /// paths. GetFormatedSoundPath adds a variation suffix, for example "Squid" becomes "Squid01"
    /// or "Squid02".
    /// </summary>
    private static Dictionary<string, string> spaceMonsterKeySoundMap = new Dictionary<string, string>()
    {
        {"MONSTER_AMOEBA","Amoeba"},
        {"MONSTER_CRYSTAL","Crystal"},
        {"MONSTER_DRAGON","Dragon"},
        {"MONSTER_EEL","Eel"},
        {"MONSTER_HYDRA","Hydra"},
        {"MONSTER_SQUID","Squid"},
        {"MONSTER_IKAROA","Ikaroa"},
        {"MONSTER_LEVIATHAN","Leviathan"},
        {"MONSTER_GENERIC","Monster"}
    };

    /// <summary>
    /// Turns a step's anchor text into a robot index. "Any" and "Both" both mean undecided. A key
    /// not listed here throws inside CreateGNNEventSequence, whose catch then returns null.
    /// </summary>
    private Dictionary<string, int> anchorMap = new Dictionary<string, int>()
    {
        {"Anchor 1",MALE_ANCHOR},
        {"Anchor 2",FEMALE_ANCHOR},
        {"Any",RANDOM_ANCHOR},
        {"Both",RANDOM_ANCHOR}
    };

    /// <summary>
    /// Allowed cameras per active robot: row 0 (male) is 0, 2, 4 and row 1 (female) is 1, 3, 4.
    /// Columns line up, so the same column gives the matching shot for the other anchor.
    /// </summary>
    private int[,] cameraIndex = new int[,] { { 0, 2, 4 }, { 1, 3, 4 } };

    /// <summary>
    /// Set through SetDebugMode. It makes GetRandomInt use Unity's random instead of the
    /// universe's, and PrepareGNNEvent call OnCameraPreRenderer itself.
    /// </summary>
    private bool debugTestScene = false;
    /// <summary>
    /// Raised by PlayIntroduction and consumed by the next OnCameraPreRenderer, which then prepares
    /// the black fade.
    /// </summary>
    private bool playIntroduction = false;

    //Jokes
    private string[] allJokes = null;
    /// <summary>
    /// Jokes shown by the previous SetJokes call, kept so the next pick can be compared against
    /// them.
    /// </summary>
    private string[] lastJokes = null;

    /// <summary>
    /// Created in Awake after instance is set, because TriggerGroup's shuffle reads the
    /// controller's random source through instance.
    /// </summary>
    private ManageTriggers manageTriggers;
    /// <summary>
    /// Taken from the universe in Awake when a client and universe exist. Otherwise it stays null
    /// and list shuffles fall back to the non-seeded Shuffle.
    /// </summary>
    private GameRandom gameRandom;

    #region MANAGETRIGGERS
    /// <summary>
    /// Hands out animation trigger names. A plain name passes through unchanged, while a group name
    /// yields its members one at a time in shuffled rounds, kept separately for each caller id.
    /// </summary>
    private class ManageTriggers
    {
        /// <summary>
        /// One shuffled round of the triggers in a single group, for one caller id.
        /// </summary>
        private class TriggerGroup
        {
            private string ownerID = string.Empty;
            private string groupKey = string.Empty;
            private string lastTrigger = string.Empty;
            /// <summary>
            /// Position of the next trigger in the current round. It wraps to 0 when a new round is
            /// shuffled.
            /// </summary>
            private int currentIndex;
            private string[] originalTriggers;
            private List<string> triggers = new List<string>();

            /// <summary>
            /// Only built for chains that contain the separator, so originalTriggers is filled
            /// before Shuffle copies it.
            /// </summary>
            public TriggerGroup(string ownerID, string groupKey)
            {
                this.ownerID = ownerID;
                this.groupKey = groupKey;

                var chain = GNNEvent.GetTriggersFromGroup(groupKey);
                if (!string.IsNullOrEmpty(chain) && chain.Contains(TRIGGER_SEPARATOR))
                {
                    // Each name is trimmed, so "a, b,c" yields "a", "b" and "c".
                    var originals = chain.Split(TRIGGER_SEPARATOR.ToCharArray());
                    for (int i = 0; i < originals.Length; i++)
                    {
                        originals[i] = originals[i].Trim();
                    }

                    originalTriggers = originals;
                }
                // The first round is shuffled right away. lastTrigger is still empty here, so any
                // order is accepted.
                triggers = Shuffle();
            }

            /// <summary>
            /// Returns a new shuffled copy of the group and leaves originalTriggers unchanged. It
            /// uses the game's seeded random when there is one.
            /// </summary>
            public List<string> Shuffle()
            {
                var result = new List<string>();
                result.AddRange(originalTriggers);

                var random = GNNDirectorController.instance.GetGameRandom();
                if (random != null)
                {
                    result.ShuffleWithGameRandom(random);
                }
                else
                {
                    result.Shuffle();
                }

                // Reshuffles until the round does not open with lastTrigger, so a new round does
                // not start with that trigger again.
                while (result.FirstOrDefault() == lastTrigger)
                {
                    if (random != null)
                    {
                        result.ShuffleWithGameRandom(random);
                    }
                    else
                    {
                        result.Shuffle();
                    }
                }

                return result;
            }

            /// <summary>
            /// Round-robin over the shuffled round. For a chain "a,b,c" shuffled to [b,a,c], calls
            /// return b, a, c, and then a freshly shuffled round begins.
            /// </summary>
            public string GetTrigger()
            {
                var result = triggers[currentIndex];
                currentIndex++;

                // Once the last entry has been handed out, the round is replaced before the next
                // call, so triggers[currentIndex] is always in range.
                if (currentIndex >= triggers.Count)
                {
                    currentIndex = 0;
                    triggers = Shuffle();
                }

                lastTrigger = result;

                return result;
            }
        }

        /// <summary>
        /// Keyed by id plus "|" plus group name, so different callers asking for the same group
        /// each get their own round.
        /// </summary>
        private Dictionary<string, TriggerGroup> groups = new Dictionary<string, TriggerGroup>();

        public ManageTriggers()
        { }

        /**
		 * \brief Getter the trigger Group key chain string from serialized file.
		 */
        private string GetChainedStringFromGroup(string groupName)
        {
            return GNNEvent.GetTriggersFromGroup(groupName);
        }

        /**
		 * \brief return Next Int.
		 */
        private int GetRandomInt(int max)
        {
            // Goes through the controller so seeded and debug randomness follow the same rules
            // everywhere.
            return GNNDirectorController.instance.GetRandomInt(max);
        }

        /**
		 * \brief if value is chained string, check the group and return trigger.
		 */
        public string GetRandomStringFromChainedString(string trigger, string separator, string id)
        {
            string t = trigger;
            // The name is looked up as a group. A missing group, or a chain with no separator,
            // means the name itself is the trigger and is returned as is.
            string chain = GetChainedStringFromGroup(trigger);
            if (string.IsNullOrEmpty(chain) || !chain.Contains(TRIGGER_SEPARATOR))
            {
                return trigger;
            }

            // The first call for an id and group creates its group; later calls with that id and
            // group continue the same shuffled round.
            string groupMapKey = id + "|" + trigger;
            if (!groups.ContainsKey(groupMapKey))
            {
                var trg = new TriggerGroup(id, trigger);
                groups.Add(groupMapKey, trg);
            }

            t = groups[groupMapKey].GetTrigger();

            return t;
        }
    }
    #endregion MANAGETRIGGERS

    /// <summary>
    /// Plays the steps of one prepared event. It owns the current step and sound indexes, the
    /// loaded clips and the background music, and it reports step and sequence ends through its
    /// three callbacks.
    /// </summary>
    private class GNNSequence
    {
        public string currentEventName = string.Empty;
        public string currentEventTypeName = string.Empty;
        public List<string> jokes = new List<string>();
        /// <summary>
        /// Seconds Update waits after PlayNextStep before it forces OnCutAnimationEvent, in case
        /// the robot animation sends no cut event.
        /// </summary>
        private float maxlistenCutAnimationWaitTime = 0.5f;
        public GNNEventStep[] steps;
        public GNNCameraController cameraController;
        public System.Action onPlayGNNEventStep;
        public System.Action onFinishGNNEventSequence;
        public System.Action onFinishGNNEventStep;
        public GNNDirectorController gnnDirectorController;

        public bool debugTestScene = false;

        /// <summary>
        /// Set from the event type's step count. It marks the end of the sequence in PlayNextStep
        /// and OnCutAnimationEvent.
        /// </summary>
        private int totalSteps;
        private int currentStep = 0;
        /// <summary>
        /// Which of the current step's sounds Talk plays. OnCurrentRobotAudioEnd moves it on, and a
        /// step change resets it to 0.
        /// </summary>
        private int currentSoundIndex = 0;
        /// <summary>
        /// Delay of the step most recently started by PlayStep. It is still the finished step's
        /// delay when onFinishGNNEventStep reads it.
        /// </summary>
        private float currentDelay;
        private GNNEventData data;
        private GNNIntroduction introduction;
        private float listenCutAnimationElapsedTime = 0.0f;
        /// <summary>
        /// Raised when a step's sounds are done. The next cut animation event, or the Update
        /// timeout, then moves to the next step.
        /// </summary>
        private bool listenCutAnimation = false;

        private string eventHeadLineKey = string.Empty;
        private string eventHeadLineLocalizated = string.Empty;
        private string currentTextKey = string.Empty;
        private System.Action onAudioClipLoaded;
        /// <summary>
        /// Clips for each step, keyed by the step object, in the same order as that step's sounds
        /// list. A slot stays null until its load callback fills it.
        /// </summary>
        private Dictionary<GNNEventStep, AudioClip[]> audioClipMap;
        private int audioClipsLoaded = 0;
        private int audioClipToLoad = 0;
        private AudioSourceConfig backgroundMusic;
        private AudioClip loadedBackgroundAudioClip;

        /// <summary>
        /// Stops background music, drops loaded clips, rewinds to the first step and switches to
        /// camera 0. LoadAudioFiles must have run first, because it creates audioClipMap.
        /// </summary>
        public void Reset()
        {
            if (backgroundMusic != null)
            {
                backgroundMusic.Stop();
            }

            audioClipMap.Clear();

            listenCutAnimation = false;

            currentStep = 0;
            currentSoundIndex = 0;

            cameraController.SwitchCamera(0);
        }

        /// <summary>
        /// Starts the current step. It applies any lip-sync overrides, wires the active robot's
        /// events back to this sequence, sets both robots' animations and the camera, then starts
        /// speech directly or waits for background music or an animation event.
        /// </summary>
        public void PlayStep()
        {
            if (steps[currentStep].GetMaleLipSyncSettings() != null)
            {
                gnnDirectorController.GetMaleRobotController().SetLipSyncSettings(steps[currentStep].GetMaleLipSyncSettings());
            }

            if (steps[currentStep].GetFemaleLipSyncSettings() != null)
            {
                gnnDirectorController.GetFemaleRobotController().SetLipSyncSettings(steps[currentStep].GetFemaleLipSyncSettings());
            }

            // Event hooks are assigned afresh each step because the active robot changes from step
            // to step.
            steps[currentStep].activeRobot.audioEndCallback = OnCurrentRobotAudioEnd;
            steps[currentStep].activeRobot.onCutAnimationCallback = OnCutAnimationEvent;
            steps[currentStep].activeRobot.onPlayVoiceFBXEvent = OnRobotPlayVoiceFBXEvent;
            steps[currentStep].activeRobot.onPlayMusicFBXEvent = OnRobotPlayMusicFBXEvent;
            // SetTrigger returning false makes the robot fall back to a trigger from the default
            // speak group. The inactive robot falls back the same way to the listen group.
            if (!steps[currentStep].activeRobot.SetTrigger(steps[currentStep].activeAnchorTrigger))
            {
                var trigger = gnnDirectorController.GetRandomStringFromChainedString("robot_speak_group_S",TRIGGER_SEPARATOR,"defaultSpeak");
                steps[currentStep].activeRobot.SetTrigger(trigger);

            }

            if (!steps[currentStep].inactiveRobot.SetTrigger(steps[currentStep].inactiveAnchorTrigger))
            {
                var trigger = gnnDirectorController.GetRandomStringFromChainedString("robot_listen_group_1",TRIGGER_SEPARATOR ,"defaultIdle");
                steps[currentStep].inactiveRobot.SetTrigger(trigger);

            }
            cameraController.SetTrigger(steps[currentStep].cameraTrigger);

            // cameraIndex was already checked against the active robot's row in
            // CreateGNNEventSequence.
            SwitchCamera(steps[currentStep].cameraIndex);

            // Kept so OnSequenceFinishGNNEventStep can read this step's delay after currentStep
            // has moved on.
            currentDelay = steps[currentStep].delay;

            currentTextKey = steps[currentStep].textKey;

            if (steps[currentStep].stopMusic)
            {
                AudioManager.Ref.StopChannel("Music");
            }

            // With background music, speech and the step-start callback wait for the clip to load,
            // handled in OnExternalBackgroundLoaded. The jaw is closed first so the robot does not
            // look mid-word while waiting.
            if (!string.IsNullOrEmpty(steps[currentStep].backGroundMusicPath))
            {
                steps[currentStep].activeRobot.CloseJawRotZ();

                string backGroundMusicPath = steps[currentStep].backGroundMusicPath;
                GNNDirectorController.instance.LoadAudioClip(backGroundMusicPath, OnExternalBackgroundLoaded);
            }
            else
            {
                // If the animation carries a voice event, speech starts from
                // OnRobotPlayVoiceFBXEvent instead, so it matches the animation.
                if (!steps[currentStep].activeRobot.ContainsPlayVoiceFBXEvent())
                {
                    Talk();
                }

                if (onPlayGNNEventStep != null)
                {
                    onPlayGNNEventStep();
                }
            }
        }

        /// <summary>
        /// Load callback for a step's background music. When the animation has its own music event,
        /// it leaves both music and speech to the robot events. The step-start callback fires even
        /// if the clip failed to load.
        /// </summary>
        public void OnExternalBackgroundLoaded(AudioClip loadedAudioClip, object userdata)
        {
            if (loadedAudioClip != null)
            {
                loadedBackgroundAudioClip = loadedAudioClip;
                if (!steps[currentStep].activeRobot.ContainsPlayMusicFBXEvent())
                {
                    PlayBackgroundMusic();
                    Talk();
                }
            }

            if (onPlayGNNEventStep != null)
            {
                onPlayGNNEventStep();
            }
        }

        /// <summary>
        /// Only arms the advance. The step itself changes in OnCutAnimationEvent, on the next cut
        /// event or after maxlistenCutAnimationWaitTime seconds.
        /// </summary>
        public void PlayNextStep()
        {
            if ((currentStep + 1) > totalSteps)
                return;

            listenCutAnimation = true;
        }

        /// <summary>
        /// Ends the current step once PlayNextStep has armed it; at any other time the event is
        /// ignored. It silences the active robot, moves to the next step, then sends either the
        /// step-end or the sequence-end callback and sets the finishing animations.
        /// </summary>
        private void OnCutAnimationEvent()
        {
            if (listenCutAnimation)
            {
                listenCutAnimation = false;

                var activeRobot = steps[currentStep].activeRobot;
                var inactiveRobot = steps[currentStep].inactiveRobot;

                // The end-of-audio hook is removed before StopTalk, so stopping cannot be taken
                // for a finished clip.
                activeRobot.audioEndCallback = null;

                activeRobot.StopTalk();

                currentStep++;
                currentSoundIndex = 0;

                // Set when the step just ended was the last. For example, with 3 steps, ending
                // step index 2 makes currentStep 3, which is more than 2.
                bool jumpToStopActiveRobot = false;
                //Trigger StopTalk in Robots
                if (currentStep > (totalSteps - 1))
                {
                    if (onFinishGNNEventSequence != null)
                    {
                        onFinishGNNEventSequence();
                    }
                    jumpToStopActiveRobot = true;
                }
                else
                {
                    // The step-end callback reads GetCurrentDelay, which still holds the delay of
                    // the step that just ended.
                    if (onFinishGNNEventStep != null)
                    {
                        onFinishGNNEventStep();
                    }
                }

                // After the last step the speaker goes to the idle group. Otherwise it goes to the
                // listen group while the next step's speaker takes over.
                string listenRobotDefaultTrigger = jumpToStopActiveRobot ? "robot_idle_group_1" : "robot_listen_group_1";
                string listenRobotKeyName = jumpToStopActiveRobot ? "stop_activeAnchorTrigger" : "listen_activeAnchorTrigger";
                var trigger = gnnDirectorController.GetRandomStringFromChainedString(listenRobotDefaultTrigger,TRIGGER_SEPARATOR, listenRobotKeyName);
                activeRobot.SetTrigger(trigger);

                // Only at the sequence end is the other robot also sent to idle, so both anchors
                // finish at rest.
                if (jumpToStopActiveRobot)
                {
                    var trg = gnnDirectorController.GetRandomStringFromChainedString("robot_idle_group_1", TRIGGER_SEPARATOR, "stop_inactiveAnchorTrigger");
                    inactiveRobot.SetTrigger(trg);

                }
            }
        }

        /// <summary>
        /// Plays the step's sounds in order. For a step with two sounds, the first end plays sound
        /// 1 and the second end arms the move to the next step.
        /// </summary>
        private void OnCurrentRobotAudioEnd()
        {
            currentSoundIndex++;
            if (currentSoundIndex >= steps[currentStep].sounds.Count)
            {
                PlayNextStep();
            }
            else
            {
                Talk();
            }
        }

        private void OnRobotPlayVoiceFBXEvent()
        {
            Talk();
        }

        private void OnRobotPlayMusicFBXEvent()
        {
            PlayBackgroundMusic();
        }

        /// <summary>
        /// Any earlier music is stopped first, so only one background source plays. It plays on the
        /// "Master" channel, so stopping the "Music" channel does not reach it.
        /// </summary>
        private void PlayBackgroundMusic()
        {
            if (backgroundMusic != null)
            {
                backgroundMusic.Stop();
            }

            string channel = "Master";
            backgroundMusic = AudioManager.Ref.PlayDirect(loadedBackgroundAudioClip, null, channel);

        }

        /// <summary>
        /// Driven from the controller's Update. It forces the step change when no cut event arrives
        /// within maxlistenCutAnimationWaitTime.
        /// </summary>
        public void Update()
        {
            if (listenCutAnimation)
            {
                listenCutAnimationElapsedTime += Time.deltaTime;
                if (listenCutAnimationElapsedTime >= maxlistenCutAnimationWaitTime)
                {
                    listenCutAnimationElapsedTime = 0;
                    OnCutAnimationEvent();
                }
            }
        }

        /// <summary>
        /// Passes the loaded clip for the current sound, or null when the step has no map entry or
        /// the load failed.
        /// </summary>
        private void Talk()
        {
            AudioClip clip = null;
            if (audioClipMap.ContainsKey(steps[currentStep]))
            {
                clip = audioClipMap[steps[currentStep]][currentSoundIndex];
            }
            steps[currentStep].activeRobot.Talk(clip, steps[currentStep].anchor);
        }

        public GNNEventStep GetCurrentStep()
        {
            return steps[currentStep];
        }

        public float GetCurrentDelay()
        {
            return currentDelay;
        }

        /// <summary>
        /// Looks up the step's text key in the given language, then fills in names from the event
        /// context through FormatTextWithGNNContext.
        /// </summary>
        public string GetCurrentLocalizatedText(Language language)
        {
            string localizatedText = language.GetText(currentTextKey);

            return GNNDirectorController.FormatTextWithGNNContext(localizatedText, data.GetGNNEventContext(), language);
        }

        /// <summary>
        /// The step's image label may hold a placeholder that takes the race file name.
        /// </summary>
        public string GetCurrentImageLabel()
        {
            return StringEnrichment.Format(steps[currentStep].imageLabel, data.GetGNNEventContext().GetRaceFileName());
        }

        public string GetCurrentRankingType()
        {
            return steps[currentStep].rankingType;
        }

        public string GetRankingTitle()
        {
            return steps[currentStep].rankingTitle;
        }

        public string GetRankingSubtitle()
        {
            return steps[currentStep].rankingSubtitle;
        }

        public string GetEventHeadLineKey()
        {
            return eventHeadLineKey;
        }

        public string GetEventHeadLineLocalizated()
        {
            return eventHeadLineLocalizated;
        }

        public void SetEventHeadLineKey(string eventHeadLineKey)
        {
            this.eventHeadLineKey = eventHeadLineKey;
        }

        public void SetEventHeadLineLocalizated(string eventHeadLineLocalizated)
        {
            this.eventHeadLineLocalizated = eventHeadLineLocalizated;
        }

        public string GetEventStepHeadLineKey()
        {
            return steps[currentStep].headLineKey;
        }

        public string GetEventStepHeadLineLocalizated()
        {
            return steps[currentStep].headLineLocalizated;
        }

        /// <summary>
        /// A step headline, when it has one, takes the place of the event's headline.
        /// </summary>
        public string GetCurrentHeadLineKey()
        {
            string eventStepHeadLineKey = GetEventStepHeadLineKey();

            if (!string.IsNullOrEmpty(eventStepHeadLineKey))
            {
                return eventStepHeadLineKey;
            }

            return GetEventHeadLineKey();
        }

        public string GetCurrentHeadLineLocalizated()
        {
            string eventStepHeadLineLocalizated = GetEventStepHeadLineLocalizated();

            if (!string.IsNullOrEmpty(eventStepHeadLineLocalizated))
            {
                return eventStepHeadLineLocalizated;
            }

            return GetEventHeadLineLocalizated();
        }

        public string GetCurrentImageSide()
        {
            return steps[currentStep].imageSide;
        }

        /// <summary>
        /// Total seconds: the lengths of the step's sound clips that AssetManager can find, plus
        /// the step delay. A path not found there adds nothing.
        /// </summary>
        public float GetCurrentStepDuration()
        {
            float duration = 0f;

            for (int i = 0; i < steps[currentStep].sounds.Count; i++)
            {
                var audioclip = AssetManager.Get().Resource<AudioClip>(steps[currentStep].sounds[i]);
                if (audioclip != null)
                {
                    duration += audioclip.length;
                }
            }

            duration += steps[currentStep].delay;

            return duration;
        }

        public void SetTotalSteps(int totalSteps)
        {
            this.totalSteps = totalSteps;
        }

        public string GetCurrentAnchor()
        {
            return steps[currentStep].anchor;
        }

        public void SwitchCamera(int cameraIndex)
        {
            cameraController.SwitchCamera(cameraIndex);
        }

        public void SetGNNEventData(GNNEventData data)
        {
            this.data = data;
        }

        public GNNEventData GetGNNEventData()
        {
            return data;
        }

        public void SetGNNIntroduction(GNNIntroduction introduction)
        {
            this.introduction = introduction;
        }

        public GNNIntroduction GetGNNIntroduction()
        {
            return introduction;
        }

        /// <summary>
        /// Null when the step has no subtitles key or no serialized subtitle exists for it.
        /// OnPlayGNNEventStep then sends plain text instead.
        /// </summary>
        public GenericSubtitle GetCurrentGNNSubtitles()
        {
            string subtitlesKey = steps[currentStep].subtitlesKey;

            if (!string.IsNullOrEmpty(subtitlesKey))
            {
                if (SerializedData<GenericSubtitle>.Has(subtitlesKey))
                {
                    return SerializedData<GenericSubtitle>.Get(steps[currentStep].subtitlesKey);
                }

            }

            return null;
        }

        /// <summary>
        /// The completion callback fires once the load count reaches the total number of sounds
        /// across all steps. A sequence with no sounds fires it once the clip map is built.
        /// A null argument keeps the callback set by an earlier call.
        /// </summary>
        public void LoadAudioFiles(System.Action onAudioClipLoaded = null)
        {
            audioClipsLoaded = 0;
            if (onAudioClipLoaded != null)
            {
                this.onAudioClipLoaded = onAudioClipLoaded;
            }

            // A new map on every call, so a second load replaces the clips of a first one instead
            // of mixing them.
            audioClipMap = new Dictionary<GNNEventStep, AudioClip[]>();

            // Total sound count over all steps. For steps holding 2, 0 and 3 sounds this is 5, and
            // the completion callback waits for the fifth load.
            audioClipToLoad = steps.SelectMany(m => m.sounds).Count();

            for (int i = 0; i < steps.Length; i++)
            {
                var sounds = steps[i].sounds.ToArray();
                AudioClip[] loadedAudioClips = new AudioClip[sounds.Length];
                for (int j = 0; j < loadedAudioClips.Length; j++)
                {
                    loadedAudioClips[j] = null;
                }

                audioClipMap.Add(steps[i], loadedAudioClips);

                for (int j = 0; j < sounds.Length; j++)
                {
                    string audioclipPath = sounds[j];
                    // The (step, index) pair travels as userData, so each async result lands in
                    // its own slot whatever order loads finish in.
                    GNNDirectorController.instance.LoadAudioClip(audioclipPath, OnAudioClipLoaded, new KeyValuePair<GNNEventStep, int>(steps[i], j));
                }
            }

            // No loads were started, so no OnAudioClipLoaded will ever arrive; completion is
            // reported here instead.
            if (audioClipToLoad == 0 && this.onAudioClipLoaded != null)
            {
                this.onAudioClipLoaded();
            }
        }

        /// <summary>
        /// Fills the slot named by userData and counts the load. A failed load arrives as a null
        /// clip and still counts, so one missing file does not stall completion.
        /// </summary>
        private void OnAudioClipLoaded(AudioClip loadedAudioClip, object userData = null)
        {
            if (userData.GetType() == typeof(KeyValuePair<GNNEventStep, int>))
            {
                GNNEventStep step = ((KeyValuePair<GNNEventStep, int>)userData).Key;
                int index = ((KeyValuePair<GNNEventStep, int>)userData).Value;

                audioClipMap[step][index] = loadedAudioClip;
            }

            audioClipsLoaded++;
            if (audioClipsLoaded >= audioClipToLoad)
            {
                // Only the load that completes the count is checked for null here. Earlier null
                // results are counted without logging.
                if (loadedAudioClip == null)
                {
                    Debug.LogError("[GNNDirectorController] OnAudioClipLoaded() AudioClip Loaded is NULL!");
                }

                if (onAudioClipLoaded != null)
                {
                    onAudioClipLoaded();
                }
            }
        }
    };

    #endregion PRIVATESDATA
    /// <summary>
    /// Built by PrepareGNNEvent and cleared by OnStageEnd. Most public methods reach into it
    /// without a null check.
    /// </summary>
    private GNNSequence currentSequence;
    private GNNCameraController cameraController = null;
    private float elapsedTime = 0;
    /// <summary>
    /// Seconds to wait before Update plays the next step. It stays 0 when a step has no delay, so
    /// Update then does not advance.
    /// </summary>
    private float interStepDelay = 0;
    /// <summary>
    /// Raised by StartGNNEvent and cleared by ResetAll. Before that, PlayNextStep calls the
    /// test-start callback instead of advancing.
    /// </summary>
    private bool eventStarted = false;

    //Lip - Sync

    public GNNRobotController GetMaleRobotController()
    {
        return robotController[MALE_ANCHOR];
    }

    public GNNRobotController GetFemaleRobotController()
    {
        return robotController[FEMALE_ANCHOR];
    }


    /// <summary>
    /// Root for external audio files. Relative paths are joined to it with "/".
    /// </summary>
    public static string GetStreamingAssetsAudioPath()
    {
        return Application.streamingAssetsPath;
    }

    public static bool CheckIfFileExistsInStreamingAssets(string relativePath)
    {

        string audioclipFile = GetStreamingAssetsAudioPath() + "/" + relativePath;
        return File.Exists(audioclipFile);
    }

    #region AudioClipLoading

    /// <summary>
    /// Finds a clip by a path without extension. It tries StreamingAssets first (async, .wav before
    /// .ogg), then Resources, then the same lookup again without the GNN sounds prefix. The
    /// callback gets null if all of these fail.
    /// </summary>
    private void LoadAudioClip(string audioclipPath, System.Action<AudioClip, object> callback, object userData = null)
    {
        string formattedAudioclipPath = audioclipPath;
        // A doubled sounds prefix has its first copy removed, so "P/P/x" becomes "P/x", where P is
        // GNN_SOUNDS_PATH.
        int extraPathIndex = formattedAudioclipPath.IndexOf(GNNEvent.GNN_SOUNDS_PATH + GNNEvent.GNN_SOUNDS_PATH);
        if (extraPathIndex > -1)
        {
            formattedAudioclipPath = formattedAudioclipPath.Remove(extraPathIndex, GNNEvent.GNN_SOUNDS_PATH.Length);
        }

        AudioClip loadedAudioclip = null;

        if (CheckIfFileExistsInStreamingAssets(formattedAudioclipPath + ".wav") || CheckIfFileExistsInStreamingAssets(formattedAudioclipPath + ".ogg"))
        {
            string extension = string.Empty;
            // search for exention .wav
            if (CheckIfFileExistsInStreamingAssets(formattedAudioclipPath + ".ogg"))
            {
                extension = ".ogg";
            }
            // Checked after .ogg, so .wav wins when both files exist.
            if (CheckIfFileExistsInStreamingAssets(formattedAudioclipPath + ".wav"))
            {
                extension = ".wav";
            }

            // Adapts the one-argument streaming callback to the caller's two-argument one,
            // carrying userData along.
            System.Action<AudioClip> audioclipAction = (AudioClip streamedAudioclip) =>
            {
                callback.Invoke(streamedAudioclip, userData);
            };
            GetAudioClipFromStreamingAssets(formattedAudioclipPath + extension, audioclipAction);
        }
        else
        {
            //Resource
            if ((AssetManager.Get().Resource<AudioClip>(formattedAudioclipPath + ".wav")) != null || (AssetManager.Get().Resource<AudioClip>(formattedAudioclipPath + ".ogg")) != null)
            {
                string extension = string.Empty;
                // search for exention .wav
                if ((AssetManager.Get().Resource<AudioClip>(formattedAudioclipPath + ".ogg")) != null)
                {
                    extension = ".ogg";
                }
                if ((AssetManager.Get().Resource<AudioClip>(formattedAudioclipPath + ".wav")) != null)
                {
                    extension = ".wav";
                }

                // The clip is fetched by the path without extension, and the callback runs right
                // away in this same call.
                loadedAudioclip = AssetManager.Get().Resource<AudioClip>(formattedAudioclipPath);
                callback.Invoke(loadedAudioclip, userData);
            }
            else
            {
                if (formattedAudioclipPath.Contains(GNNEvent.GNN_SOUNDS_PATH))
                {
                    string warningMsg = "[GNNDirectorController] AudioFile: [{0}] NOT FIND in Resources and StreamingAssets! Try Check without path: " + GNNEvent.GNN_SOUNDS_PATH;
                    warningMsg = StringEnrichment.Format(warningMsg, audioclipPath);
                    Debug.LogWarning(warningMsg);

                    // Every copy of the prefix is removed, so the recursive call cannot reach this
                    // branch again and the recursion ends.
                    formattedAudioclipPath = formattedAudioclipPath.Replace(GNNEvent.GNN_SOUNDS_PATH, string.Empty);
                    LoadAudioClip(formattedAudioclipPath, callback, userData);
                }
                else
                {
                    string warningMsg = "[GNNDirectorController] AudioFile: [{0}] NOT FIND in Resources and StreamingAssets! Return NULL Audioclip!";
                    warningMsg = StringEnrichment.Format(warningMsg, audioclipPath);
                    Debug.LogWarning(warningMsg);

                    // The callback is still invoked, with null, so counters that wait on it keep
                    // moving.
                    callback.Invoke(loadedAudioclip, userData);
                }

            }
        }
    }

    /// <summary>
    /// Coroutines run on the controller's instance, so nested and static code can start one.
    /// </summary>
    public static void LaunchCoroutine(IEnumerator routine)
    {
        instance.StartCoroutine(routine);
    }

    /// <summary>
    /// Adds an extension only when the path has none, choosing .wav if that file exists and .ogg
    /// otherwise. A missing file reports null at once.
    /// </summary>
    private void GetAudioClipFromStreamingAssets(string audioclipPath, System.Action<AudioClip> action)
    {
        string audioclipFile = audioclipPath;
        string extension = string.Empty;
        if (audioclipPath.LastIndexOf(".wav") == -1 && audioclipPath.LastIndexOf(".ogg") == -1)
        {
            // search for exention in .wav
            extension = CheckIfFileExistsInStreamingAssets(audioclipFile + ".wav") == true ? ".wav" : ".ogg";
        }

        string path = GetStreamingAssetsAudioPath() + "/" + audioclipFile + extension;
        if (File.Exists(path))
        {
            LaunchCoroutine(RequestAudioclipAsync(path, action));
        }
        else
        {
            action(null);
            return;
        }
    }

    /// <summary>
    /// Reads a local file through WWW, picks the audio type from the extension and builds a clip.
    /// If the clip does not reach the loaded state, it rebuilds it through GetAudioClip. The action
    /// is called with the result.
    /// </summary>
    private static IEnumerator RequestAudioclipAsync(string url, System.Action<AudioClip> action)
    {
        var www = new WWW(url);
        yield return www;

        var audioClip = www.audioClip;
        // The extension decides the decoder. A URL ending in neither .ogg nor .wav logs an error
        // and ends without calling the action.
        AudioType audiotype = AudioType.WAV;
        if (url.LastIndexOf(".ogg") != -1)
        {
            audiotype = AudioType.OGGVORBIS;
        }
        else if (url.LastIndexOf(".wav") != -1)
        {
            audiotype = AudioType.WAV;
        }
        else
        {
            Debug.LogError("[GNNDirectorController] AudioFile: " + url + " are not wav or ogg, please change audio format. Return!");
            yield break;
        }

        if (audiotype == AudioType.WAV)
        {
            audioClip = www.GetAudioClipCompressed(false, audiotype);

            yield return www.isDone;
        }

        // An empty OGG clip (no channels, no length, unloaded) counts as a failed decode and is
        // tried again.
        if (audiotype == AudioType.OGGVORBIS)
        {
            // fallback to .wav on fail
            if (audioClip == null ||
                (audioClip.channels == 0 && audioClip.length == 0 && audioClip.loadState == AudioDataLoadState.Unloaded))
            {
                if (url.LastIndexOf(".wav") != -1)
                {
                    // try to replace url extension to .ogg
                    string fixedURL = url.Replace(".wav", ".ogg");
                    LaunchCoroutine(RequestAudioclipAsync(fixedURL, action));
                    yield break;
                }
                else
                {
                    // set extantion to .ogg
                    audiotype = AudioType.OGGVORBIS;
                    audioClip = www.GetAudioClipCompressed(false, audiotype);
                    yield return www.isDone;
                }
            }
        }

        // In a coroutine, yielding a plain bool only waits one frame, so these lines give the clip
        // frames to load without testing the values.
        yield return www.isDone;

        yield return www.audioClip != null;

        yield return (audioClip.loadState == AudioDataLoadState.Loaded);

        // A clip that is still not loaded is dropped so the fallback below rebuilds it.
        if (audioClip.loadState != AudioDataLoadState.Loaded)
        {
            audioClip = null;
        }

        if (audioClip == null)
        {
            audioClip = www.GetAudioClip(false, false, audiotype);

            yield return www;
        }

        action(audioClip);
    }

    #endregion AudioClipLoading

    #region PublicMethods
    /// <summary>
    /// These setters ignore null, so a callback set here cannot be cleared through them. The two
    /// subtitle setters accept null.
    /// </summary>
    public void SetOnPlayGNNEventStepCallback(System.Action action)
    {
        if (action != null)
        {
            onPlayGNNEventStep = action;
        }
    }

    public void SetOnFinishGNNSequenceCallback(System.Action action)
    {
        if (action != null)
        {
            onFinishGNNSequence = action;
        }
    }

    public void SetOnFinishGNNEventStepCallback(System.Action action)
    {
        if (action != null)
        {
            onFinishGNNEventStep = action;
        }
    }

    public void SetStartGNNEventTestCallback(System.Action action)
    {
        if (action != null)
        {
            startGNNEventTestCallback = action;
        }
    }

    public void SetNarratorAudioclipEndCallback(System.Action action)
    {
        if (action != null)
        {
            onNarratorAudioclipEnd = action;
        }
    }

    /// <summary>
    /// The introduction-end callback is stored by the camera controller, not here.
    /// </summary>
    public void SetCameraAnimationIntroductionEndCallback(System.Action action)
    {
        if (action != null)
        {
            GetCameraController().SetIntroductionAnimationEndCallback(action);
        }
    }

    public void SetPlaySubtitlesCallback(System.Action<GenericSubtitle> action)
    {
        playSubtitlesCallback = action;
    }

    public void SetSendSubtitlesCallback(System.Action<string> action)
    {
        sendSubtitlesCallback = action;
    }

    /// <summary>
    /// Fetched lazily, so this works even if Awake has not yet filled cameraController.
    /// </summary>
    public GNNCameraController GetCameraController()
    {
        if (cameraController == null)
        {
            cameraController = gnn_camera.gameObject.GetComponent<GNNCameraController>();
        }

        return cameraController;
    }

    /// <summary>
    /// Called before the broadcast camera renders. It moves to the intro camera, lets each robot
    /// start its animator, and, when an introduction is pending, prepares the black fade and clears
    /// the flag so this happens only once.
    /// </summary>
    public void OnCameraPreRenderer()
    {
        if (playIntroduction)
        {
            GetCameraController().PrepareBlackFade();
        }

        GetCameraController().SwitchCamera(defaultIntroductionCameraNumber);

        // animator launch
        foreach (GNNRobotController robogtController in robotController)
        {
            robogtController.OnCameraPreRenderer();
        }

        if (playIntroduction)
        {
            playIntroduction = false;

            GetCameraController().SwitchCamera(defaultIntroductionCameraNumber);
        }
    }

    /// <summary>
    /// Loads the subtitle data before anything asks for it; a failure is logged and startup
    /// continues. Then it caches the robot and camera components, publishes instance, and takes the
    /// seeded random.
    /// </summary>
    private void Awake()
    {
        try
        {
            YamlHelper.LoadYamls(new List<string> { "GameplayData/GNNSubtitles" });
        }
        catch (System.Exception e)
        {
            Debug.LogException(e);
        }

        robotController[MALE_ANCHOR] = gnn_male_robot.gameObject.GetComponent<GNNRobotController>();
        robotController[FEMALE_ANCHOR] = gnn_female_robot.gameObject.GetComponent<GNNRobotController>();
        cameraController = gnn_camera.gameObject.GetComponent<GNNCameraController>();

        instance = this;

        if (Client.Get() != null && Client.GetUniverse() != null)
        {
            gameRandom = Client.GetUniverse().GetRandom(0);
        }

        // Created after instance is set, because trigger groups read the random source through it.
        manageTriggers = new ManageTriggers();
    }

    #endregion PublicMethods

    #region PrivateMethods

    /// <summary>
    /// Copies one event type's steps into fresh step objects, resolving every random choice:
    /// trigger groups, anchor, camera, image side and sound path variations. Any exception is
    /// logged and null is returned.
    /// </summary>
    private GNNSequence CreateGNNEventSequence(GNNEventData data)
    {
        try
        {
            //validation for random anchor
            if (data.GetAnchor() == GNNDirectorController.RANDOM_ANCHOR)
            {
                // The event-wide anchor is settled first, so steps marked "Any" or "Both" all use
                // the same speaker.
                int anchor = GetRandomInt(GNNDirectorController.ANCHOR_NUMBER);// 0 == Male Head; 1 == Famale Head
                data.SetAnchor(anchor);
            }
            GNNEvent mainInGnnEvent = SerializedData<GNNEvent>.Get(data.GetEventKey());
            // The type name "random" picks any type of the event; any other name selects that
            // type.
            GNNEvent.GNNEventType gnnEventType = data.GetEventTypeName() == "random" ? mainInGnnEvent.getRandomEventType() : mainInGnnEvent.getEventbyType(data.GetEventTypeName()); //"date" - "generic"

            int numberOfSteps = gnnEventType.steps.Count;

            GNNSequence sequence = new GNNSequence();
            sequence.cameraController = this.cameraController;
            sequence.currentEventName = data.GetEventKey();
            sequence.currentEventTypeName = data.GetEventTypeName();
            sequence.SetTotalSteps(numberOfSteps);

            GNNEvent.GNNEventStep[] steps = new GNNEvent.GNNEventStep[numberOfSteps];
            for (int i = 0; i < numberOfSteps; i++)
            {
                steps[i] = new GNNEvent.GNNEventStep();
            }

            List<string> soundsPath = new List<string>();

            //Overwrite options for camera and anchor
            bool randomCameraOption = false;

            for (int i = 0; i < numberOfSteps; i++)
            {
                steps[i].cameraIndex = gnnEventType.steps[i].cameraIndex;
                steps[i].imageSide = gnnEventType.steps[i].imageSide;
                string activeAnchorTrigger = gnnEventType.steps[i].activeAnchorTrigger; //"Speak"; Speak and Listen Trigger in Robot FBXs
                // Each trigger field may be a group name. Resolving it here fixes the animation
                // for the whole step.
                activeAnchorTrigger = manageTriggers.GetRandomStringFromChainedString(activeAnchorTrigger, GNNDirectorController.TRIGGER_SEPARATOR, "activeAnchorTrigger");
                steps[i].activeAnchorTrigger = activeAnchorTrigger;

                string inactiveAnchorTrigger = gnnEventType.steps[i].inactiveAnchorTrigger; //"Speak"; Speak and Listen Trigger in Robot FBXs
                inactiveAnchorTrigger = manageTriggers.GetRandomStringFromChainedString(inactiveAnchorTrigger, GNNDirectorController.TRIGGER_SEPARATOR, "inactiveAnchorTrigger");
                steps[i].inactiveAnchorTrigger = inactiveAnchorTrigger;

                string cameraTrigger = gnnEventType.steps[i].cameraTrigger; //"Speak"; Speak and Listen Trigger in Robot FBXs
                cameraTrigger = manageTriggers.GetRandomStringFromChainedString(cameraTrigger, GNNDirectorController.TRIGGER_SEPARATOR, "camera");
                steps[i].cameraTrigger = cameraTrigger;

                steps[i].imageLabel = gnnEventType.steps[i].imageLabel;
                steps[i].timeToClose = gnnEventType.steps[i].timeToClose;
                steps[i].delay = gnnEventType.steps[i].delay;
                steps[i].rankingType = gnnEventType.steps[i].rankingType;
                steps[i].rankingTitle = gnnEventType.steps[i].rankingTitle;
                steps[i].rankingSubtitle = gnnEventType.steps[i].rankingSubtitle;
                steps[i].stopMusic = gnnEventType.steps[i].stopMusic;
                steps[i].backGroundMusicPath = gnnEventType.steps[i].backGroundMusicPath;
                steps[i].subtitlesKey = gnnEventType.steps[i].subtitlesKey;

                string originalAnchorKey = gnnEventType.steps[i].anchor;//"Anchor1";
                int currentAnchor = anchorMap[originalAnchorKey];

                if (currentAnchor == RANDOM_ANCHOR)
                {
                    // An undecided step anchor takes the event's anchor when that is 0 or 1. For
                    // example, event anchor 1 gives anchor key "Anchor 2".
                    bool isEventSideAnchor = (data.GetAnchor() == MALE_ANCHOR || data.GetAnchor() == FEMALE_ANCHOR);
                    if (isEventSideAnchor)
                    {
                        currentAnchor = data.GetAnchor();
                        originalAnchorKey = "Anchor " + (currentAnchor + 1);
                    }
                }

                // Step by step in One Time
                if (currentAnchor == RANDOM_ANCHOR)
                {
                    // Reached only when the event anchor is neither 0 nor 1. Each such step then
                    // draws its own speaker.
                    currentAnchor = GetRandomInt(GNNDirectorController.ANCHOR_NUMBER);
                    originalAnchorKey = "Anchor " + (currentAnchor + 1);
                }

                if (gnnEventType.steps[i].cameraIndex == RANDOM_CAMERA_INDEX)
                {
                    randomCameraOption = true;
                }

                //Camera/Anchor Choice
                int activeRobotIndex = ((currentAnchor > 0) ? FEMALE_ANCHOR : MALE_ANCHOR);
                // Any anchor above 0 counts as the female robot. The other robot listens.
                int inactiveRobotIndex = ((currentAnchor > 0) ? MALE_ANCHOR : FEMALE_ANCHOR);

                steps[i].anchor = originalAnchorKey;
                // For a random camera, the column is drawn from the active robot's row. Male gives
                // 0, 2 or 4; female gives 1, 3 or 4.
                if (randomCameraOption)
                {
                    int randIndex = GetRandomInt(cameraIndex.GetLength(1));
                    steps[i].cameraIndex = cameraIndex[activeRobotIndex, randIndex];
                }
                else
                {
                    bool valid = false;
                    for (int j = 0; j < cameraIndex.GetLength(1); j++)
                    {
                        if (steps[i].cameraIndex == cameraIndex[activeRobotIndex, j])
                        {
                            valid = true;
                        }
                    }

                    // A camera outside the speaker's row is mapped to the same column of that row.
                    // For example, female speaking with camera 2 finds 2 in the male row, column
                    // 1, and becomes camera 3.
                    if (!valid)
                    {
                        int camRand = -1;

                        for (int j = 0; j < cameraIndex.GetLength(1); j++)
                        {
                            if (steps[i].cameraIndex == cameraIndex[activeRobotIndex, j] || steps[i].cameraIndex == cameraIndex[inactiveRobotIndex, j])
                            {
                                camRand = j;
                            }
                        }
                        steps[i].cameraIndex = cameraIndex[activeRobotIndex, camRand];
                    }
                }

                //Image Side Choiceborder
                steps[i].imageSide = activeRobotIndex > 0 ? "left" : "right";

                // The image goes on the side away from the speaker: right for the male, left for
                // the female. Only cameras 0 and 1 show it; any other camera blanks the label.
                if ((steps[i].cameraIndex != 0) && (steps[i].cameraIndex != 1))
                {
                    steps[i].imageLabel = "empty";
                }

                // soundsPath is cleared at the end of each step, so it holds only this step's
                // sounds while they are formatted.
                soundsPath.AddRange(gnnEventType.steps[i].sounds);

                for (int j = 0; j < soundsPath.Count; j++)
                {
                    string path = soundsPath[j];
                    int currentanchor = activeRobotIndex + 1;
                    // The anchor number fills the {0} slot of each path, so the male (1) and the
                    // female (2) voice files are kept apart.
                    soundsPath[j] = GetFormatedSoundPath(path, currentanchor, data.GetGNNEventContext());
                }

                steps[i].context = data.GetGNNEventContext();

                steps[i].textKey = gnnEventType.steps[i].textKey;
                // Step text uses the subtitle language, while the event headline below uses the
                // main language.
                string localizatedText = Localization.Get().GetCurrentSubtitleLanguage().GetText(gnnEventType.steps[i].textKey);

                steps[i].headLineKey = gnnEventType.steps[i].headLineKey;
                string localizatedHeadLine = Localization.Get().GetText(gnnEventType.steps[i].headLineKey);

                steps[i].headLineLocalizated = localizatedHeadLine;

                steps[i].localizatedAndFormatedText = FormatTextWithGNNContext(localizatedText, data.GetGNNEventContext(), Localization.Get().GetCurrentSubtitleLanguage());
                steps[i].activeRobot = robotController[activeRobotIndex];
                steps[i].inactiveRobot = robotController[inactiveRobotIndex];
                // The formatted paths are what LoadAudioFiles and GetCurrentStepDuration later
                // read.
                steps[i].sounds.AddRange(soundsPath);

                //Cleaning List
                soundsPath.Clear();

                //LipSync overwrite only by row wished
                steps[i].SetMaleGNNRobotLipSyncSettings(gnnEventType.steps[i].GetMaleLipSyncSettings());
                // Lip-sync settings are copied only for steps that define them. PlayStep applies
                // only the non-null ones.
                steps[i].SetFemaleGNNRobotLipSyncSettings(gnnEventType.steps[i].GetFemaleLipSyncSettings());
            }

            sequence.SetEventHeadLineKey(mainInGnnEvent.headLineKey);
            // The event-level headline is localized and formatted once here.
            // GetCurrentHeadLineLocalizated falls back to it when a step has none.
            string gnnEventHeadlineLocalizated = FormatTextWithGNNContext(Localization.Get().GetText(mainInGnnEvent.headLineKey), data.GetGNNEventContext(), Localization.Get().GetCurrentLanguage());
            sequence.SetEventHeadLineLocalizated(gnnEventHeadlineLocalizated);
            sequence.steps = steps;
            sequence.jokes.AddRange(mainInGnnEvent.GetJokes());
            sequence.SetGNNEventData(data);

            if (gnnEventType.GetGNNIntroduction() != null)
            {
                sequence.SetGNNIntroduction(gnnEventType.GetGNNIntroduction());
            }

            // An introduction carried by the event data is set last, so it takes the place of the
            // event type's introduction.
            if (data.GetGNNIntroduction() != null)
            {
                sequence.SetGNNIntroduction(data.GetGNNIntroduction());
            }

            return sequence;
        }
        catch (System.Exception e)
        {
            // Any failure while building returns null instead of a partial sequence.
            Debug.LogException(e);
            Debug.LogError(e.Message);
        }
        return null;
    }
    #endregion PrivateMethods


    public void OnLaunch()
    {
    }

    /// <summary>
    /// Builds the sequence and starts its clip loads. The action runs when all clips have reported
    /// back, or right away if there are none.
    /// </summary>
    public void PrepareGNNEvent(MessageGNNEvent message, System.Action action = null)
    {
        PrepareGNNEvent(message.GetGNNEventData());

        currentSequence.LoadAudioFiles(action);
    }

    private IEnumerator LoadAudioFile()
    {
        yield return null;
    }

    //Generic Launch GNN Event
    public void PrepareGNNEvent(GNNEventData data)
    {
        // Stops the previous event's audio and robots before the new sequence is built.
        ResetAll();
        currentSequence = CreateGNNEventSequence(data);

        // The sequence's callbacks go to the private handlers, which forward to the listeners set
        // through the public setters.
        currentSequence.debugTestScene = debugTestScene;
        currentSequence.onPlayGNNEventStep = OnPlayGNNEventStep;
        currentSequence.onFinishGNNEventSequence = OnSequenceFinishGNNEvent; ;
        currentSequence.onFinishGNNEventStep = OnSequenceFinishGNNEventStep;
        currentSequence.gnnDirectorController = this;



        // In a test scene no camera pre-render call is expected, so it is made here.
        if (debugTestScene)
        {
            OnCameraPreRenderer();
        }

        var UIStateGNN = UIManager.Get().GetState<UIStateGNN>();
        {
            // Each time the joke animation ends, a new set of jokes is drawn.
            UIStateGNN.GNN.onJokeAnimationEnd = OnJokeAnimationEnded;
        }

        // Shows the first step's headline, text and image before playback starts.
        string headline = currentSequence.GetCurrentHeadLineLocalizated();

        UIManager.Get().GetState<UIStateGNN>().GNN.ShowMessage(headline, Localization.Get().GetText(currentSequence.GetCurrentLocalizatedText(Localization.Get().GetCurrentSubtitleLanguage())), currentSequence.GetCurrentImageLabel());
    }

    /// <summary>
    /// Stops any voice-over, then starts the introduction once the narrator clip is loaded. Without
    /// a narrator path it starts at once with no clip and the default opening sound.
    /// </summary>
    public void PrepareIntroductionAndPlay()
    {
        AudioManager.Ref.StopChannel("VO");

        System.Action<AudioClip, object> audioClipCallback = (AudioClip loadedNarratorAudioclip, object userData) =>
        {
            PlayIntroduction(loadedNarratorAudioclip);

            UIManager.Get().GetState<UIStateGNN>().GNN.GoToAndPlay(0);

        };

        // Only an introduction with a narrator path loads an external clip; the lambda runs when
        // that load finishes.
        if (currentSequence.GetGNNIntroduction() != null && !string.IsNullOrEmpty(currentSequence.GetGNNIntroduction().GetNarratorAudioclipPath()))
        {
            string introductionAudioClipPath = currentSequence.GetGNNIntroduction().GetNarratorAudioclipPath();
            LoadAudioClip(introductionAudioClipPath, audioClipCallback);
        }
        else
        {
            audioClipCallback(null, null);
        }
    }

    /// <summary>
    /// Plays the opening: jokes, camera and robot intro triggers, black fade and narrator audio. It
    /// records the narrator length so Update can fire onNarratorAudioclipEnd.
    /// </summary>
    private void PlayIntroduction(AudioClip externalLoadedNarratorAudioClip)
    {
        SetJokes();

        playIntroduction = true;

        // The camera animator is reset first so the intro trigger starts from its initial state.
        cameraController.ResetAnimator();

        string cameraTrigger = defaultIntroductionCameraTrigger;
        if (currentSequence.GetGNNIntroduction() != null && !string.IsNullOrEmpty(currentSequence.GetGNNIntroduction().GetCameraTrigger()))
        {
            cameraTrigger = currentSequence.GetGNNIntroduction().GetCameraTrigger();
        }
        // Intro triggers, like step triggers, may be groups and are resolved into one member.
        cameraTrigger = manageTriggers.GetRandomStringFromChainedString(cameraTrigger, GNNDirectorController.TRIGGER_SEPARATOR, "camera");

        string malerobotTrigger = defaultIntroductionRobotTrigger;
        if (currentSequence.GetGNNIntroduction() != null && !string.IsNullOrEmpty(currentSequence.GetGNNIntroduction().GetMaleRobotTrigger()))
        {
            malerobotTrigger = currentSequence.GetGNNIntroduction().GetMaleRobotTrigger();
        }
        malerobotTrigger = manageTriggers.GetRandomStringFromChainedString(malerobotTrigger, GNNDirectorController.TRIGGER_SEPARATOR, "intro_maleRobotTrigger");
        string femalerobotTrigger = defaultIntroductionRobotTrigger;
        if (currentSequence.GetGNNIntroduction() != null && !string.IsNullOrEmpty(currentSequence.GetGNNIntroduction().GetFemaleRobotTrigger()))
        {
            femalerobotTrigger = currentSequence.GetGNNIntroduction().GetFemaleRobotTrigger();
        }
        femalerobotTrigger = manageTriggers.GetRandomStringFromChainedString(femalerobotTrigger, GNNDirectorController.TRIGGER_SEPARATOR, "intro_femaleRobotTrigger");

        int cameraNumber = defaultIntroductionCameraNumber;
        // A camera number of -1 or less leaves the default intro camera.
        if (currentSequence.GetGNNIntroduction() != null && currentSequence.GetGNNIntroduction().GetCameraNumber() > -1)
        {
            cameraNumber = currentSequence.GetGNNIntroduction().GetCameraNumber();
        }

        // Adjust invalid intro pair Issue #108536
        // "robot_female_intro_group_1"
        // "introWakingUp,introFlirting,introTalking"
        while ((femalerobotTrigger == "introWakingUp") && (malerobotTrigger == "introFlirting" || malerobotTrigger == "introTalking"))
        {
            // Draws a new female trigger from her intro group until "introWakingUp" is no longer
            // paired with "introFlirting" or "introTalking" for the male.
            femalerobotTrigger = manageTriggers.GetRandomStringFromChainedString("robot_female_intro_group_1", TRIGGER_SEPARATOR, "intro_femaleRobotTrigger");
        }

        cameraController.SwitchCamera(cameraNumber);
        cameraController.SetTrigger(cameraTrigger);

        UIManager.Get().GetState<UIStateGNN>().GNN.ResetScreen();
        UIManager.Get().GetState<UIStateGNN>().GNN.HideImage();
        // The fade runs after the UI is cleared, so the screen is already empty when it comes out
        // of black.
        cameraController.PlayBlackFade();

        robotController[MALE_ANCHOR].SetTrigger(malerobotTrigger);
        robotController[FEMALE_ANCHOR].SetTrigger(femalerobotTrigger);

        // Without an external clip, the generic opening sound plays, from a Russian folder when
        // the voice language is Russian. Its clip, if any, is then timed instead.
        if (externalLoadedNarratorAudioClip == null)
        {
            string current_language = Localization.Get().GetCurrentVoiceLanguage().Name == "Russian" ? "Russian/" : string.Empty;
            var audioConfig = AudioManager.Ref.Play("GNN_OPENING", null, false, current_language);
            if (audioConfig != null && audioConfig.Source.clip != null)
            {
                externalLoadedNarratorAudioClip = audioConfig.Source.clip;
            }
        }
        else
        {
            string channel = "VO/Narrator";
            string group = "Audio/AudioSources/VOGeneric";
            AudioManager.Ref.PlayDirect(externalLoadedNarratorAudioClip, null, channel, group);
        }

        if (externalLoadedNarratorAudioClip != null)
        {
            // For Automated Tests
            narratorAudioclipLength = externalLoadedNarratorAudioClip.length;
        }

        // Resets the timer that Update uses to measure the narrator clip.
        elapsedTime = 0;
    }

    /// <summary>
    /// Must run after PrepareGNNEvent; it marks the event as running and plays the first step.
    /// </summary>
    public void StartGNNEvent()
    {
        eventStarted = true;
        PlayStep();
    }

    /// <summary>
    /// Shows the ranking panel when the step has a ranking type, starts the step's audio and
    /// animations, then updates subtitle, image, side and headline.
    /// </summary>
    public void PlayStep()
    {
        if (currentSequence != null)
        {
            if (currentSequence.GetCurrentRankingType() != string.Empty)
            {
                ShowRanking(currentSequence.GetCurrentRankingType(), currentSequence.GetRankingTitle(), currentSequence.GetRankingSubtitle());
            }

            currentSequence.PlayStep();

            UIStateGNN UIStategnn = UIManager.Get().GetState<UIStateGNN>();

            UIStategnn.GNN.ShowSubtitle(currentSequence.GetCurrentLocalizatedText(Localization.Get().GetCurrentSubtitleLanguage()));
            UIStategnn.GNN.ShowImage(currentSequence.GetCurrentImageLabel());
            UIStategnn.GNN.ChangeSide(currentSequence.GetCurrentImageSide());

            string headline = currentSequence.GetCurrentHeadLineLocalizated();
            UIStategnn.GNN.ShowMessage(headline, currentSequence.GetCurrentLocalizatedText(Localization.Get().GetCurrentSubtitleLanguage()), currentSequence.GetCurrentImageLabel());
        }
    }


    /// <summary>
    /// Runs when a step's speech actually starts. If serialized subtitles exist they are passed on;
    /// otherwise the localized plain text is sent.
    /// </summary>
    private void OnPlayGNNEventStep()
    {
        if (onPlayGNNEventStep != null)
        {
            onPlayGNNEventStep();
        }

        if (playSubtitlesCallback != null && currentSequence.GetCurrentGNNSubtitles() != null)
        {
            playSubtitlesCallback(currentSequence.GetCurrentGNNSubtitles());
        }

        if (sendSubtitlesCallback != null && currentSequence.GetCurrentGNNSubtitles() == null)
        {
            sendSubtitlesCallback(GetCurrentTextLocalizated(Localization.Get().GetCurrentSubtitleLanguage()));
        }

    }

    private void OnSequenceFinishGNNEvent()
    {
        if (onFinishGNNSequence != null)
        {
            onFinishGNNSequence();
        }
    }

    private void OnSequenceFinishGNNEventStep()
    {
        // This is the finished step's delay. Update plays the next step once elapsedTime reaches
        // it, but only when it is above 0.
        interStepDelay = currentSequence.GetCurrentDelay();
        elapsedTime = 0;

        if (onFinishGNNEventStep != null)
        {
            onFinishGNNEventStep();
        }
    }

    /// <summary>
    /// Stops voice-over, resets both robots and the current sequence, and clears the running flag
    /// and narrator timing. It does not clear currentSequence itself.
    /// </summary>
    private void ResetAll()
    {
        AudioManager.Ref.StopChannel("VO");

        foreach (GNNRobotController gnnRobotController in robotController)
        {
            gnnRobotController.Reset();
        }

        if (currentSequence != null)
        {
            currentSequence.Reset();
        }
        eventStarted = false;
        narratorAudioclipLength = -1.0f;
    }

    /// <summary>
    /// Unlike ResetAll, this also drops the sequence, so later calls that use it need a new
    /// PrepareGNNEvent.
    /// </summary>
    public void OnStageEnd()
    {
        ResetAll();
        currentSequence = null;
    }

    #region Formatting
    /// <summary>
    /// Fills a localized text's numbered placeholders from the event context: 0 race, 1 other race,
    /// 2 empire, 3 other empire, 4 colony, 5 other colony, 6 star, 7 space monster, 8 number. From
    /// 9 come the race demonyms, then the other race's demonyms.
    /// </summary>
    private static string FormatTextWithGNNContext(string text, GNNEventContext context, Language language )
    {
        List<string> values = new List<string>();
        values.Add(context.GetRaceNameLocalizated(language));
        values.Add(context.GetOtherRaceNameLocalizated(language));

        values.Add(context.GetEmpireNameLocalizated(language));
        values.Add(context.GetOtherEmpireNameLocalizated(language));

        values.Add(context.GetColonyNameLocalizated(language));
        values.Add(context.GetOtherColonyNameLocalizated(language));

        values.Add(context.GetStarNameLocalizated(language));

        values.Add(context.GetSpaceMonsterNameLocalizated( language ));

        values.Add(context.GetNumberContext());
        //Adding Var equal to WONDER_TARGET_RACE
        //"Race Word Colony": "{{var var14}} {{var0}}",
        //"Race Word Empire": "{{var var15}} {{var0}}",
        List<string> demonyms = context.GetLocalizatedDemonyms(language);
        // A null demonym list adds nothing, which moves the other race's demonyms to lower
        // indexes.
        if (demonyms != null)
        {
            values.AddRange(demonyms);
        }

        List<string> otherDemonyms = context.GetOtherRaceLocalizatedDemonyms(language);
        if (otherDemonyms != null)
        {
            values.AddRange(otherDemonyms);
        }
        return StringEnrichment.Format(text, values.ToArray());
    }

    /// <summary>
    /// Returns "01" or "02" with equal chance.
    /// </summary>
    private string GetNumericVariation()
    {
        return "0" + (GetRandomInt(2) + 1).ToString();
    }
    /// <summary>
    /// Fills a sound path template with anchor number, race, other race and monster names, adds a
    /// "01" or "02" variation where the template has none, and puts the language folder in front.
    /// When Resources has no such clip, name paths fall back to the "01" variation and monster
    /// paths to the generic monster.
    /// </summary>
    private string GetFormatedSoundPath(string soundPath, int anchorIndex, GNNEventContext context)
    {
        string raceName = Utils.ToTitleCase(context.GetRaceFileName());
        string race = raceName;
        // A template that already names a variation keeps it. Otherwise the race name gets one,
        // for example "Race" becomes "Race01" or "Race02".
        if (!(soundPath.Contains("01") || soundPath.Contains("02")))
        {
            raceName = race + GetNumericVariation();
        }

        if (soundPath.Contains("Race Names") || soundPath.Contains("Empire Names"))
        {
            // A variation saved in the context wins for name sounds. The template's own "01" or
            // "02" is removed so it is not doubled.
            string variationNumber = context.GetExtraDataContext("raceNameVariation");
            if (!string.IsNullOrEmpty(variationNumber))
            {
                soundPath = soundPath.Replace("01", string.Empty);
                soundPath = soundPath.Replace("02", string.Empty);
                raceName = race + variationNumber;
            }
        }

        // The other race gets the same treatment only when the context has one; otherwise its slot
        // is filled with an empty string.
        string otherRaceName = string.Empty;
        if (!string.IsNullOrEmpty(context.GetOtherRaceFileName()))
        {
            otherRaceName = Utils.ToTitleCase(context.GetOtherRaceFileName());
            string otherRace = otherRaceName;

            if (!(soundPath.Contains("01") || soundPath.Contains("02")))
            {
                otherRaceName = otherRace + GetNumericVariation();
            }

            if (soundPath.Contains("Race Names") || soundPath.Contains("Empire Names"))
            {
                string variationNumber = context.GetExtraDataContext("otherRaceNameVariation");
                if (!string.IsNullOrEmpty(variationNumber))
                {
                    soundPath = soundPath.Replace("01", string.Empty);
                    soundPath = soundPath.Replace("02", string.Empty);
                    otherRaceName = otherRace + variationNumber;
                }
            }
        }

        // Monster keys not in spaceMonsterKeySoundMap leave the monster name empty here; the
        // default fallback below handles the missing file.
        string spaceMonsterName = string.Empty;
        if (!string.IsNullOrEmpty(context.GetSpaceMonsterNamekey()))
        {
            string spaceMonsterNamekey = context.GetSpaceMonsterNamekey();
            if (spaceMonsterKeySoundMap.ContainsKey(spaceMonsterNamekey))
            {
                spaceMonsterName = spaceMonsterKeySoundMap[spaceMonsterNamekey] + GetNumericVariation();
            }
        }

        // The slot order matches the template: 0 anchor, 1 race, 2 other race, 3 to 6 empty, 7
        // monster.
        string formattedSoundPath = StringEnrichment.Format(soundPath,
                                                        anchorIndex,
                                                        raceName,
                                                        otherRaceName,
                                                        string.Empty,
                                                        string.Empty,
                                                        string.Empty,
                                                        string.Empty,
                                                        spaceMonsterName);

        // Russian voice files sit under their own folder; every other language uses the GNN sounds
        // folder.
        if (Localization.Get().GetCurrentVoiceLanguage().Name == "Russian")
        {
            //Special case
            formattedSoundPath = "Audio/Russian/GNN/" + formattedSoundPath;
        }
        else
        {
            formattedSoundPath = GNNEvent.GNN_SOUNDS_PATH + formattedSoundPath;
        }

        AudioClip audioclip = AssetManager.Get().Resource<AudioClip>(formattedSoundPath);
        if (audioclip == null)
        {
            string currentPath = formattedSoundPath;

            if (soundPath.Contains("Race Names") || soundPath.Contains("Empire Names"))
            {
                // For race and empire name sounds, a missing clip switches the path to the first
                // variation, logs a warning, and that path is kept.
                string newSoundPath = formattedSoundPath.Replace("02", "01");//all second variation are missing currently. -and also error from assetbundle.
                if (!string.IsNullOrEmpty(context.GetOtherRaceFileName()))
                {
                    otherRaceName = Utils.ToTitleCase(context.GetOtherRaceFileName()) + "01"; //currently single other race "voice" can be added
                }

                string warningMsg = "[GNNDirectorController] Can not find sound: {0}. Please Check it! change sound path to: {1}";
                warningMsg = StringEnrichment.Format(warningMsg, currentPath, newSoundPath);
                Client.LogWarning(warningMsg);

                formattedSoundPath = newSoundPath;
            }

        }

        // A monster sound still missing is rebuilt with the generic "MONSTER" stem, keeping the
        // template's variation when it names one.
        if (!string.IsNullOrEmpty(context.GetSpaceMonsterNamekey()) && soundPath.Contains("Space Monster Names") && AssetManager.Get().Resource<AudioClip>(formattedSoundPath) == null)
        {
            string numberVariation = GetNumericVariation();
            if (soundPath.Contains("01"))
            {
                numberVariation = "01";
            }
            else if (soundPath.Contains("02"))
            {
                numberVariation = "02";
            }
            // The key is passed through ToTitleCase before the suffix is added, like the race
            // names.
            spaceMonsterName = Utils.ToTitleCase(GetDefaultSpaceMonsterSoundKey()) + numberVariation;

            if (AssetManager.Get().Resource<AudioClip>(formattedSoundPath) == null)
            {
                spaceMonsterName = Utils.ToTitleCase(GetDefaultSpaceMonsterSoundKey()) + "01";
            }

            string warningMsg = "[GNNDirectorController] Set Default Space Monster Name: {0}";
            warningMsg = StringEnrichment.Format(warningMsg, spaceMonsterName);
            Client.LogWarning(warningMsg);

            formattedSoundPath = StringEnrichment.Format(soundPath,
                                                        anchorIndex,
                                                        raceName,
                                                        otherRaceName,
                                                        string.Empty,
                                                        string.Empty,
                                                        string.Empty,
                                                        string.Empty,
                                                        spaceMonsterName);

            if (Localization.Get().GetCurrentVoiceLanguage().Name == "Russian")
            {
                //Special case
                formattedSoundPath = "Audio/Russian/GNN/" + formattedSoundPath;
            }
            else
            {
                formattedSoundPath = GNNEvent.GNN_SOUNDS_PATH + formattedSoundPath;
            }
        }

        return formattedSoundPath;
    }

    private string GetDefaultSpaceMonsterSoundKey()
    {
        return "MONSTER";
    }
    #endregion Formatting

    /// <summary>
    /// Returns an integer from 0 to value minus 1. It uses the universe's seeded random, except in
    /// a debug test scene, where there may be no universe.
    /// </summary>
    public int GetRandomInt(int value)
    {
        int result = 0;
        // Bugfix: #11030 in Development Sandox the GNN Director State launch without a gameRandom value
        if (!debugTestScene)
        {
            GameRandom random = Client.GetUniverse().GetRandom(0);
            result = random.Next(value);
        }
        else
        {
            // The int overload of Range excludes its upper bound, so it covers the same range as
            // random.Next(value).
            result = UnityEngine.Random.Range(0, value);
        }
        return result;
    }

    public GameRandom GetGameRandom()
    {
        return gameRandom;
    }

    public string GetCurrentTextLocalizated(Language language)
    {
        return currentSequence.GetCurrentLocalizatedText(language);
    }

    /// <summary>
    /// Gives the default intro time, raised by either of two longer sources. When no narrator clip
    /// is being timed, the introduction's own duration counts if it is longer. Otherwise the
    /// narrator clip length counts if it is longer. For a narrator clip of 12 seconds above the
    /// default, the result is 12.
    /// </summary>
    public float GetCurrentIntroductionDuration()
    {
        float duration = GNNIntroduction.defaultTimeToFinishIntro;

        // use audio clip duration as main timing duration
        // if not using audio
        if (currentSequence != null && currentSequence.GetGNNEventData().GetGNNIntroduction() != null && narratorAudioclipLength < 0.0f && currentSequence.GetGNNEventData().GetGNNIntroduction().GetDuration() > GNNIntroduction.defaultTimeToFinishIntro)
        {
            duration = currentSequence.GetGNNEventData().GetGNNIntroduction().GetDuration();
        }
        else if (narratorAudioclipLength > 0.0f && narratorAudioclipLength > GNNIntroduction.defaultTimeToFinishIntro)
        {
            duration = narratorAudioclipLength;
        }

        return duration;
    }

    public float GetCurrentStepDuration()
    {
        return currentSequence.GetCurrentStepDuration();
    }

    public void SetDebugMode(bool debug)
    {
        debugTestScene = debug;
        robotController[MALE_ANCHOR].debugTestScene = debug;
        robotController[FEMALE_ANCHOR].debugTestScene = debug;
    }

    /// <summary>
    /// Times the gap between steps while an event runs; otherwise it times the narrator clip. It
    /// also ticks the sequence so its cut-animation timeout runs.
    /// </summary>
    private void Update()
    {
        // Both timers share elapsedTime. The narrator timer only counts when no inter-step delay
        // is pending.
        if (eventStarted && interStepDelay > 0)
        {
            elapsedTime += Time.deltaTime;
            if (elapsedTime >= interStepDelay)
            {
                elapsedTime = 0;
                interStepDelay = 0;
                PlayStep();
            }
        }
        else
        {
            // Once elapsedTime reaches the narrator length, the end callback fires once and the
            // length goes back to -1.
            elapsedTime += Time.deltaTime;
            if (narratorAudioclipLength > 0 && elapsedTime >= narratorAudioclipLength)
            {
                narratorAudioclipLength = -1.0f;
                elapsedTime = 0;
                if (onNarratorAudioclipEnd != null)
                {
                    onNarratorAudioclipEnd();
                }
            }
        }

        if (currentSequence != null)
        {
            currentSequence.Update();
        }
    }

    /// <summary>
    /// Needs a current sequence; the camera change goes through it to the camera controller.
    /// </summary>
    public void SwitchCamera(int cameraIndex)
    {
        currentSequence.SwitchCamera(cameraIndex);
    }

    public void SwitchImage(int imageIndex)
    {

    }

    /// <summary>
    /// Builds the joke ticker text. It uses the event's own jokes when it has any, otherwise draws
    /// up to four from all bad-joke keys in the localization file. The keys are shuffled, localized
    /// and joined with spaces.
    /// </summary>
    public void SetJokes()
    {
        if (currentSequence == null)
        {
            return;
        }

        List<string> jokes = new List<string>();

        if (currentSequence.jokes.Count() <= 0)
        {
            int tryCounter = 20;
            int currentTry = 0;
            for (bool repeated = true; repeated || currentTry < tryCounter; repeated = false, currentTry = tryCounter)
            {
                jokes.Clear();

                // The joke list comes from a cache, so after the first read the file is not read
                // again.
                jokes.AddRange(GetGNNJokesFromLocalizationFile());

                GameRandom random = GetGameRandom();
                if (random != null)
                {
                    jokes.ShuffleWithGameRandom(random);
                }
                else
                {
                    jokes.Shuffle();
                }

                // Only the first four shuffled keys are kept, or fewer if fewer exist.
                jokes = jokes.Take(4).ToList();

                //Check Equal between last jokes
                if (lastJokes != null)
                {
                    // Any key also shown last time sets repeated and increments currentTry.
                    for (int i = jokes.Count() - 1; i >= 0; i--)
                    {
                        for (int j = lastJokes.Length - 1; j >= 0; j--)
                        {
                            if (lastJokes[j] == jokes[i])
                            {
                                repeated = true;
                                currentTry++;
                                break;
                            }
                        }
                    }
                }
            }
        }
        else
        {
            // This is the sequence's own list, so the shuffle below reorders the stored jokes of
            // the sequence.
            jokes = currentSequence.jokes;
            GameRandom random = GetGameRandom();
            if (random != null)
            {
                jokes.ShuffleWithGameRandom(random);
            }
            else
            {
                jokes.Shuffle();
            }
        }
        // Saved so the next draw can be compared with what is showing now.
        lastJokes = jokes.ToArray();

        string text = string.Empty;
        for (int i = 0; i < jokes.Count; i++)
        {
            text += Localization.Get().GetText(jokes[i]) + " ";
        }

        // Each key is localized and followed by a space, so the text ends with a trailing space.
        UIManager.Get().GetState<UIStateGNN>().GNN.ShowBadJoke(text);
    }

    private void OnJokeAnimationEnded()
    {
        SetJokes();
    }

    /// <summary>
    /// Collects every key that contains "GNN_BADJOKE_" from the frontend localization CSV, removes
    /// duplicates and caches the result. On a read or parse error it logs and returns null, so the
    /// next call tries the file again.
    /// </summary>
    private string[] GetGNNJokesFromLocalizationFile()
    {
        if (allJokes != null)
        {
            return allJokes;
        }
        List<string> jokes = new List<string>();
        string localizationPath = "Localization/Frontend/GNN.csv";

        try
        {
            string csvFile = AssetManager.Get().Resource<string>(localizationPath, true);
            string[,] grid = CSVReader.SplitCsvGrid(csvFile);

            //SKIP THE FIRST 2 LINES BECAUSE ITS THE HEADER !
            //SKIP THE LAST 2 lINES BECAUSE TS THE END LINE !
            for (int i = 2; i < grid.GetUpperBound(0) - 1; i++)
            {
                for (int j = 1; j < grid.GetUpperBound(1); j++)
                {
                    // Only the first column is scanned for keys. Empty and null cells are skipped.
                    if (grid[0, j] == null)
                    {
                        continue;
                    }
                    if (grid[0, j].Length == 0)
                    {
                        continue;
                    }
                    if (grid[0, j].Contains("GNN_BADJOKE_"))
                    {
                        jokes.Add(grid[0, j]);
                    }
                }
            }
        }
        catch (System.Exception e)
        {
            Debug.LogException(e);
            return null;
        }

        // Distinct removes the repeats that come from scanning the key column more than once.
        allJokes = jokes.Distinct().ToArray();
        return allJokes;
    }

    /// <summary>
    /// Fetches the top three living civilizations for the ranking type and hands them, with the
    /// localized title and subtitle, to the UI.
    /// </summary>
    private void ShowRanking(string rankingType, string rankingTitle, string rankingSubtitle)
    {
        int cNumber = RANKING_CIVILIZATION_COUNT;
        List<KeyValuePair<int, int>> scores = GetBestScoresByType(rankingType, cNumber);

        UIManager.Get().GetState<UIStateGNN>().GNN.SetRankingData(scores, Localization.Get().GetText(rankingTitle), Localization.Get().GetText(rankingSubtitle));
    }

    #region GNN UI

    public void ShowImage(string imageLabel)
    {
        UIManager.Get().GetState<UIStateGNN>().GNN.ShowImage(imageLabel);
    }

    public void ChangeImageSide(string imageSide)
    {
        UIManager.Get().GetState<UIStateGNN>().GNN.ChangeSide(imageSide);
    }

    /// <summary>
    /// While an event runs, this arms the move to the next step. Before StartGNNEvent it runs the
    /// test-start callback instead.
    /// </summary>
    public void PlayNextStep()
    {
        if (eventStarted)
        {
            currentSequence.PlayNextStep();
        }
        else
        {
            if (startGNNEventTestCallback != null)
            {
                startGNNEventTestCallback();
            }
        }
    }

    #endregion GNN UI

    #region GNN RANKING
    /// <summary>
    /// Returns up to count (civilization ID, score) pairs, highest score first. An unknown ranking
    /// type, or no client, gives an empty list.
    /// </summary>
    private List<KeyValuePair<int, int>> GetBestScoresByType(string rankingType, int count)
    {
        List<KeyValuePair<int, int>> scores = new List<KeyValuePair<int, int>>(count);
        if (Client.Get() == null)
            return scores;

        switch (rankingType)
        {
            case "ECONOMIC_POWER":
                scores.AddRange(GetEconomicScore().Take(count));
                break;
            case "EMPIRE_POPULATION":
                scores.AddRange(GetEmpirePopulationScore().Take(count));
                break;
            case "COLONIES_NUMBER":
                scores.AddRange(GetColonyNumberScore().Take(count));
                break;
            case "ADVANCED_TECHNOLOGY":
                scores.AddRange(GetTechnologyScore().Take(count));
                break;
            case "SPACE_FLEET_STRENGHTS":
                scores.AddRange(GetMilitaryScore().Take(count));
                break;
            case "DIPLOMATIC_AFFINITY":
                scores.AddRange(GetDiplomaticScore().Take(count));
                break;
        }
        return scores;
    }

    /// <summary>
    /// Public entry to the trigger rounds, used by GNNSequence for its fallback speak, listen and
    /// idle triggers.
    /// </summary>
    public string GetRandomStringFromChainedString(string groupID, string separator, string id = "")
    {
        return manageTriggers.GetRandomStringFromChainedString(groupID, separator, id);
    }

    /// <summary>
    /// Ranks major civilizations by economic score, highest first, and keeps only those alive. For
    /// example, scores 50, 80 and 30 with the 80 one dead give [50, 30]. The five methods below
    /// work the same way for their own score.
    /// </summary>
    private List<KeyValuePair<int, int>> GetEconomicScore()
    {
        List<KeyValuePair<int, int>> topScores = new List<KeyValuePair<int, int>>();
        var topCivs = Client.GetUniverse().MajorCivilizations.OrderByDescending(item => item.GetScore().GetEconomicScore()).Where(m => m.IsAlive).ToArray();

        for (int i = 0; i < topCivs.Length; i++)
        {
            KeyValuePair<int, int> civScore = new KeyValuePair<int, int>(topCivs[i].ID, topCivs[i].GetScore().GetEconomicScore());
            topScores.Add(civScore);
        }

        return topScores;
    }

    private List<KeyValuePair<int, int>> GetEmpirePopulationScore()
    {
        List<KeyValuePair<int, int>> topScores = new List<KeyValuePair<int, int>>();
        // Population values are used as is, so the pair holds the raw population as its score.
        var topCivs = Client.GetUniverse().MajorCivilizations.OrderByDescending(item => item.GetScore().population).Where(m => m.IsAlive).ToArray();

        for (int i = 0; i < topCivs.Length; i++)
        {
            KeyValuePair<int, int> civScore = new KeyValuePair<int, int>(topCivs[i].ID, topCivs[i].GetScore().population);
            topScores.Add(civScore);
        }

        return topScores;
    }

    private List<KeyValuePair<int, int>> GetColonyNumberScore()
    {
        List<KeyValuePair<int, int>> topScores = new List<KeyValuePair<int, int>>();
        var topCivs = Client.GetUniverse().MajorCivilizations.OrderByDescending(item => item.GetScore().colonies).Where(m => m.IsAlive).ToArray();

        for (int i = 0; i < topCivs.Length; i++)
        {
            KeyValuePair<int, int> civScore = new KeyValuePair<int, int>(topCivs[i].ID, topCivs[i].GetScore().colonies);
            topScores.Add(civScore);
        }

        return topScores;
    }

    private List<KeyValuePair<int, int>> GetTechnologyScore()
    {
        List<KeyValuePair<int, int>> topScores = new List<KeyValuePair<int, int>>();
        var topCivs = Client.GetUniverse().MajorCivilizations.OrderByDescending(item => item.GetScore().GetScientificScore()).Where(m => m.IsAlive).ToArray();

        for (int i = 0; i < topCivs.Length; i++)
        {
            KeyValuePair<int, int> civScore = new KeyValuePair<int, int>(topCivs[i].ID, topCivs[i].GetScore().GetScientificScore());
            topScores.Add(civScore);
        }

        return topScores;
    }

    private List<KeyValuePair<int, int>> GetMilitaryScore()
    {
        List<KeyValuePair<int, int>> topScores = new List<KeyValuePair<int, int>>();
        // Military ranking reads the same score value for ordering and for display.
        var topCivs = Client.GetUniverse().MajorCivilizations.OrderByDescending(item => item.GetScore().GetMilitaryScore()).Where(m => m.IsAlive).ToArray();

        for (int i = 0; i < topCivs.Length; i++)
        {
            KeyValuePair<int, int> civScore = new KeyValuePair<int, int>(topCivs[i].ID, topCivs[i].GetScore().GetMilitaryScore());
            topScores.Add(civScore);
        }

        return topScores;
    }

    private List<KeyValuePair<int, int>> GetDiplomaticScore()
    {
        List<KeyValuePair<int, int>> topScores = new List<KeyValuePair<int, int>>();
        var topCivs = Client.GetUniverse().MajorCivilizations.OrderByDescending(item => item.GetScore().GetDiplomaticScore()).Where(m => m.IsAlive).ToArray();

        for (int i = 0; i < topCivs.Length; i++)
        {
            KeyValuePair<int, int> civScore = new KeyValuePair<int, int>(topCivs[i].ID, topCivs[i].GetScore().GetDiplomaticScore());
            topScores.Add(civScore);
        }

        return topScores;
    }

    #endregion GNN RANKING
}
