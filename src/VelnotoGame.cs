/*
 * Runs the game's top-level lifecycle as a single persistent Unity component. Awake starts shared
 * services and Start shows the main menu. New, loaded and continued games load the "Core" level,
 * then a configured list of additive scenes, one entry at a time, while loading progress is
 * reported. When the last entry reports in through OnStageAdded, the match configuration is logged
 * and saved as defaults, and EnterGame or the Load coroutine builds the star map and switches to
 * the Game state. During play, server status messages drive the turn flags and optional automatic
 * turns. Leaving and quitting wait on a reference-counted lock so host migration and telemetry
 * flushing can finish before the deferred action runs.
 */
using Backend;
using Backend.Civilizations;
using Backend.Core;
using Backend.Fleets;
using Backend.Galaxy;
using Backend.Galaxy.GalaxyModels;
using Backend.MatchSetup;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Implements IMessageReceiver so that OnMessage receives the client and sink messages registered
/// in InitializeUI.
/// </summary>
public class VelnotoGame : MonoBehaviour, BaseGame, IMessageReceiver
{
	private const int TARGET_FRAMERATE = 200;

	/// <summary>
	/// Quitting is cancelled in OnApplicationQuit until this is true. It becomes true when the
	/// TimeOut coroutine ends or when ShutdownApp begins.
	/// </summary>
	private bool allowQuitting;

	private GameState state;

	/// <summary>
	/// Ordered list read by index through scenesLoaded. Entries flagged debug or skip are counted
	/// without loading anything, and an entry named "intro" is replaced by the local race's
	/// cinematic.
	/// </summary>
	public VelnotoGame.SceneToLoad[] scenesToLoad;

	[NonSerialized]
	public bool HostDisconnected;

	[NonSerialized]
	public bool ConnectionFailed;

	[NonSerialized]
	public VisualActionsSequencer synchronizator;

	public Camera UICamera;

	public RectTransform UIRoot;

	public Canvas UICanvas;

	private Client client;

	/// <summary>
	/// Index of the next entry in scenesToLoad and, at the same time, the number of entries already
	/// finished. Loading progress is this value divided by the list length.
	/// </summary>
	private int scenesLoaded;

	/// <summary>
	/// Decides whether OnStageAdded initializes a fresh universe and whether EnterGame may play the
	/// intro cinematic.
	/// </summary>
	public bool isNewGame;

	private bool isPaused;

	private bool isHumanPlayersTurn;

	private bool isLocalPlayerReady;

	public GUIStyle loadingStyle;

	public GUIStyle errorStyle;

	/// <summary>
	/// DispatchMessage delivers to this sink first and then to msgSinkLate, so observers on the
	/// late sink see each message after the observers here.
	/// </summary>
	private MessageSink msgSink = new MessageSink();

	private MessageSink msgSinkLate = new MessageSink();

	/// <summary>
	/// Set after a successful NextTurn when the AutoTurn setting is on in single player. It is
	/// cleared by the pause key, by DisableRunningAutoTurn and by the checks in CheckTurnSkipping.
	/// </summary>
	private bool runningAutoTurn;

	/// <summary>
	/// Number of asynchronous steps (telemetry flush, host migration) still pending before
	/// OnAsyncFunction may run. CheckAsyncLocks clamps it back to zero.
	/// </summary>
	private int lockRefCount;

	/// <summary>
	/// Deferred action (go to the main menu, or quit) that CheckAsyncLocks runs once lockRefCount
	/// reaches zero.
	/// </summary>
	private Action OnAsyncFunction;

	/// <summary>
	/// Holds only the first exception or assert seen by HandleLog. Later ones are ignored once it
	/// is set.
	/// </summary>
	private string ExceptionMessage;

	public Action OnDestroyed;

	public Action OnMainMenuInitialized;

	public Action OnMainGameInitialized;

	public Action OnMainGameClosed;

	public Action OnPlayerVictory;

	public Action OnPlayerDefeated;

	public Action<bool> onRequestApplicationQuit;

	private CustomCameraPostFX cvfx;

	public bool tacticalAllRaces = true;

	public bool resetAchievements = true;

	public static Universe autoLoadUniverse;

	/// <summary>
	/// Static, so it survives level loads. It chooses which client load call the Load coroutine
	/// makes.
	/// </summary>
	public static VelnotoGame.LoadMode loadMode;

	/// <summary>
	/// Set by Load and LoadScenes, and cleared only in OnStageAdded after the last scene entry. The
	/// Load coroutine polls it before finishing setup.
	/// </summary>
	public static bool IsLoading;

	public List<UnityEngine.Object> defaultResources = new List<UnityEngine.Object>();

	public bool onlyTactical;

	/// <summary>
	/// Seconds that TimeOut waits before allowQuitting is set. RequestApplicationQuit raises it to
	/// 7 when this machine is not the multiplayer host.
	/// </summary>
	private int timeout = 1;

	/// <summary>
	/// Set by LoadScenes and cleared by EnterGame, so EnterGame runs its body at most once per
	/// load.
	/// </summary>
	private bool AwaitingStart;

	private static VelnotoGame self;

	/// <summary>
	/// Set by OnStageAdded and consumed by OnStateLoading, so the next scene starts from Update on
	/// a later frame instead of from inside the stage callback.
	/// </summary>
	private bool loadNextScene;

	private static Texture2D blankTexture;

	/// <summary>
	/// Static guard so that PreCacheSWF runs only once per process, however many games are loaded.
	/// </summary>
	private static bool isAlreadyLoaded = false;

	public bool IsHumanPlayersTurn
	{
		get
		{
			return this.isHumanPlayersTurn;
		}
	}

	public bool IsPlayerReady
	{
		get
		{
			return this.isLocalPlayerReady;
		}
	}

	public bool IsPaused
	{
		get
		{
			return this.isPaused;
		}
	}

	public MessageSink MsgSink
	{
		get
		{
			return this.msgSink;
		}
	}

	public MessageSink LateMsgSink
	{
		get
		{
			return this.msgSinkLate;
		}
	}

	/// <summary>
	/// Returns the instance stored by Awake. It is null until some Awake has run.
	/// </summary>
	public static VelnotoGame Get()
	{
		return self;
	}

	public void DispatchMessage(Message msg)
	{
		this.msgSink.Dispatch(msg);
		this.msgSinkLate.Dispatch(msg);
	}

	public bool IsRunningAutoTurn()
	{
		return this.runningAutoTurn;
	}

