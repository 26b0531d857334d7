/*
 * Drives one emperor figure in the council scene. It picks an animation key from a vote, tally or
 * result, fires that key's animator trigger, and stores a callback that ActionEnded later runs.
 * Speak finds the first sound of the current step and builds its clip path. It then reads a frame
 * number from the link table to delay playback, and Update plays the queued clip once the delay
 * has passed. Start, through the arrival sound, and Speak read the empire's race, so Empire must
 * be set before them.
 */
using System;
using UnityEngine;
using System.Collections.Generic;
using Backend;
using Backend.Civilizations;
using Backend.Core;
using Backend.Diplomacy;
using Object = UnityEngine.Object;



[RequireComponent(typeof(Animator))]
public class EmperorController : MonoBehaviour {
    #region Variables & Properties
    public delegate void AnimationCallback();

    /// <summary>
    /// Frame numbers from the link table are divided by this rate to get seconds, so frame 45 gives
    /// 1.5 s.
    /// </summary>
    private const int ANIMATIONFPS = 30;
	private const string RIGHT_SIDE_FLAG = "RightSide";
    private const string TIE_R = "TieR";
	
    private Civilization empire;

    private Animator animator;
	
	public GameObject cameraPosition;
	public GameObject fovGuide;

    public GameObject electorParticlesVFX;
    public Transform electorParticlesLocation;

    public string currentTrigger;
    /// <summary>
    /// Set by ResetAnimator for a figure on the right side. Start, PoseForTally and PlayResults
    /// then use the right-side triggers.
    /// </summary>
    private bool flipAnimations;

    public AnimationCallback endOfAnimation;
    private string queuedClip;
    private string raceName;
    /// <summary>
    /// Both time fields are -1 while nothing is queued. Update plays only when both are set and
    /// queuedClip is not null.
    /// </summary>
    private float timeToAudio = -1;
    private float audioTriggerTimeStamp = -1;
    /// <summary>
    /// Sources started by PlayAudio, keyed by asset key, so that a repeat can stop the previous
    /// source and StopAudio can find it.
    /// </summary>
    private Dictionary<string, AudioSourceConfig> audioSource = new Dictionary<string, AudioSourceConfig>();
    #endregion

    /// <summary>
    /// Shared by every instance. Once one candidate under the container plays the emperors' sound,
    /// other candidates play no arrival sound until OnStageEnd resets the flag.
    /// </summary>
    private static bool oneOfCandidatesEnter = false;

    #region Unity Lifecycle

    void Awake() {
        // GetComponentInChildren checks this object first, then its children.
        animator = gameObject.GetComponentInChildren<Animator>();
    }

    /// <summary>
    /// Start reads the side flag, so the right-side trigger fires only if this runs before Start.
    /// </summary>
    public void ResetAnimator(bool rightSideFlag) {
        currentTrigger = string.Empty;
        queuedClip = null;
        flipAnimations = rightSideFlag;
    }

	public void Start() {
        if (electorParticlesVFX != null && electorParticlesLocation != null) {
            // Instantiate and Parent electorParticles to transfrom
            var go = Object.Instantiate(electorParticlesVFX, electorParticlesLocation.position,
                electorParticlesLocation.rotation) as GameObject;
            // The effect is parented to the location and given unit local scale, so it follows the
            // location and takes on its scale instead of keeping its world size.
            go.transform.parent = electorParticlesLocation;
            go.transform.localScale = Vector3.one;
        }
		if(flipAnimations) {
			animator.SetTrigger(RIGHT_SIDE_FLAG);
		}

        PlayEmperorArrivingSFX();
    }

    public void Update() {
        // Fires once more than timeToAudio seconds have passed since Speak queued the clip. All
        // three fields are then cleared so the clip plays only once.
        if (queuedClip != null && timeToAudio != -1 && audioTriggerTimeStamp != -1 &&
            Time.time - audioTriggerTimeStamp > timeToAudio) {
            PlaySound(queuedClip);

            queuedClip = null;
            timeToAudio = -1;
            audioTriggerTimeStamp = -1;
        }
    }

    public void SkipIntro() {
        //We are going to cancel the intro and force the transition of the emperors to end by firing the cancel trigger
        currentTrigger = EmperorAnimations.CANCEL_KEY;
        if (currentTrigger != null && EmperorAnimations.Has(currentTrigger)) {
            EmperorAnimations animationData = EmperorAnimations.Get(currentTrigger);
            // The cancel trigger goes to the parent's Animator, not this figure's. The callback is
            // dropped, so a later ActionEnded does nothing.
            transform.parent.GetComponent<Animator>().SetTrigger(animationData.steps[0].trigger);
            endOfAnimation = null;
        }
    }
    #endregion

    #region Methods

