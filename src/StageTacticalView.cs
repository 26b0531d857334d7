/*
 * Runs the tactical battle screen: a worker thread steps the backend battle simulation in fixed 33
 * ms steps scaled by a smoothed time compression, and after each step copies every tactical
 * object's pose and state, plus pending battle messages, into a 32-entry ring buffer. On the main
 * thread, Update dispatches the messages of the snapshot being left and interpolates between two
 * consecutive snapshots, lerping each registered visual's position and rotation. OnMessage turns
 * backend messages into visuals for ships, obstacles, mines, squadrons and notifications. Launch
 * must run first: it registers the observers, loads the battlefield, allocates the buffer and then
 * starts the thread. End and CleanUp join the thread before tearing visuals down. The two threads
 * share backendTicks, the buffer indices and timeCompression.
 */
using UnityEngine;
using System;
using System.Linq;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using Backend;
using GameCore.Utils;
using Backend.Civilizations;
using Backend.Galaxy;
using Backend.Fleets;
using Backend.Tactical;
using Debug = UnityEngine.Debug;

public partial class StageTacticalView : Stage, IMessageReceiver 
{
	/// <summary>
	/// Size of the snapshot ring buffer. The worker stops writing once 30 samples are pending, so
	/// it never reaches the slot at bufferReadIndex or the one before it, which hold
	/// interpolatingTo and interpolatingFrom.
	/// </summary>
	const int	MAX_SAMPLES = 32;

	public static string Identifier = "TacticalScreen";

	/// <summary>
	/// Passed to the controller's ShowIntro when the loading screen finishes.
	/// </summary>
	public static bool SHOW_INTRO = true;

	public Camera tacticalCamera;
	/// <summary>
	/// Containers indexed by a BattlefieldSide cast to int; squadron visuals, fighters and root
	/// amoebas are parented here, and CleanUp destroys the children of entries 0 and 1.
	/// </summary>
	public GameObject[] sides;

	public TacticalController tacticalController;
	public TacticalOverlay tacticalOverlay;
	public TacticalSettings tacticalSettings;

	public Camera cameraPostFX;

	/// <summary>
	/// Visuals keyed by tactical object ID, filled by ReportObject; every entry is refreshed from
	/// the snapshots each frame.
	/// </summary>
	public Dictionary<int, TacticalObjectVisual> tacticalObjectVisuals;
	public List<TacticalShipVisual> tacticalShipVisuals;
	public Dictionary<int, TacticalSquadronVisual> tacticalSquadronsVisuals;

	public UIStateTactical uiStateTactical;
	public UIStateLoading uiStateLoading;

	public TacticalSelectorVisual currentSelector;

	public Transform objectVisualsNode;
	public Transform obstaclesVisuals;

	public WeaponEffectStep effectOnFTLWarmup;
	public WeaponEffectStep effectOnFTLStart;
	public WeaponEffectStep effectOnFTLEnd;

	public WeaponEffectStep effectOnAfterburner;
	public WeaponEffectStep effectOnMatrixShield;
	public WeaponEffectStep effectOnEnergyAbsorb;

	public AnimationCurve effectStartEndCurve;

	public GameObject background;
	public GameObject asteroidFieldObject;

	private Battlefield battlefield;
	private TacticalFaction faction;
	/// <summary>
	/// Set once a battle-ended action has been sent, so End's non-debug branch sends at most one.
	/// </summary>
	private bool ended;

	private float fixedUpdateTimer = 0f;
	private GameState currentGameState = GameState.None;

	/// <summary>
	/// Unity's fixed step saved at Launch; Update scales it each frame and CleanUp restores it.
	/// </summary>
	private float fixedDeltaTime;

	public string[] scenariosDebug;
	public int currentScenarioDebug = 2;
	public bool debugAI;

	public Thread	thread;
	public bool		threadActive;
	/// <summary>
	/// Smoothed copy of the selected compression, written by the worker thread and read by Update;
	/// below 0.01 it counts as paused.
	/// </summary>
	float			timeCompression;

	/// <summary>
	/// One simulation snapshot: its timestamp in stopwatch seconds, the pose and state of each
	/// object keyed by ID, and the messages raised during that step.
	/// </summary>
	class BackendTick {
		public float time;
		public Dictionary<int, TacticalObjectVisual.TickTacticalObject> data = new Dictionary<int, TacticalObjectVisual.TickTacticalObject>();
		public List<Message> messages = new List<Message>();
	}

	/// <summary>
	/// Steps pushed since the main thread last ran InterpolateObjects, which resets it to zero;
	/// above 8 the worker stops advancing the simulation.
	/// </summary>
	volatile int		backendTicks;
	BackendTick[]		ticksBuffer = new BackendTick[MAX_SAMPLES];

	int					bufferReadIndex;	// point to samples that can be consumed
	/// <summary>
	/// Interpolation only moves forward while more than this many samples are pending, which keeps
	/// a cushion of snapshots.
	/// </summary>
	public int			SamplesLimit;
	int					bufferWriteIndex;	// point to previous write, the next write request must increment this and assing
	/// <summary>
	/// Target backlog: more pending samples than this make playback faster, fewer make it slower.
	/// </summary>
	public int			SamplesNeeded = 3;

	/// <summary>
	/// SampleCatchUp is the speed gain per sample of backlog above SamplesNeeded; SampleFlatSlow is
	/// a constant slowdown subtracted from the rate.
	/// </summary>
	public float		SampleCatchUp = 0.1f;
	public float		SampleFlatSlow = 0.01f;

	/// <summary>
	/// Running counts of messages taken from the battlefield and dispatched; they are only ever
	/// added to.
	/// </summary>
	int					totalMessages;
	int					processedMessages;

	/// <summary>
	/// Pending samples between read and write positions, wrapping around the ring. Example: write
	/// 2, read 30 gives (2 + 32 - 30) % 32 = 4.
	/// </summary>
	int					SamplesAvailable
			{ get { return (bufferWriteIndex + MAX_SAMPLES - bufferReadIndex) % MAX_SAMPLES; } }

	float				interpolationTime;
	/// <summary>
	/// Seconds between the two snapshots being blended; it is 0 right after Launch, when both point
	/// to slot 0.
	/// </summary>
	float				InterpolationDuration
			{ get { return interpolatingTo.time - interpolatingFrom.time; } }

	BackendTick			interpolatingFrom;
	BackendTick			interpolatingTo;

	/// <summary>
	/// firstMessageRound keeps Update reading battlefield messages directly until a first non-empty
	/// batch appears; firstPosRound snaps visuals to their backend poses once positions are set.
	/// </summary>
	bool firstMessageRound = true;
	bool firstPosRound = true;

	/// <summary>
	/// Number of Update calls skipped after InitCore before any battlefield work runs.
	/// </summary>
	int waitUpdates = 3;

	public enum GameState
	{
		None,
		Loading,
		Intro,
		Game
    }

    public Battlefield Battlefield
    {
        get { return battlefield; }
    }

    public TacticalFaction Faction
    {
        get { return faction; }
    }

    public GameState State
    {
        get
        {
            return currentGameState;
        }

        // The UI is notified on every assignment, so uiStateTactical must already exist when State
        // is set.
        set
        {
            currentGameState = value;

            uiStateTactical.SWFTacticalCombat.UpdateGameState();
        }
    }

	public float TimeEllapsed {
		get;set;
	}