	public void Awake()
	{
		// Any exception from the two native calls is only logged, so the rest of startup still
		// runs.
		try
		{
			VelnotoGame.ResetInstance();
			VelnotoGame.GalaxyUserIsLoggedOn();
		}
		catch (Exception e)
		{
			Debug.Log(e.Message);
		}
		VelnotoGame.self = this;
		// Keeps this object alive across Application.LoadLevel calls to "Core" and "MainMenu",
		// which the load and menu paths rely on.
		DontDestroyOnLoad(this);
		Localization.Get();
		List<object> list = new List<object>();
		foreach (UnityEngine.Object current in this.defaultResources)
		{
			list.Add(current);
		}
		list.Add("<NO STRING ID>");
		AssetManager.Get().SetupDefaultResources(list);
		Universe.InitializeGameData();
		ProtoBufModelBuilder.Build();
		this.client = new Client(this);
		// The auth-success telemetry callback is registered only when the active network is a
		// NetworkGalaxy.
		NetworkGalaxy networkGalaxy = NetworkLayer.Get().GetNetwork() as NetworkGalaxy;
		if (networkGalaxy != null)
		{
			networkGalaxy.GetAuthListener().SetOnAuthSuccessCallback(new Action(this.OnNetworkLayerAuthSuccessCallback));
		}
		SettingsGroup graphics = UserSettings.GetSettings(UserSettings.Type.Graphics);
		// The current QualitySettings values are passed as the fallback arguments, so the existing
		// values remain when the settings group has no stored entry.
		QualitySettings.vSyncCount = graphics.GetInt("vsync", QualitySettings.vSyncCount);
		QualitySettings.antiAliasing = graphics.GetInt("AA", QualitySettings.antiAliasing);
	}

	/// <summary>
	/// Setting the same state again is a no-op. Otherwise the leave hook runs for the old state
	/// before the field changes, and then the enter hook runs for the new one.
	/// </summary>
	public void SetState(GameState newState)
	{
		if (this.state == newState)
		{
			return;
		}
		Debug.Log("VelnotoGame.State changing from  " + this.state + " to " + newState);
		this.OnStateLeaved(this.state);
		this.state = newState;
		this.OnStateEntered(this.state);
	}

	public GameState GetState()
	{
		return this.state;
	}

	private void OnStateLeaved(GameState leaved)
	{
	}

	private void OnStateEntered(GameState entered)
	{
	}

	/// <summary>
	/// Input is reset and the main menu is shown before the state becomes Menu. HandleLog is
	/// subscribed here and unsubscribed in OnDestroy.
	/// </summary>
	public void Start()
	{
		this.client.ResetGame();
		GameInput.Get().DisableMouseInput(true);
		UIStateMainMenu uIStateMainMenu = UIManager.Get().PushState<UIStateMainMenu>(new object[0]);
		uIStateMainMenu.PlayStartAnimation();
		if (this.OnMainMenuInitialized != null)
		{
			this.OnMainMenuInitialized();
		}
		this.client.OnUnityLogCallback += new UnityLogCallback(this.HandleLog);
		this.SetState(GameState.Menu);
		this.RefreshSettings();
	}

	/// <summary>
	/// Each channel's stored integer is divided by 100. For example, 75 becomes 0.75, while a
	/// missing key gives -1, which passes -0.01 to SetVolume.
	/// </summary>
	public void RefreshSettings()
	{
		SettingsGroup settings = UserSettings.GetSettings(UserSettings.Type.Sound);
		string[] volumeChannels = new string[]
		{
			"Master",
			"SFX",
			"VO",
			"Music"
		};
		for (int i = 0; i < volumeChannels.Length; i++)
		{
			string text = volumeChannels[i];
			AudioManager.Ref.SetVolume(text, settings.GetInt(text, -1) / 100f);
		}
	}

	private void OnDestroy()
	{
		if (this.OnDestroyed != null)
		{
			this.OnDestroyed();
		}
		Client.Get().OnUnityLogCallback -= new UnityLogCallback(this.HandleLog);
	}


	/// <summary>
	/// Losing focus mutes audio and requests an input lock keyed on this object. Regaining focus
	/// releases that lock, reapplies the keyboard scheme, and re-collects mods if the mods screen
	/// is open.
	/// </summary>
	private void OnApplicationFocus(bool focusStatus)
	{
		if (AudioManager.Ref != null)
		{
			AudioManager.Ref.Mute(!focusStatus);
		}
		if (GameInput.Get() != null)
		{
			if (!focusStatus)
			{
				GameInput.Get().RequestDisableInput(this);
			}
			else
			{
				GameInput.Get().ReleaseDisableInput(this);
			}
		}
		if (LogitechKeyboardManager.Get() != null)
		{
			LogitechKeyboardManager.Get().OnAppFocus(focusStatus);
		}
		if (focusStatus)
		{
			if (UIManager.Get().GetCurrentState() != null)
			{
				UIManager.Get().GetCurrentState().ApplyKeyboardSchemeEx();
			}
			UIStateMods uIStateMods = UIManager.Get().GetCurrentState() as UIStateMods;
			if (uIStateMods != null)
			{
				Client.Get().CollectMods();
			}
		}
	}

	/// <summary>
	/// Keeps the message plus the first line of the stack trace. For example, message "X" with
	/// trace "A\nB" is stored as "X\nA". Split returns at least one element for any string, so the
	/// length check passes for every non-null trace.
	/// </summary>
	private void HandleLog(string message, string trace, LogType type)
	{
		if (type == LogType.Exception || type == LogType.Assert)
		{
			if (this.ExceptionMessage == null)
			{
				this.ExceptionMessage = message;
				string[] traceLines = trace.Split(new char[]
				{
					'\n'
				});
				if (traceLines.Length > 0)
				{
					this.ExceptionMessage = this.ExceptionMessage + "\n" + traceLines[0];
				}
			}
		}
	}

	/// <summary>
	/// Requires synchronizator to be set, which happens in Load or OnStarMapLoadedCompleted.
	/// Pausing disables the sequencer component, and unpausing re-enables it.
	/// </summary>
	public void Pause(bool setPause = true)
	{
		this.isPaused = setPause;
		this.synchronizator.enabled = !setPause;
	}

	/// <summary>
	/// The client is updated every frame before the state handler runs. Only the Loading and Game
	/// states have per-frame work.
	/// </summary>
	public void Update()
	{
		this.client.Update();
		switch (this.state)
		{
		case GameState.Loading:
			this.OnStateLoading();
			break;
		case GameState.Game:
			this.OnStateGame();
			break;
		}
	}

	private void OnStateLoading()
	{
		if (this.loadNextScene)
		{
			this.loadNextScene = false;
			this.LoadNextScene();
		}
	}

	public void DisableRunningAutoTurn()
	{
		this.runningAutoTurn = false;
	}