    public void PlayVote(GalacticCouncil.Vote vote, AnimationCallback endCallback) {
        // Determine the type of animation and look it up
        if (vote.choice == null) {
            currentTrigger = EmperorAnimations.ABSTENTION_KEY;
        } else if (empire == vote.choice) {
            currentTrigger = EmperorAnimations.SELF_KEY;
        } else {
            currentTrigger = EmperorAnimations.OTHER_KEY;
        }

        StartCurrentTrigger(endCallback);
    }

    public void PoseForTally(Civilization winner) {
        // Pick a tie animation
        if (empire != winner) {
            if(flipAnimations) {
                animator.SetTrigger(TIE_R);
            } else {
                currentTrigger = EmperorAnimations.TIE_KEY;
            }
        }

        StartCurrentTrigger(null);
        AudioManager.Ref.Play("COUNCIL_EMPERORS");
    }

    public void PlayResults(Civilization winner, AnimationCallback endCallback) {
        // Determine the type of animation and look it up
        if (empire == winner) {
            currentTrigger = EmperorAnimations.VICTORY_KEY;
        } else if (winner != null) {
            currentTrigger = EmperorAnimations.DEFEAT_KEY;
        } else {
            // A null winner means a tie. On the right side the RightSide trigger is set before the
            // tie step's trigger.
            currentTrigger = EmperorAnimations.TIE_KEY;
            if (flipAnimations) {
                animator.SetTrigger(RIGHT_SIDE_FLAG);
            }
        }
        StartCurrentTrigger(endCallback);
    }

    public void StartCurrentTrigger(AnimationCallback endCallback) {
        // If no data matches, the callback runs at once so callers still continue. Otherwise it is
        // stored until ActionEnded is called.
        if (currentTrigger != null && EmperorAnimations.Has(currentTrigger)) {
            EmperorAnimations animationData = EmperorAnimations.Get(currentTrigger);
            animator.SetTrigger(animationData.steps[0].trigger);

            endOfAnimation = endCallback;
        } else if (endCallback != null) {
            endCallback();
        }
    }

    public Civilization Empire {
        set {
            empire = value;
        }
    }

    public void OnSubAnimState() {

    }

    public void Speak() {
        if (currentTrigger != null && EmperorAnimations.Has(currentTrigger)) {
            EmperorAnimations animationData = EmperorAnimations.Get(currentTrigger);

            if (animationData == null) {
                Client.LogError("[EmperorController] Speak() Error! targetAnimation is null! return");
                return;
            }

            if (animationData.steps[0] == null) {
                Client.LogError("[EmperorController] Speak() Error! targetAnimation step 0 is null! return");
                return;
            }

            if (animationData.steps[0].sounds == null) {
                Client.LogError("[EmperorController] Speak() Error! targetAnimation step 0 sounds is null! return");
                return;
            }

            // A step with an empty sound list plays and queues nothing.
            if (animationData.steps[0].sounds.Length > 0) {
                // Frame 0 is the fallback when the link table has no entry, and it means play at
                // once.
                string triggerFrame = "0";
                raceName = Utils.ToTitleCase(empire.race.filename);
                // The path uses the race file name in title case plus the first sound name. A
                // Russian voice language switches to a separate root.
                string rawLocation = AudienceEvent.AUDIENCE_SOUNDS_PATH + raceName + "/17 Galactic Council/" + animationData.steps[0].sounds[0];
                if (Localization.Get().GetCurrentVoiceLanguage().Name == "Russian") {
                    rawLocation = "/Audio/Russian/Emperors/" + raceName + "/17 Galactic Council/" + animationData.steps[0].sounds[0];
                }
                string secondKey = animationData.steps[0].sounds[0];
                // The link key uses the raw race file name, not the title-cased one, followed by
                // the sound name.
                secondKey = empire.race.filename + "/" + secondKey;
                List<string> links = LinkTable.Get().GetLinkList(secondKey);
                if (links == null) {
                    Debug.LogWarning("[EmperorController] The Key: [" + secondKey + "] does not exists in link tables! please check it!");
                } else {
                    triggerFrame = links[0];
                }
                // Rounded to whole frames, so 44.6 becomes 45, which gives 45 / 30 = 1.5 s below.
                int frameCount = (int)Mathf.Round(triggerFrame.ParseFloat());
                timeToAudio = frameCount / (float)ANIMATIONFPS;

                // A zero delay plays the clip at once and queues nothing. Otherwise the clip and
                // the current time are stored for Update.
                if (timeToAudio == 0) {
                    PlaySound(rawLocation);
                    timeToAudio = -1;
                } else {
                    queuedClip = rawLocation;
                    audioTriggerTimeStamp = Time.time;
                }

            }
        }
    }

    public void OnSkipSequence() {
        // Stops the voice, halts the animator and drops the callback. Tracked sources are
        // forgotten without Stop being called on them.
        StopSound();
        animator.Stop();
        endOfAnimation = null;
        audioSource.Clear();
    }

    public void ActionEnded() {
        // The callback stays set after running, so calling this again runs it again until
        // something clears it.
        if (endOfAnimation != null) {
            endOfAnimation();
        }
    }
    #endregion