	/// <summary>
	/// Order matters: observers and battlefield come from InitCore, the UI from InitUX, and the
	/// buffer and indices are reset before the worker thread starts writing into them.
	/// </summary>
	public void Launch()
	{
		UnityEngine.Debug.Log("LAUNCH TACTICAL BATTLEFIELD");

        AudioManager.Ref.Play("TACTICAL_AMBIENCE_1");

        InitCore();

		InitUX();

        GameInput.Get().DisableMouseWheel(false);

        this.fixedDeltaTime = UnityEngine.Time.fixedDeltaTime;

		TimeEllapsed = 0;
		// Fresh entries each launch, so no snapshot from an earlier battle survives.
		for(int x = 0; x < MAX_SAMPLES; ++x)
			ticksBuffer[x] = new BackendTick ();
		interpolatingFrom = ticksBuffer[0];
		interpolatingTo	  = ticksBuffer[0];

		firstMessageRound = true;
		firstPosRound = true;

		timeCompression = 0;
		backendTicks = 0;
		bufferReadIndex = bufferWriteIndex = 0;
		interpolationTime = 0;

		threadActive = true;
		thread = new Thread(RunTicks);
		thread.Priority = System.Threading.ThreadPriority.AboveNormal;
		thread.Start();

		UnityEngine.Debug.Log("TOTAL LAUNCH OBJECTS: " + Backend.Core.Client.GetUniverse().objectIDIndex + " vs " + Backend.Core.Server.GetUniverse().objectIDIndex);

	}
    /// <summary>
    /// Enables the tactical input map; End disables it again.
    /// </summary>
    public override void OnStageEnabled()
    {
        GameInput.Get().SetMapStatesById(true, "TACTICAL_ACTIONS");
    }

	public float GetCurrentTimeCompression()
	{
		return tacticalController.timeCompressionValues[tacticalController.currentTimeCompressionIndex];
	}

	/// <summary>
	/// Worker loop. Each pass accumulates elapsed game time times timeCompression, then runs one
	/// backend step and pushes a snapshot for every whole 33 ms in the accumulator.
	/// </summary>
	public void RunTicks()
	{
		Stopwatch	sw = new Stopwatch();
		sw.Start();

		float lastThreadTime = 0;
		float threadTimer = 0;

		const float	kTargetFrameTime = 33;
		float targetFrameTime = kTargetFrameTime * 0.001f;

		for(;threadActive;)
		{
			// Time since the last pass, clamped to 0..0.1 s so a stall cannot produce a large
			// burst.
			float currentThreadTime = UnityEngine.Mathf.Clamp( GameTime.time - lastThreadTime, 0, 0.1f );
			lastThreadTime = GameTime.time;

			// compressed Time can change while iterating
			timeCompression += (GetCurrentTimeCompression() - timeCompression) * currentThreadTime * 10;

			// Am I too beffind?
			bool	tooBeffind = backendTicks > (8);

			// and if it's paused, do not even calculate steps
			tooBeffind |= timeCompression < 0.01f;

			// While too far ahead or paused, no time is accumulated and the stopwatch is stopped,
			// so snapshot timestamps only count running time.
			if( !tooBeffind )
			{
				threadTimer += currentThreadTime * timeCompression;
				if( !sw.IsRunning )
					sw.Start();
			}
			else 
				if( sw.IsRunning )
					sw.Stop();
			
			// Caps the backlog at five steps (0.165 s) so a long pause cannot trigger a long burst
			// of catch-up ticks.
			threadTimer = UnityEngine.Mathf.Min(threadTimer, targetFrameTime * 5);
			bool boSleep = true;
			for(;threadTimer >= targetFrameTime;)
			{
				// Stops producing when 30 samples are pending, leaving the two slots under
				// interpolation untouched.
				if( SamplesAvailable >= ((MAX_SAMPLES-2)) )
					break;

                // absolutely needed, it's smp :p
                boSleep = false;

				threadTimer -=targetFrameTime;
                double dTSW = sw.Elapsed.TotalSeconds;
				// Timestamp backdated by the time still owed. Example: stopwatch at 1.000 s with
				// 0.017 s left in the accumulator gives 0.983.
				float tm = (float)dTSW - threadTimer;

                // A failing step is logged and swallowed, and its snapshot is still pushed, so the
                // loop keeps running.
                try
                {
                    Backend.Tactical.TacticalRealtime.TickBattles(null);
                }
                catch (Exception exp)
                {
                    Debug.LogError(exp);
                    Debug.LogError(exp.StackTrace);
                }
                PushBackendTick(tm);
			}
			// Sleeps only when this pass ran no step, so catch-up passes run back to back.
			if(boSleep)
				Thread.Sleep(1);
		}
	}

	public override void End()
	{
		End (false);
        GameInput.Get().SetMapStatesById(false, "TACTICAL_ACTIONS");
    }

	/// <summary>
	/// Debug battles pop the UI state and report the battle ended at once. Otherwise an escape
	/// during an unfinished battle asks the backend to finish it simulated, and every other case
	/// reports it ended. Teardown then runs in every case.
	/// </summary>
	public void End(bool byEscape)
	{
		UnityEngine.Debug.Log("A - TOTAL ENDED OBJECTS: " + Backend.Core.Client.GetUniverse().objectIDIndex + " vs " + Backend.Core.Server.GetUniverse().objectIDIndex);

		UnityEngine.Debug.Log("ENDED TACTICAL BATTLEFIELD!");

		// Setting ended here skips the branch below for debug battles.
		if(battlefield.isDebugBattle)
		{
			UIManager.Get().PopState("Tactical",true);

			Backend.Core.Client.Send(new ActionTacticalBattleEnded(Backend.Core.Client.GetLocalCivilizationID()));

			ended = true;
		}

		if(!ended)
		{
			if(byEscape)
			{
				if(!battlefield.HasBattleEnded())
				{
					Backend.Core.Client.Send(new ActionTacticalEndSimulated());

					ended = true;
				}
				else
				{
					Backend.Core.Client.Send(new ActionTacticalBattleEnded(Backend.Core.Client.GetLocalCivilizationID()));
				}
			}
			else
			{
				Backend.Core.Client.Send(new ActionTacticalBattleEnded(Backend.Core.Client.GetLocalCivilizationID()));
			}

			ended = true;
		}

		// Runs before the stage pops and the close message goes out, so the worker thread has
		// stopped before anything else reacts.
		CleanUp();

        AudioManager.Ref.Play("MUSIC_AMBIENT");

        GameStage.Ref.PopStage();

		Backend.Core.Client.Get().OnMessage(new MessageOnScreenClosed(Identifier));
		GameInput.Get().DisableMouseWheel(true);

        UIManager.Get().PopState("Tactical",true);

		UnityEngine.Debug.Log("B - TOTAL ENDED OBJECTS: " + Backend.Core.Client.GetUniverse().objectIDIndex + " vs " + Backend.Core.Server.GetUniverse().objectIDIndex);
	}

	void Awake()
	{
		tacticalController = GetComponent<TacticalController>();
		tacticalOverlay = GetComponent<TacticalOverlay>();
	}

	/// <summary>
	/// The worker thread is stopped and joined before the backend is told the battle ended.
	/// </summary>
	public void OnApplicationQuit()
	{
		threadActive = false;
		thread.Join();
		Backend.Core.Client.Send(new ActionTacticalBattleEnded(Backend.Core.Client.GetLocalCivilizationID()));
	}

	/// <summary>
	/// Plays "TSND_" plus key if the link table has it, else "TSND_" plus fallbackKey when one is
	/// given; otherwise nothing plays. The overload below does the same at a world position.
	/// </summary>
	public void PlaySound(TacticalObjectVisual obj, string key, string fallbackKey = null) {

		if( LinkTable.Get().HasLink("TSND_"+key) )
			AudioManager.Ref.Play("TSND_" + key, obj);
		else if(!string.IsNullOrEmpty(fallbackKey)) 
			AudioManager.Ref.Play("TSND_" + fallbackKey, obj);
	}
	public void PlaySound(Vector3 pos, string key, string fallbackKey = null) {

		if( LinkTable.Get().HasLink("TSND_"+key) )
			AudioManager.Ref.Play("TSND_" + key, pos);
		else if(!string.IsNullOrEmpty(fallbackKey)) 
			AudioManager.Ref.Play("TSND_" + fallbackKey, pos);
	}

