/*
 * Plays a character's diplomatic audience as a queue of events against the Animator, one event at
 * a time. CreateAudienceEventFrontend turns each event's data into a record that holds hashed
 * animator triggers, an idle state, a voice clip and a speak delay. Play dequeues the next record,
 * fires its mood trigger, starts its SFX and music, and hands its action trigger to LateUpdate.
 * Animation events (Speak, PlayVO) and OnSubAnimState then start the voice and set end-of-action
 * flags, which LateUpdate watches to start a short finish delay in Update. When that delay ends,
 * OnFinishDelayTime either plays the next record or fires onFinishCallback. Cancel replaces the
 * queue with a cancel record, and voice clips come from StreamingAssets through a coroutine or
 * from Resources through AssetManager.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using System;
using System.Linq;
using Backend.Diplomacy;
using System.IO;
using DiplomaticTone = Backend.Diplomacy.Relationship.DiplomaticTone;

/// <summary>
/// Init looks the Animator up with GetComponent, and Reset, ResetAllTriggers and LateUpdate use it
/// without a null check, so the attribute keeps it present.
/// </summary>
[RequireComponent(typeof(Animator))]
public class AudienceCharacterController : MonoBehaviour
{
	/// <summary>
	/// Frame rate of the character animations; CreateAudienceEventFrontend converts link-table
	/// frame numbers to seconds using a rate of 30 written as a literal.
	/// </summary>
	private const int ANIMATIONFPS = 30;

	#region DEFINES
	/// <summary>
	/// Tried after ".wav" when locating a voice clip, and its presence in a URL makes
	/// RequestAudioclipAsync decode the clip as Ogg Vorbis.
	/// </summary>
	private const string 	audioExtension = ".ogg";

	/// <summary>
	/// Mood trigger names. They are hashed as keys of cancelMemoryTriggerID, and the friendly and
	/// hostile names double as the collapsed tone strings passed to the music player.
	/// </summary>
	private const string    FRIENDLYSTATETRIGGER = "Friendly";
	private const string    HOSTILESTATETRIGGER  = "Hostile";
	private const string    AFRAIDSTATETRIGGER   = "Afraid";

	/// <summary>
	/// Idle state names, hashed into visualToneIdleAnimation; Init hashes the friendly one as the
	/// starting state that Reset plays.
	/// </summary>
	private const string   FRIENDLY_IDLE_STATE_NAME = "092_friendly_idle";
	private const string   HOSTILE_IDLE_STATE_NAME  = "093_hostile_idle";
	private const string   AFRAID_IDLE_STATE_NAME   = "094_afraid_idle";
	private const string   MEMORY_IDLE_STATE_NAME   = "095_memory_idle";
	private const string   DEFAULTSTATETRIGGER      = FRIENDLYSTATETRIGGER;
	private const string   DEFAULT_IDLE_STATE_NAME  = FRIENDLY_IDLE_STATE_NAME;
	#endregion

	#region EVENTS
	/// <summary>
	/// Invoked from Play with the data of the record that was just dequeued, before its SFX and
	/// music start.
	/// </summary>
	public Action<Backend.Diplomacy.AudienceEvent.AudienceEventData>                                               onPlayCallback;
	/// <summary>
	/// Invoked from OnFinishDelayTime with the last record's data once the queue is empty.
	/// </summary>
	public Action<Backend.Diplomacy.AudienceEvent.AudienceEventData>                                               onFinishCallback;
	/// <summary>
	/// Invoked from OnFinishDelayTime with the finished event's data and the next queued event's
	/// data, just before Play starts the next one.
	/// </summary>
	public Action<Backend.Diplomacy.AudienceEvent.AudienceEventData, Backend.Diplomacy.AudienceEvent.AudienceEventData>    onPlayNextSequenceCallback;
	/// <summary>
	/// Invoked from ActionEnded, and only when Speak has fired during the current event.
	/// </summary>
	public Action<Backend.Diplomacy.AudienceEvent.AudienceEventData>                                                onSpeakActionEndCallback;
	/// <summary>
	/// Invoked on every Speak animation event, whatever its index.
	/// </summary>
	public Action                                                                                                  onSpeakEventCallback;

	/// <summary>
	/// NonSerialized keeps this flag out of saved scene data and HideInInspector keeps it off the
	/// Inspector; nothing in this class reads it.
	/// </summary>
	[System.NonSerialized][HideInInspector]
	public bool debugTestScene = false;

	/// <summary>
	/// Invoked from PlayVoiceActing with the event key and the seconds counted in elapsedTime when
	/// the voice starts.
	/// </summary>
	public Action<Backend.Diplomacy.AudienceEvent.EventKey,float> onSpeakPlayCallback;
	#endregion


	/// <summary>
	/// Language index that LateUpdate last saw from Localization; it is only refreshed when the
	/// index changes.
	/// </summary>
	private int lastLanguageIndex = -1;
	/// <summary>
	/// Cache from a trigger name to Animator.StringToHash. CreateAudienceEventFrontend and
	/// SetTrigger fill it lazily and check ContainsKey before Add, so each name is hashed only
	/// once.
	/// </summary>
	private Dictionary<string, int> hashedTriggers = new Dictionary<string, int>();

	/// <summary>
	/// SFX sources keyed by audio key. The PlayAudio(string) callback stops the old source when a
	/// key repeats and replaces it; StopEmperorSFX stops every source and empties the map.
	/// </summary>
	private Dictionary<string, AudioSourceConfig> audioSource = new Dictionary<string, AudioSourceConfig>();

	/// <summary>
	/// Set by Speak and cleared by Play and Reset; ActionEnded invokes onSpeakActionEndCallback
	/// only while it is true.
	/// </summary>
	private bool                                       speakEventTrigger;
	/// <summary>
	/// Armed by Speak(1) and disarmed by Speak(0); Cancel consumes it to choose the special cancel
	/// event over the mood-based one.
	/// </summary>
	private bool                                       specialCancel;
	/// <summary>
	/// Set when PlayAudienceEventType is asked to cancel. Cancel clears it when the cancel is
	/// refused, and PlayAudienceEventType calls Play only while it is still true.
	/// </summary>
	private bool                                       runCancel;
	/// <summary>
	/// Tone used to pick the background-music variant, and the input to the Hostile/Friendly
	/// collapse in SetCurrentDiplomaticTone.
	/// </summary>
	private DiplomaticTone                             currentDiplomaticTone = DiplomaticTone.RELAXED;
	/// <summary>
	/// Collapsed tone ("Hostile" or "Friendly") from the last music fallback;
	/// SetCurrentDiplomaticTone stops the music when a new tone collapses differently.
	/// </summary>
	private string                                     lastTonePlayed = string.Empty;

	//Definindo sequência de animacoes do imperador
	private Queue<AudienceCharacterController.AudienceEventFrontend> audienceEventSequence = new Queue<AudienceCharacterController.AudienceEventFrontend>();

	/// <summary>
	/// Record now playing. It is null between events, because OnFinishDelayTime clears it before
	/// the next Play, and after Stop or OnStageDisabled.
	/// </summary>
	private AudienceCharacterController.AudienceEventFrontend        currentEventFrontend            = null;
	private Animator                   animatorController                       = null;
	/// <summary>
	/// enterSubstate is set by OnSubAnimState and animationEnd by ActionEnded or Cancel. LateUpdate
	/// checks whether the event has finished only while both are true, and Reset and
	/// OnFinishDelayTime clear both.
	/// </summary>
	private bool                       enterSubstate                            = false;
	private bool                       animationEnd                             = false;


	/// <summary>
	/// False from Play until OnFinishDelayTime or Reset runs; CanTriggerEvent reports it so callers
	/// know whether a new event can start.
	/// </summary>
	private bool                       enableTriggerEvent                       = true;
	/// <summary>
	/// One counter shared by the voice wait and the finish delay in Update. Play, Cancel,
	/// OnFinishDelayTime and the voice start in PlayVoiceActing each set it back to 0.
	/// </summary>
	private float                      elapsedTime                              = 0f ;

	/// <summary>
	/// Action trigger hash waiting for LateUpdate, or -1 when none is pending. Play fills it only
	/// while it is -1, so an unfired trigger is not overwritten.
	/// </summary>
	private int                        lastActionTrigger                        = -1;
	/// <summary>
	/// Hash of the last mood applied; Play and SetTrigger skip a mood trigger equal to it, so the
	/// same mood is not triggered twice in a row.
	/// </summary>
	private int                        lastMoodStateTrigger                     = -1;


	/// <summary>
	/// Set by Speak when the current clip has no voice event. Update then waits for the record's
	/// delay and calls PlayVoiceActing, which clears it.
	/// </summary>
	private bool                       playVoiceActing                          = false;
	/// <summary>
	/// Lets PlayVO start the voice only once per event; OnFinishAudienceEvent and Reset clear it.
	/// </summary>
	private bool                       firstPlayVOInState                       = false;
	/// <summary>
	/// runDelayTime starts the finish delay in Update. delayTime is its length and always includes
	/// safeDelayTime, so after Init it is 0.05 s.
	/// </summary>
	private bool                       runDelayTime                             = false;
	private float                      delayTime                                = 0f;
	/// <summary>
	/// Copied from the finished record in OnFinishDelayTime so that the next Play calls Reset
	/// before it starts.
	/// </summary>
	private bool                       forceToRestart                           = false;

	/// <summary>
	/// Animator state hashes. currentState is the idle state that Reset jumps to, and Play or
	/// SetVisualDiplomaticToneOnLaunch update it from the mood.
	/// </summary>
	private int                        defaultState                             = -1;
	private int                        currentState                             = -1;
	/// <summary>
	/// Guards the one-time part of Init so a second call keeps the current state values.
	/// </summary>
	private bool                       initializated                            = false;

	/// <summary>
	/// Found among the children by Init and may stay null, which only logs a warning; Play resets
	/// it only when it exists.
	/// </summary>
	private BlackFade                  blackFade                                = null;
	/// <summary>
	/// Optional speech-sync components. PlayVoiceActing hands them the clip and its AudioSource,
	/// and Cancel cancels both.
	/// </summary>
	private DarlokEmperorSpeechSync    darlokSpeechSync                         = null;
	private MeklarEmperorSpeechSync    meklarSpeechSync                         = null;

	/// <summary>
	/// While runMusicTimer is true, Play does not start the music; Update starts it once musicTimer
	/// reaches timeToPlayMusic.
	/// </summary>
	private float                      musicTimer                               = 0f;
	private bool                       runMusicTimer                            = false;


	/// <summary>
	/// Maps an upper-case mood name to the hash of its idle state; NEUTRAL shares the friendly
	/// idle. Play and SetVisualDiplomaticToneOnLaunch read it.
	/// </summary>
	private Dictionary<string,int>     visualToneIdleAnimation                  = new Dictionary<string,int>()
	{
		{ "NEUTRAL",     Animator.StringToHash(FRIENDLY_IDLE_STATE_NAME) },
		{ "FRIENDLY",    Animator.StringToHash(FRIENDLY_IDLE_STATE_NAME) },
		{ "HOSTILE",     Animator.StringToHash(HOSTILE_IDLE_STATE_NAME)  },
		{ "AFRAID",      Animator.StringToHash(AFRAID_IDLE_STATE_NAME)   },
		{ "MEMORY",      Animator.StringToHash(MEMORY_IDLE_STATE_NAME)   },
	};

	/// <summary>
	/// Maps a mood trigger hash to the MemoryID value used by a memory cancel. Cancel indexes it
	/// with the current mood trigger, so that trigger must be one of these four or the lookup
	/// throws KeyNotFoundException.
	/// </summary>
	private Dictionary<int, int> cancelMemoryTriggerID = new Dictionary<int, int>()
	{
		{Animator.StringToHash(FRIENDLYSTATETRIGGER), 0},
		{Animator.StringToHash(HOSTILESTATETRIGGER), 1},
		{Animator.StringToHash(AFRAIDSTATETRIGGER), 2},
		{Animator.StringToHash("Memory"), 3},
	};
	/// <summary>
	/// Added to every finish delay in SetDelayTime: a request of 0.5 s waits 0.55 s.
	/// </summary>
	private float                                safeDelayTime = 0.05f;
	/// <summary>
	/// Seconds that Update waits before starting the music while runMusicTimer is set.
	/// </summary>
	private float                                timeToPlayMusic = 0.15f;

	private void Awake()
	{
		// Running Init in Awake makes the Animator and the other components ready before other
		// scripts call the public methods.
		Init();
	}
	// Use this for initialization
	void Start () 
	{

	}

	/// <summary>
	/// The one-time part sets the starting friendly mood and idle state. The component lookups
	/// repeat only while their fields are null. Init then calls Reset, which needs
	/// animatorController and jumps to currentState, and SetDelayTime(0).
	/// </summary>
	private void Init()
	{
		if(!initializated)
		{
			initializated = true;		

			// Starting with the friendly mood means a first event whose mood is Friendly does not
			// fire that trigger again in Play.
			lastMoodStateTrigger = Animator.StringToHash(FRIENDLYSTATETRIGGER);

			defaultState = Animator.StringToHash(FRIENDLY_IDLE_STATE_NAME);
			currentState = defaultState;
		}

		if(animatorController == null)
		{
			animatorController = gameObject.GetComponent<UnityEngine.Animator>();
		}

		if(blackFade == null)
		{
			blackFade = GetComponentInChildren<BlackFade>();
		}

		if(blackFade == null)
		{
			Debug.LogWarning("[AudienceCharacterController] Blackfade not exists or is disable in gameObject: "+gameObject.name);
		}

		// Each speech-sync component is looked up only when it is present, and the field otherwise
		// stays null.
		if (gameObject.GetComponent<DarlokEmperorSpeechSync>())
		{
			darlokSpeechSync = GetComponent<DarlokEmperorSpeechSync>();
		}
		if (gameObject.GetComponent<MeklarEmperorSpeechSync>())
		{
			meklarSpeechSync = GetComponent<MeklarEmperorSpeechSync>();
		}
            
		// Reset uses animatorController, so it has to come after the lookup above.
		Reset();
		SetDelayTime(0f);
	}

	#region DEBUG_TOOL
	public void OnDebugLaunch()
	{
	}
	#endregion

	#region AUDIENCE_EVENT
	/// <summary>
	/// Builds the playback record for one event from its serialized definition. It returns null
	/// when the lower-cased event key has no definition; callers still enqueue that null, and Play
	/// returns when it dequeues it. The record gets hashed triggers, mood, memory ID, voice path
	/// and clip, dialog key, and a speak delay taken from the link table in frames at 30 fps.
	/// </summary>
	private AudienceCharacterController.AudienceEventFrontend CreateAudienceEventFrontend(AudienceEvent.AudienceEventData data)
	{
		string raceFileName = data.GetRaceFileName();

		string eventKeyName = data.GetEventKey().ToString().ToLower();
		// Event definitions are keyed by the lower-case enum name, and types by the upper-case
		// type name as used below.
		if(!SerializedData<AudienceEvent>.Has(eventKeyName))
		{
			return null;
		}

		AudienceEvent audienceEvent = SerializedData<AudienceEvent>.Get(data.GetEventKey().ToString().ToLower());
		if(audienceEvent == null)
		{
			return null;
		}


		// The type is dereferenced from here on without a null check, so the event must define the
		// requested type.
		AudienceEvent.AudienceEventType AudienceType = audienceEvent.GetByType(data.GetTypeKey().ToString().ToUpper());
		AudienceEvent.TextContext textContext = data.GetTextContext();

		AudienceCharacterController.AudienceEventFrontend eventFrontend = new AudienceCharacterController.AudienceEventFrontend();
		if(!hashedTriggers.ContainsKey( audienceEvent.actionTrigger))
		{
			int hashID = Animator.StringToHash(audienceEvent.actionTrigger);
			hashedTriggers.Add(audienceEvent.actionTrigger, hashID);
		}
		eventFrontend.SetActionTrigger(hashedTriggers[audienceEvent.actionTrigger]);

		// With an empty mood, moodStateTrigger stays at -1 and Play leaves the Animator's mood as
		// it is.
		if(AudienceType.triggerMoodState != string.Empty)
		{
			eventFrontend.SetMoodState(AudienceType.triggerMoodState);
			if(!hashedTriggers.ContainsKey( AudienceType.triggerMoodState))
			{
				int hashID = Animator.StringToHash(AudienceType.triggerMoodState);
				hashedTriggers.Add(AudienceType.triggerMoodState, hashID);
			}
			eventFrontend.SetMoodStateTrigger( hashedTriggers[AudienceType.triggerMoodState]);
		}
			
		eventFrontend.SetMemoryTriggerID(AudienceType.memoryTriggerID);

		eventFrontend.SetFalseMoodState(AudienceType.falseMoodState);
		eventFrontend.SetAnimatorState( AudienceType.animatorState);

        eventFrontend.SetForceToRestart( AudienceType.forceToRestart);
        // Without a sound file the record gets no clip or path, so PlayVoiceActing does nothing
        // for it. Only the two cancel events are exempt from the warning text.
        if(string.IsNullOrEmpty(AudienceType.soundFile))
		{
			if(data.GetEventKey()!= AudienceEvent.EventKey.AUDIENCE_CANCEL && data.GetEventKey()!= AudienceEvent.EventKey.AUDIENCE_SPECIAL_CANCEL)
			{
				string warningMessage = "[AudienceCharacterController] CreateAudienceEventFrontend() AudienceEvent: [{0}] Type: [{1}] is empty!";
				warningMessage = StringEnrichment.Format(warningMessage, data.GetEventKey().ToString(), data.GetTypeKey().ToString());
			}
		}
		else
		{
			// The path has no extension, because LoadAudioClip tries ".wav" and the Ogg extension
			// itself. The Russian voice language swaps only the root folder.
			string audioFilePath = AudienceEvent.AUDIENCE_SOUNDS_PATH + raceFileName.ToTitleCase() + "/" + AudienceType.soundFile; 
			if(Localization.Get().GetCurrentVoiceLanguage().Name == "Russian")
			{
				audioFilePath = "Audio/Russian/Emperors/" + raceFileName.ToTitleCase() + "/"+AudienceType.soundFile;
			}

                        
			eventFrontend.SetAudioClipRelativePath(audioFilePath);
			// A clip from Resources, or a missing clip, is set before this returns. A
			// StreamingAssets clip arrives later from the coroutine, so the record can be queued
			// before its clip exists, and PlayVoiceActing warns if it is still null.
			LoadAudioClip(audioFilePath, OnAudioClipLoaded, eventFrontend);
		}
				


		eventFrontend.SetDialogKey( textContext.GetDialogKey());
		

		// Frame at which speech starts, kept as text from the link table; "0" means speak without
		// delay.
		string diplomaticLink = "0";
		if(!string.IsNullOrEmpty(AudienceType.soundFile))
		{
			string soundKey = AudienceType.soundFile;

			// The first folder of the sound file is swapped for the upper-case race name, so
			// "x/line_01" with race "abc" becomes the key "ABC/line_01". Without a slash after
			// index 0 the table is not consulted and the delay stays 0.
			int slashIdx = soundKey.IndexOf('/');
			if(slashIdx > 0)
			{
				string removeString = soundKey.Substring(0,slashIdx);
				soundKey = raceFileName.ToUpper()+"/"+soundKey.Replace(removeString+"/",string.Empty);


				List<string> linkedDelay = LinkTable.Get().GetLinkList(soundKey);
				if(linkedDelay == null)
				{
					Debug.LogWarning("[AudienceCharacterController] The Key: ["+soundKey+"] not exists in : ["+(raceFileName.ToTitleCase())+"AudienceAudioSync.csv].   Set DelayTimeToSpeak To 0");
				}
				else
				{
					// The first entry of the link list is the speak frame.
					diplomaticLink = linkedDelay[0];
					diplomaticLink = diplomaticLink.Trim();
				}
					
			}
		}

		int intFrame = 0;
		try
		{
			// A fractional entry such as "12.5" fails to parse; the error is logged and intFrame
			// stays 0.
			intFrame = int.Parse(diplomaticLink);
		}
		catch(Exception exception)
		{
			string clipName = eventFrontend.GetAudioClip() != null ? eventFrontend.GetAudioClip().ToString() : AudienceType.soundFile;
			Debug.LogError("[AudienceCharacterController] Sound: "+raceFileName.ToTitleCase()+"/"+clipName +" Has float frame: ["+diplomaticLink+"] . Please Set Int frame in file: Assets/StreamingAssets/LinkTables/"+(raceFileName.ToTitleCase())+"DiplomaticDialog.csv");
			Debug.LogException(exception);
		}

		// Frames to seconds at 30 fps: frame 45 gives 1.5 s, the time Update waits after Speak
		// before it starts the voice.
		eventFrontend.SetDelayTime(intFrame / 30f );
			
		eventFrontend.SetData(data);
		eventFrontend.SetEventKey( data.GetEventKey());
		eventFrontend.SetTypeKey( data.GetTypeKey());
		eventFrontend.SetContextKey( data.GetContextKey());


		return eventFrontend;
	}

    /// <summary>
    /// Load callback from LoadAudioClip: it stores the clip on the record passed as userdata and
    /// ignores userdata of any other type.
    /// </summary>
    private void OnAudioClipLoaded(AudioClip loadedAudioClip, object userdata = null)
    {
	    if (userdata.GetType() == typeof(AudienceCharacterController.AudienceEventFrontend))
	    {
		    AudienceCharacterController.AudienceEventFrontend data = (AudienceCharacterController.AudienceEventFrontend)userdata;
		    if (data != null)
		    {
			    data.SetAudioClip(loadedAudioClip);
		    }
	    }
	     
    }

	/// <summary>
	/// Resets, then queues every type of every serialized event for one race, starting at
	/// eventIndex and, within that first event, at typeIndex. Antaran uses only keys containing
	/// "antaran", and every other race uses the rest. Example: eventIndex 2 and typeIndex 3 queue
	/// event 2 from type 3, then event 3 from type 0. Each key must parse as an EventKey name.
	/// </summary>
	public void PlayAllAudienceEventsSequenceDebug(string raceFileName,int eventIndex = 0, int typeIndex = 0)
	{
		Reset();

		AudienceEvent[] sequence = SerializedData<AudienceEvent>.ToArray();

		if(raceFileName != "Antaran")
		{
			sequence = sequence.Where((m)=>{ return !m.key.Contains("antaran"); } ).ToArray();
		}
		else
		{
			sequence = sequence.Where((m)=>{ return m.key.Contains("antaran"); } ).ToArray();
		}

		for(int i = eventIndex; i < sequence.Length; ++i)
		{
			AudienceEvent.AudienceEventType[] typesSequence = sequence[i].TypesToArray();
			for(int j = typeIndex; j < typesSequence.Length; ++j)
			{

				AudienceEvent.EventKey eventKey = (AudienceEvent.EventKey)Enum.Parse(typeof(AudienceEvent.EventKey),sequence[i].key.ToUpper());
				AudienceEvent.TypeKey  typeKey  = typesSequence[j].typeKey;

				AudienceEvent.ContextKey contextKey = AudienceEvent.ContextKey.DEFAULT;
				AudienceEvent.TextContext textContext = new AudienceEvent.TextContext(raceFileName, string.Empty, null, null, null);

				AudienceEvent.AudienceEventData data = new AudienceEvent.AudienceEventData(eventKey, typeKey, contextKey, textContext);	
				audienceEventSequence.Enqueue(CreateAudienceEventFrontend(data));

			}

			// Only the first event starts at typeIndex; later events start from their first type.
			if(typeIndex != 0)
			{
				typeIndex = 0;
			}
		}

		Play();

	}

	/// <summary>
	/// Queues each playlist entry and then plays. At the first entry whose type is not defined it
	/// logs a warning and returns before Play, and the entries already queued stay in the queue.
	/// </summary>
	public void PlayEventsPlaylistSequenceDebug(string raceFileName, AudienceEventPlaylist playlist,string textIdentify)
	{
		AudienceEventPlaylist.AudienceEventPlaylistData[] playListSequence = playlist.GetPlayListArray();
		string eventPlaylistName = playlist.key;

		for(int i=0; i < playListSequence.Length; ++i)
		{
			AudienceEvent audienceEvent = SerializedData<AudienceEvent>.Get(playListSequence[i].eventKey);

			if(audienceEvent.GetByType(playListSequence[i].typeKey) == null)
			{
				Debug.LogWarning("AudienceEvent: ["+playListSequence[i].eventKey+"] in AudienceEventPlaylist: ["+eventPlaylistName+"] has not defined Type: ["+playListSequence[i].typeKey+"]. Return.");
				return;
			}

			AudienceEvent.EventKey eventKey = (AudienceEvent.EventKey)Enum.Parse(typeof(AudienceEvent.EventKey), audienceEvent.key.ToUpper()); 
			AudienceEvent.AudienceEventType typesSequence = audienceEvent.GetByType(playListSequence[i].typeKey);

			AudienceEvent.TextContext textContext = new AudienceEvent.TextContext(raceFileName, string.Empty, null, null, null);
			AudienceEvent.AudienceEventData data = new AudienceEvent.AudienceEventData(eventKey, typesSequence.typeKey, AudienceEvent.ContextKey.DEFAULT, textContext);
			audienceEventSequence.Enqueue(CreateAudienceEventFrontend(data));
		}

		Play();
	}

	/// <summary>
	/// Queues the given event data as-is, in order, and starts playing the first entry.
	/// </summary>
	public void PlayEventSequenceDebugTool(AudienceEvent.AudienceEventData[] sequence)
	{
		for(int i = 0; i < sequence.Length; ++i)
		{
			AudienceCharacterController.AudienceEventFrontend eventFrontend = CreateAudienceEventFrontend(sequence[i]);
			audienceEventSequence.Enqueue(eventFrontend);
		}

		Play();
	}

	/// <summary>
	/// Queues the types of one event from typeIndex on, with an empty text context and the default
	/// context, and then plays.
	/// </summary>
	public void PlayAudienceEventSequenceDebug(string raceFileName,AudienceEvent audienceEvent,string textIdentify,int typeIndex = 0)
	{

		AudienceEvent.AudienceEventType[] typesSequence =  audienceEvent.TypesToArray();

		for(int i=typeIndex; i < typesSequence.Length; ++i)
		{
			AudienceEvent.EventKey eventKey = (AudienceEvent.EventKey)Enum.Parse(typeof(AudienceEvent.EventKey), audienceEvent.key.ToUpper()); 

			AudienceEvent.TextContext textContext = new AudienceEvent.TextContext(raceFileName, string.Empty, null, null, null);
			AudienceEvent.AudienceEventData data  = new AudienceEvent.AudienceEventData(eventKey, typesSequence[i].typeKey, AudienceEvent.ContextKey.DEFAULT, textContext);
			audienceEventSequence.Enqueue(CreateAudienceEventFrontend(data));
		}

		Play();
	}

	/// <summary>
	/// Main entry point for a gameplay event. While a cancel event is current, the new event is
	/// only queued and plays when the cancel finishes. With cancel set, Cancel puts a cancel record
	/// at the head of the queue, this event goes behind it, and Play starts the cancel. Otherwise
	/// the event waits in the queue until OnFinishDelayTime plays it.
	/// </summary>
	public void PlayAudienceEventType(AudienceEvent.AudienceEventData data, bool cancel = false)
	{

		if((currentEventFrontend != null && currentEventFrontend.GetEventKey() == AudienceEvent.EventKey.AUDIENCE_CANCEL) ||
			(currentEventFrontend != null && currentEventFrontend.GetEventKey() == AudienceEvent.EventKey.AUDIENCE_SPECIAL_CANCEL))
		{
			audienceEventSequence.Enqueue(CreateAudienceEventFrontend(data));
			return;
		}


		if(cancel)
		{
			runCancel = true;
			Cancel(data.GetRaceFileName());
		}
		
		AudienceCharacterController.AudienceEventFrontend eventFrontend = CreateAudienceEventFrontend(data);
		audienceEventSequence.Enqueue(eventFrontend);

		if(runCancel)
		{
			Play();
		}

	}


	/// <summary>
	/// Interrupts the current event with a cancel animation. An Animator state tagged CANT_CANCEL
	/// empties the queue and clears runCancel instead. A current non-cancel event is replaced by a
	/// special or a mood-based cancel record, with audio stopped and speech sync cancelled. A
	/// current cancel event only clears runCancel, and with no current event nothing changes.
	/// </summary>
	private void Cancel(string raceFileName)
	{
		AnimatorStateInfo animatorState = animatorController.GetCurrentAnimatorStateInfo(0);
		if(animatorState.IsTag("CANT_CANCEL"))
		{
			audienceEventSequence.Clear();
			runCancel = false;
			return;
		}
			

		if(currentEventFrontend != null && (currentEventFrontend.GetEventKey() != AudienceEvent.EventKey.AUDIENCE_CANCEL )
			&& (currentEventFrontend.GetEventKey() != AudienceEvent.EventKey.AUDIENCE_SPECIAL_CANCEL))
		{
			// The queue is emptied here, so after the re-queue below the cancel record is its only
			// entry, and the caller's Play dequeues it.
			audienceEventSequence.Clear();	

			StopEmperorVoice();
			StopEmperorSFX();
			if(specialCancel)
			{
				specialCancel = false;
				//Antaran e TERRAN
				string eventKey = "audience_special_cancel";
				// The race name must be exactly "ANTARAN" in upper case to select the Antaran
				// cancel events.
				if(raceFileName == "ANTARAN")
				{
					eventKey = "antaran_special_cancel";
				}
				AudienceEvent audienceEvent = SerializedData<AudienceEvent>.Get(eventKey);
				AudienceEvent.AudienceEventType  AudienceType = audienceEvent.GetByType("SPECIAL_CANCEL");
				AudienceEvent.EventKey key = (AudienceEvent.EventKey)Enum.Parse(typeof(AudienceEvent.EventKey), audienceEvent.key.ToUpper());
				AudienceEvent.TextContext textContext = new AudienceEvent.TextContext(raceFileName, string.Empty, null, null, null);
				AudienceEvent.AudienceEventData data = new AudienceEvent.AudienceEventData(key, AudienceType.typeKey, AudienceEvent.ContextKey.DEFAULT, textContext);

				currentEventFrontend = CreateAudienceEventFrontend(data);
			}
			else
			{
				string typeKey = currentEventFrontend.GetTypeKey().ToString();
				// A neutral event returns here after the queue has been cleared and audio stopped,
				// so the current record and its flags stay as they are.
				if(typeKey.Contains("NEUTRAL"))
				{
					return;
				}

				// The checks run in this order, so a type containing both MEMORY and HOSTILE maps
				// to MEMORY_CANCEL. ENVY and OPPORTUNITY map to HOSTILE, and any other name is
				// passed on unchanged as the cancel type.
				if(typeKey.Contains("MEMORY"))
				{
					typeKey = "MEMORY_CANCEL";
				}
				else if(typeKey.Contains("AFRAID"))
				{
					typeKey = "AFRAID";
				}
				else if(typeKey.Contains("HOSTILE"))
				{
					typeKey = "HOSTILE";
				}
				else if(typeKey.Contains("FRIENDLY"))
				{
					typeKey = "FRIENDLY";
				}
				else if(typeKey.Contains("ENVY") || typeKey.Contains("OPPORTUNITY"))
				{
					typeKey = "HOSTILE";
				}



				// The mood trigger is read before the record is replaced, so a memory cancel keeps
				// the mood the character was in and gets the matching MemoryID.
				int actionTriggerId = currentEventFrontend.GetMoodStateTrigger();


				//Antaran e TERRAN
				string eventKey = "audience_cancel";
				if(raceFileName == "ANTARAN")
				{
					eventKey = "antaran_cancel";	
				}
	
				AudienceEvent audienceEvent = SerializedData<AudienceEvent>.Get(eventKey );
				AudienceEvent.AudienceEventType  AudienceType = audienceEvent.GetByType(typeKey);
				AudienceEvent.EventKey key = (AudienceEvent.EventKey)Enum.Parse(typeof(AudienceEvent.EventKey), audienceEvent.key.ToUpper());
				AudienceEvent.TextContext textContext = new AudienceEvent.TextContext(raceFileName, string.Empty, null, null, null);
				AudienceEvent.AudienceEventData data = new AudienceEvent.AudienceEventData(key, AudienceType.typeKey, AudienceEvent.ContextKey.DEFAULT, textContext);
				currentEventFrontend = CreateAudienceEventFrontend(data);
				if (typeKey == "MEMORY_CANCEL")
				{
					currentEventFrontend.SetMoodStateTrigger(actionTriggerId);
					currentEventFrontend.SetMemoryTriggerID( cancelMemoryTriggerID[actionTriggerId]);
				}
			}


			// With animationEnd set, the cancel finishes as soon as OnSubAnimState marks the
			// substate. enableTriggerEvent stays false until that happens.
			animationEnd             = true;
			playVoiceActing          = false;
			elapsedTime              = 0f;
			enableTriggerEvent       = false;

			if (darlokSpeechSync != null)
			{
				darlokSpeechSync.Cancel();
			}
			
			if (meklarSpeechSync != null)
			{
				meklarSpeechSync.Cancel();
			}

			List<AudienceCharacterController.AudienceEventFrontend>	tempSequence = audienceEventSequence.ToList();
			audienceEventSequence.Clear();

			tempSequence.Insert(0, currentEventFrontend);
			for(int i = 0; i < tempSequence.Count; ++i)
			{
				audienceEventSequence.Enqueue(tempSequence[i]);
			}
		}
		else
		{
			if(currentEventFrontend != null)
			{
				runCancel = false;
			}
		}
	}

	/// <summary>*Animation Event*</summary>
	public void OnCameraPreRender()
	{
	}

	/// <summary>*Animation Event*</summary>
	public void OnCameraPostRender()
	{
	}

    /// <summary>
    /// Starts the next queued record. It returns when the queue is empty or the entry is null. It
    /// resets the black fade for restarting or false-mood events, clears the old triggers, fires a
    /// new mood trigger, hands the action trigger to LateUpdate, picks the idle state from the
    /// mood, then plays the type's SFX and the music.
    /// </summary>
    private void Play()
    {
        speakEventTrigger = false;

	    // Set by OnFinishDelayTime from the previous record, so a restarting event first returns
	    // the character to its idle state.
	    if(forceToRestart)
		{
			forceToRestart = false;
			Reset();
		}

		if(audienceEventSequence.Count > 0)
		{
			currentEventFrontend = audienceEventSequence.Dequeue();
		}
		else
		{
			return;
		}
			
		if(currentEventFrontend == null)
		{
			return;
		}

		if(currentEventFrontend.GetEventKey() != AudienceEvent.EventKey.AUDIENCE_CANCEL
			&& currentEventFrontend.GetEventKey() != AudienceEvent.EventKey.AUDIENCE_SPECIAL_CANCEL)
		{
			if(currentEventFrontend.GetForceToRestart() || currentEventFrontend.GetFalseMoodState())
			{
				if(blackFade != null)
				{
					blackFade.Reset();
				}
			}
		}

		enableTriggerEvent   = false;
		playVoiceActing      = false;
		elapsedTime          = 0f;
			
		// Triggers left over from the previous event are cleared so that only this event's
		// triggers can fire.
		ResetAllTriggers();


		// Set to False MoodState after fadeout
		if(currentEventFrontend.GetMoodStateTrigger() != -1 && currentEventFrontend.GetMoodStateTrigger() != lastMoodStateTrigger )
		{
			// A false mood is recorded as applied without firing its trigger, so the next event
			// with that mood does not fire it either.
			if(!currentEventFrontend.GetFalseMoodState())
			{
				animatorController.SetTrigger(currentEventFrontend.GetMoodStateTrigger());	
			}

			lastMoodStateTrigger = currentEventFrontend.GetMoodStateTrigger();
		}

		// A hash of 0 counts as no action trigger, as it does in LateUpdate and OnSubAnimState.
		if(lastActionTrigger == -1 && currentEventFrontend.GetActionTrigger() != lastActionTrigger && currentEventFrontend.GetActionTrigger() != 0 )
		{
			lastActionTrigger = currentEventFrontend.GetActionTrigger();
		}

		// Cancel records keep the current idle state; other records use their mood's idle, for
		// example "hostile" selects the hostile idle hash.
		if(currentEventFrontend.GetEventKey() != AudienceEvent.EventKey.AUDIENCE_CANCEL 
			&& currentEventFrontend.GetEventKey()!= AudienceEvent.EventKey.AUDIENCE_SPECIAL_CANCEL 
			&& visualToneIdleAnimation.ContainsKey(currentEventFrontend.GetMoodState().ToUpper()))
		{
			currentState = visualToneIdleAnimation[currentEventFrontend.GetMoodState().ToUpper()];
		}

            

	    if (onPlayCallback != null)
	    {
		    onPlayCallback(currentEventFrontend.GetAudienceEventData());
	    }

		//EVENT SFX
		string eventKey = currentEventFrontend.GetAudienceEventData().GetEventKey().ToString().ToLower();
		// Each SFX entry of the type is started with its key, parameter and delay through the
		// four-argument PlayAudio.
		if (SerializedData<AudienceEvent>.Has(eventKey))
		{
			string typeKey = currentEventFrontend.GetAudienceEventData().GetTypeKey().ToString().ToUpper();
			AudienceEvent audienceEvent = SerializedData<AudienceEvent>.Get(eventKey);
			AudienceEvent.AudienceEventType audienceTpye = audienceEvent.GetByType(typeKey);

			if (audienceTpye != null && audienceTpye.sfx != null && audienceTpye.sfx.Length > 0)
			{
				for (int i = 0; i < audienceTpye.sfx.Length; i++)
				{
					PlayAudio(audienceTpye.sfx[i].sfxKey, audienceTpye.sfx[i].sfxParameter, audienceTpye.sfx[i].sfxDelay);
				}
			}
		}

		if(!runMusicTimer)
		{
			PlayBackgroundMusic(currentEventFrontend.GetAudienceEventData().GetRaceFileName().ToTitleCase());
			PlayAmbienceMusic(currentEventFrontend.GetAudienceEventData().GetRaceFileName().ToTitleCase());
		}
    }

    #region Background_Music
    /// <summary>
    /// Starts the diplomacy music for a race. It first asks for the variant named by the
    /// title-cased current tone, and Antaran always asks for "HOSTILE". If none is found, the tone
    /// is collapsed to Hostile or Friendly and the request is repeated; for example TENSE asks for
    /// "Tense" first and then "Hostile".
    /// </summary>
    public void PlayBackgroundMusic(string raceFileName)
    {
        string musicKey = "MUSIC_DIPLOMACY";

        // A non-empty music key on the record overrides the default.
        if(currentEventFrontend != null)
        {
	        if (!string.IsNullOrEmpty(currentEventFrontend.GetBackgroundMusicKey()))
	        {
		        musicKey = currentEventFrontend.GetBackgroundMusicKey();
	        }
        }


        string diplomaticTone = currentDiplomaticTone.ToString().ToTitleCase();

        //Antaran NÃO TEM Tone. Monkey Patchinggggggggggggggggggggggggg
        if(raceFileName == "Antaran")
        {
        	diplomaticTone = DiplomaticTone.HOSTILE.ToString();
        }

        AudioSourceConfig musicConfig = AudioManager.Ref.Play(musicKey, null, false, raceFileName, diplomaticTone);

		if (musicConfig == null)
		{


			if (currentDiplomaticTone == DiplomaticTone.HATE ||
			    currentDiplomaticTone == DiplomaticTone.HOSTILE ||
			    currentDiplomaticTone == DiplomaticTone.TENSE ||
			    currentDiplomaticTone == DiplomaticTone.GUARDED ||
			    currentDiplomaticTone == DiplomaticTone.UNEASE ||
			    currentDiplomaticTone == DiplomaticTone.THREATENED)
			{
				diplomaticTone = HOSTILESTATETRIGGER;
			}
			else
			{
				diplomaticTone = FRIENDLYSTATETRIGGER;
			}

			musicConfig = AudioManager.Ref.Play(musicKey, null, false, raceFileName, diplomaticTone);

			// lastTonePlayed is recorded only when the fallback ran, so SetCurrentDiplomaticTone
			// compares against collapsed tones only.
			lastTonePlayed = diplomaticTone;
		}
    }

	/// <summary>
	/// Stops the "Music" audio channel.
	/// </summary>
	public void StopBackgroundMusic()
	{
		AudioManager.Ref.StopChannel("Music", false);
	}

	/// <summary>
	/// Starts the ambience track for the race, using the record's ambience key when it is set.
	/// </summary>
	public void PlayAmbienceMusic(string raceFileName)
	{
		string musicKey = "MUSIC_DIPLOMACY_AMBIENCE";

		if(currentEventFrontend != null)
		{
			if (!string.IsNullOrEmpty(currentEventFrontend.GetAmbienceMusicKey()))
			{
				musicKey = currentEventFrontend.GetAmbienceMusicKey();
			}
		}

		AudioSourceConfig ambienceConfig = AudioManager.Ref.Play(musicKey, null, false, raceFileName);
	}

	/// <summary>
	/// Stops the "Ambience" audio channel.
	/// </summary>
	public void StopAmbienceMusic()
	{
		AudioManager.Ref.StopChannel("Ambience", false);
	}
    #endregion

    #region STOP_EVENT
    /// <summary>
    /// Reset runs first and jumps back to currentState; the queue and the current record are then
    /// dropped, and the Darlok speech sync is cancelled.
    /// </summary>
    public void Stop()
    {
        Reset();
        audienceEventSequence.Clear();
        currentEventFrontend = null;
        if (darlokSpeechSync != null)
        {
            darlokSpeechSync.Cancel();
        }
    }

    /// <summary>
    /// Stops the "Emperor" channel that carries the voice lines.
    /// </summary>
    private void StopEmperorVoice()
    {
        AudioManager.Ref.StopChannel("Emperor", true);
    }

    /// <summary>
    /// Stops every SFX source started through PlayAudio(string) and forgets them.
    /// </summary>
    private void StopEmperorSFX()
    {
        foreach (AudioSourceConfig config in audioSource.Values)
        {
            if (config != null)
            {
                config.Stop();
            }
        }

        audioSource.Clear();
    }

    #endregion

    /// <summary>
    /// Uses the event and type keys of a message's data.
    /// </summary>
    public void SetVisualDiplomaticToneOnLaunch(MessageAudienceFrontend message)
    {
        SetVisualDiplomaticToneOnLaunch(message.GetAudienceEventData().GetEventKey(), message.GetAudienceEventData().GetTypeKey());
    }

    /// <summary>
    /// Stores the tone for later music requests. The music stops only if an earlier fallback played
    /// a collapsed tone different from this one's; for example, "Friendly" played and then HATE,
    /// which collapses to "Hostile", stops it. Nothing restarts the music here.
    /// </summary>
    public void SetCurrentDiplomaticTone(DiplomaticTone diplomaticTone)
    {
        currentDiplomaticTone = diplomaticTone;
        string tone = currentDiplomaticTone.ToString().ToTitleCase();
		if (currentDiplomaticTone == DiplomaticTone.HATE ||
			    currentDiplomaticTone == DiplomaticTone.HOSTILE ||
			    currentDiplomaticTone == DiplomaticTone.TENSE ||
			    currentDiplomaticTone == DiplomaticTone.GUARDED ||
			    currentDiplomaticTone == DiplomaticTone.UNEASE ||
			    currentDiplomaticTone == DiplomaticTone.THREATENED)
		{
			tone = HOSTILESTATETRIGGER;
		}
		else
		{
			tone = FRIENDLYSTATETRIGGER;
		}

        if(!string.IsNullOrEmpty(lastTonePlayed) && tone != lastTonePlayed)
        {
            StopBackgroundMusic();
        }
    }

    public DiplomaticTone GetCurrentDiplomaticTone()
    {
        return currentDiplomaticTone;
    }

    /// <summary>
    /// Sets the idle pose to match an event before it plays. IDLE and DEFEAT events leave the pose
    /// alone. Variant types fold into FRIENDLY or HOSTILE, memory types take the idle of their
    /// event's mood, and other types use their own name. An unknown type leaves stateID at -1,
    /// which the HasState check rejects; Reset then jumps to currentState.
    /// </summary>
    public void SetVisualDiplomaticToneOnLaunch(AudienceEvent.EventKey eventKey, AudienceEvent.TypeKey typeKey)
    {
        if(eventKey == AudienceEvent.EventKey.AUDIENCE_IDLE || eventKey == AudienceEvent.EventKey.AUDIENCE_DEFEAT)
        {
            return;
        }

        if(typeKey == AudienceEvent.TypeKey.FRIENDLY_2)
        {
            typeKey = AudienceEvent.TypeKey.FRIENDLY;
        }
        else if(typeKey == AudienceEvent.TypeKey.HOSTILE_2)
        {
            typeKey = AudienceEvent.TypeKey.HOSTILE;
        }
        else if(typeKey == AudienceEvent.TypeKey.ENVY || typeKey == AudienceEvent.TypeKey.OPPORTUNITY)
        {
            typeKey = AudienceEvent.TypeKey.HOSTILE;
        }

        string type    = typeKey.ToString();
        int    stateID = -1;
        if(type.Contains("MEMORY"))
        {
            string moodState = SerializedData<AudienceEvent>.Get(eventKey.ToString().ToLower()).GetByType(typeKey.ToString()).triggerMoodState;
            // The memory type's mood name, in upper case, must be a key of
            // visualToneIdleAnimation.
            stateID = visualToneIdleAnimation[moodState.ToUpper()];
        }
        else if(visualToneIdleAnimation.ContainsKey(type))
        {
            stateID = visualToneIdleAnimation[type];
        }

        if(animatorController.HasState(0, stateID))
        {
            currentState       = stateID;
            // lastMoodStateTrigger receives the idle state hash here, not a trigger hash.
            lastMoodStateTrigger = stateID;
        }

        Reset();
    }
    #endregion


    /// <summary>
    /// Returns the controller to idle. It stops voice and SFX, clears every trigger and all
    /// playback flags and timers, and jumps the Animator straight to currentState if layer 0 has
    /// that state. An Antaran current record forces a fixed idle state first.
    /// </summary>
    public void Reset()
	{
		StopEmperorVoice();
		StopEmperorSFX();
		audioSource.Clear();

		ResetAllTriggers();

		enterSubstate       = false;
		animationEnd        = false;

		enableTriggerEvent  = true;
		elapsedTime         = 0f;
		playVoiceActing     = false;
		firstPlayVOInState  = false;
		runDelayTime        = false;
		forceToRestart      = false;
		speakEventTrigger 	= false;
		musicTimer 			= 0;

		if(currentEventFrontend != null)
		{
			if (currentEventFrontend.GetAudienceEventData().GetRaceFileName().ToLower() == "antaran")
			{
				currentState = Animator.StringToHash("04_theat_1_idle_threats");
			}
		}


		if (animatorController.HasState(0, currentState))
		{
			animatorController.Play(currentState);
		}
	}

	private void ResetAllTriggers()
	{
		// All Animator parameters are scanned on each call, and only triggers are reset, by their
		// name hash.
		AnimatorControllerParameter[] triggers = animatorController.parameters.Where((m)=>{ return m.type == AnimatorControllerParameterType.Trigger; } ).ToArray();

		for(int i=0; i < triggers.Length; ++i)
		{
            animatorController.ResetTrigger(triggers[i].nameHash);
		}
	}

	/// <summary>
	/// Runs three timers. The voice wait starts PlayVoiceActing once elapsedTime reaches the
	/// record's delay; with a 1.5 s delay, that is the first frame at or past 1.5 s. The finish
	/// delay calls OnFinishDelayTime after delayTime. The music timer starts the background and
	/// ambience music.
	/// </summary>
	void Update()
	{
		if(playVoiceActing)
		{
			elapsedTime += Time.deltaTime;

			// currentEventFrontend must be set while playVoiceActing is true; Play, Cancel and
			// Reset clear the flag when the record changes.
			if(elapsedTime >= currentEventFrontend.GetDelayTime())
			{
				PlayVoiceActing();
			}
		}

		if(runDelayTime)
		{
			elapsedTime += Time.deltaTime;

			if(elapsedTime >= delayTime)
			{

				runDelayTime = false;
				// elapsedTime is zeroed before OnFinishDelayTime, so a Play started from there
				// begins with a fresh counter.
				elapsedTime  = 0f;
				OnFinishDelayTime();

			}
		}

        if(runMusicTimer && currentEventFrontend != null)
        {
            musicTimer += Time.deltaTime;
            if(musicTimer >= timeToPlayMusic)
            {
                runMusicTimer = false;
                musicTimer = 0;
                PlayBackgroundMusic(currentEventFrontend.GetAudienceEventData().GetRaceFileName().ToTitleCase());
                PlayAmbienceMusic(currentEventFrontend.GetAudienceEventData().GetRaceFileName().ToTitleCase());

            }
        }
	}

	/// <summary>
	/// Fires the pending action trigger after Play's ResetAllTriggers, and sets MemoryID only when
	/// the controller has an integer parameter with that name. It then decides when a marked event
	/// has finished. A special cancel waits until its trigger is consumed and no transition runs.
	/// Events without an action trigger finish only if they are IDLE, outside a transition. Events
	/// with a mood wait until both triggers are consumed, and the rest finish at once.
	/// </summary>
	private void LateUpdate()
	{

		if(lastActionTrigger != -1 && lastActionTrigger !=0)
		{
			animatorController.SetTrigger(lastActionTrigger);

			if(animatorController.parameters.Any((m)=> { return (m.type == AnimatorControllerParameterType.Int && m.name == "MemoryID"); })) 
			{
				animatorController.SetInteger("MemoryID", currentEventFrontend.GetMemoryTriggerID());
			}

			lastActionTrigger = -1;
		}

		if(enterSubstate && animationEnd)
		{
			if(currentEventFrontend.GetEventKey() == AudienceEvent.EventKey.AUDIENCE_SPECIAL_CANCEL)
			{
				// GetBool on a trigger hash stays true until the Animator consumes the trigger,
				// which is how these checks wait for it.
				if(animatorController.GetBool(currentEventFrontend.GetActionTrigger()) == false && animatorController.IsInTransition(0) == false)
				{
					OnFinishAudienceEvent();
				}
			}
			else if(currentEventFrontend.GetActionTrigger() == 0)
			{
				if(currentEventFrontend.GetAudienceEventData().GetEventKey() == AudienceEvent.EventKey.AUDIENCE_IDLE && animatorController.IsInTransition(0) == false)
				{
					OnFinishAudienceEvent();
				}
			}
			else if(currentEventFrontend.GetMoodStateTrigger() != -1)
			{
				if(animatorController.GetBool(currentEventFrontend.GetActionTrigger()) == false  && animatorController.GetBool(currentEventFrontend.GetMoodStateTrigger()) == false && animatorController.IsInTransition(0) == false)
				{
					OnFinishAudienceEvent();
				}
			}
			else
			{
				OnFinishAudienceEvent();
			}	
		}


		// Only the stored index is updated when the language changes.
		if(Localization.Get().CurrentLanguageIndex != lastLanguageIndex)
		{
			lastLanguageIndex = Localization.Get().CurrentLanguageIndex;
		}





	}

	/// <summary>
	/// Starts the finish delay; clearing firstPlayVOInState lets the next event's PlayVO start its
	/// voice.
	/// </summary>
	private void OnFinishAudienceEvent()
	{
		runDelayTime = true;
		firstPlayVOInState = false;

	}

	/// <summary>
	/// Ends an event after the finish delay. It clears the flags, keeps the record's forceToRestart
	/// for the next Play, and drops the record. A queued successor is announced through
	/// onPlayNextSequenceCallback and then played; an empty queue fires onFinishCallback with the
	/// finished data.
	/// </summary>
	private void OnFinishDelayTime()
	{
		enterSubstate  = false;
		animationEnd   = false;
		enableTriggerEvent = true;
		if(currentEventFrontend == null)
		{
			return;
		}
		forceToRestart = currentEventFrontend.GetForceToRestart();

		AudienceEvent.AudienceEventData data = currentEventFrontend.GetAudienceEventData();
		currentEventFrontend = null;

		if(audienceEventSequence.Count > 0)
		{
			// This reads the head of the queue without removing it; Play dequeues it. A null head
			// returns here, and nothing starts.
			AudienceCharacterController.AudienceEventFrontend nextFrontendEvent = audienceEventSequence.ToArray()[0]; 
			if(nextFrontendEvent == null)
			{
				return;
			}
			AudienceEvent.AudienceEventData nextEventData = nextFrontendEvent.GetAudienceEventData();

			if(onPlayNextSequenceCallback != null)
			{
				onPlayNextSequenceCallback(data, nextEventData);
			}

			Play();
		}
		else
		{
			audienceEventSequence.Clear();
			if(onFinishCallback != null)
			{
				onFinishCallback(data);
			}
		}
	}
            

	/// <summary>
	/// Marks that the current event reached its substate. IDLE events and cancel events with no
	/// action trigger also count their action as ended, so the LateUpdate finish check can run for
	/// them.
	/// </summary>
	private void OnSubAnimState()
	{

		if(currentEventFrontend != null)
		{
			enterSubstate   = true;
		}

		if(currentEventFrontend != null && currentEventFrontend.GetAudienceEventData().GetEventKey() == AudienceEvent.EventKey.AUDIENCE_IDLE && currentEventFrontend.GetActionTrigger() == 0)
		{
			ActionEnded();
		}

		if(currentEventFrontend != null)
		{
			if(currentEventFrontend.GetAudienceEventData().GetEventKey() == AudienceEvent.EventKey.AUDIENCE_CANCEL ||
				(currentEventFrontend.GetAudienceEventData().GetEventKey() == AudienceEvent.EventKey.AUDIENCE_SPECIAL_CANCEL))
			{
				if(currentEventFrontend.GetActionTrigger() == 0)
				{
					ActionEnded();
				}
			}
		}

	}

	/// <summary>
	/// Marks the current action as played out; the callback is invoked only when Speak fired during
	/// this event.
	/// </summary>
	private void ActionEnded()
	{
		animationEnd     = true;
		if(speakEventTrigger && onSpeakActionEndCallback != null && currentEventFrontend != null)
		{
			onSpeakActionEndCallback(currentEventFrontend.GetAudienceEventData());
		}
	}

	/// <summary>*Animation Event*</summary>
	private void Speak(int index)
	{

		// Clips carrying a PlayVoice or PlayVO event start the voice from that event, so the
		// delayed voice timer is armed only for clips without one.
		if(currentEventFrontend != null && !ContainsPlayVoiceFBXEvent())
		{
			playVoiceActing = true;
		}
			

		speakEventTrigger = true;

		if(onSpeakEventCallback != null)
		{
			onSpeakEventCallback();
		}

		// Index 1 arms the special cancel and 0 disarms it; any other index leaves it as it is.
		if(index == 1)
		{
			specialCancel = true;
		}
		else if(index == 0)
		{
			specialCancel = false;
		}
	}

	/// <summary>
	/// Looks at the clips of layer 0, or at the destination clips during a transition, for an
	/// animation event named PlayVoice or PlayVO.
	/// </summary>
	public bool ContainsPlayVoiceFBXEvent()
	{
		AnimatorClipInfo[] clipInfoNow = animatorController.GetCurrentAnimatorClipInfo(0);
		if(animatorController.IsInTransition(0))
		{
			clipInfoNow = animatorController.GetNextAnimatorClipInfo(0);
		}

		return clipInfoNow.Any((m) => { return m.clip.events.Any((e)=>{return e.functionName == "PlayVoice"; }); } ) || 
				clipInfoNow.Any((m) => { return m.clip.events.Any((e)=>{return e.functionName == "PlayVO"; }); } );

	}
	#region GETTERS
	/// <summary>The Current AudienceEventData.</summary>
	public AudienceEvent.AudienceEventData GetCurrentAudienceEventData()
	{
		// These three getters dereference the current record, so they require isPlaying to be
		// true.
		return currentEventFrontend.GetAudienceEventData();
	}
	/// <summary>The Current AudienceEventData's Name.</summary>
	public string GetCurrentEventName()
	{
		return currentEventFrontend.GetEventKey().ToString();
	}
	/// <summary>The Current AudienceEventData's Type Name.</summary>
	public string GetCurrentEventTypeName()
	{
		return currentEventFrontend.GetTypeKey().ToString();
	}

	public string GetCurrentEventAnimationStateName()
	{
		// Returns "none" when no event is current.
		if(currentEventFrontend == null) return "none";
		return   currentEventFrontend.GetAnimatorState();
	}

	/// <summary>Can execute new Event?</summary>
	public bool CanTriggerEvent()
	{
		return enableTriggerEvent;
	}

	/// <summary>Current Event is playing?</summary>
	public bool isPlaying()
	{
		return currentEventFrontend != null;
	}

	/// <summary>
	/// Counts only events still waiting; the current event is not in the queue.
	/// </summary>
	public bool IsPlayingSequence()
	{
		return audienceEventSequence.Count > 0;
	}
	#endregion
	/// <summary>
	/// The stored finish delay is the request plus safeDelayTime.
	/// </summary>
	public void SetDelayTime(float delayTime)
	{
		this.delayTime = delayTime + safeDelayTime;
	}


	/// <summary>
	/// Fires a mood trigger by name unless it is already the last mood applied. An empty name does
	/// nothing, and nothing fires while lastMoodStateTrigger is -1, although Init sets it.
	/// </summary>
	public void SetTrigger(string trigger)
	{
		if(trigger == string.Empty)
		{
			return;
		}

		if(!hashedTriggers.ContainsKey( trigger))
		{
			int hashID = Animator.StringToHash(trigger);
			hashedTriggers.Add(trigger, hashID);
		}
				
		if(lastMoodStateTrigger != -1 && lastMoodStateTrigger != hashedTriggers[trigger])
		{
			animatorController.SetTrigger( hashedTriggers[trigger]);	
			lastMoodStateTrigger = hashedTriggers[trigger];
		}
	}
	/// <summary>
	/// Cancels the current event and plays the result. A neutral event is not cancelled. When
	/// Cancel refuses, it empties the queue, so Play returns without changing anything.
	/// </summary>
	public void PlayCancel(string raceName)
	{
		//! Skip cancel on Neutral
		if(currentEventFrontend != null && currentEventFrontend.GetTypeKey() == AudienceEvent.TypeKey.NEUTRAL)
		{
			return;
		}
		Cancel(raceName);
		Play();
	}

	/// <summary>
	/// Null when Init found no BlackFade among the children.
	/// </summary>
	public BlackFade GetBlackFade()
	{
		if(blackFade != null)
		{
			return blackFade;
		}
		return null;
	}

	/// <summary>
	/// Stops music and ambience and drops the speech-sync and current-record references, but leaves
	/// the queue as it is.
	/// </summary>
	public void OnStageDisabled()
	{ 
		StopBackgroundMusic();
		StopAmbienceMusic();
		darlokSpeechSync   = null;
		meklarSpeechSync   = null;
		currentEventFrontend = null;
		runMusicTimer = false;
	}

#region AUDIO

    /// <summary>
    /// Plays an SFX from a comma-separated string "key, parameter, delay"; for example "SFX_A, p,
    /// 0.5" gives key "SFX_A", parameter "p" and delay 0.5. An empty string or key does nothing.
    /// The resulting source is stored under its key, and an older source with the same key is
    /// stopped. Any exception is logged.
    /// </summary>
    private void PlayAudio(string parameter)
	{

		try{
			string audioKey = string.Empty;
			string[] parameters = null;
			if(string.IsNullOrEmpty(parameter))
			{
				return;
			}

			parameters = parameter.Split(',');
			audioKey = parameters[0].Trim();
			if(string.IsNullOrEmpty(audioKey))
			{
				return;
			}

			List<string> paramsList = new List<string>(parameters);
			paramsList.RemoveAt(0);

			float delay = 0f;

			string parameterID = string.Empty;
			if(paramsList.Count > 0)
			{
				parameterID = paramsList[0].Trim();
            				
				// A delay is parsed only when at least two fields follow the key.
				if(paramsList.Count() >= 2)
				{
					delay = Utils.ParseFloat( paramsList[1].Trim());
				}
			}

			Action<AudioSourceConfig> playAudioCallback = (audiosourceConfig) => {


				if(!audioSource.ContainsKey(audioKey))
				{
					audioSource.Add(	audioKey,	audiosourceConfig);
				}
				else
				{
					if(audioSource[audioKey] != null)
					{
						audioSource[audioKey].Stop();
					}

					audioSource[audioKey] = audiosourceConfig;
				}
			
            

			};
           
			PlayAudio(audioKey, parameterID, delay, playAudioCallback);

		}
		catch(Exception exception)
		{
			Debug.LogException(exception);
		}
	}

	/// <summary>
	/// Stops the source stored for the key of a "key, ..." string; the map entry stays in place.
	/// </summary>
	private void StopAudio(string parameter)
	{
		try{
			string audioKey = string.Empty;
			string[] parameters = null;
			if(string.IsNullOrEmpty(parameter))
			{
				return;
			}

			parameters = parameter.Split(',');
			audioKey = parameters[0].Trim();
			if(string.IsNullOrEmpty(audioKey))
			{
				return;
			}

			if(audioSource.ContainsKey(audioKey) && audioSource[audioKey]  != null)
			{
				audioSource[audioKey].Stop();
			}

		}
		catch(Exception exception)
		{
			Debug.LogException(exception);
		}
	}


	/// <summary>
	/// Voice start from an animation event; only the first call per event plays, until
	/// OnFinishAudienceEvent or Reset clears the flag.
	/// </summary>
	private void PlayVO()
	{
		if(!firstPlayVOInState)
		{
			firstPlayVOInState = true;
			PlayVoiceActing();
		}
	}


	/// <summary>
	/// Starts the current record's voice. It clears the wait flag and reports the elapsed wait,
	/// then plays the clip directly on the race's "VO/Emperor" channel with that race's source
	/// settings and gives the clip and source to any speech sync. A missing clip with a known path
	/// only logs a warning, and a record without a path does nothing.
	/// </summary>
	private void PlayVoiceActing()
	{
		playVoiceActing = false;
		if(onSpeakPlayCallback != null)
		{
			onSpeakPlayCallback(currentEventFrontend.GetEventKey(), elapsedTime);
		}

		Action playAudio = ()=>
		{	
			string raceName = currentEventFrontend.GetAudienceEventData().GetRaceFileName().ToTitleCase();
			string audioSourcePath = "Audio/AudioSources/Emperors/Emperor"+raceName;
			AudioSourceConfig audioConfigVO = AudioManager.Ref.PlayDirect(currentEventFrontend.GetAudioClip(), null, "VO/Emperor"+raceName, audioSourcePath);
                
			if(darlokSpeechSync != null)
			{
				darlokSpeechSync.SetAudioConfig(currentEventFrontend.GetAudioClip(),audioConfigVO.Source);
			}

			if(meklarSpeechSync != null)
			{
				meklarSpeechSync.SetAudioConfig(currentEventFrontend.GetAudioClip(),audioConfigVO.Source);
			}

			// Zeroing the shared counter here means a finish delay later starts from 0.
			elapsedTime      = 0f;
		};

		if(currentEventFrontend.GetAudioClip() != null)
		{
			playAudio();
		}
		else if(!string.IsNullOrEmpty(currentEventFrontend.GetAudioClipRelativePath()))
		{
			string warningMessage = "[AudienceCharacterController] Audioclip file path: [{0}] is null!";
			warningMessage = StringEnrichment.Format(warningMessage,  currentEventFrontend.GetAudioClipRelativePath());
			Debug.LogWarning(warningMessage);
		}
	}
 

	/// <summary>
	/// Plays an audio key through AudioManager. With a current record, the key's placeholder is
	/// filled with the upper-case race name. A key that has a non-empty first link in the LinkTable
	/// returns without playing and without calling the callback. Otherwise the callback receives
	/// whatever AudioManager returned.
	/// </summary>
	private void PlayAudio(string audioKey, string parameter = "", float delay = 0f,  Action<AudioSourceConfig> onPlayAudioCallback = null)
	{
		string raceName = string.Empty;
		if(currentEventFrontend != null && currentEventFrontend.GetAudienceEventData() != null)
		{
			raceName = currentEventFrontend.GetAudienceEventData().GetRaceFileName().ToTitleCase();
		}

		if(!string.IsNullOrEmpty(raceName))
		{
			audioKey = StringEnrichment.Format(audioKey, raceName.ToUpper());
		}

		if(!string.IsNullOrEmpty(LinkTable.Get().GetLink(audioKey, 0)))
		{
			return;
		}
			
		AudioSourceConfig audioSourceConfig = AudioManager.Ref.Play(audioKey, null, false, raceName, parameter);

		if(onPlayAudioCallback != null)
		{
			onPlayAudioCallback(audioSourceConfig);
		}
	}
#endregion

#region StreamingAssets_audio
	/// <summary>
	/// Root folder for audio files that are read from disk instead of Resources.
	/// </summary>
	public static string GetStreamingAssetsAudioPath()
	{
		return Application.streamingAssetsPath;
	}

	/// <summary>
	/// Checks for a file relative to StreamingAssets, with the extension included in relativePath.
	/// </summary>
	public static bool CheckIfFileExistsInStreamingAssets(string relativePath)
	{
		string fullPath = GetStreamingAssetsAudioPath()+"/"+relativePath;
		return File.Exists(fullPath);
	}


	/// <summary>
	/// Routes coroutines through this component, so they stop if the component's GameObject is
	/// disabled.
	/// </summary>
	private void LaunchCoroutine(IEnumerator routine)
	{
		StartCoroutine(routine);
	}

	/// <summary>
	/// Finds a voice clip by extensionless path. StreamingAssets is tried first and then Resources,
	/// and ".wav" wins when both extensions exist because it is checked last. StreamingAssets clips
	/// reach the callback asynchronously. Resources clips and missing clips, which arrive as null,
	/// reach it before this returns.
	/// </summary>
	private void LoadAudioClip(string audioclipPath,Action<AudioClip, object> callback, object userData = null)
	{
		string remoteFilePath = audioclipPath;
		AudioClip audioClip = null;

		string warning = "[AudienceCharacterController] LoadAudioClip() Requested Audioclip: [{0}] finded in: [{1}]";

		if(CheckIfFileExistsInStreamingAssets(remoteFilePath+".wav") || CheckIfFileExistsInStreamingAssets(remoteFilePath+audioExtension))
		{
			string fileExtensionFinded = string.Empty;
			if(CheckIfFileExistsInStreamingAssets(remoteFilePath+audioExtension))
			{
				fileExtensionFinded = audioExtension;
			}

			if(CheckIfFileExistsInStreamingAssets(remoteFilePath+".wav"))
			{
				fileExtensionFinded = ".wav";
			}

			Action<AudioClip> localCallback = (AudioClip loadedAudioclip) =>
			{
				callback(loadedAudioclip, userData);
			};

			GetAudioClipFromStreamingAssets(audioclipPath+fileExtensionFinded, localCallback);
		}
		else if(AssetManager.Get().Resource<AudioClip>(remoteFilePath+".wav", false) != null ||
			AssetManager.Get().Resource<AudioClip>(remoteFilePath+audioExtension, false) != null)
		{
			string fileExtensionFinded = string.Empty;
			if(AssetManager.Get().Resource<AudioClip>(remoteFilePath+audioExtension, false) != null)
			{
				fileExtensionFinded = audioExtension;
			}

			if(AssetManager.Get().Resource<AudioClip>(remoteFilePath+".wav", false) != null)
			{
				fileExtensionFinded = ".wav";
			}
			// AssetManager is asked for the extensionless path, so the extension found above is
			// not used for this load.
			audioClip = AssetManager.Get().Resource<AudioClip>(audioclipPath, true);
			callback(audioClip, userData);
		}
		else
		{
			string localWarning = "[AudienceCharacterController] AudioFile: [{0}] NOT FIND in Resources and StreamingAssets! Return NULL Audioclip!";
			localWarning = StringEnrichment.Format(localWarning, audioclipPath);
			Debug.LogWarning(localWarning);
			callback(audioClip, userData);
		}
	}

	/// <summary>
	/// Appends ".wav" or the Ogg extension only when the path has neither, then starts the
	/// download. A missing file calls back with null at once.
	/// </summary>
	private void GetAudioClipFromStreamingAssets(string audioclipPath,Action<AudioClip> action)
	{

		string remoteFilePath = audioclipPath;

		string fileExtension = string.Empty;
		if(audioclipPath.LastIndexOf(".wav") == -1 && audioclipPath.LastIndexOf(audioExtension) == -1)
		{
			if(CheckIfFileExistsInStreamingAssets(remoteFilePath+".wav"))
			{
				fileExtension = ".wav";
			}
			else
			{
				fileExtension = audioExtension;
			}
		}

		string remoteFile = GetStreamingAssetsAudioPath()+"/"+remoteFilePath+fileExtension;
                                
		if(File.Exists(remoteFile))
		{
			LaunchCoroutine(RequestAudioclipAsync(remoteFile, action));
		}
		else
		{
			action(null);
			return;
		}
	}

	IEnumerator RequestAudioclipAsync(string url, Action<AudioClip> action)
	{
		WWW www = new WWW(url);
		yield return www;

		AudioClip audioClip = null;
		AudioType audiotype = AudioType.WAV;
                
		if(url.LastIndexOf(audioExtension) != -1)
		{
			audiotype = AudioType.OGGVORBIS;
		}
		else if(url.LastIndexOf(".wav") != -1)
		{
			audiotype = AudioType.WAV;
		}

		// Only the ".wav" branch returns early; Ogg URLs reach the compressed-clip branch below,
		// because audioClip is still null.
		if(audiotype == AudioType.WAV)
		{
			audioClip = www.audioClip;

			// wait until the download has completed.
			yield return www.isDone;
			action(audioClip);


			yield break;
				
		}
		else if(audioClip == null || (audioClip.channels == 0 && audioClip.length == 0 && audioClip.loadState == AudioDataLoadState.Unloaded))
		{
			if(url.LastIndexOf(".wav") != -1)
			{
				string fixedURL = url.Replace(".wav", audioExtension);
				LaunchCoroutine(RequestAudioclipAsync(fixedURL, action));
				yield break;
			}

			audiotype = AudioType.OGGVORBIS;

			audioClip = www.GetAudioClipCompressed(false, audiotype);

			// wait until the download has completed.
			yield return www.isDone;
		}

		// wait until the download has completed.
		yield return audioClip.loadState == AudioDataLoadState.Loaded;
		yield return www.isDone;

		if(audioClip.loadState != AudioDataLoadState.Loaded)
		{
			audioClip = null;
		}
		action(audioClip);

		yield break;
	}

	/// <summary>
	/// Mutable record of one queued event: its source data, keys, hashed triggers, mood, voice clip
	/// and path, and speak delay. CreateAudienceEventFrontend fills it, and Cancel may rewrite its
	/// mood trigger and memory ID.
	/// </summary>
	class AudienceEventFrontend
	{
		private AudienceEvent.AudienceEventData data;

		private AudienceEvent.EventKey      eventKey  = AudienceEvent.EventKey.AUDIENCE_IDLE;
		private AudienceEvent.TypeKey       typeKey   = AudienceEvent.TypeKey.FRIENDLY;
		private AudienceEvent.ContextKey    contextKey = AudienceEvent.ContextKey.DEFAULT;

		/// <summary>
		/// Hash of the action trigger; 0 means no action.
		/// </summary>
		private int                     actionTrigger  = -1; 
		/// <summary>
		/// Hash of the mood trigger; -1 means the event leaves the mood unchanged.
		/// </summary>
		private int                     moodStateTrigger = -1; 
		/// <summary>
		/// Value written to the Animator's MemoryID integer when the action trigger fires.
		/// </summary>
		private int                     memoryTriggerID = 0;
		/// <summary>
		/// When true, Play records the mood as applied without firing its trigger.
		/// </summary>
		private bool                    falseMoodstate = false;
		private string                  dialogKey      = string.Empty; 
		private string                  animatorState  = string.Empty; 
		private string                  moodState      = string.Empty; 
		/// <summary>
		/// Empty keys make PlayBackgroundMusic and PlayAmbienceMusic use their default music keys.
		/// </summary>
		private string                  backgroundMusicKey = string.Empty; 
		private string                  ambienceMusicKey = string.Empty;
		/// <summary>
		/// Filled when loading finishes, which may be after the record has been queued.
		/// </summary>
		private AudioClip               audioClip      = null;
		private string                  audioClipRelativePath = string.Empty;
		/// <summary>
		/// Seconds to wait after Speak before the voice starts.
		/// </summary>
		private float                   delayTime      = 0f;
		private bool                    forceToRestart = false;

		public void SetData(AudienceEvent.AudienceEventData data)
		{
			this.data = data;
		}

		public AudienceEvent.AudienceEventData GetAudienceEventData()
		{
			return data;
		}
			

		public void SetEventKey(AudienceEvent.EventKey eventKey)
		{
			this.eventKey = eventKey;
		}

		public AudienceEvent.EventKey GetEventKey()
		{
			return eventKey;
		}

		public void SetTypeKey(AudienceEvent.TypeKey typeKey)
		{
			this.typeKey = typeKey;
		}

		public AudienceEvent.TypeKey GetTypeKey()
		{
			return typeKey;
		}

		public void SetContextKey(AudienceEvent.ContextKey contextKey)
		{
			this.contextKey = contextKey;
		}

		public AudienceEvent.ContextKey GetContextKey()
		{
			return contextKey;
		}

		public void SetActionTrigger(int hashedTrigger)
		{
			this.actionTrigger = hashedTrigger;
		}

		public int GetActionTrigger()
		{
			return actionTrigger;
		}

		public void SetMoodStateTrigger(int hashedTrigger)
		{
			this.moodStateTrigger = hashedTrigger;
		}

		public int GetMoodStateTrigger()
		{
			return moodStateTrigger;
		}

		public void SetMemoryTriggerID(int memoryTriggerID)
		{
			this.memoryTriggerID = memoryTriggerID;
		}

		public int GetMemoryTriggerID()
		{
			return memoryTriggerID;
		}

		public void SetFalseMoodState(bool falseMoodstate)
		{
			this.falseMoodstate = falseMoodstate;
		}

		public bool GetFalseMoodState()
		{
			return falseMoodstate;
		}
        
		public void SetAudioClip(AudioClip audioClip)
		{
			this.audioClip = audioClip;
		}

		public AudioClip GetAudioClip()
		{
			return audioClip;
		}

		public void SetAnimatorState(string animatorState )
		{
			this.animatorState = animatorState;
		}

		public string GetAnimatorState()
		{
			return animatorState;
		}

		public void SetForceToRestart(bool forceToRestart)
		{
			this.forceToRestart = forceToRestart;
		}

		public bool GetForceToRestart()
		{
			return forceToRestart;
		}

		public void SetDialogKey(string dialogKey)
		{
			this.dialogKey = dialogKey;
		}

		public string GetDialogKey()
		{
			return dialogKey;
		}

		public void SetDelayTime(float delayTime)
		{
			this.delayTime = delayTime;
		}

		public float GetDelayTime()
		{
			return delayTime;
		}

		public void SetAudioClipRelativePath(string relativePath)
		{
			audioClipRelativePath = relativePath;
		}

		public string GetAudioClipRelativePath()
		{
			return audioClipRelativePath;
		}

		public void SetMoodState(string moodState)
		{
			this.moodState = moodState;
		}

		public string GetMoodState()
		{
			return moodState;
		}

		public void SetBackgroundMusicKey(string backgroundMusicKey)
		{
			this.backgroundMusicKey = backgroundMusicKey;
		}

		public string GetBackgroundMusicKey()
		{
			return backgroundMusicKey;
		}

		public void SetAmbienceMusicKey(string ambienceMusicKey)
		{
			this.ambienceMusicKey = ambienceMusicKey;
		}

		public string GetAmbienceMusicKey()
		{
			return ambienceMusicKey;
		}
	}
#endregion

	/// <summary>
	/// Exposes the Animator that Init found on this GameObject.
	/// </summary>
	public Animator GetAnimatorController()
	{
		return animatorController;
	}

}