	/// <summary>
	/// While unpaused, the pause-auto-turn action only stops automatic turns. It does not pause the
	/// game.
	/// </summary>
	private void OnStateGame()
	{
		if (this.isPaused)
		{
			return;
		}
		if (this.runningAutoTurn && GameInput.Get().GetActionDown(GameInput.StrategyActions.PAUSE_AUTO_TURN))
		{
			this.runningAutoTurn = false;
		}
	}

	/// <summary>
	/// Does nothing while the combat UI is current or when CanPassTurn refuses. The sequencer is
	/// told about the turn change before the client is asked to advance.
	/// </summary>
	public void DoChangeTurn()
	{
		if (UIManager.Get() != null && UIManager.Get().GetCurrentState() is UIStateCombat)
		{
			return;
		}
		if (!this.CanPassTurn())
		{
			return;
		}
		if (this.synchronizator != null)
		{
			this.synchronizator.OnTurnChangeRequested();
		}
		// Auto turn is re-armed only when NextTurn succeeds, the AutoTurn setting is on and the
		// game is not multiplayer.
		if (Client.Get().NextTurn())
		{
			this.runningAutoTurn = (UserSettings.GetSettings(UserSettings.Type.Gameplay).GetBool("AutoTurn", false) && !NetworkLayer.Get().IsMultiplayer());
		}
	}

	public bool CanPassTurn()
	{
		return this.CanPassTurn(true);
	}

	/// <summary>
	/// The checks run in order: Game state, a current UI state, no combat SWF, the galaxy view as
	/// the current stage, no planet lock, no transition, then blocking notifications. Only after
	/// all of them pass is the client asked.
	/// </summary>
	public bool CanPassTurn(bool checkBlockingNotifications)
	{
		if (this.state != GameState.Game)
		{
			Client.LogWarning("We shouldn't be trying to pass a turn if the game hasn't been fully loaded yet.");
			return false;
		}
		UIState currentState = UIManager.Get().GetCurrentState();
		if (currentState == null)
		{
			return false;
		}
		if (currentState.ContainsSWF<SWFCombat>())
		{
			return false;
		}
		StageGalaxyView stageGalaxyView = (GameStage.Ref != null) ? (GameStage.Ref.CurrentStage as StageGalaxyView) : null;
		if (stageGalaxyView == null)
		{
			return false;
		}
		if (stageGalaxyView.galaxyCameraController.IsPlanetLocked())
		{
			return false;
		}
		if (stageGalaxyView.IsTransitioning())
		{
			return false;
		}
		// The non-short-circuit & still calls HasBlockingNotifications when the flag is false.
		// Only its result is ignored in that case.
		if (checkBlockingNotifications & stageGalaxyView.HasBlockingNotifications())
		{
			return false;
		}
		return Client.Get().ClientCanPassTurn();
	}

	/// <summary>
	/// Runs after each TurnComplete status. Automatic turns stop when the game is out of sync,
	/// multiplayer, has idle fleets, or has a notification that stops them. Otherwise the next turn
	/// is passed at once unless a guided tutorial is running.
	/// </summary>
	protected void CheckTurnSkipping()
	{
		if (this.CanPassTurn())
		{
			if (Client.Get().OutOfSync && this.runningAutoTurn)
			{
				this.runningAutoTurn = false;
			}
			if (NetworkLayer.Get().IsMultiplayer())
			{
				this.runningAutoTurn = false;
			}
			if (FleetHelper.GetIdleFleets(Client.GetLocalPlayerCivilization()).Count > 0)
			{
				this.runningAutoTurn = false;
			}
			if (this.runningAutoTurn)
			{
				// CanPassTurn has already confirmed that the current stage is a StageGalaxyView,
				// so this cast yields a view here.
				StageGalaxyView stageGalaxyView = GameStage.Ref.CurrentStage as StageGalaxyView;
				if (stageGalaxyView.stopAutoTurnDueToNotification())
				{
					this.runningAutoTurn = false;
				}
			}
			if (this.runningAutoTurn && !Client.Get().IsRunningGuidedTutorial)
			{
				this.DoChangeTurn();
			}
		}
	}

	/// <summary>
	/// Sends a clone of Client.Config instead of the shared instance. The settings are saved
	/// whether or not the popup flag changed.
	/// </summary>
	public void StartGame()
	{
		ConfigGame cfg_clone = GameSerializer.Clone<ConfigGame>(Client.Config);
		Client.Send(new ActionStartGame(ActionStartGame.State.RequestStart, cfg_clone, null));
		if (!UserSettings.GetSettings(UserSettings.Type.Gameplay).GetBool("ShowFirstBattlePopup", false))
		{
			UserSettings.GetSettings(UserSettings.Type.Gameplay).Set("ShowFirstBattlePopup", true);
		}
		UserSettings.Save();
	}

	/// <summary>
	/// If the Core level is already loaded, the running game is torn down and the MainMenu level
	/// loaded first. The Load coroutine then loads Core again.
	/// </summary>
	public void LoadSavedGameSinglePlayer(string savegame)
	{
		this.client.InitGame();
		Universe universe = TimelineManager.Get().LoadSinglePlayer(savegame);
		if (universe != null)
		{
			ConfigGame cfg_clone = GameSerializer.Clone<ConfigGame>(Client.Config);
			VelnotoGame.loadMode = VelnotoGame.LoadMode.SinglePlayer;
			if (Application.loadedLevelName == "Core")
			{
				this.DoCloseGame();
				UIManager.Get().ClearStates(true);
				Application.LoadLevel("MainMenu");
				this.client.Rebind(this);
				this.client.ResetGame();
			}
			base.StartCoroutine(this.Load(universe, cfg_clone));
		}
		else
		{
			Debug.LogError("Invalid Savegame");
		}
	}

	public void LaunchLoadGame(Savegame save)
	{
		Client.Get().InitGame();
		this.LaunchGame(TimelineManager.Get().Load(save));
	}

	/// <summary>
	/// A null universe starts a new game. A supplied universe is only accepted in multiplayer,
	/// where host and client take different load paths. The intro is skipped in any mode except
	/// single player.
	/// </summary>
	public void LaunchGame(Universe u = null)
	{
		Application.LoadLevel("Core");
		Universe.InitializeGameData();
		if (u == null)
		{
			this.isNewGame = true;
			this.client.CreateUniverse();
		}
		else
		{
			this.isNewGame = false;
			if (Client.Get().IsSinglePlayer())
			{
				throw new InvalidOperationException("single player not allowed here");
			}
			if (Client.Get().IsHost())
			{
				this.client.LoadGameHost(u);
			}
			else
			{
				this.client.LoadGameClient(u);
			}
		}
		this.LoadScenes(!NetworkLayer.Get().IsSinglePlayer());
	}