	// Here are the backend tactical commands
	void InitCore()
	{
		// *CLIENT SIDE
		Backend.Core.Client.Get().RegisterMessageObserver<MessageTacticalObjectCreated>(this);
		// Each observer registered here is unregistered in CleanUp; the list must stay in step
		// with that one.
		Backend.Core.Client.Get().RegisterMessageObserver<MessageTacticalObjectDestroyed>(this);
		Backend.Core.Client.Get().RegisterMessageObserver<MessageTacticalBattlefieldInited>(this);
		Backend.Core.Client.Get().RegisterMessageObserver<MessageTacticalSquadronDestroyed>(this);
		Backend.Core.Client.Get().RegisterMessageObserver<MessageTacticalSquadronAction>(this);
		Backend.Core.Client.Get().RegisterMessageObserver<MessageTacticalSimulationStarted>(this);
		Backend.Core.Client.Get().RegisterMessageObserver<MessageTacticalBattleEnded>(this);
		Backend.Core.Client.Get().RegisterMessageObserver<MessageTacticalSpecialModule>(this);
		Backend.Core.Client.Get().RegisterMessageObserver<MessageTacticalNotification>(this);

		// *SERVER SIDE
        
		battlefield = Backend.Core.Server.GetUniverse().battlefield;

		tacticalObjectVisuals = new Dictionary<int, TacticalObjectVisual>();
		tacticalSquadronsVisuals = new Dictionary<int, TacticalSquadronVisual>();
		tacticalShipVisuals = new List<TacticalShipVisual>();

		obstaclesVisuals = new GameObject("Obstacles Visuals").transform;
		obstaclesVisuals.parent = transform;

		// Needs battlefield set on the line above, since GetPlayerSide reads its factions.
		faction = Battlefield.factions[(int)GetPlayerSide()];

		ended = false;

		// Bloom stays off during deployment and is switched on in OnDeployEnded.
		tacticalCamera.GetComponent<Bloom>().enabled = false;
		tacticalController.cinematicCamera.OnCameraState(false);

		SetScenario(battlefield.battleNode);
		// Restarts the Update delay for this battle.
		waitUpdates = 3;

    }

    public void SetScenario(NavigationNode node)
    {
        SetScenario(node.GetStar().starType.key);
    }
    /// <summary>
    /// Replaces the background with the prefab for the star key, then, for planet nodes, adds an
    /// asteroid field or a rebuilt planet under it.
    /// </summary>
    public void SetScenario(string starKey)
    { 
		if (background != null)
		{
			GameObject.Destroy(background.gameObject);
		}

        // Warpgates always use the far blue scenario, Antaran portal stars at planets use their
        // own scenario, and any key containing the real black hole key uses the plain black hole
        // one.
        if (battlefield.battleNode is Warpgate)
        {
            starKey = "star_far_blue";
        }
        else if ((starKey.Contains(AntaranCivilization.ANTARAN_PORTAL_STAR_TYPE_KEY)) && (battlefield.battleNode is Planet))
        {
            starKey = AntaranCivilization.STAGE_TACTICAL_VIEW_ANTARAN_PORTAL_FAR;
        }
        else if (starKey.Contains("star_real_black_hole"))
        {
            starKey = "star_black_hole";
        }

		background = GameObject.Instantiate(AssetManager.Get().Resource<GameObject>("ContentPrefabs/Tactical/Scenario/TacticalScenario_" + starKey + ".prefab"));
		background.transform.parent = transform;

        var battleNode = battlefield.battleNode as Planet;

        // Asteroid and relic biomes get the asteroid field object instead of a planet.
        if ((battleNode != null) && ((battleNode.Biome.key == "biome_asteroid_field") || (battleNode.Biome.key == "biome_relics")))
        {
            GameObject instance = GameObject.Instantiate(asteroidFieldObject);
            instance.transform.parent = background.transform;
        }
        else if (battleNode != null)
        {
            StageGalaxyView view = GameStage.Ref.GetStage<StageGalaxyView>();
            // Without a galaxy view there is no planet factory, so the background is kept with no
            // planet.
            if (view == null)
            {
                return;
            }
            background.transform.GetChild(0).gameObject.SetActive(true);
            
            // add biome
            PlanetInfo planetInfo = view.planetFactory.BuildPlanet(battleNode, background.transform.GetChild(0).transform);

            planetInfo.hasBeenVisited = true;

            planetInfo.ChangeBiome(battleNode.biome);
            planetInfo.biomeController.RevealSurface(false);
            planetInfo.biomeController.fadeController.ForceSurfaceRevealed();

            // TEMP FIX for lights
            planetInfo.SetMaterial(true);

            Planet planet = planetInfo.planetObj.obj;
            if (planet != null && planet.HasColony())
            {
                if (planetInfo.baseRenderer.material.HasProperty("_Emission"))
                {
                    if (planetInfo.baseRenderer.material.GetTexture("_Emission") == null)
                    {
                        // add default mask only if it does not have one already
                        Texture2D mask = AssetManager.Get().Resource<Texture2D>(planet.Colony.GetOwner().race.cityLight, true);
                        planetInfo.baseRenderer.material.SetTexture("_Emission", mask);
                    }
                }
                // Night lights scale with how full the colony is. Example: 50% of max population
                // sets _LightAmount to max(2, 1.5) = 2 and _LightAmount2 to max(1, 0.7) = 1; a
                // full colony gives 1.5 and 0.7, an empty one 4 and 2.
                float maxPop = planet.EstimateMaxPopulation(planet.Colony.Owner);
                float percentage = Mathf.Clamp01(planet.Colony.Population / maxPop);
                planetInfo.baseRenderer.material.SetFloat("_LightAmount", Mathf.Max((4 * (1 - percentage)), 1.5f));
                planetInfo.baseRenderer.material.SetFloat("_LightAmount2", Mathf.Max((2 * (1 - percentage)), 0.7f));
            }
            
            // disable all elements of planet but biome
            Transform a = planetInfo.gameObject.transform;
            a.ChangeLayersRecursively("TransparentFX");
            a.localPosition = Vector3.zero;
            a.localScale = Vector3.one;
            // Components are collected before the children are deactivated, because
            // GetComponentsInChildren without includeInactive leaves out inactive objects.
            MonoBehaviour[] cmps = planetInfo.gameObject.GetComponentsInChildren<MonoBehaviour>();
            foreach (Transform child in a)
            {
                child.gameObject.SetActive(false);
            }
            for (int i = 0; i < cmps.Length; i++)
            {
                // Exact type matches, so subclasses of these components fall to the else branch.
                // AutoRotate is kept running at a slow spin.
                if (cmps[i].GetType() == typeof(AutoRotate))
                {
                    (cmps[i] as AutoRotate).rotationSpeed.y = 0.2f;
                    cmps[i].enabled = true;
                }
                else
                {
                    // The PlanetLights level3 texture is copied into _LMask before that component
                    // is disabled with the rest.
                    if (cmps[i].GetType() == typeof(PlanetLights))
                    {
                        if (planetInfo.baseRenderer.material.HasProperty("_LMask"))
                        {
                            planetInfo.baseRenderer.material.SetTexture("_LMask", (cmps[i] as PlanetLights).level3);
                        }
                    }
                    // The biome object is reactivated at unit scale with its light set hidden; the
                    // BiomeController component itself is still disabled below.
                    if ((cmps[i].GetType() == typeof(BiomeController)))
                    {
                        cmps[i].gameObject.transform.localScale = Vector3.one;
                        cmps[i].gameObject.SetActive(true);
                        LightSet lightset = cmps[i].GetComponentInChildren<LightSet>();
                        if (lightset != null)
                        {
                            lightset.gameObject.SetActive(false);
                        }
                    }
                    cmps[i].enabled = false;
                }
            }
        }
    }