    #region Audio Helpers
    private void PlaySound(string clipPath) {
        var speechClip = AssetManager.Get().Resource<AudioClip>(clipPath);
        // The source asset and channel name both depend on raceName, which Speak sets before any
        // path reaches PlaySound.
        string emperorAsset = "Audio/AudioSources/Emperors/Emperor" + Client.Get().ShieldResource(raceName);
        AudioSourceConfig dialogSource = AudioManager.Ref.PlayDirect(speechClip, null, "VO/Emperor" + raceName, emperorAsset);

        if (dialogSource != null) {
            // Lip-sync components, when present, get the clip and the AudioSource that is actually
            // playing it.
            if (gameObject.GetComponent<DarlokEmperorSpeechSync>() != null && dialogSource.Source != null) {
                gameObject.GetComponent<DarlokEmperorSpeechSync>().SetAudioConfig(speechClip, dialogSource.Source);
            }
            if (gameObject.GetComponent<MeklarEmperorSpeechSync>() != null && dialogSource.Source != null) {
                gameObject.GetComponent<MeklarEmperorSpeechSync>().SetAudioConfig(speechClip, dialogSource.Source);
            }
        }
    }

    private void StopSound() {
        AudioManager.Ref.StopChannel("Emperor");
        // Any lip sync in progress is cancelled along with the Emperor channel.
        if (gameObject.GetComponent<DarlokEmperorSpeechSync>() != null) {
            gameObject.GetComponent<DarlokEmperorSpeechSync>().Cancel();
        }
        if (gameObject.GetComponent<MeklarEmperorSpeechSync>() != null) {
            gameObject.GetComponent<MeklarEmperorSpeechSync>().Cancel();
        }
    }

    /// <summary>
    /// Expects "assetKey,sourceName", so "Roar, Left" plays Roar on a source named Left. With no
    /// second part, paraList[0] throws and the catch logs the exception.
    /// </summary>
    private void PlayAudio(string parameter) {
        try {
            string assetKey = string.Empty;
            string[] paramArray = null;

            if (string.IsNullOrEmpty(parameter)) {
                return;
            }

            paramArray = parameter.Split(new char[] { ',' });
            assetKey = paramArray[0].Trim();
            if (string.IsNullOrEmpty(assetKey)) {
                return;
            }

            List<string> paraList = new List<string>(paramArray);
            paraList.RemoveAt(0);
            string nameOnAudioSource = paraList[0].Trim();

            AudioSourceConfig config = AudioManager.Ref.Play(assetKey, null, false, nameOnAudioSource);
            // Each asset key keeps one source. A repeat stops the previous source before storing
            // the new one.
            if (!audioSource.ContainsKey(assetKey)) {
                audioSource.Add(assetKey, config);
            } else {
                if (audioSource[assetKey] != null) {
                    audioSource[assetKey].Stop();
                }
                audioSource[assetKey] = config;
            }
        } catch (Exception ex) {
            Debug.LogException(ex);
        }
    }

    /// <summary>
    /// Only the part before the first comma is used. A key that was never played does nothing.
    /// </summary>
    private void StopAudio(string parameter) {
        try {
            string assetKey = string.Empty;
            string[] paramArray = null;

            if (string.IsNullOrEmpty(parameter)) {
                return;
            }

            paramArray = parameter.Split(new char[] { ',' });
            assetKey = paramArray[0].Trim();
            if (string.IsNullOrEmpty(assetKey)) {
                return;
            }

            if (audioSource.ContainsKey(assetKey) && audioSource[assetKey] != null) {
                audioSource[assetKey].Stop();
            }
        } catch (Exception ex) {
            Debug.LogException(ex);
        }

    }
    #endregion

    /// <summary>
    /// A figure that is not a candidate, or a scene without a council, plays COUNCIL_ARRIVING. A
    /// candidate under Emperor_Container plays COUNCIL_EMPERORS if no candidate has yet. A later
    /// candidate plays nothing. A candidate elsewhere plays COUNCIL_ARRIVING.
    /// </summary>
    private void PlayEmperorArrivingSFX() {
        var gc = Client.GetUniverse().galacticCouncil;
        var audioEventName = "COUNCIL_ARRIVING";
        if (gc != null &&
            ((gc.candidateA != null && this.empire.race.filename == gc.candidateA.race.filename) ||
            (gc.candidateB != null && this.empire.race.filename == gc.candidateB.race.filename))) {
            if (oneOfCandidatesEnter) {
                return;
            } else if (transform.parent.parent != null && transform.parent.parent.name == "Emperor_Container") {
                oneOfCandidatesEnter = true;
                audioEventName = "COUNCIL_EMPERORS";
            }
        }
        AudioManager.Ref.Play(audioEventName);
    }

    private void PlayVO() {

    }

    public void OnStageEnd() {
        // Resets the shared flag so a later candidate arrival can play COUNCIL_EMPERORS again.
        oneOfCandidatesEnter = false;
    }
}