	/// <summary>
	/// Loads the default save as a single-player game and does nothing if that save cannot be
	/// loaded.
	/// </summary>
	public void ContinueGame()
	{
		string defaultSave = TimelineManager.Get().GetDefaultSave();
		Universe universe = TimelineManager.Get().LoadSinglePlayer(defaultSave);
		if (universe != null)
		{
			VelnotoGame.loadMode = VelnotoGame.LoadMode.SinglePlayer;
			base.StartCoroutine(Load(universe, GameSerializer.Clone(Client.Config)));
		}
	}

	/// <summary>
	/// Mouse input stays disabled until the end of the Load coroutine. The config is cloned before
	/// the client is rebound and reset and the old game is closed.
	/// </summary>
	public void LoadTurn(Universe u)
	{
		GameInput.Get().DisableMouseInput(true);
		GameInput.Get().DisableMouseWheel(true);

		// Copy config for the new universe
		ConfigGame cfg = GameSerializer.Clone(Client.Config);

		client.Rebind(this);
		client.ResetGame();

		// Clear the managers for the current game
		DoCloseGame();

		VelnotoGame.loadMode = VelnotoGame.LoadMode.SinglePlayer;
		base.StartCoroutine(Load(u, cfg));
	}

	/// <summary>
	/// Clears the UI and shows a loading state, loads Core, loads the universe according to
	/// loadMode, then loads the scene list. After IsLoading clears, it builds the galaxy and
	/// diplomacy stages, starts the client and enters the Game state.
	/// </summary>
	public IEnumerator Load(Universe source, ConfigGame config = null)
	{
		UIManager.Get().ClearStates(false);
		UIState state = new UIState("Loading");
		UIManager.Get().PushState(state);
		UIManager.Get().GetCurrentState().Clear();

		this.isNewGame = false;
		IsLoading = true;

		Application.LoadLevel("Core");

		// A single-player client is created from the config for every loadMode before the
		// mode-specific load call.
		client.CreateSinglePlayer(null, config);
		if (Loader.Instance != null)
		{
			Destroy(Loader.Instance.gameObject);
		}

		switch (loadMode)
		{
			case LoadMode.SinglePlayer:
				// We want to continue a single player game
				client.LoadGameSinglePlayer(source, config);
				break;

			case LoadMode.Client:
				// We want to continue to play as a client in a MP game
				client.LoadGameClient(source);
				break;

			case LoadMode.Host:
				// We want to continue to play as a host in a MP game
				client.LoadGameHost(source);
				break;
		}

		LoadScenes(true);

		// Polls every 0.1 seconds. OnStageAdded clears the flag once the last scene entry is
		// counted.
		while (VelnotoGame.IsLoading)
		{
			yield return new WaitForSeconds(0.1f);
		}

		// The sequencer lives on the GameStage object, which only exists once the scenes have
		// loaded.
		this.synchronizator = GameStage.Obj.GetComponent<VisualActionsSequencer>();

		InitializeUI();

		SetGalaxyPrefabs(config);
		GameStage.Ref.GetStage<StageGalaxyView>().BuildUniverse();
		GameStage.Ref.GetStage<StageDiplomacyView>().Init();
		GameStage.Ref.SetCurrent<StageGalaxyView>();

		client.Start();

		synchronizator.GameInitialized();

		RefreshCelestialBodiesState();
		GameStage.Ref.GetStage<StageGalaxyView>().GetBackEndNotifications();


		if (OnMainGameInitialized != null)
		{
			OnMainGameInitialized();
		}

		GameStage.Obj.GetComponent<TutorialSequencer>().InitializeQueuedTutorials();
		AudioManager.Ref.Play("MUSIC_AMBIENT", null, false);
		this.SetState(GameState.Game);

		GameInput.Get().DisableMouseInput(false);
		GameInput.Get().DisableMouseWheel(false);
	}

	/// <summary>
	/// Looks up the galaxy type by config.galaxyModel, then its size entry whose key equals
	/// config.galaxySize. If either is missing, the stage prefabs stay unchanged, and an empty
	/// prefab path keeps the existing prefab.
	/// </summary>
	public void SetGalaxyPrefabs(ConfigGame config)
	{
		GalaxyType galaxyType = null;
		INewGalaxyModel newGalaxyModel = null;
		if (!SerializedData<GalaxyType>.Has(config.galaxyModel))
		{
			return;
		}
		galaxyType = SerializedData<GalaxyType>.Get(config.galaxyModel);
		newGalaxyModel = null;
		newGalaxyModel = galaxyType.GalaxySizes.ToList<ModelledGalaxyData>().Find((ModelledGalaxyData m) => m.key == config.galaxySize);
		if (newGalaxyModel == null)
		{
			return;
		}
		StageGalaxyView stageGalaxyView = GameStage.Ref.GetStage<StageGalaxyView>();
		if (newGalaxyModel.CloseGalaxyPrefab != string.Empty)
		{
			stageGalaxyView.closeGalaxyPrefab = AssetManager.Get().Resource<GameObject>(newGalaxyModel.CloseGalaxyPrefab, true);
		}
		if (newGalaxyModel.FarGalaxyPrefab != string.Empty)
		{
			stageGalaxyView.farGalaxyPrefab = AssetManager.Get().Resource<GameObject>(newGalaxyModel.FarGalaxyPrefab, true);
		}
	}

	/// <summary>
	/// Returns to the main menu, either directly from GoToMainMenu or as the FadeOutEnd handler
	/// subscribed in OnLoadingComplete. Input locks are released last.
	/// </summary>
	public void Endframe()
	{
		UIManager.Get().ClearStates(true);
		Application.LoadLevel("MainMenu");
		this.client.Rebind(this);
		this.client.ResetGame();
		UIStateMainMenu uIStateMainMenu = UIManager.Get().PushState<UIStateMainMenu>(new object[0]);
		uIStateMainMenu.PlayStartAnimation();
		if (this.OnMainMenuInitialized != null)
		{
			this.OnMainMenuInitialized();
		}
		this.SetState(GameState.Menu);
		GameInput.Get().ReleaseAllInputLocks();
	}

	private void DoCloseGame()
	{
		if (this.OnMainGameClosed != null)
		{
			this.OnMainGameClosed();
		}
		GameInput.Get().UnregisterGameObservers();
		UninitializeUI();
	}

	/// <summary>
	/// cvfx is assigned in OnLoadingComplete, so this needs a completed load first. When the
	/// post-effect object is active, a 0.3 second fade-out runs and Endframe follows from its
	/// FadeOutEnd event.
	/// </summary>
	public void GoToMainMenu()
	{
		DoCloseGame();
		if (this.cvfx.gameObject.activeInHierarchy)
		{
			cvfx.StartFadeOut(.3f);
		}
		else
		{
			Endframe();
		}
	}

	public void FinishGame(string title)
	{
		TimelineManager.Get().FinishGame(title);
		this.synchronizator.ForceClearAllPendingMessages();
		GoToMainMenu();
	}