	/// <summary>
	/// Pushes a base "Tactical" state, clears it, then stacks the combat UI and a four-step loading
	/// screen at step 1. State is set last, since its setter needs uiStateTactical.
	/// </summary>
	void InitUX()
	{
		tacticalCamera.gameObject.SetActive(true);

		UIManager.Get().PushState(new UIState("Tactical"));
		UIManager.Get().GetCurrentState().Clear();
        uiStateTactical = UIManager.Get().PushState<UIStateTactical>(new object[]{this});
		uiStateLoading = UIManager.Get().PushState<UIStateLoading>(new object[]{4});
		uiStateLoading.OnBeginLoading();
		uiStateLoading.SetProgress(1);

        State = GameState.Loading;
    }

	/// <summary>
	/// Stops and joins the worker first so no snapshot is written while visuals are destroyed, then
	/// removes visuals, cursor and selector, unregisters the observers and restores Unity's time
	/// settings.
	/// </summary>
	void CleanUp()
	{
		threadActive = false;
		thread.Join();

		tacticalController.ClearSelectedShips();

		foreach( Transform child in sides[0].transform)
		{
			GameObject.Destroy(child.gameObject);
		}

		foreach( Transform child in sides[1].transform)
		{
			GameObject.Destroy(child.gameObject);
		}

		GameObject.Destroy(obstaclesVisuals.gameObject);
		if (tacticalObjectVisuals != null) tacticalObjectVisuals.Clear();
		WeaponEffectsManager.Get().Clear();
		
		GameObject.Destroy(background.gameObject);

		CursorManager.Instance.PopAllCursors();
		CursorManager.Instance.PushCursor(CursorManager.VelnotoCursors.NORMAL);

		DestroySelector();

		State = GameState.None;

		Backend.Core.Client.Get().UnregisterMessageObserver<MessageTacticalObjectCreated>(this);
		Backend.Core.Client.Get().UnregisterMessageObserver<MessageTacticalObjectDestroyed>(this);
		Backend.Core.Client.Get().UnregisterMessageObserver<MessageTacticalBattlefieldInited>(this);
		Backend.Core.Client.Get().UnregisterMessageObserver<MessageTacticalSquadronDestroyed>(this);
		Backend.Core.Client.Get().UnregisterMessageObserver<MessageTacticalSquadronAction>(this);
		Backend.Core.Client.Get().UnregisterMessageObserver<MessageTacticalSimulationStarted>(this);
		Backend.Core.Client.Get().UnregisterMessageObserver<MessageTacticalBattleEnded>(this);
		Backend.Core.Client.Get().UnregisterMessageObserver<MessageTacticalSpecialModule>(this);
		Backend.Core.Client.Get().UnregisterMessageObserver<MessageTacticalNotification>(this);

		UnityEngine.Time.timeScale = 1f;
		UnityEngine.Time.fixedDeltaTime = fixedDeltaTime;
	}

	/// <summary>
	/// Blend fraction between the two snapshots, clamped to 0..1. A zero duration yields 1.
	/// Example: 0.011 s into a 0.033 s gap gives about 0.33.
	/// </summary>
	public float GetInterp() {

		if(InterpolationDuration == 0f)
			return 1f;

		return UnityEngine.Mathf.Clamp(interpolationTime/InterpolationDuration, 0f, 1f);
	}

	/// <summary>
	/// Runs on the worker thread. It fills the slot after bufferWriteIndex and publishes the new
	/// index only at the end, so the main thread never counts a half-written sample.
	/// </summary>
	public void	PushBackendTick( float tickTimeStamp ) 
	{
		++backendTicks;

		int nextWriteIndex = (bufferWriteIndex + 1) % MAX_SAMPLES;
		BackendTick tick = ticksBuffer[nextWriteIndex];

		tick.time 		= tickTimeStamp;
		// Replaces the slot's message list, which InterpolateObjects may have set to null.
		tick.messages 	= Battlefield.GetMessages();
		totalMessages += tick.messages.Count;

		// The data dictionary is reused across laps of the ring, so it is cleared before
		// refilling.
		tick.data.Clear();
		var to = battlefield.tacticalObjects;
		int toCount = to.Count;
		for(int x0 = 0; x0  < toCount; ++x0)
		{
			TacticalObject o = to[x0];
			TacticalObjectVisual.TickTacticalObject elem;

			elem = new TacticalObjectVisual.TickTacticalObject ();

			if( o is TacticalProjectile )
			{
				elem.state = (int)(o as TacticalProjectile).State;

				if(o.GetType() == typeof(TacticalBeam))
				{
					TacticalBeam beam = (TacticalBeam)o;
					elem.beamOrigin = Utils.Vec3ToVector3(beam.origin);
					elem.beamEnd = Utils.Vec3ToVector3(beam.end);
					// The beam's FX flag is copied and then reset, so each FX request goes into
					// only one snapshot.
					elem.showFX = beam.showFX;
					beam.showFX = false;
				}
			}
			else
			{
				elem.state = (int)o.state;
			}

			elem.position = Utils.Vec3ToVector3(o.position);
			// Backend yaw turns around Y and pitch around Z, both negated and converted from
			// radians to degrees.
			elem.rotation = UnityEngine.Quaternion.Euler( 0, -o.rotation.yaw * Mathf.Rad2Deg, -o.rotation.pitch * Mathf.Rad2Deg);

			tick.data[o.ID] = elem;
		}

		bufferWriteIndex = nextWriteIndex;
	}

	/// <summary>
	/// Objects missing from the from-snapshot are left as they are; objects missing from the
	/// to-snapshot hold the from pose. States and the beam FX flag come from the from-snapshot
	/// only; positions, rotations and beam ends are blended.
	/// </summary>
	public void	RefreshObject(TacticalObjectVisual obj, float interp)
	{
		TacticalObjectVisual.TickTacticalObject tickFrom, tickTo;
		if(!interpolatingFrom.data.TryGetValue(obj.TacticalObject.ID, out tickFrom) )
			return;

		if(!interpolatingTo.data.TryGetValue(obj.TacticalObject.ID, out tickTo) )
			tickTo = tickFrom;

		obj.interpolatedPosition = UnityEngine.Vector3.Lerp(tickFrom.position, tickTo.position, interp);
		obj.interpolatedRotation = UnityEngine.Quaternion.Lerp(tickFrom.rotation, tickTo.rotation, interp);

		if(obj is TacticalProjectileVisual)
		{
			(obj as TacticalProjectileVisual).backendState = (TacticalProjectile.ProjectileState)tickFrom.state;

			if(obj.GetType() == typeof(TacticalBeamVisual))
			{
				TacticalBeamVisual beam = (obj as TacticalBeamVisual);
				beam.backendShowFX = tickFrom.showFX;
				beam.backendOrig = UnityEngine.Vector3.Lerp(tickFrom.beamOrigin, tickTo.beamOrigin, interp);
				beam.backendEnd = UnityEngine.Vector3.Lerp(tickFrom.beamEnd,  tickTo.beamEnd, interp);
			}

		}
		else
		{
			obj.backendState = (TacticalObject.State)tickFrom.state;
		}

	}

