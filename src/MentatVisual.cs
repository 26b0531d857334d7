/*
 * Drives an advisor character's Animator and voice line for research events.
 * PlayMentatResearchEvent looks up a serialized event, sets animator triggers and bools, loads the
 * voice clip, and stores the clip, its frame delay and its text key in fields. Nothing plays at
 * that point. Animation events fired from the clips (Speak, PlayVoice, PlayVO, ActionEnded) call
 * back into the private methods. PlayVoiceAct starts a coroutine that waits out the delay before
 * playing. The speakOrder flag links a prepared clip to the next Speak, and the hash cache feeds
 * ResetAllTriggers; SetUp must have run before most methods, because they use animatorController.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Backend.Core;
using Backend.Diplomacy;
using UnityEngine;

public class MentatVisual : MonoBehaviour
{
    /// <summary>
    /// Frame rate used to turn a delay in frames into seconds, so 15 frames become 0.5 s.
    /// </summary>
    private const int ANIMATIONFPS = 30;

    private const string AUDIOEXTENSION = ".ogg";

    /// <summary>
    /// State that StopAnimation jumps to; it hashes the same name as hashedResearchIdle.
    /// </summary>
    private int defaultState = Animator.StringToHash("54_Research_Idle");

    /// <summary>
    /// Lazily filled cache from parameter name to Animator hash; ResetAllTriggers resets every hash
    /// stored here.
    /// </summary>
    private Dictionary<string, int> hashedTriggers = new Dictionary<string, int>();

    private string currentResearchEventTextLocalizated = string.Empty;

    private string currentResearchEventTextKey = string.Empty;

    public bool onTestScene;

    public System.Action onSpeakTriggerEvent;

    public System.Action onAnimationEndTriggerEvent;

    public UnityEngine.Camera ResearchCam;

    public UnityEngine.Camera DiscoverCam;

    public Transform ImportedCamera;

    private Animator animatorController;

    private AudioClip audioClip;

    private string raceName = string.Empty;

    /// <summary>
    /// Frame count read from the link table for the clip last prepared, converted with ANIMATIONFPS
    /// when the voice is scheduled.
    /// </summary>
    private float delayInFrames;

    /// <summary>
    /// Set once a clip is loaded and consumed by PlayVoiceAct; StopAnimation and Cancel clear it so
    /// a pending line is dropped.
    /// </summary>
    private bool speakOrder;

    private bool setup;

    private bool shipUpgrade;

    /// <summary>
    /// Full-path hash of whichever state the animator is in when SetUp runs, not a fixed state.
    /// </summary>
    private int defaultAnimatorState = -1;

    private int hashedResearchIdle = -1;

    private int hashedDiscoverIdle = -1;

    private DarlokEmperorSpeechSync darlokEmperorSpeechSync;

    /// <summary>
    /// Pending delayed voice, kept so StopVoice can stop it before it fires.
    /// </summary>
    private IEnumerator currentPlayCoroutine;

    private System.Action<string> showSubtitleAction;

    private void Start()
    {
        // Awake normally runs first and sets the flag, which makes this call a no-op.
        if (!this.setup)
        {
            this.SetUp();
        }
    }

    private void Awake()
    {
        if (!this.setup)
        {
            this.SetUp();
        }
    }

    /// <summary>
    /// A null action is ignored, so a subtitle callback once set cannot be cleared through here.
    /// </summary>
    public void SetShowSubtitleAction(System.Action<string> action)
    {
        if (action != null)
        {
            this.showSubtitleAction = action;
        }
    }

    /// <summary>
    /// Forces the animator straight into an idle state: discover idle for TECH_COMPLETED, research
    /// idle for any other state. Cached triggers are cleared first so none of them starts a
    /// transition right after the jump.
    /// </summary>
    public void OnCameraPreRenderer(StageResearchView.ResearchState state)
    {
        int anim = this.hashedResearchIdle;
        if (state == StageResearchView.ResearchState.TECH_COMPLETED)
        {
            anim = this.hashedDiscoverIdle;
        }

        this.ResetAllTriggers();
        this.GetAnimatorController().Play(anim);
    }

    private void SetUp()
    {
        this.setup = true;
        this.animatorController = base.gameObject.GetComponent<Animator>();

        // DiscoverPos is only set when the controller defines it, so controllers without it need
        // no extra parameter.
        int discoverParamName = Animator.StringToHash("DiscoverPos");
        if (this.AnimatorContainsParameter(discoverParamName))
        {
            this.animatorController.SetBool(discoverParamName, true);
        }

        if (base.gameObject.GetComponent<DarlokEmperorSpeechSync>())
        {
            this.darlokEmperorSpeechSync = base.gameObject.GetComponent<DarlokEmperorSpeechSync>();
        }

        // Captured before any Play call, so this is the controller's entry state.
        this.defaultAnimatorState = this.animatorController.GetCurrentAnimatorStateInfo(0).fullPathHash;
        this.hashedResearchIdle = Animator.StringToHash("54_Research_Idle");
        this.hashedDiscoverIdle = Animator.StringToHash("53_Discover_Idle");

        if (this.ImportedCamera != null)
        {
            if (this.ImportedCamera.gameObject.GetComponent<UnityEngine.Camera>() != null)
            {
                UnityEngine.Camera imported_cam = this.ImportedCamera.gameObject.GetComponent<UnityEngine.Camera>();
                imported_cam.enabled = true;
            }
        }
    }

    /// <summary>
    /// Plays the clip stored in fields rather than one passed in, so a later
    /// PlayMentatResearchEvent before the wait ends changes what is heard.
    /// </summary>
    private IEnumerator PlayVoiceDelayed(float delay)
    {
        yield return new WaitForSeconds(delay);
        this.PlayVoice(this.raceName);
        this.currentPlayCoroutine = null;
        yield break;
    }

    private void PlayVoice(string raceName)
    {
        // Both the publisher name and the audio resource path are built from the race name; the
        // resource uses ShieldResource's result as its suffix.
        string publisherName = "VO/Mentat" + raceName;
        string audioResource = "Audio/AudioSources/Mentats/Mentat" + Client.Get().ShieldResource(raceName, false);
        AudioManager.Ref.PlayDirect(this.audioClip, null, publisherName, audioResource);
    }

    public void SetTrigger(string animatorTrigger)
    {
        if (!this.hashedTriggers.ContainsKey(animatorTrigger))
        {
            this.hashedTriggers.Add(animatorTrigger, Animator.StringToHash(animatorTrigger));
        }

        this.animatorController.SetTrigger(this.hashedTriggers[animatorTrigger]);
    }

    public void SetBoolTrigger(int trigger, bool value)
    {
        this.animatorController.SetBool(trigger, value);
    }

    public void SetBoolTrigger(string trigger, bool value)
    {
        if (!this.hashedTriggers.ContainsKey(trigger))
        {
            this.hashedTriggers.Add(trigger, Animator.StringToHash(trigger));
        }

        this.animatorController.SetBool(this.hashedTriggers[trigger], value);
    }

    public void PlayMentatResearchEvent(string raceName, string researchEventName)
    {
        this.PlayMentatResearchEvent(raceName, researchEventName, StageResearchView.ResearchState.NONE);
    }

    /// <summary>
    /// Stops audio before the setting check, so disabling the advisor still silences a line already
    /// playing.
    /// </summary>
    public void PlayMentatResearchEvent(string raceName, string researchEventName, StageResearchView.ResearchState state)
    {
        this.StopVoice(); // Stop Any audio Playing to avoid overlapping.

        if (UserSettings.GetSettings(UserSettings.Type.Gameplay).GetBool("DisableResearchAdvisor", false))
        {
            return;
        }

        // A missing event only gets a fallback when a state is given; with NONE the original name
        // is passed to Get unchanged.
        if (!SerializedData<MentatResearchEvent>.Has(researchEventName))
        {
            string message = "[MentatVisual] MentatResearchEvent.yaml not contains event: [{0}] please check it!";
            message = StringEnrichment.Format(message, researchEventName);
            Debug.LogWarning(message);

            // If research Event missing, check if R.Info Card is being displayed handle each case
            string defaultEvent = "mentat_new_tech_added";
            if (state != StageResearchView.ResearchState.NONE)
            {
                // Example: TECH_SHIP_UPGRADES picks mentat_select_ship_upgrade; any non-NONE state
                // not listed keeps mentat_new_tech_added.
                switch (state)
                {
                    case StageResearchView.ResearchState.TECH_COMPLETED:
                        defaultEvent = "mentat_new_tech_added";
                        break;
                    case StageResearchView.ResearchState.TECH_INVESTIGATION:
                        defaultEvent = "mentat_choose_no_research";
                        break;
                    case StageResearchView.ResearchState.TECH_SHIP_UPGRADES:
                        defaultEvent = "mentat_select_ship_upgrade";
                        break;
                }

                message = "[MentatVisual] using event: [{0}]";
                message = StringEnrichment.Format(message, defaultEvent);
                Debug.LogWarning(message);
                researchEventName = defaultEvent;
            }
        }

        MentatResearchEvent mentatEvent = SerializedData<MentatResearchEvent>.Get(researchEventName);

        if (mentatEvent.animatorTrigger != string.Empty)
        {
            // Returning here skips the internal bool, the sound and the text, so the text key from
            // the previous event stays current.
            if (!this.AnimatorContainsParameter(mentatEvent.animatorTrigger))
            {
                return;
            }

            if (!this.hashedTriggers.ContainsKey(mentatEvent.animatorTrigger))
            {
                this.hashedTriggers.Add(mentatEvent.animatorTrigger, Animator.StringToHash(mentatEvent.animatorTrigger));
            }

            this.animatorController.SetTrigger(this.hashedTriggers[mentatEvent.animatorTrigger]);

            if (this.onTestScene)
            {
                Debug.Log("[MentatVisual] Set Animator Trigger: " + mentatEvent.animatorTrigger);
            }
        }
        else
        {
            if (this.onTestScene)
            {
                Debug.Log("[MentatVisual] mentatEvent: " + mentatEvent.animatorTrigger + " has not valid animator trigger.");
            }
        }

        string internalTrigger = "internal";
        if (!this.hashedTriggers.ContainsKey(internalTrigger))
        {
            this.hashedTriggers.Add(internalTrigger, Animator.StringToHash(internalTrigger));
        }

        // Always written, so the internal bool never carries over from an earlier event.
        this.animatorController.SetBool(this.hashedTriggers[internalTrigger], mentatEvent.isInternal);

        // The bool is only written when transition is true, so the value set is always true; a
        // false transition leaves DiscoverPos as it was.
        if (mentatEvent.transition)
        {
            // Returning here also skips loading the sound and updating the text key.
            if (!this.AnimatorContainsParameter("DiscoverPos"))
            {
                return;
            }

            string name = "DiscoverPos";
            if (!this.hashedTriggers.ContainsKey(name))
            {
                this.hashedTriggers.Add(name, Animator.StringToHash(name));
            }

            bool value = mentatEvent.transition;

            this.animatorController.SetBool(this.hashedTriggers[name], value);

            if (this.onTestScene)
            {
                Debug.Log("[MentatVisual] Set Animator Bool Trigger: " + name + " To value: " + value.ToString());
            }
        }

        if (!string.IsNullOrEmpty(mentatEvent.sound))
        {
            // Delay is looked up before the clip is loaded, so a missing link-table key only logs
            // and falls back to 0.
            float delayInFrames = this.GetDelayTime(raceName, mentatEvent.sound);

            string sourcePath = Backend.Diplomacy.MentatResearchEvent.MENTAT_RESEARCH_SOUNDS_PATH + raceName
            + "/" + mentatEvent.sound + AUDIOEXTENSION;

            // For Russian voice, every "Audio" in the path becomes "Russian" and "Audio/" is
            // prefixed, so "Audio/x.ogg" becomes "Audio/Russian/x.ogg".
            if (Localization.Get().GetCurrentVoiceLanguage().Name == "Russian")
            {
                sourcePath = sourcePath.Replace("Audio", "Russian");
                sourcePath = "Audio/" + sourcePath;
            }

            AudioClip clip = AssetManager.Get().Resource<AudioClip>(Client.Get().ShieldResource(sourcePath, false), false);

            // A missing clip returns before speakOrder is set and before the text key is updated.
            if (clip == null)
            {
                Debug.LogWarning("The Sound [" + sourcePath + "] is invalid!.  ||   Advisor Event [" + researchEventName + "].");
                return;
            }

            // Only stores the pending voice; PlayVoiceAct or a PlayVoice/PlayVO animation event
            // plays it later.
            this.raceName = raceName;
            this.audioClip = clip;
            this.delayInFrames = delayInFrames;
            this.speakOrder = true;

            if (this.darlokEmperorSpeechSync != null)
            {
                this.darlokEmperorSpeechSync.SetAudioConfig(clip, null);
            }
        }
        else
        {
            Debug.LogWarning("[MentatVisual] Research Event: + " + researchEventName + " has not sound!");
        }

        this.currentResearchEventTextLocalizated = string.Empty;

        if (!string.IsNullOrEmpty(mentatEvent.textKey))
        {
            string researchEventText = mentatEvent.textKey;
            // The race name is upper-cased and formatted into the key, so keys can contain a race
            // placeholder.
            researchEventText = StringEnrichment.Format(researchEventText, raceName.ToUpper());
            this.currentResearchEventTextKey = researchEventText;

            if (this.onTestScene)
            {
                Debug.Log("[MentatVisual] Set Current Research Event Text Key: " + this.currentResearchEventTextLocalizated);
            }
        }
        else
        {
            this.currentResearchEventTextKey = string.Empty;
        }

        if (this.onTestScene)
        {
            Debug.Log("[MentatVisual] Exito to PlayMentatResearchEvent! Event: " + researchEventName);
        }
    }

    /// <summary>
    /// Builds the link-table key by dropping the first path segment of the sound and prefixing the
    /// race. For example, race "Human" with sound "Bank/clip" gives "Human/clip". Only the first
    /// linked value is parsed.
    /// </summary>
    private float GetDelayTime(string raceName, string soundPath)
    {
        string key = soundPath;

        int firstSlash = key.IndexOf('/');
        string virtualAudioBank = key.Substring(0, firstSlash);

        key = raceName + "/" + key.Replace(virtualAudioBank + "/", string.Empty);

        float delayInFrames = 0F;
        string delay = "0";
        List<string> audioDelay = LinkTable.Get().GetLinkList(key);
        // An unknown key leaves delay at "0", which parses to zero frames.
        if (audioDelay == null)
        {
            Debug.LogWarning("[StageResearchView] The Key: [" + key + "] not exists in : [" + raceName + "MentatAudioSync.csv].   Set DelayTime To 0.0f");
        }
        else
        {
            delay = audioDelay[0];
        }

        delayInFrames = Utils.ParseFloat(delay);
        return delayInFrames;
    }

    public string GetCurrentResearchEventTextKey()
    {
        return this.currentResearchEventTextKey;
    }

    /// <summary>
    /// Stops the pending coroutine, the whole "VO" channel and any Darlok lip-sync, so it also
    /// silences voice lines that did not come from this class.
    /// </summary>
    public void StopVoice()
    {
        if (this.currentPlayCoroutine != null)
        {
            this.StopCoroutine(this.currentPlayCoroutine);
        }

        this.currentPlayCoroutine = null;
        AudioManager.Ref.StopChannel("VO", false);

        if (this.darlokEmperorSpeechSync != null)
        {
            this.darlokEmperorSpeechSync.Cancel();
        }
    }

    /// <summary>
    /// Triggers are always reset. The "cancel" trigger and the voice stop only happen while a ship
    /// upgrade is flagged. SetTrigger runs after the reset, so "cancel" is not cleared by it.
    /// </summary>
    public void Cancel()
    {
        this.ResetAllTriggers();
        if (this.shipUpgrade)
        {
            this.shipUpgrade = false;
            this.speakOrder = false;
            this.SetTrigger("cancel");
            this.StopVoice();
        }
    }

    public void ResetAllTriggers()
    {
        // ToList copies the hashes before iterating.
        this.hashedTriggers.Values.ToList().ForEach(m => this.animatorController.ResetTrigger(m));
    }

    public void SetShipUpgrade(bool shipUpgrade)
    {
        this.shipUpgrade = shipUpgrade;
    }

    public void StopAnimation()
    {
        this.speakOrder = false;

        // Guards against calls before SetUp and against controllers that lack the idle state.
        if (this.animatorController != null && this.animatorController.HasState(0, this.defaultState))
        {
            this.animatorController.Play(this.defaultState);
        }
    }

    private bool AnimatorContainsParameter(string parameter)
    {
        return this.AnimatorContainsParameter(Animator.StringToHash(parameter));
    }

    /// <summary>
    /// Linear scan over all parameters; order does not matter since any match returns true.
    /// </summary>
    private bool AnimatorContainsParameter(int parameter)
    {
        bool isInAnimator = false;
        AnimatorControllerParameter[] animatorControlerParameters = this.animatorController.parameters;

        for (int index = animatorControlerParameters.Length - 1; index >= 0; index--)
        {
            if (animatorControlerParameters[index].nameHash == parameter)
            {
                return true;
            }
        }

        return isInAnimator;
    }

    public Animator GetAnimatorController()
    {
        return this.animatorController;
    }

    public int GetDefaultAnimatorState()
    {
        return this.defaultAnimatorState;
    }

    private void ShowSubtitle(string textKey)
    {
        if (this.showSubtitleAction != null)
        {
            this.showSubtitleAction(textKey);
        }
    }

    /// <summary>
    /// Inspects the clips of the current state, or of the target state while in transition, for
    /// animation events named PlayVoice or PlayVO.
    /// </summary>
    public bool ContainsPlayVoiceFBXEvent()
    {
        AnimatorClipInfo[] animatorInfo = this.animatorController.GetCurrentAnimatorClipInfo(0);
        if (this.animatorController.IsInTransition(0))
        {
            animatorInfo = this.animatorController.GetNextAnimatorClipInfo(0);
        }

        return animatorInfo.Any(m => m.clip.events.Any(e => e.functionName == "PlayVoice")) || animatorInfo.Any(m => m.clip.events.Any(e => e.functionName == "PlayVO"));
    }

    public void PlayVoiceAct()
    {
        //  NOTE:   Code migrated to PlayVoice and PlayVO FBX events.
        if (this.ContainsPlayVoiceFBXEvent())
        {
            this.speakOrder = false;
            return;
        }

        if (!this.speakOrder)
        {
            return;
        }

        this.speakOrder = false;
        this.StopVoice();
        // Delay in seconds is delayInFrames / 30, so 45 frames wait 1.5 s.
        this.currentPlayCoroutine = this.PlayVoiceDelayed((1F / MentatVisual.ANIMATIONFPS) * this.delayInFrames);
        this.StartCoroutine(this.currentPlayCoroutine);
    }

    /// <summary>
    /// Called by name from clip animation events; it plays the clip stored by
    /// PlayMentatResearchEvent.
    /// </summary>
    private void PlayVoice()
    {
        this.PlayVoice(this.raceName);
    }

    private void PlayVO()
    {
        this.PlayVoice(this.raceName);
    }

    private void OnSubAnimState()
    {
        if (this.onTestScene)
        {
            Debug.Log("[MentatVisual] OnSubAnimState Event!");
        }
    }

    /// <summary>
    /// Animation event. It notifies the listener, tries to schedule the voice, then passes the text
    /// key, not localized text, to the subtitle callback.
    /// </summary>
    private void Speak()
    {
        if (this.onSpeakTriggerEvent != null)
        {
            this.onSpeakTriggerEvent();
        }

        this.PlayVoiceAct();
        this.ShowSubtitle(this.currentResearchEventTextKey);
    }

    /// <summary>
    /// Clears shipUpgrade, so a Cancel after the action ends no longer fires the cancel trigger or
    /// stops the voice.
    /// </summary>
    private void ActionEnded()
    {
        if (this.onTestScene)
        {
            Debug.Log("[MentatVisual] FBX Event: ActionEnded()");
        }

        if (this.onAnimationEndTriggerEvent != null)
        {
            this.onAnimationEndTriggerEvent();
        }

        this.shipUpgrade = false;
    }
}