	/// <summary>
	/// Resets the counter and pushes the loading UI, which is given the total entry count. Only the
	/// first entry is checked for the intro. For example, with ["intro", "galaxy", "ui"] and
	/// skipIntro set, loading starts at index 1. The list must not be empty.
	/// </summary>
	public void LoadScenes(bool skipIntro)
	{
		VelnotoGame.IsLoading = true;
		this.AwaitingStart = true;
		this.scenesLoaded = 0;
		UIManager.Get().PushState<UIStateLoading>(new object[]
		{
			this.scenesToLoad.Length
		});
		this.OnBeginLoading();
		this.SetState(GameState.Loading);
		// Background loading runs at low priority during the load. OnStageAdded restores it to
		// High after the last entry.
		Application.backgroundLoadingPriority = ThreadPriority.Low;
		VelnotoGame.SceneToLoad sceneToLoad = this.scenesToLoad[this.scenesLoaded];
		if (skipIntro && sceneToLoad.name.Equals("intro"))
		{
			this.scenesLoaded++;
		}
		this.LoadNextScene();

		if (!VelnotoGame.isAlreadyLoaded)
		{
			PreCacheSWF();
		}
	}

	private void OnBeginLoading()
	{
		Client.Get().ReportLoadingProgress(0f);
		UIManager.Get().GetState<UIStateLoading>(0, string.Empty).OnBeginLoading();
	}

	/// <summary>
	/// Reports the fraction of entries done, for example 2 of 4 gives 0.5. The loading UI receives
	/// the raw count.
	/// </summary>
	private void SetLoadingProgress()
	{
		Client.Get().ReportLoadingProgress((float)this.scenesLoaded / this.scenesToLoad.Length);
		UIManager.Get().GetState<UIStateLoading>(0, string.Empty).SetProgress(this.scenesLoaded);
	}

	/// <summary>
	/// Caches the camera post-effect and subscribes Endframe to its fade-out end and
	/// OnIntroEndFadeEnd to its fade-in end before the loading UI and UIManager are told the match
	/// is ready.
	/// </summary>
	private void OnLoadingComplete()
	{
		Client.Get().ReportLoadingProgress(2);
		this.cvfx = GameStage.Ref.gameCamera.GetComponent<CustomCameraPostFX>();
		this.cvfx.FadeOutEnd += new CustomCameraPostFX.OnFadeOutEnd(this.Endframe);
		this.cvfx.FadeInEnd += new CustomCameraPostFX.OnFadeInEnd(this.OnIntroEndFadeEnd);
		UIManager.Get().GetState<UIStateLoading>(0, string.Empty).OnLoadingComplete();
		UIManager.Get().OnMatchInitialized();
	}

	/// <summary>
	/// Debug and skip entries are counted at once through OnStageAdded(null). An intro entry loads
	/// the race cinematic, or is counted immediately for a custom race. Other entries are loaded
	/// additively and asynchronously, and this method does not report their completion itself.
	/// </summary>
	private void LoadNextScene()
	{
		VelnotoGame.SceneToLoad sceneToLoad = this.scenesToLoad[this.scenesLoaded];
		if (sceneToLoad.debug)
		{
			this.OnStageAdded(null);
		}
		else if (sceneToLoad.skip)
		{
			this.OnStageAdded(null);
		}
		else if (sceneToLoad.name.Equals("intro"))
		{
			if (Client.GetUniverse().GetRaceByKey(Client.GetLocalPlayerRaceKey()).isCustom)
			{
				this.OnStageAdded(null);
				return;
			}
			Application.LoadLevelAdditiveAsync(this.GetIntroCinematicPerRace(Client.GetUniverse().GetRaceByKey(Client.GetLocalPlayerRaceKey())));
		}
		else
		{
			Application.LoadLevelAdditiveAsync(sceneToLoad.name);
		}
	}

	/// <summary>
	/// Builds the scene name from the race filename plus "_Simple", so filename "Foo" gives
	/// "Foo_Simple", before passing it through ShieldResource.
	/// </summary>
	private string GetIntroCinematicPerRace(RaceType race)
	{
		return Client.Get().ShieldResource(StringEnrichment.Format("{0}_Simple", race.filename), false);
	}

	public void PreCacheSWF()
	{
		UIManager.Get().PreCacheSWF<SWFPlanetBasis>("PlanetView/PlanetBasis.swf");
		UIManager.Get().PreCacheSWF<SWFPlanet>("PlanetView/Planet.swf");
		UIManager.Get().PreCacheSWF<SWFAudience>("DiplomacyView/Audience.swf");
		UIManager.Get().PreCacheSWF<SWFStarNames>(string.Empty);
		UIManager.Get().PreCacheSWF<SWFOverPlanetInfo>(string.Empty);
		isAlreadyLoaded = true;
	}

	/// <summary>
	/// Writes the match options into the UCP settings group and saves it. OnStageAdded calls this
	/// after every completed load, so the last played setup becomes the stored defaults.
	/// </summary>
	public void SaveDefaults(ConfigGame config)
	{
		SettingsGroup settings = UserSettings.GetSettings(UserSettings.Type.UCP);
		settings.Set("allowRandomEvents", config.allowRandomEvents);
		settings.Set("allowPirates", config.allowPirates);
		settings.Set("allowMonsters", config.allowMonsters);
		settings.Set("allowIndependentPlanets", config.allowIndependentPlanets);
		settings.Set("allowPerks", config.allowPerks);
		settings.Set("spawnEarlyGamePlanets", config.spawnEarlyGamePlanets);
		settings.Set("useExcellenceCondition", config.useExcellenceCondition);
		settings.Set("useDiplomaticCondition", config.useDiplomaticCondition);
		settings.Set("useScientificCondition", config.useScientificCondition);
		settings.Set("useEconomicCondition", config.useEconomicCondition);
		settings.Set("useAntaransVictoryCondition", config.useAntaransVictoryCondition);
		settings.Set("difficulty", config.difficulty);
		settings.Set("researchSpeed", config.researchSpeed);
		settings.Set("productionSpeed", config.productionSpeed);
		settings.Set("populationGrowthSpeed", config.populationGrowthSpeed);
		settings.Set("timelineSaveMode", config.timelineSaveMode);
		settings.Set("gameSpeed", config.gameSpeed);
		settings.Set("galaxyAge", config.galaxyAge);
		settings.Set("startPoint", config.startPoint);
		settings.Set("planetaryDensity", config.planetaryDensity);
		settings.Set("galaxyModel", config.galaxyModel);
		settings.Set("galaxySize", config.galaxySize);
		UserSettings.Save();
	}