	/// <summary>
	/// Runs on the main thread each frame. It resets backendTicks, advances interpolationTime by a
	/// rate set by the backlog, steps to later snapshot pairs while the time passes the gap and
	/// samples remain, then refreshes every visual.
	/// </summary>
	void InterpolateObjects()
	{
		backendTicks = 0;

		if(SamplesAvailable > SamplesLimit)
		{
			float step = UnityEngine.Mathf.Clamp(GameTime.deltaTime, 0f, 0.1f);
			// Rate = 1 + SampleCatchUp × (available − SamplesNeeded) − SampleFlatSlow. With the
			// defaults and 5 pending samples it is 1.19; with 3 it is 0.99; with 1 it is 0.79.
			step *= 1f + SampleCatchUp*(SamplesAvailable-SamplesNeeded) - SampleFlatSlow;
			interpolationTime += step;

			// One frame may step past several snapshots.
			while(interpolationTime >= InterpolationDuration && SamplesAvailable > SamplesLimit)
			{
				interpolationTime -= InterpolationDuration;

				// Assign messages from interpolatingFrom to interpolatingTo in case that there is another tick after this one
				if(interpolatingFrom.messages.Count > 0)
				{
					List<Message> msgs = interpolatingFrom.messages; 
					if (interpolatingTo.messages != null)
						msgs.AddRange(interpolatingTo.messages);
					interpolatingTo.messages = msgs;
					// A null list marks the slot as drained; PullMessages checks for it.
					interpolatingFrom.messages = null;
				}

				interpolatingFrom = interpolatingTo;

				bufferReadIndex = (bufferReadIndex + 1) % MAX_SAMPLES;
				interpolatingTo = ticksBuffer[bufferReadIndex];
			}
		}

		float interp = GetInterp();

		foreach(var rec in tacticalObjectVisuals.Values)
		{
			// tik received!
			RefreshObject(rec, interp);
		}
	}

	/// <summary>
	/// Per frame: handle startup messages and positions, update time scale and fixed step, dispatch
	/// the current snapshot's messages, then interpolate. PullMessages runs before
	/// InterpolateObjects, so messages are those of the from-snapshot as it stood at frame start.
	/// </summary>
	public override void Update()
	{
		// HOTFIX: Due to Unity Initialization order fiasco, we need to delay the start of the battlefield update loop, as the battlefield may be initialized too late. Treat this as a race condition.
		if (waitUpdates-- > 0) return;

		// Until snapshots deliver messages, battlefield messages are read straight from the
		// battlefield; the first non-empty batch ends this phase.
		if(firstMessageRound)
		{
			List<Message> msgs = battlefield.GetMessages();
			if( msgs.Count > 0 )
			{
				firstMessageRound = false;

				for(int x00 = 0;x00 < msgs.Count;++x00)
					Backend.Core.Client.Get().DispatchMessage(msgs[x00]);
			}
		}

		// While paused the worker pushes no snapshots, so once the buffer is drained messages are
		// read directly, keeping buffered ones first.
		if(timeCompression < 0.01f)
		{
			if(SamplesAvailable == 0)
			{
				List<Message> msgs = Battlefield.GetMessages();
				for(int x0 = 0;x0 < msgs.Count;++x0)
					Backend.Core.Client.Get().DispatchMessage(msgs[x0]);
			}
		}

		// Once the first object has a non-zero position, every visual is snapped once to its
		// backend pose without blending.
		if(firstPosRound && battlefield.tacticalObjects[0].position != GameCore.Utils.Vec3.zero)
		{
			firstPosRound = false;

			for(int x00 = 0;x00 < battlefield.tacticalObjects.Count;++x00)
			{ 
				TacticalObject		tacticalObject = battlefield.tacticalObjects[x00];
				TacticalObjectVisual vis;
				if(tacticalObjectVisuals.TryGetValue(tacticalObject.ID, out vis))
				{
					vis.interpolatedPosition = Utils.Vec3ToVector3(tacticalObject.position);
					vis.interpolatedRotation = UnityEngine.Quaternion.Euler( 0, -tacticalObject.rotation.yaw * Mathf.Rad2Deg, -tacticalObject.rotation.pitch * Mathf.Rad2Deg);
					vis.UpdateTransform();
				}
			}
		}

		if(State == GameState.Game)
			TimeEllapsed += UnityEngine.Time.deltaTime;

		// The fixed step follows the time scale set last frame, so physics steps per real second
		// stay about the same, and it is never below 75% of the smoothed frame time. Example: 0.02
		// s base at scale 4 gives 0.08 s.
		UnityEngine.Time.fixedDeltaTime = UnityEngine.Mathf.Max(fixedDeltaTime * UnityEngine.Time.timeScale, UnityEngine.Time.smoothDeltaTime*0.75f);
		
		if(UnityEngine.Input.GetKeyDown(KeyCode.F12))
		{
			debugAI = !debugAI;
		}
		
		if(currentGameState == GameState.Game)
		{
			// Only during Game does Unity's time scale follow the compression, limited to 0..100;
			// other states run at normal speed.
			UnityEngine.Time.timeScale = UnityEngine.Mathf.Clamp(timeCompression,0,100f);
		}else{
			UnityEngine.Time.timeScale = 1f;
		}
		
		PullMessages ();
		InterpolateObjects ();
	}

	/// <summary>
	/// Dispatches the messages of interpolatingFrom and clears its list so the same messages are
	/// not dispatched twice.
	/// </summary>
	public void PullMessages() {

		BackendTick tick = interpolatingFrom;
		if(tick.messages == null )
			return;

		processedMessages += tick.messages.Count;
		for (int x = 0; x < tick.messages.Count; x++) {
			Backend.Core.Client.Get().DispatchMessage(tick.messages [x]);
		}

		tick.messages.Clear ();
	}