	/// <summary>
	/// Counts one finished entry and announces real stages on MsgSink only. When the count reaches
	/// the list length, it initializes a new universe if needed, logs and saves the config, clears
	/// IsLoading and completes loading. Otherwise it schedules the next entry for a later frame.
	/// </summary>
	public void OnStageAdded(Stage stage)
	{
		VelnotoGame hfg = this;
		this.scenesLoaded++;
		if (stage != null)
		{
			this.MsgSink.Dispatch(new MessageGameStageLoaded(stage));
		}
		this.SetLoadingProgress();
		if (this.scenesLoaded >= this.scenesToLoad.Length)
		{
			if (this.isNewGame)
			{
				this.client.InitializeUniverse();
			}
			ConfigGame config = Client.Config;
			Client.Log(string.Concat(new object[]
			{
						"InitializeUniverse\nGalaxySize = ",
						config.galaxySize,
						"\nGalaxyAge = ",
						config.galaxyAge,
						"\nGalaxyType = ",
						config.galaxyModel,
						"\nStartingAge = ",
						config.startPoint,
						"\nDifficulty = ",
						config.difficulty,
						"\nGameSpeed = ",
						config.gameSpeed,
						"\nGalaxySeed = ",
						config.galaxySeed,
						"\nGamePace = ",
						config.gameSpeed,
						"\nGamePaceResearch = ",
						config.researchSpeed,
						"\nGamePaceProduction = ",
						config.productionSpeed,
						"\nGamePaceGrowth = ",
						config.populationGrowthSpeed,
						"\nGameRacialTraits = ",
						config.allowPerks,
						"\nGameStartingConditions = ",
						config.buildRandomized,
						"\nGameRandomEvents = ",
						config.allowRandomEvents,
						"\nGameVictoryScore = ",
						config.useExcellenceCondition,
						"\nGameVictoryEconomical = ",
						config.useEconomicCondition,
						"\nGameVictoryScientific = ",
						config.useScientificCondition,
						"\nGameVictoryDiplomatic = ",
						config.useDiplomaticCondition,
						"\nGameShowAnomalies = ",
						config.showAnomalies,
						"\nGameShowPlanets = ",
						config.showAllPlanets,
						"\nGameMonsters = ",
						config.allowMonsters,
						"\nPlayers = ",
						Client.GetUniverse().GetPlayers().Count,
						"\nPirates = ",
						config.allowPirates,
						"\nAntarans = ",
						config.useAntaransVictoryCondition,
						"\nStars = ",
						Client.GetUniverse().Stars.Count,
						"\nPlanets = ",
						Client.GetUniverse().GetPlanetCount()
			}));
			hfg.SaveDefaults(config);
			VelnotoGame.IsLoading = false;
			Application.backgroundLoadingPriority = ThreadPriority.High;
			this.OnLoadingComplete();
		}
		else
		{
			this.loadNextScene = true;
		}
	}

	/// <summary>
	/// Pops the loading UI. The intro cinematic plays only for a new single-player game with a
	/// cinematic stage, with the game camera off until CinematicIntroEnded. The tactical debug path
	/// comes next, and otherwise the star map is set up directly.
	/// </summary>
	public void EnterGame()
	{
		if (!this.AwaitingStart)
		{
			return;
		}
		this.AwaitingStart = false;
		UIManager.Get().PopState<UIStateLoading>(true);
		if (GameStage.Ref.GetStage<CinematicPlaylist>() != null && this.isNewGame && Client.Get().IsSinglePlayer())
		{
			GameStage.Ref.SetCurrent<CinematicPlaylist>();
			GameStage.Ref.gameCamera.gameObject.SetActive(false);
			GameStage.Ref.GetStage<CinematicPlaylist>().CinematicEnd += new CinematicPlaylist.OnCinematicEnd(this.CinematicIntroEnded);
		}
		else if (this.onlyTactical)
		{
			this.LoadTacticalDebug();
		}
		else
		{
			VelnotoGame.Get().OnStarMapLoadedCompleted();
		}
	}

	/// <summary>
	/// SendMessage calls GameInitialized on components of this GameObject, and no error is raised
	/// if none has it.
	/// </summary>
	private void LoadTacticalDebug()
	{
		if (Loader.Instance != null)
		{
			Destroy(Loader.Instance.gameObject);
		}
		GameStage.Ref.SetCurrent<StageTacticalDebugView>();
		SendMessage("GameInitialized", SendMessageOptions.DontRequireReceiver);
		client.Start();
		if (OnMainGameInitialized != null)
		{
			OnMainGameInitialized();
		}
		client.ReportLoadingProgress(2);
	}

	/// <summary>
	/// Warns a multiplayer client that is no longer connected to the host. The OK button leaves the
	/// game through RequestLeaveGame.
	/// </summary>
	private void ShowStartupPopups()
	{
		if (NetworkLayer.Get().IsMultiplayerClient() && !NetworkLayer.Get().IsConnectedToHost())
		{
			string text = Localization.Get().GetText("FE_CONNECTION_FAILED_POPUP_TITLE");
			UIManager.Get().ShowPopup(text, Localization.Get().GetText("NOTIFICATION_HOST_DISCONNECTED"), new ButtonData[]
			{
					new ButtonData(Localization.Get().GetText("FE_OK"), "OK", new ButtonCallback(this.OnRequestLeaveGame), null, false)
			});
		}
	}

	/// <summary>
	/// The sequencer is fetched and the UI initialized before the galaxy is built. Game input
	/// observers registered here are unregistered by DoCloseGame.
	/// </summary>
	private void OnStarMapLoadedCompleted()
	{
		this.synchronizator = GameStage.Obj.GetComponent<VisualActionsSequencer>();
		if (Loader.Instance != null)
		{
			Destroy(Loader.Instance.gameObject);
		}
		InitializeUI();
		ShowStartupPopups();
		SetGalaxyPrefabs(Client.Config);
		GameStage.Ref.GetStage<StageGalaxyView>().BuildUniverse();
		GameStage.Ref.SetCurrent<StageGalaxyView>();
		GameStage.Ref.GetStage<StageDiplomacyView>().Init();
		this.synchronizator.GameInitialized();
		this.client.Start();
		RefreshCelestialBodiesState();
		GameStage.Ref.GetStage<StageGalaxyView>().GetBackEndNotifications();

		if (OnMainGameInitialized != null)
		{
			OnMainGameInitialized();
		}

		GameInput.Get().RegisterGameObservers();
		GameStage.Ref.GetComponent<TutorialSequencer>().InitializeQueuedTutorials();
		AudioManager.Ref.Play("MUSIC_AMBIENT", null, false);
		client.ReportLoadingProgress(2);
		SetState(GameState.Game);
	}