	/// <summary>
	/// Routes each backend message type to the visuals. Creation, destruction, squadron changes,
	/// special modules and notifications update the scene; simulation start closes the screen.
	/// </summary>
	public override void OnMessage(Message message)
	{
		if(message.IsType<MessageTacticalObjectCreated>())
		{
			MessageTacticalObjectCreated realMessage = message as MessageTacticalObjectCreated;

            TacticalObject o = realMessage.Obj;

			// Create methods return the visual, but it is not stored here.
			if(o is TacticalShip) {
				CreateShip(o as TacticalShip);
			}

			else if(o is TacticalObstacle) {
				CreateObstacle(o as TacticalObstacle);
			}

			else if(o is TacticalNebulae) {
				CreateNebulae(o as TacticalNebulae);
			}

			else if(o is TacticalMine) {
				CreateMine(o as TacticalMine);
			}
			else if( o is TacticalProjectile )
			{
				// Projectiles are handed to the weapon effects manager.
				WeaponEffectsManager.Get().CreateProjectile(o as TacticalProjectile);
			}
		}
		if(message.IsType<MessageTacticalObjectDestroyed>())
		{
			MessageTacticalObjectDestroyed realMessage = message as MessageTacticalObjectDestroyed;
			
			var	destroyedObject = realMessage.Obj;

			// Fighters pass their docking flag, obstacles and mines pass false. Among ships, only
			// a root amoeba or a retreated ship has any visual step here.
			if(destroyedObject is TacticalFighter)
			{
				TacticalObjectVisual visual;

				if( tacticalObjectVisuals.TryGetValue(destroyedObject.ID, out visual))
					visual.OnDestroyed((destroyedObject as TacticalFighter).docking);
			}
			else if(destroyedObject is TacticalObstacle
				 || destroyedObject is TacticalMine
				 ) {
				TacticalObjectVisual visual;
				
				if( tacticalObjectVisuals.TryGetValue(destroyedObject.ID, out visual))
					visual.OnDestroyed(false);
			} else if (destroyedObject is TacticalShip) {
				// A root amoeba's visual fades out at once: destroy time 0 and a short alpha time
				// before the retreat end.
				if(destroyedObject is TacticalAmoeba && (destroyedObject as TacticalAmoeba).isRoot)
				{
					TacticalObjectVisual visual;
					
					if( tacticalObjectVisuals.TryGetValue(destroyedObject.ID, out visual))
					{
						((visual as TacticalShipVisual)).destroyTime = 0f;
						((visual as TacticalShipVisual)).destroyAlphaTime = 0.01f;
						
						(visual as TacticalShipVisual).OnEndRetreat();
					}
				} else if (destroyedObject.HasState(TacticalObject.State.Retreated)) {
					TacticalObjectVisual visual;

					if( tacticalObjectVisuals.TryGetValue(destroyedObject.ID, out visual))
					{
						(visual as TacticalShipVisual).OnEndRetreat();
					}
				}
			}
		} else if(message.IsType<MessageTacticalBattlefieldInited>()) {
			tacticalOverlay.Init();
			tacticalController.tacticalCamera.Init();

			// Builds squadron visuals from only the first force of each faction; ships with no
			// registered visual are logged and skipped. Deployment then ends at once.
			for(int x = 0; x < Battlefield.factions.Length; ++x) {
				var squadrons = Battlefield.factions[x].forces[0].squads;
				for(int i = 0; i < squadrons.Count; ++i) {
					var squad = CreateSquadronVisual(squadrons[i]);

					for(int j = 0; j < squadrons[i].ships.Count; ++j) {
						TacticalObjectVisual tov = null;
						if( tacticalObjectVisuals.TryGetValue(squadrons[i].ships[j].ID, out tov) == false )
						{
							Debug.LogError("ERROR: " + squadrons[i].ships[j].baseShip + " has no ::TacticalObjectVisual reference on dictionary");
							continue;
						}
						TacticalShipVisual tsv = tov as TacticalShipVisual;
						squad.AddShip(tsv.TacticalObject.ID);
					}
				}
			}

			WeaponEffectsManager.Get().CreateEffectPool(battlefield);
			OnDeployEnded();
		} else if(message.IsType<MessageTacticalSquadronDestroyed>()) {
			var m = message as MessageTacticalSquadronDestroyed;

			tacticalController.OnSquadronDestroyed(m.Obj.ID);
			
			if (tacticalSquadronsVisuals.ContainsKey(m.Obj.ID))
			{
				tacticalSquadronsVisuals [m.Obj.ID] = null;
				tacticalSquadronsVisuals.Remove (m.Obj.ID);
			}

		} else if(message.IsType<MessageTacticalSquadronAction>()) {
			var m = message as MessageTacticalSquadronAction;

			// Merge two squadrons
			if(m.actionType == MessageTacticalSquadronAction.ActionType.Join) {
				TacticalSquadronVisual newSV, oldSV;
				if(!tacticalSquadronsVisuals.TryGetValue(m.newID, out newSV))
					newSV = null;
				if(!tacticalSquadronsVisuals.TryGetValue(m.oldID, out oldSV))
					oldSV = null;

				if(newSV != null && oldSV != null) {
					for(int x = oldSV.shipVisuals.Count; (--x >= 0); ) {
						var shipVis = oldSV.shipVisuals[x];
						oldSV.RemoveShip(shipVis.TacticalObject.ID);
						newSV.AddShip(shipVis.TacticalObject.ID);
					}
				}
			}

			// Split a squadron
			else if(m.actionType == MessageTacticalSquadronAction.ActionType.Split) {
				var newSquad = Battlefield.GetObject<TacticalSquadron>(m.newID);

				TacticalSquadronVisual oldSV;
				if(!tacticalSquadronsVisuals.TryGetValue(m.oldID, out oldSV))
					oldSV = null;

				if(newSquad != null && oldSV != null) {
					var newSquadVis = CreateSquadronVisual(newSquad);

					for(int x = 0; x < newSquad.ships.Count; ++x) {
						TacticalObjectVisual tov;
						if(!tacticalObjectVisuals.TryGetValue(newSquad.ships[x].ID, out tov))	continue;
						TacticalShipVisual tsv = tov as TacticalShipVisual;
						oldSV.RemoveShip(tsv.TacticalObject.ID);
						newSquadVis.AddShip(tsv.TacticalObject.ID);
					}
				}
			}
			else if (m.actionType == MessageTacticalSquadronAction.ActionType.SplitJoinByUserOrder) {
				var newSquad = Battlefield.GetObject<TacticalSquadron>(m.newID);

				TacticalSquadronVisual oldSV;
				if(!tacticalSquadronsVisuals.TryGetValue(m.oldID, out oldSV))
					oldSV = null;

				if(newSquad != null) 
				{
					TacticalSquadronVisual newSquadVis = CreateSquadronVisual(newSquad);
					if (oldSV != null)
					{
						if (newSquadVis.TacticalSquadron.ID == oldSV.TacticalSquadron.ID)
						{
							newSquadVis.invalidated = false;
							return;
						}
					}
					TacticalObjectVisual tov;
                    if (tacticalObjectVisuals.TryGetValue(m.shipID, out tov))
                    {
                        TacticalShipVisual tsv = tov as TacticalShipVisual;
                        // The ship is added to the list and reparented by hand, and its position
                        // component runs once so its transform updates at once.
                        newSquadVis.shipVisuals.Add(tsv);
                        tsv.transform.parent = newSquadVis.transform;
                        tsv.GetComponent<TacticalObjectVisualPos>().FixedUpdate();
                        if (oldSV != null)
                        {
                            oldSV.RemoveShip(tsv.TacticalObject.ID);
                            oldSV.invalidated = false;
                        }
                        tsv.ownerSquadronVisual = newSquadVis;

                        tacticalController.RefreshSelectedSquadrons();

                    }
					
				}
			}
			else if(m.actionType == MessageTacticalSquadronAction.ActionType.SplitJoinFinished)
			{
				uiStateTactical.SWFTacticalCombat.Refresh();
			}
			else if(m.actionType == MessageTacticalSquadronAction.ActionType.CreateWithShip)
			{
				TacticalSquadron newSquad = Battlefield.GetObject<TacticalSquadron>(m.newID);

            	if(newSquad != null  )
				{
					
                	TacticalObjectVisual tov;
                    if (tacticalObjectVisuals.TryGetValue(m.shipID, out tov))
					{

	                   	TacticalShipVisual tsv = tov as TacticalShipVisual;
						TacticalSquadronVisual newSquadVis = CreateSquadronVisual(newSquad);
                        if ((newSquadVis != null) && (tsv != null))
                        {
                            newSquadVis.AddShip(tsv.TacticalObject.ID);
							tsv.OnIntroCompleted();
                        }
				
						tacticalController.RefreshSelectedSquadrons();
					}
				}
			}
		} else if(message.IsType<MessageTacticalSpecialModule>()) {
			var m = (MessageTacticalSpecialModule)message;

			TacticalObjectVisual tov;

			if(!tacticalObjectVisuals.TryGetValue(m.shipID, out tov))	return;
			var tsv = (TacticalShipVisual)tov;
			if(tsv != null) tsv.OnShipSpecial(m);
		}
		else if (message.IsType<MessageTacticalNotification>()) {
			var m = (MessageTacticalNotification)message;
			var s = UserSettings.GetSettings(UserSettings.Type.Gameplay);
			
			TacticalNotificationType baseNotification = SerializedData<TacticalNotificationType>.Get(m.type);
			
			if(baseNotification != null && baseNotification.key != null) {
				string autopauseKey = baseNotification.key.ToCamelCase(true).Trim();
				int autopauseOption = s.GetInt(autopauseKey, 0);
				
				switch( (TacticalNotificationType.State)autopauseOption ) {
				default:return;
				
				case TacticalNotificationType.State.OnAndPause:
					{
						uiStateTactical.SWFTacticalCombat.Pause(true);
						break;
					}
				case TacticalNotificationType.State.On:
						break;
				}
				
				uiStateTactical.SWFTacticalCombat.PushNotification(m);
			}
		} else if(message.IsType<MessageTacticalSimulationStarted>())
		{
			End();
		}
	}
	#region Visuals control