	/// <summary>
	/// Rebuilds fleets from the backend and refreshes the radar and empire zones, so the view
	/// matches the loaded universe.
	/// </summary>
	public void RefreshCelestialBodiesState()
	{
		StageGalaxyView stage = GameStage.Ref.GetStage<StageGalaxyView>();
		stage.fleetsManager.RebuildFromBacked();
		stage.radarZoneManager.RefreshAll();
		stage.empireZoneManager.RefreshAll();
	}

	/// <summary>
	/// True only while the cinematic stage exists and is initializing or playing its video.
	/// </summary>
	public bool IsIntroPlaying()
	{
		CinematicPlaylist stage = GameStage.Ref.GetStage<CinematicPlaylist>();
		return stage != null && (stage.State == CinematicPlaylist.CutState.VideoPlay || stage.State == CinematicPlaylist.CutState.VideoInit);
	}

	public void StartFadeIn()
	{
		cvfx.isFadeIn = true;
		cvfx.Reset();
	}

	private void OnIntroEndFadeEnd()
	{
		StageGalaxyView stage = GameStage.Ref.GetStage<StageGalaxyView>();
		if (stage != null)
		{
			stage.fleetIcons2D.gameObject.SetActive(true);
		}
	}

	/// <summary>
	/// Hides fleet icons during the transition from the cinematic. OnIntroEndFadeEnd is also
	/// subscribed to FadeInStart, so the icons reappear as soon as the fade-in begins.
	/// </summary>
	private void OnIntroEndFadeStart()
	{
		StageGalaxyView stage = GameStage.Ref.GetStage<StageGalaxyView>();
		if (stage != null)
		{
			stage.fleetIcons2D.gameObject.SetActive(false);
			cvfx.FadeInStart += new CustomCameraPostFX.OnFadeInStart(this.OnIntroEndFadeEnd);
		}
	}

	/// <summary>
	/// The cinematic stage is removed from GameStage and destroyed before the star map setup runs.
	/// </summary>
	private void CinematicIntroEnded()
	{
		GameStage.Ref.SetCurrent<StageGalaxyView>();
		CinematicPlaylist stage = GameStage.Ref.GetStage<CinematicPlaylist>();
		GameStage.Ref.Remove(stage);
		Destroy(stage);
		this.OnStarMapLoadedCompleted();
		this.OnIntroEndFadeStart();
	}

	/// <summary>
	/// Replaces all UI states with the starmap and galaxy common states and registers for client
	/// refresh, turn and server status messages. It also disables raycasting on the UI canvas.
	/// </summary>
	public void InitializeUI()
	{
		UIManager.Get().ClearStates(true);
		UIManager.Get().PushState<UIStateStarmap>(new object[0]);
		UIManager.Get().PushState<UIStateGalaxyCommon>(new object[0]);
		Client.Get().RegisterMessageObserver<MessageOnTransitionEnded>(this, -1);
		Client.Get().RegisterMessageObserver<MessageRefreshEmpire>(this, -1);
		Client.Get().RegisterMessageObserver<MessageRefreshPlayerList>(this, -1);
		Client.Get().RegisterMessageObserver<MessageOnPlayerTurnEnded>(this, -1);
		this.MsgSink.RegisterObserver<MessageServerStatusChanged>(this, -1);
		this.UICanvas.GetComponent<GraphicRaycaster>().enabled = false;
	}

	/// <summary>
	/// Unregisters the turn-ended and server-status observers and turns canvas raycasting back on.
	/// </summary>
	public void UninitializeUI()
	{

		Client.Get().UnregisterMessageObserver<MessageOnPlayerTurnEnded>(this, -1);
		MsgSink.UnregisterObserver<MessageServerStatusChanged>(this, -1);
		this.UICanvas.GetComponent<GraphicRaycaster>().enabled = true;
	}

	/// <summary>
	/// Empire refreshes update the top and bottom bars only for the local civilization.
	/// PlayerStageCompleted ends the human turn. TurnComplete starts a new turn, resets local
	/// readiness, records telemetry and then checks for an automatic turn.
	/// </summary>
	public void OnMessage(Message message)
	{
		if (message.IsType<MessageRefreshEmpire>())
		{
			int civilizationID = (message as MessageRefreshEmpire).civilizationID;
			if (civilizationID == Client.GetLocalCivilizationID())
			{
				UIManager.Get().DispatchMessage<SWFEmpireTopBar>(new Message("UpdateEmpireData", null));
				UIManager.Get().DispatchMessage<SWFEmpireBottomBar>(new Message("RefreshNotifications", null));
			}
		}
		else if (message.IsType<MessageRefreshPlayerList>())
		{
			UIManager.Get().DispatchMessage<SWFMultiplayerBar>(new Message("UpdatePlayerList", null));
		}
		else if (message.IsType<MessageOnPlayerTurnEnded>())
		{
			this.isLocalPlayerReady = true;
		}
		else if (message.IsType<MessageServerStatusChanged>())
		{
			MessageServerStatusChanged m = message.Cast<MessageServerStatusChanged>();
			if (m.newServerStage == Universe.ServerStatus.PlayerStageCompleted)
			{
				this.isHumanPlayersTurn = false;
			}
			else if (m.newServerStage == Universe.ServerStatus.TurnComplete)
			{
				this.isHumanPlayersTurn = true;
				this.isLocalPlayerReady = false;
				Telemetry.Instance.OnUniverseTurnComplete();
				VelnotoGame.Get().CheckTurnSkipping();
			}
		}
	}

	public void OnGameEnded(bool playerVictory, MessagePlayerVictorius messagePlayerVictorius = null)
	{
		Client.Log("VelnotoGame.OnGameEnded Victory = " + playerVictory);
		Client.Get().OnGameEnded(playerVictory);
		Telemetry.Instance.RegistryClientEndGameTelemetryEvent(Client.GetUniverse(), messagePlayerVictorius);
	}

	/// <summary>
	/// Shuts down the client on every quit attempt. Until allowQuitting is true, the quit is
	/// cancelled and routed through RequestApplicationQuit(true), which skips the telemetry flush.
	/// </summary>
	private void OnApplicationQuit()
	{
		if (this.client != null)
		{
			this.client.ShutdownClient();
		}
		if (!this.allowQuitting)
		{
			Get().RequestApplicationQuit(true);
			Application.CancelQuit();
		}
	}

	/// <summary>
	/// Lazily creates a shared 1x1 white texture with point filtering, so GUI.color alone sets the
	/// color it draws.
	/// </summary>
	public static Texture2D GetBlankTexture()
	{
		if (VelnotoGame.blankTexture == null)
		{
			VelnotoGame.blankTexture = new Texture2D(1, 1);
			VelnotoGame.blankTexture.SetPixel(0, 0, Color.white);
			VelnotoGame.blankTexture.wrapMode = TextureWrapMode.Repeat;
			VelnotoGame.blankTexture.filterMode = FilterMode.Point;
			VelnotoGame.blankTexture.Apply();
		}
		return VelnotoGame.blankTexture;
	}