	/// <summary>
	/// Ends deployment: bloom on, combat UI hidden, every ship told deployment ended, and each ship
	/// visual's current position sent to the backend keyed by object ID before the intro starts.
	/// </summary>
	public void OnDeployEnded() {

		tacticalCamera.GetComponent<Bloom>().enabled = true;
		uiStateTactical.SWFTacticalCombat.Visible = false;

		for (int i = 0; i < tacticalShipVisuals.Count; i++)
			tacticalShipVisuals[i].DeployEnded ();

		Dictionary<int, Vec3> visualPositions = new Dictionary<int, Vec3> ();

        foreach (var item in tacticalObjectVisuals)
        {
            // Ignore fighters
            if (!(item.Value.TacticalObject is TacticalShip))
                continue;

			TacticalShipVisual tsv = item.Value as TacticalShipVisual;
			
			if (tsv.Ship.ownerForce.side == TaskForce.BattlefieldSide.Attacker)
			{
				tsv.startupPosition = item.Value.transform.position;
			}
			else
			{
				tsv.startupPosition = item.Value.transform.position;
			}
			
			visualPositions.Add (item.Value.TacticalObject.ID, Utils.Vector3ToVec3 (tsv.startupPosition));
		} 

		Backend.Core.Client.Send(new ActionTacticalDeployEnded (visualPositions));

		StartCoroutine (ShowIntro ());
	}

	/// <summary>
	/// Coroutine: moves the loading bar through steps 2 to 4 one frame apart, waits one more frame,
	/// starts the intro and sends battle data, then pops the loading screen a frame later.
	/// </summary>
	private IEnumerator ShowIntro ()
	{

		uiStateLoading.SetProgress(2);
		yield return new WaitForEndOfFrame();
			
		uiStateLoading.SetProgress(3);
		yield return new WaitForEndOfFrame();
			
		uiStateLoading.SetProgress(4);
		yield return new WaitForEndOfFrame();

        yield return new WaitForEndOfFrame();

		#region UX/HUD INIT

		tacticalController.ClearSelectedShips();
		tacticalController.ShowIntro(SHOW_INTRO);

		uiStateTactical.SWFTacticalCombat.SendBattleData();
		yield return new WaitForEndOfFrame();

		UIManager.Get().PopState(uiStateLoading, true, false);

		#endregion
	}

    /// <summary>
    /// Returns the existing visual when one exists for this squadron ID, so repeated calls share
    /// one visual. New visuals go under the side of the lead ship's force, placed at its position.
    /// </summary>
    private TacticalSquadronVisual CreateSquadronVisual(TacticalSquadron tacticalSquadron)
    {
		if (tacticalSquadronsVisuals.ContainsKey (tacticalSquadron.ID))
			return tacticalSquadronsVisuals [tacticalSquadron.ID];

		GameObject ts = GameObject.Instantiate(AssetManager.Get().Resource<GameObject>("/ContentPrefabs/Tactical/EmptySquad.prefab"));

		if (tacticalSquadron.ships.Count == 0) {
			Debug.LogWarning ("tacticalSquadron.ships empty!!!");
		}

		// These checks only log; a null lead ship still fails at the parenting line below.
		if (tacticalSquadron == null) {
			Debug.LogWarning ("tacticalSquadron null!!!");
		}
		if (tacticalSquadron.leadShip == null) {
			Debug.LogWarning ("tacticalSquadron.leadShip null!!!");
		}

		ts.transform.parent = sides [(int)tacticalSquadron.leadShip.ownerForce.side].transform;

		TacticalSquadronVisual tsv = ts.GetComponent<TacticalSquadronVisual>();

		tsv.Initialize (tacticalSquadron);
		tacticalSquadronsVisuals.Add (tacticalSquadron.ID, tsv);

		tsv.SetPosition(Utils.Vec3ToVector3(tacticalSquadron.leadShip.position));

		tacticalController.squadronCreationPos = Vector3.zero;

		// Only the local player's squadrons refresh the deployed-squadron UI; an error there is
		// logged without stopping creation.
		if (tacticalSquadron.leadShip.owner.ID == Backend.Core.Client.GetLocalCivilizationID())
		{
			try
			{
				uiStateTactical.SWFTacticalCombat.RefreshSquadronsDeployed();
			}
			catch (Exception exc)
			{
				Debug.LogException(exc);
			}
		}

        return tsv;
	}

    /// <summary>
    /// Registers or replaces the visual under its object ID; ship visuals are also added to
    /// tacticalShipVisuals.
    /// </summary>
    public void ReportObject(TacticalObjectVisual obj)
	{
		tacticalObjectVisuals[obj.TacticalObject.ID] = obj;

		if(obj is TacticalShipVisual)
		{
			var castObj = obj as TacticalShipVisual;
			tacticalShipVisuals.Add(castObj);
		}
	}

	public void RemoveObject(TacticalSquadronVisual obj)
	{
		tacticalSquadronsVisuals.Remove(obj.TacticalSquadron.ID);
	}

	/// <summary>
	/// For ships, the selected squadron is read before the controller hears of the loss. Afterwards
	/// the UI refreshes when that squadron is still alive and its lead ship has the removed ship's
	/// owner and blueprint; buttons are disabled when no live squadron is selected.
	/// </summary>
	public void RemoveObject(TacticalObjectVisual obj)
	{
		if(obj is TacticalShipVisual)
		{
			var castObj = obj as TacticalShipVisual;

            TacticalSquadron oldSquad = (tacticalController.SelectedSquadron != null) ? tacticalController.SelectedSquadron.TacticalSquadron : null;

			tacticalShipVisuals.Remove(castObj);

			tacticalController.OnShipDestroyed(castObj);

			var squadronVisual = castObj.GetComponentInParent<TacticalSquadronVisual>();
			if(squadronVisual != null) {
				squadronVisual.RemoveShip(obj.TacticalObject.ID);
			}

			uiStateTactical.SWFTacticalCombat.SendBattleData();

            if (oldSquad != null && !oldSquad.IsDeleted())
            {
                if ((castObj.Ship.owner.ID == oldSquad.leadShip.owner.ID) && (castObj.Ship.blueprint.ID == oldSquad.leadShip.blueprint.ID))
                {
                    uiStateTactical.SWFTacticalCombat.Refresh();
                }
            }
            else
            {
                uiStateTactical.SWFTacticalCombat.SetButtonsDisabled();
            }
		}

		tacticalObjectVisuals.Remove(obj.TacticalObject.ID);
	}

	public TacticalObjectVisual GetObject(TacticalObject baseObject)
	{
		TacticalObjectVisual tacticalObjectVisual = null;
		tacticalObjectVisuals.TryGetValue(baseObject.ID, out tacticalObjectVisual);
		return tacticalObjectVisual;
	}

	/// <summary>
	/// Tries in order the retro pixel model (when enabled and available), the race's own model,
	/// then the same model under "human"; null if all fail.
	/// </summary>
	public TacticalObjectVisual CreateShip(TacticalShip tacticalShip)
	{
		TacticalShipVisual shipVisual = null;
        // Fills container, owner and model. Example: "Ships", "human", "x" gives
        // "ContentPrefabs/Tactical/Ships/human/human_x" before ShieldResource is applied.
        string sPath = "ContentPrefabs/Tactical/{0}/{1}/{1}_{2}";
        string sCiv = tacticalShip.owner.race.filename.ToLower();
        string sModel = tacticalShip.blueprint.model;

        SettingsGroup	contentSettings = UserSettings.GetSettings(UserSettings.Type.Content);

        if (contentSettings.GetBool("UseRetroFleets", false) && Backend.Core.Client.Get().RetroFleetsAvailable())
        {
            shipVisual = InstantiateShipVisual(sPath,"PixelShips", sCiv, ShipHullModel.GetModelName(tacticalShip.blueprint.hull.key, (int)ShipHullModel.ModelType.Retro) + "_pixel");
        }
        if (shipVisual == null)
        {
            shipVisual = InstantiateShipVisual(sPath, "Ships", sCiv, sModel);
        }
		if (shipVisual == null) {
            Debug.LogError("Cannot find ShipVisual for Civ: " + sCiv + " Model: " + sModel + "  (Final path: " + sPath + ")");
			shipVisual = InstantiateShipVisual(sPath,"Ships", "human", sModel);
		}

		if (shipVisual == null) {
            Debug.LogError("Error loading ShipVisual for Civ: " + sCiv + " Model: " + sModel + "  (Final path: " + sPath + ")");
			return null;
		}

        shipVisual.Initialize(tacticalShip);
		shipVisual.ApplyDecal();

		if(tacticalShip is TacticalFighter)
		{
			shipVisual.transform.parent = sides[(int)tacticalShip.BattlefieldSide].transform;
		}

		// Root amoebas go under their side but get no rendering, collision or positioning, and
		// their visual script is disabled.
		if(tacticalShip is TacticalAmoeba && (tacticalShip as TacticalAmoeba).isRoot)
		{
			shipVisual.transform.parent = sides[(int)tacticalShip.BattlefieldSide].transform;
            Renderer[] rends = shipVisual.GetComponentsInChildren<Renderer>();
            for (int i = 0; i < rends.Length; i++){
                rends[i].enabled = false;
            }
            Collider[] cols = shipVisual.GetComponentsInChildren<Collider>();
            for (int i = 0; i < cols.Length; i++)
            {
                cols[i].enabled = false;
            }
            shipVisual.Invalidate(true);
            shipVisual.GetComponent<TacticalObjectVisualPos>().enabled = false;
			shipVisual.enabled = false;
		}

		return shipVisual;
	}

    /// <summary>
    /// Any exception from format, load or instantiate returns null, so the caller tries its next
    /// fallback.
    /// </summary>
    private TacticalShipVisual InstantiateShipVisual(string path,string container, string owner, string model)
    {
        string sPath = string.Format(Backend.Core.Client.Get().ShieldResource(path, true),container, owner, model);
        try
        {
            return GameObject.Instantiate(AssetManager.Get().Resource<GameObject>(sPath)).GetComponent<TacticalShipVisual>();
        }
        catch (Exception) { return null; }
    }
    public TacticalObjectVisual CreateMine(TacticalMine tacticalMine)
    {
        TacticalObjectVisual mineVisual = null;

        try
        {
            // Unity's integer Random.Range returns min when min equals max, so this always loads
            // SpaceMines_0.
            string path = "ContentPrefabs/Tactical/Obstacles/SpaceMines_" + UnityEngine.Random.Range(0, 0) + ".prefab";
            mineVisual = GameObject.Instantiate(AssetManager.Get().Resource<GameObject>(path)).GetComponent<TacticalMineVisual>();
        }
        catch (Exception) { return null; }

        mineVisual.transform.parent = obstaclesVisuals;

        mineVisual.Initialize(tacticalMine);

        return mineVisual;
    }

    public TacticalObjectVisual CreateNebulae(TacticalNebulae tacticalNebulae)
    {
        TacticalObjectVisual nebulaeVisual = null;

        // Nebulae are a single object anyway
        try
        {
            // Integer Range excludes the maximum, so GasCloud_0 or GasCloud_1 is picked.
            string path = "ContentPrefabs/Tactical/Obstacles/GasCloud_" + UnityEngine.Random.Range(0, 2) + ".prefab";
            nebulaeVisual = GameObject.Instantiate(AssetManager.Get().Resource<GameObject>(path)).GetComponent<TacticalNebulaeVisual>();
        }
        catch (Exception) { return null; }

        nebulaeVisual.transform.parent = obstaclesVisuals;

        nebulaeVisual.Initialize(tacticalNebulae);

        return nebulaeVisual;
    }

	public TacticalObjectVisual CreateObstacle(TacticalObstacle tacticalObstacle)
	{
        
		TacticalObstacleVisual obstacleVisual = null;

		try {
			// Picks a random model from the obstacle type's list; an empty list or load failure
			// returns null.
			string path = tacticalObstacle.type.models[UnityEngine.Random.Range(0, tacticalObstacle.type.models.Count)] + ".prefab";
			obstacleVisual = GameObject.Instantiate(AssetManager.Get().Resource<GameObject>(path)).GetComponent<TacticalObstacleVisual>();
		}catch (Exception) {
			return null;
		}

		obstacleVisual.transform.parent = obstaclesVisuals;

		obstacleVisual.Initialize(tacticalObstacle);

		return obstacleVisual;
    }
	/// <summary>
	/// Destroys any existing selector first, then builds the one named by the slot's module. A
	/// module with no selector name logs and returns null.
	/// </summary>
	public TacticalSelectorVisual CreateSelector(TacticalShipVisual owner, WeaponSlot slot = null)
	{
		DestroySelector();

		if(string.IsNullOrEmpty(slot.module.tacticalSelector) && slot != null) {
			Debug.LogWarning ("Selector NOT specified for 'targeteable' special: " + slot.module.key);
			UnityEngine.Debug.Log ("Selector NOT specified for 'targeteable' special: " + slot.module.key);
			return null;
		}
		
		try {
			currentSelector = GameObject.Instantiate(AssetManager.Get().Resource<GameObject>(slot.module.tacticalSelector)).GetComponent<TacticalSelectorVisual>();
			
			currentSelector.Initialize(owner, slot);
		}catch (Exception) {
			
			UnityEngine.Debug.LogWarning ("Selector for " + slot.module.GetName() + " not created");
			
		}
		
		return currentSelector;
	}
	
	public void DestroySelector()
	{
		if(currentSelector != null)
		{
			currentSelector.Destroy ();
		}
	}

	#endregion

    /// <summary>
    /// The player is the attacker when any attacker force belongs to the local civilization, or to
    /// attackerCivID in debug battles; otherwise the defender.
    /// </summary>
    public TaskForce.BattlefieldSide GetPlayerSide()
    {
        if (Battlefield.GetFaction(TaskForce.BattlefieldSide.Attacker).forces.Any(f => f.owner.ID == (Battlefield.isDebugBattle ? Battlefield.attackerCivID : Backend.Core.Client.GetLocalCivilizationID())))
            return TaskForce.BattlefieldSide.Attacker;
        else
            return TaskForce.BattlefieldSide.Defender;
    }

    /// <summary>
    /// Attacker when any attacker force belongs to someone other than the player, otherwise
    /// defender.
    /// </summary>
    public TaskForce.BattlefieldSide GetOppositeSide()
    {
        if (Battlefield.GetFaction(TaskForce.BattlefieldSide.Attacker).forces.Any(f => f.owner.ID != (Battlefield.isDebugBattle ? Battlefield.attackerCivID : Backend.Core.Client.GetLocalCivilizationID())))
            return TaskForce.BattlefieldSide.Attacker;
        else
            return TaskForce.BattlefieldSide.Defender;
    }

    public bool IsPlayerObject(TacticalShipVisual obj)
    {
        return obj.Ship.owner.ID == (Battlefield.isDebugBattle ? Battlefield.attackerCivID : Backend.Core.Client.GetLocalCivilizationID());
    }

    public bool IsPlayerObject(TacticalShip obj)
    {
        return obj.owner.ID == (Battlefield.isDebugBattle ? Battlefield.attackerCivID : Backend.Core.Client.GetLocalCivilizationID());
    }

    /// <summary>
    /// Invalidated squadrons and squadrons without a lead ship never count as the player's.
    /// </summary>
    public bool IsPlayerObject(TacticalSquadronVisual obj)
    {
        if (obj.invalidated || obj.TacticalSquadron.leadShip == null) return false;
        return IsPlayerObject(obj.TacticalSquadron.leadShip);
    }
}