	public void OnRequestLeaveGame(object param)
	{
		this.RequestLeaveGame();
	}

	/// <summary>
	/// Defers GoToMainMenu. A multiplayer host first takes a lock and starts host migration, which
	/// OnMigrationComplete releases. Otherwise CheckAsyncLocks runs the action at once.
	/// </summary>
	public void RequestLeaveGame()
	{
		this.OnAsyncFunction = new Action(this.GoToMainMenu);
		if (NetworkLayer.Get().IsMultiplayerHost())
		{
			this.lockRefCount++;
			this.BeginMigrateHost();
		}
		this.CheckAsyncLocks();
		UIVersion.Ref.SetSeed(string.Empty);
	}

	/// <summary>
	/// Each async step adds one lock. For example, a host with telemetry reaches 2, and Quit runs
	/// only after both OnTelemetryFlushed and OnMigrationComplete. TimeOut then allows a later OS
	/// quit after 1 second for a host or 7 seconds otherwise.
	/// </summary>
	public void RequestApplicationQuit(bool calledByOnApplicationQuit = false)
	{
		if (onRequestApplicationQuit != null)
			onRequestApplicationQuit(calledByOnApplicationQuit);

		this.OnAsyncFunction = new Action(this.Quit);

		if (Telemetry.UseTelemetry() && !calledByOnApplicationQuit)
		{
			this.lockRefCount++;
			Telemetry.Instance.RegistryClientLogoffTelemetryEvent(Client.GetUniverse());
			Telemetry.Instance.Flush(new Action(this.OnTelemetryFlushed), true);
		}

		if (NetworkLayer.Get().IsMultiplayerHost())
		{
			this.lockRefCount++;
			this.BeginMigrateHost();
		}
		else
		{
			this.timeout = 7;
		}
		StartCoroutine(this.TimeOut());

		this.CheckAsyncLocks();
	}

	private IEnumerator TimeOut()
	{
		yield return new WaitForSeconds(this.timeout);
		this.allowQuitting = true;
	}

	/// <summary>
	/// Shows a popup with no buttons, so the player cannot dismiss it, until OnMigrationComplete
	/// closes it.
	/// </summary>
	private void BeginMigrateHost()
	{
		string text = Localization.Get().GetText("FE_MULTIPLAYER_GAME");
		UIManager.Get().ShowPopup(text, Localization.Get().GetText("FE_LEAVING_THE_GAME"), new ButtonData[0]);
		Client client = Client.Get();
		client.SendHostMigration();
	}

	public void OnMigrationComplete()
	{
		UIManager.Get().ClosePopup();
		this.lockRefCount--;
		this.CheckAsyncLocks();
	}

	public void OnTelemetryFlushed()
	{
		this.lockRefCount--;
		this.CheckAsyncLocks();
	}

	/// <summary>
	/// Runs only when no locks remain. A negative count is logged and reset to zero. The action is
	/// cleared after it runs, so it fires once per request.
	/// </summary>
	private void CheckAsyncLocks()
	{
		if (this.lockRefCount <= 0)
		{
			if (this.lockRefCount != 0)
			{
				Debug.LogError("lockRefCount is not 0, this shouldn't happen");
			}
			this.lockRefCount = 0;
			if (this.OnAsyncFunction != null)
			{
				this.OnAsyncFunction();
				this.OnAsyncFunction = null;
			}
		}
	}

	private void Quit()
	{
		this.StartCoroutine(this.ShutdownApp());
	}

	/// <summary>
	/// allowQuitting is set first so that the OnApplicationQuit triggered by Application.Quit is
	/// not cancelled. The UIManager is destroyed and 0.2 seconds pass before quitting.
	/// </summary>
	private IEnumerator ShutdownApp()
	{
		this.allowQuitting = true;
		Destroy(UIManager.Get());
		yield return new WaitForSeconds(0.2f);
		UnityEngine.Application.Quit();
		yield break;
	}

	public void OnConnectionFailed()
	{
		this.ConnectionFailed = true;
	}

	/// <summary>
	/// Centers a 250 by 100 box, for example at (835, 490) on a 1920 by 1080 screen. The text is
	/// drawn black one pixel offset and then white on top. A 50 pixel high Close button below the
	/// box returns to the main menu.
	/// </summary>
	private void DrawFatalNotification(string text)
	{
		float boxWidth = 250f;
		float boxHeight = 100f;
		GUI.color = new Color(0f, 0f, 0f, 0.5f);
		GUI.DrawTexture(new Rect((Screen.width - boxWidth) / 2f, (Screen.height - boxHeight) / 2f, boxWidth, boxHeight), VelnotoGame.GetBlankTexture());

		GUI.color = Color.black;
		GUI.Label(new Rect((Screen.width - boxWidth) / 2f + 1f, (Screen.height - boxHeight) / 2f + 1f, boxWidth, boxHeight), text, this.loadingStyle);
		GUI.color = Color.white;
		GUI.Label(new Rect((Screen.width - boxWidth) / 2f, (Screen.height - boxHeight) / 2f, boxWidth, boxHeight), text, this.loadingStyle);
		if (GUI.Button(new Rect((Screen.width - boxWidth) / 2f, (Screen.height - boxHeight) / 2f + boxHeight, boxWidth, boxHeight * 0.5f), "Close"))
		{
			this.GoToMainMenu();
		}
	}

	/// <summary>
	/// Only a multiplayer game still waiting for its start enters the game from this callback.
	/// </summary>
	public void OnEnteredPlayersStage()
	{
		Debug.Log("OnEnteredPlayersStage");
		if (NetworkLayer.Get().IsMultiplayer() && this.AwaitingStart)
		{
			EnterGame();
		}
	}

	private void OnNetworkLayerAuthSuccessCallback()
	{
		Telemetry.Instance.RegistryClientLogInTelemetryEvent(Client.GetUniverse());
	}

	/// <summary>
	/// Native entry points called once from Awake inside a try block.
	/// </summary>
	[DllImport("Galaxy64", EntryPoint = "ResetInstance")]
	public static extern void ResetInstance();

	[DllImport("GalaxyPeer64", EntryPoint = "GalaxyUserIsLoggedOn")]
	public static extern bool GalaxyUserIsLoggedOn();

	/// <summary>
	/// skip defaults to true, so an entry loads a scene only when skip is cleared in the inspector.
	/// </summary>
	[Serializable]
	public class SceneToLoad
	{
		public bool debug;

		public string name = string.Empty;

		public bool skip = true;
	}

	public enum LoadMode
	{
		SinglePlayer,
		Client,
		Host
	}
}
