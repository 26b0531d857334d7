using Backend;
using Backend.Civilizations;
using Backend.Core;
using Backend.Diplomacy;
using Backend.Espionage;
using Backend.Fleets;
using Backend.Galaxy;
using Backend.Leaders;
using Backend.Notifications;
using Backend.Research;
using Backend.Settlements;
using ProtoBuf;
using QiHe.Yaml.Grammar;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

/// <summary>
/// This is the main class to represent the galaxy map 
/// It handles objects within
/// 
/// When this object is enabled, the starmap is visible
/// </summary>
public class StageGalaxyView : Stage, IGalaxyManagerListener, IMessageReceiver
{
	/// <summary>
	/// Minimum gap, in seconds of Time.timeSinceLevelLoad, between two discovery sounds played by
	/// OnNodeExplored; a discovery that comes sooner is silent.
	/// </summary>
	const float OVERLAP_DISCOVERYAUDIO_SAFEZONE = 2.0f;

    public const string ACTIONID_BLOCK = "block";
    public const string ACTIONID_EXPLORE = "explore";
    public const string ACTIONID_COLONIZE = "colonize";
    public const string ACTIONID_ATTACK = "attack";
    public const string ACTIONID_TRAVEL = "travel";
    public const string ACTIONID_BUILD = "build";
    public const string ACTIONID_UNLOAD = "unload";
    public const string ACTIONID_BLOCKADE = "blockade";
    public const string ACTIONID_GUARD = "guard";
    public const string ACTIONID_UNGUARD = "unguard";
    public const string ACTIONID_DISENGAGE = "disengage";
    public const string ACTIONID_SKIP = "skip";
    public const string ACTIONID_UPGRADE = "upgrade";
    public const string ACTIONID_SLEEP = "sleep";
    public const string ACTIONID_SCRAP = "scrap";

    /// <summary>
    /// Prefabs cloned while building the map: StarSystemPrefab once per star, dynamicNodePrefab
    /// once per anomaly, WarpgatePrefab for Basic links and WormholePrefab for every other link
    /// type, and the lane-web prefabs once per CreateStars call.
    /// </summary>
    public GameObject StarSystemPrefab;
    public GameObject dynamicNodePrefab;
    public GameObject antaranSpawnPortalConstantPrefab;
    public GameObject antaranSpawnPortalStartPrefab;
    public GameObject WarpgatePrefab;
    public GameObject WormholePrefab;
    public GameObject starLaneWebPrefab;
	public GameObject dottedLanePrefab;
    public GameObject galaxyLaneWebPrefab;
    public GameObject highlightNodePrefab;
    public GameObject firstContactBling;

    /// <summary>
    /// Builds the PlanetInfo objects for each star in CreateDetailedStarSystem and rebuilds single
    /// planets in CreatePlanetContent.
    /// </summary>
    public PlanetsFactory planetFactory;

    // highlight for nodes!
    GameObject instancedHighlightForNodes;

    public GalaxyCamera galaxyCameraController;
    public CombatVisualization combatVisualization;
    public UUIStateGalaxy uuiGalaxy;

    public GameObject controller;
    public AntaranSpawnPortalVisual antaranSpawnPortalVisual;
    public StarSystemFleetsManager fleetIcons3D;
    public GalaxyFleetsManager fleetIcons2D;
    public VisualFleetsManager fleetsManager;
    public SettlementsManager settlements;
    public VisualGalaxyManager galaxyManager;

    public GalaxyVisualSettings setup;
    public RadarZone radarZoneManager;
    public EmpireZoneManager empireZoneManager;

	/// <summary>
	/// Lookup tables keyed by backend object ID; ClearUniverse empties them all together. stars
	/// holds the StarIcon of each star, planets the PlanetInfo, anomalies and warpGates their
	/// visual components.
	/// </summary>
	public Dictionary<int, StarIcon> stars = new Dictionary<int, StarIcon>();
    public Dictionary<int, AnomalyVisual> anomalies = new Dictionary<int, AnomalyVisual>();
    public Dictionary<int, PlanetInfo> planets = new Dictionary<int, PlanetInfo>();
    public Dictionary<int, WarpGateVisual> warpGates = new Dictionary<int, WarpGateVisual>();
    /// <summary>
    /// Every navigable visual (stars, anomalies, the spawn portal, planets and warp gates) is also
    /// stored here, so IDs must be unique across all these kinds; Dictionary.Add throws on a
    /// repeated key.
    /// </summary>
    public Dictionary<int, NavNodeVisual> nodes = new Dictionary<int, NavNodeVisual>();
    public Rect starIndicatorBounds = new Rect(30f, 30f, 30f, 30f);
    private Reporter report = new Reporter("StageGalaxyView");

    /// <summary>
    /// Roots of the star and anomaly objects. Destroying them in ClearUniverse takes all their
    /// children with them, and the spawn portal is parented under anomaliesContainer too.
    /// </summary>
    private GameObject starsContainer;
    private GameObject anomaliesContainer;
    public GameObject pathDrawersContainer;

    /// <summary>
    /// Three renderers of the same lane set, all built from one connection list in CreateStars and
    /// revealed or hidden pair by pair in OnNodeDiscovered and OnNodeUndiscovered.
    /// </summary>
    private UnconnectLine starLaneRenderer;
	private StarLaneVisual dottedLaneRenderer;

    private UnconnectLine galaxyLaneRenderer;

    public GameObject galaxyDecoration;
    public GameObject closeGalaxyPrefab;
    public GameObject farGalaxyPrefab;

    /// <summary>
    /// Supernova start messages whose end message has not yet arrived, matched by related star ID.
    /// </summary>
    List<MessageOnSupernovaStar> runningSupernovas = new List<MessageOnSupernovaStar>();
    /// <summary>
    /// Nodes now showing the guided-tutorial highlight, so the highlight can be stopped on each of
    /// them before a new one is set.
    /// </summary>
    List<NavNodeVisual> guidedTutorialHighlights = new List<NavNodeVisual>();

    public enum State
    {
        None = 0,
        PickToColonize,
        PickToAttack,
        PickToMove,
        PickToTravelJumpGate
    }

    /// <summary>
    /// The current target-picking mode. SetTargetPicking changes it and swaps the cursor; IsPicking
    /// and IsPickingAttackOverNode read it.
    /// </summary>
    State pickingState = State.None;
    /// <summary>
    /// Values run Move 0 to Block 6 by default order, so the explicit Sleep = 7 matches the next
    /// number in sequence.
    /// </summary>
    public enum FleetAction { Move = 0, Build, Skip, Guard, Work, Unload, Block, Sleep = 7 };
    /// <summary>
    /// When true, ChangeToPlanetView does nothing, so clicks cannot enter planet view.
    /// </summary>
    public bool enterPlanetsDisabled = false;
	/// <summary>
	/// Chosen by the player; when set, CycleToIdleFleetIfAutomaticCycleActive moves on to the next
	/// idle fleet after each fleet order.
	/// </summary>
	public bool automaticFleetCyclingRequested = false;

    public Light fleetLight;

	/// <summary>
	/// Time of the last discovery sound, compared with OVERLAP_DISCOVERYAUDIO_SAFEZONE in
	/// OnNodeExplored.
	/// </summary>
	private float lastDiscoveryAudioTime = 0.0f;
	/// <summary>
	/// Hides the outer orbit ring of every star visual while planet view is on (newState true) and
	/// shows the rings again when it turns off. The ToArray copy fixes the set of visuals before
	/// any of them is changed.
	/// </summary>
	internal void OnPlanetView(bool newState)
    {
        foreach (var visualNode in nodes.Select(m => m.Value).Where(m => m is StarVisual).ToArray())
        {
            ((StarVisual)visualNode).SetOuterOrbitVisibility(!newState);
        }
    }

    #region Notifications

    /// <summary>
    /// Notifications shown for the current turn. AddNotification adds without duplicates,
    /// GetBackEndNotifications appends from the backend, and CleanNotifications clears the list at
    /// each turn end.
    /// </summary>
    public List<Notification> notifications = new List<Notification>();

    #endregion

    /// <summary>
    /// Base camera height for switching between 3D star-system fleet icons and 2D galaxy fleet
    /// icons; LateUpdate scales it by the camera's maxZoom.
    /// </summary>
    public float cameraZoomLimit = 180f;

    /// <summary>
    /// Last music key picked by OnMusicAmbientPlayed; a change resets the audio channel resumes.
    /// </summary>
    public string lastMusicKey = string.Empty;
    public List<Notification> TurnNotifications
    {
        get { return this.notifications; }
    }

    /// <summary>
    /// ID of the spy agent now selected, or -1 for none; SelectSpy sets it and DeselectSpy puts it
    /// back to -1.
    /// </summary>
    public int selectedSpyID = -1;
    public bool HasSelectedSpy { get { return selectedSpyID != -1; } }
    /// <summary>
    /// True only when a spy is selected and the universe's agent with that ID reports it can take
    /// orders.
    /// </summary>
    public bool CanMoveSpy { get { return HasSelectedSpy && Client.GetUniverse().GetObject<SpyAgent>(selectedSpyID).CanReceiveOrders(); } }

    // Fleet & Planet methods
    public bool IsGalaxyScreen()
    {
        // The galaxy screen counts as shown when this stage is active and none of the planet,
        // full-planet or combat UI states is present.
        return gameObject.activeInHierarchy && !this.IsPlanetScreen() && !this.IsFullPlanetScreen() && !this.IsCombatScreen();
    }

    public bool IsPlanetScreen()
    {
        // Each screen test asks UIManager for a state of its type and treats a non-null result as
        // that screen being shown, but only while this stage's object is active.
        return gameObject.activeInHierarchy && UIManager.Get().GetState<UIStatePlanet>(0, string.Empty) != null;
    }

    public bool IsCombatScreen()
    {
        return gameObject.activeInHierarchy && UIManager.Get().GetState<UIStateCombat>(0, string.Empty) != null;
    }

    public bool IsFullPlanetScreen()
    {
        return gameObject.activeInHierarchy && UIManager.Get().GetState<UIStateFullPlanet>(0, string.Empty) != null;
    }

    /// <summary>
    /// Runs once when the stage loads: it links the galaxy manager back to this view, sets
    /// Universe.scale from the visual settings, and subscribes to the message-sink and localization
    /// messages that OnMessage handles.
    /// </summary>
    public override void OnStageLoaded()
    {
        if (setup == null)
        {
            Debug.LogError("PlanetsFactory not properly configured. Missing setup property (GalaxyVisualSetting).");
        }
        if(galaxyManager != null && galaxyManager.mainObserver == null)
        {
            // This view becomes the galaxy manager's listener only when none is set yet, so an
            // observer assigned earlier is kept.
            galaxyManager.mainObserver = this;
        }

        // Set initial universe scale
        Universe.scale = this.setup.scaleGalaxy;

        // Each registration here has a matching UnregisterObserver in OnStageDestroyed; a new
        // message type needs both lines, or this stage stays subscribed after it is destroyed.
        VelnotoGame.Get().MsgSink.RegisterObserver<MessageOnNodeChanged>(this);
        VelnotoGame.Get().MsgSink.RegisterObserver<MessageHighlightNode>(this);
        VelnotoGame.Get().MsgSink.RegisterObserver<MessageOnShipBlueprintUpgraded>(this);
        VelnotoGame.Get().MsgSink.RegisterObserver<MessagePlayerVictorius>(this);
        VelnotoGame.Get().MsgSink.RegisterObserver<MessageGuidedTutorial>(this);
        VelnotoGame.Get().MsgSink.RegisterObserver<MessageOnAntaranSpawnPortalCreated>(this);
        VelnotoGame.Get().MsgSink.RegisterObserver<MessageOnAntaranSpawnPortalDetected>(this);
        VelnotoGame.Get().MsgSink.RegisterObserver<MessageOnAntaranSpawnPortalDestroyed>(this);
        VelnotoGame.Get().MsgSink.RegisterObserver<MessageAntaranEventFrontend>(this);
        VelnotoGame.Get().MsgSink.RegisterObserver<MessageOnAntaranPortalOpened>(this);
        VelnotoGame.Get().MsgSink.RegisterObserver<MessageOnAntaranPortalClosed>(this);
        VelnotoGame.Get().MsgSink.RegisterObserver<MessageServerStatusChanged>(this);
        Localization.Get().Messages.RegisterObserver<Localization.MessageOnMainLanguageChanged>(this);

        // The base stage load runs after the subscriptions, and the galaxy UI is told it has
        // loaded last.
        base.OnStageLoaded();

		this.uuiGalaxy.OnLoaded();
    }

    /// <summary>
    /// Runs every frame: it keeps the galaxy UI object active only on the galaxy screen, turns the
    /// fleet light off when the current UI state is a planet or full-planet view, and shows the
    /// dotted lanes only at zooms where star systems are drawn.
    /// </summary>
    public override void Update()
    {
        // SetActive is called only when the active state differs from IsGalaxyScreen, so nothing
        // changes on frames where they already agree.
        if (this.uuiGalaxy.gameObject.activeSelf != this.IsGalaxyScreen())
        {
            this.uuiGalaxy.gameObject.SetActive(this.IsGalaxyScreen());
        }

        // Only the current (top) UI state is checked here, unlike IsPlanetScreen, which looks for
        // the state anywhere UIManager finds it.
        if (UIManager.Get().GetCurrentState().GetType() == typeof(UIStatePlanet) || UIManager.Get().GetCurrentState().GetType() == typeof(UIStateFullPlanet))
        {
            fleetLight.enabled = false;
        }
        else
        {
            fleetLight.enabled = true;
        }
		// dottedLaneRenderer is set in CreateStars, so this line needs BuildUniverse to have run
		// before the first Update.
		this.dottedLaneRenderer.gameObject.SetActive(this.galaxyCameraController.IsZoomShowingStarSystems());

        base.Update();
    }
    /// <summary>
    /// Switches fleet icons between the 3D star-system set and the 2D galaxy set based on camera
    /// height. Nothing happens while a planet, full-planet or combat state is present.
    /// </summary>
    public void LateUpdate()
    {
        bool astate = UIManager.Get().GetState<UIStatePlanet>(0, string.Empty) != null;
        bool lstate = UIManager.Get().GetState<UIStateFullPlanet>(0, string.Empty) != null;
        bool cstate = UIManager.Get().GetState<UIStateCombat>(0, string.Empty) != null;

        if(astate || lstate || cstate)
        {
            return;
        }

        // Worked example: cameraZoomLimit 180 and maxZoom 800 give 180 * (800 / 800) = 180;
        // maxZoom 1600 gives 360, so the switch point grows with the camera's zoom range.
        float refZoomDistance = this.cameraZoomLimit * (this.galaxyCameraController.maxZoom / 800.0f); //hardcoded from Galaxy scene

        // Camera height above this stage's own origin, so moving the stage object does not shift
        // the switch point.
        float currentCamZoom = GameStage.Ref.cameraObj.position.y - this.transform.position.y;

        // Each branch runs only when the 2D icons' VisibleByZoom flag disagrees with the zoom, so
        // the swap happens once per crossing and not every frame. For example, with a reference of
        // 180 a camera at 200 shows the 2D icons once, and the next call to this branch comes only
        // after the camera drops below 180.
        if (currentCamZoom >= refZoomDistance && !fleetIcons2D.VisibleByZoom)
        {
            fleetIcons3D.ChangeStarSystemFleetIconsZoomvisibility(false);
            fleetIcons2D.ChangeGalaxyFleetIconsZoomVisibility(true);
        }
        else if(currentCamZoom < refZoomDistance && fleetIcons2D.VisibleByZoom)
        {
            fleetIcons2D.ChangeGalaxyFleetIconsZoomVisibility(false);
            fleetIcons3D.ChangeStarSystemFleetIconsZoomvisibility(true);
        }
    }

    /// <summary>
    /// Undoes the subscriptions made in OnStageLoaded and BuildUniverse, then lets the galaxy UI
    /// unload, and only after that runs the base stage teardown.
    /// </summary>
    public override void OnStageDestroyed()
    {
		Localization.Get().Messages.UnregisterObserver<Localization.MessageOnMainLanguageChanged>(this);
		VelnotoGame.Get().MsgSink.UnregisterObserver<MessageServerStatusChanged>(this);
		VelnotoGame.Get().MsgSink.UnregisterObserver<MessageOnAntaranPortalClosed>(this);
        VelnotoGame.Get().MsgSink.UnregisterObserver<MessageOnAntaranPortalOpened>(this);
        VelnotoGame.Get().MsgSink.UnregisterObserver<MessageAntaranEventFrontend>(this);
        VelnotoGame.Get().MsgSink.UnregisterObserver<MessageOnAntaranSpawnPortalDestroyed>(this);
        VelnotoGame.Get().MsgSink.UnregisterObserver<MessageOnAntaranSpawnPortalDetected>(this);
        VelnotoGame.Get().MsgSink.UnregisterObserver<MessageOnAntaranSpawnPortalCreated>(this);
        VelnotoGame.Get().MsgSink.UnregisterObserver<MessageOnNodeChanged>(this);
        VelnotoGame.Get().MsgSink.UnregisterObserver<MessageHighlightNode>(this);
        VelnotoGame.Get().MsgSink.UnregisterObserver<MessageOnShipBlueprintUpgraded>(this);
        VelnotoGame.Get().MsgSink.UnregisterObserver<MessagePlayerVictorius>(this);
        VelnotoGame.Get().MsgSink.UnregisterObserver<MessageGuidedTutorial>(this);
        // These are registered with Client in BuildUniverse, not with MsgSink.
        Client.Get().UnregisterMessageObserver<MessageOnPlayerTurnEnded>(this);
        Client.Get().UnregisterMessageObserver<MessageRefreshPlanet>(this);
        Client.Get().UnregisterMessageObserver<MessageGoToObject>(this);
        Client.Get().UnregisterMessageObserver<MessageOnFleetAction>(this);
        Client.Get().UnregisterMessageObserver<MessageOnFleetActionDestroyPlanet>(this);
        Client.Get().UnregisterMessageObserver<MessageOnTransitionEnded>(this);
        Client.Get().UnregisterMessageObserver<MessageRefreshTraffic>(this);
        Client.Get().UnregisterMessageObserver<MessageRemoveTraffic>(this);

        this.uuiGalaxy.OnUnloaded();

        base.OnStageDestroyed();
    }

    public override void OnStageEnabled()
    {
        // If the local race's resource is shielded, the Startup level is loaded and the method
        // returns before the base enable, music and fade-in run.
        if (Client.Get().IsResourceShielded(Client.GetLocalPlayerCivilization().race.filename, false))
        {
            Application.LoadLevel("Startup");
            return;
        }

        base.OnStageEnabled();

        // The interceptor can rewrite the ambient music key before it plays (see
        // OnMusicAmbientPlayed), so it is pushed before the Play call it has to catch.
        AudioManager.Ref.PushEventInterceptor("MUSIC_AMBIENT", this.OnMusicAmbientPlayed);
        AudioManager.Ref.Play("MUSIC_AMBIENT");

        VelnotoGame.Get().StartFadeIn();

		// Turns on the STRATEGY_ACTIONS input maps; End turns them off again.
		GameInput.Get().SetMapStatesById(true, "STRATEGY_ACTIONS");
	}

    /// <summary>
    /// Intercepts a request to play MUSIC_AMBIENT and swaps the key by reference. For example,
    /// while the local civilization is at war, MUSIC_AMBIENT becomes MUSIC_WAR.
    /// </summary>
    void OnMusicAmbientPlayed(ref string key, ref object[] parameters)
    {
        bool atWar = Client.GetLocalPlayerCivilization().diplomacy.IsAtWar;
        key = atWar ? "MUSIC_WAR" : "MUSIC_AMBIENT";
        // Channel resumes are reset only when the chosen key changes. Because lastMusicKey starts
        // empty, the first interception always resets them.
        if (this.lastMusicKey != key)
        {
            AudioManager.Ref.ResetChannelResumes();
        }
        this.lastMusicKey = key;
    }

    /// <summary>
    /// Looks the ID up in planets first, then in warpGates, then among all nodes, and returns the
    /// first CelestialBodyInfo found, or null. Planets resolve directly, gates through their own
    /// component, and any other node through a component in its children.
    /// </summary>
    public CelestialBodyInfo GetCelestialBodyInfo(int id)
    {
        if(planets.ContainsKey(id))
        {
            return planets[id];
        }
        else if(warpGates.ContainsKey(id))
        {
            return warpGates[id].GetComponent<CelestialBodyInfo>();
        }
        else if(nodes.ContainsKey(id))
        {
            return nodes[id].gameObject.GetComponentInChildren<CelestialBodyInfo>();
        }
    
        return null;
    }

    /// <summary>
    /// Typed lookup into nodes. It returns null when the ID is unknown or when the stored visual is
    /// not a T; in the second case a warning is logged through Reporter.
    /// </summary>
    public T Get<T>(int id) where T : NavNodeVisual
    {
        NavNodeVisual val = null;
        if (!this.nodes.TryGetValue(id, out val))
            return null;
        // If LogWarning returns false, control falls through to val as T, which is also null for a
        // visual of another type, so a type mismatch always yields null. Callers that use the
        // result without a null check depend on the ID and type being right.
        if (!(val is T) && Reporter.LogWarning("The founded object is of type " + val.GetType() + " and not of type " + typeof (T)))
            return default (T);
        return val as T;
    }

    #region debug
    void RenderPlayersList()
    {
        List<Player> players = new List<Player>();
        foreach (Player player in Client.GetUniverse().GetPlayers().Values)
        {
            if (player.type != PlayerType.Player)
                continue;
            players.Add(player);
        }

        if (players.Count <= 1) return;

        GUILayout.BeginArea(new Rect(32, 32, 250, players.Count * 32));
        foreach (Player player in players)
        {
            GUILayout.Label(player.playerID + " " + player.name + " " + Client.GetUniverse().GetRaceByKey(player.raceKey).name + " tc = " + player.turnComplete);
        }
        GUILayout.EndArea();
    }

    public void OnGUI()
    {
    }
    #endregion

    bool buildingUniverse = false;
    /// <summary>
    /// Rebuilds the whole map from the client universe. The order matters: old visuals are cleared
    /// first, client observers are registered, the galaxy UI state is pushed, every visual is
    /// created and registered in the dictionaries, and only then does the galaxy manager build and
    /// the camera initialise and start the intro on the home star.
    /// </summary>
    public void BuildUniverse()
    {
        // ClearUniverse empties every lookup dictionary; without it the Add calls below would
        // throw on IDs left from an earlier build.
        ClearUniverse();
        // While this flag is true, OnNodeExplored plays no discovery sound, so node events raised
        // during the build stay silent.
        buildingUniverse = true;
        galaxyCameraController.activeMgr.Reset();

        // These client observers are removed again in OnStageDestroyed.
        Client.Get().RegisterMessageObserver<MessageOnPlayerTurnEnded>(this);
        Client.Get().RegisterMessageObserver<MessageRefreshPlanet>(this);
        Client.Get().RegisterMessageObserver<MessageGoToObject>(this);
        Client.Get().RegisterMessageObserver<MessageOnFleetAction>(this);
        Client.Get().RegisterMessageObserver<MessageOnFleetActionDestroyPlanet>(this);
        Client.Get().RegisterMessageObserver<MessageOnTransitionEnded>(this);
        Client.Get().RegisterMessageObserver<MessageRefreshTraffic>(this);
        Client.Get().RegisterMessageObserver<MessageRemoveTraffic>(this);

        GalaxyCamera camController = controller.GetComponent<GalaxyCamera>();

        UIManager.Get().PushState<UIStateGalaxy>(this);

        // CreateAnomalies must run before CreateAntaranSpawnPortalVisual, because the portal is
        // parented under the anomaliesContainer that the first call creates.
        CreateGalaxy();
        CreateStars();
        CreateAnomalies();
        CreateAntaranSpawnPortalVisual();
        // The listener callbacks below find visuals only through nodes, so the galaxy manager
        // builds after every star, planet, gate, anomaly and portal visual is registered.
        galaxyManager.Build();

        // Constructor and Init funcs to Initialize starsystems.
        camController.Initialize();

        // The home star's StarIcon is read straight from stars, which throws if the local
        // civilization's home star was not built.
        fleetIcons3D.gameObject.SetActive(true);
        Star homeSystem = Client.GetUniverse().GetLocalPlayerCivilization().homeStar;
        StarIcon homeSystemIcon = stars[homeSystem.ID];
        galaxyCameraController.SetIntro(homeSystemIcon, this); //for  intro
        buildingUniverse = false;
    }
    /// <summary>
    /// Places the near and far galaxy decoration prefabs at the world origin under
    /// galaxyDecoration. ClearUniverse does not remove them.
    /// </summary>
    private void CreateGalaxy()
    {
        GameObject closeGalaxy = GameObject.Instantiate(closeGalaxyPrefab, Vector3.zero, Quaternion.identity) as GameObject;
        GameObject farGalaxy = GameObject.Instantiate(farGalaxyPrefab, Vector3.zero, Quaternion.identity) as GameObject;
        closeGalaxy.transform.parent = galaxyDecoration.transform;
        farGalaxy.transform.parent = galaxyDecoration.transform;
    }
    /// <summary>
    /// Destoys All Universe Props , and clears camera info too
    /// </summary>
    public void ClearUniverse()
    {
        // Both managers are cleared before the containers are destroyed, and then all five lookup
        // dictionaries are emptied, so no entry points at a destroyed object.
        galaxyManager.ClearAll();
        fleetsManager.ClearAll();

        // Remove the root
        if (starsContainer != null)
        {
            Destroy(starsContainer.gameObject);
        }

        if (anomaliesContainer != null)
        {
            Destroy(anomaliesContainer.gameObject);
        }

        stars.Clear();
        planets.Clear();
        anomalies.Clear();
        warpGates.Clear();
        nodes.Clear();
    }

    /// <summary>
    /// Builds one star-system object per universe star and its planets and gates. It also collects
    /// the unique warp-to-warp connections and builds the star-lane, dotted-lane and galaxy-lane
    /// renderers from that one list.
    /// </summary>
    public void CreateStars()
    {
        List<Star> starList = Client.GetUniverse().Stars;

        // stars root
        starsContainer = new GameObject("Stars");
        // Every star, lane web and dotted lane goes under this new root, so destroying the root in
        // ClearUniverse removes them all at once.
        starsContainer.transform.parent = this.transform;

        GameObject starSystem;

        // One list of connection pairs, filled while walking the stars, feeds all three lane
        // renderers, so they always hold the same lanes.
        List<UnconnectLine.ConnectionPair> connectionlist = new List<UnconnectLine.ConnectionPair>();
        {
            GameObject starLaneWeb = GameObject.Instantiate(starLaneWebPrefab, starsContainer.transform.position, Quaternion.identity) as GameObject;
            starLaneWeb.transform.parent = starsContainer.transform;
            // Initialised with false and started inactive; unlike the galaxy lane web below, which
            // is initialised with true.
            starLaneWeb.GetComponent<UnconnectLine>().Init(false);
            this.starLaneRenderer = starLaneWeb.GetComponent<UnconnectLine>();
            this.starLaneRenderer.gameObject.SetActive(false);
        }

        {
            // The dotted-lane renderer is built with the galaxy scale as well as the pairs, and
            // Update shows it only at star-system zoom.
            GameObject dottedLane = GameObject.Instantiate(this.dottedLanePrefab, starsContainer.transform.position, Quaternion.identity) as GameObject;
            dottedLane.transform.parent = starsContainer.transform;
			this.dottedLaneRenderer = dottedLane.GetComponent<StarLaneVisual>();
        }

        // Backend positions map to Unity axes with y and z swapped and scaled by scaleGalaxy. For
        // example, backend (2, 3, 5) at scale 10 becomes (20, 50, 30).
        foreach (Star _star in starList)
        {
            // Create the Star Orbits.
            Vector3 starPos = new Vector3(_star.position.x * setup.scaleGalaxy, _star.position.z * setup.scaleGalaxy, _star.position.y * setup.scaleGalaxy);

            // Create the System gameobject, add the child relationship with itself to use visual fx.
            starSystem = GameObject.Instantiate(StarSystemPrefab, starPos, Quaternion.identity) as GameObject;
            // A failed instantiation is logged and the registration block is skipped for that
            // star.
            if (starSystem == null)
            {
                Debug.LogError("cannot instantiate star");
            }

            StarVisual newStarVisual = null;
            if (starSystem != null)
            {
                starSystem.transform.parent = starsContainer.transform;
                StarIcon starIcon = starSystem.GetComponent<StarIcon>();
                newStarVisual = starSystem.GetComponent<StarVisual>();
                // The star visual gets its backend data before anything else uses it, and the
                // StarIcon keeps both an ID handle and the star's art object.
                newStarVisual.SetupNodeData(_star);

                starIcon.StarData = new ID<Star>(_star);
                starIcon.star = newStarVisual.ArtObject;

                // Each star goes into stars and nodes under the same ID before
                // CreateDetailedStarSystem adds its planets and gates under their own IDs.
                stars.Add(_star.ID, starIcon);
                nodes.Add(_star.ID, newStarVisual);
                // This must come before the radius below, because it fills starIcon.warpGates.
                CreateDetailedStarSystem(starIcon);

                // The outer orbit radius is the distance from the star to its first warp gate, so
                // every star needs at least one gate. For example, a star at (0,0,0) with its
                // first gate at (3,0,4) gets a radius of 5.
                Vector3 diff = starIcon.transform.position - starIcon.warpGates[0].transform.position;

                float radius = diff.magnitude;
                newStarVisual.outerOrbitRender = newStarVisual.InstantiateChild<OutterOrbit>(AssetManager.Get().Resource<GameObject>("ContentPrefabs/Galaxy/OutterOrbit.prefab"));
                newStarVisual.outerOrbitRender.Initialize(radius);
            }

            // Every gate of the star is registered in warpGates, and its interstellar endpoints
            // are looked at for lanes.
            foreach (GameObject warpGateGo in stars[_star.ID].warpGates)
            {
                WarpGateVisual warpgateVisual = warpGateGo.GetComponent<WarpGateVisual>();
                // The same gate visual is already in nodes from CreateDetailedStarSystem; here it
                // is added to the gate-only table under the same ID.
                this.warpGates.Add(warpgateVisual.WarpgateSource.ID, warpgateVisual);

                Warpgate warpgate = warpgateVisual.WarpgateSource;
                foreach (NavigationNode connection in warpgate.GetAllInterstelarEndPoints())
                {
					// A link is left out when both ends carry jump gates with the same
					// JumpGateOwner and this endpoint appears at most once in the gate's endpoint
					// list. The loop is already on that endpoint, so the count is at least 1, and
					// such a link is drawn only when the endpoint is listed two or more times.
					if (warpgate.HasJumpGate() && connection.HasJumpGate() && warpgate.JumpGateOwner() == connection.JumpGateOwner() && warpgate.GetAllInterstelarEndPoints().Count(m => m == connection) <= 1)
						continue;

					if (connection is Warpgate)
                    {
                        // Only warp-to-warp links become lanes. Contains uses ConnectionPair
                        // equality to stop a pair from being added twice within this list.
                        if (!connectionlist.Contains(new UnconnectLine.ConnectionPair(warpgate, connection, warpgate.linkType)))
                        {
                            connectionlist.Add(new UnconnectLine.ConnectionPair(warpgate, connection, warpgate.linkType));
                        }
                    }
                }
            }
        }

        // The lane pairs are built only after all stars are processed, because a lane's far end
        // may belong to a star handled later in the loop.
        this.starLaneRenderer.GetComponent<UnconnectLine>().Build(connectionlist);
		this.dottedLaneRenderer.Build(connectionlist, this.setup.scaleGalaxy);

        {
            // The galaxy-wide lane web is initialised with true and built from the same pairs; its
            // per-pair colours are set later by UpdateLaneColors.
            GameObject galaxyLaneWeb = GameObject.Instantiate(galaxyLaneWebPrefab, starsContainer.transform.position, Quaternion.identity) as GameObject;
            galaxyLaneWeb.transform.parent = starsContainer.transform;
            UnconnectLine glanewebc = galaxyLaneWeb.GetComponent<UnconnectLine>();
            glanewebc.Init(true);

            this.galaxyLaneRenderer = glanewebc;

            glanewebc.Build(connectionlist);
        }
    }
	
    /// <summary>
    /// With initialCall true it creates the Anomalies root, and the first build uses that. Later
    /// calls, made at each TurnComplete, reuse the root, add visuals only for anomalies not yet
    /// known here, and update whether each one is shown.
    /// </summary>
    public void CreateAnomalies(bool initialCall = true)
    {
        List<Anomaly> anomalyList = Client.GetUniverse().Anomalies;

        // Calling with false before any initial call leaves anomaliesContainer null, and the first
        // new anomaly would then fail when it is parented.
        if (initialCall ==true)
        {
            anomaliesContainer = new GameObject("Anomalies");
            anomaliesContainer.transform.parent = this.transform;
        }

        GameObject anomalyObj;
		
        // Omniscient civilizations see every anomaly that is not consumed, whatever their known
        // list holds.
        bool omniscient = Client.GetUniverse().GetLocalPlayerCivilization().IsOmniscient();
		foreach (Anomaly anomaly in anomalyList)
        {
            // New anomalies are created hidden and registered in anomalies and nodes; existing
            // ones are only re-checked below.
            if (anomalies.ContainsKey(anomaly.ID) == false)
            {
                // Same axis mapping as for stars: backend y becomes Unity z and backend z becomes
                // Unity y, both times scaleGalaxy.
                Vector3 starPos = new Vector3(anomaly.position.x * setup.scaleGalaxy, anomaly.position.z * setup.scaleGalaxy, anomaly.position.y * setup.scaleGalaxy);

                // Create the Anomoly gameobject, add the child relationship with itself to use visual fx.
                anomalyObj = GameObject.Instantiate(dynamicNodePrefab, starPos, Quaternion.identity) as GameObject;
                if (anomalyObj == null)
                {
                    Debug.LogError("cannot instantiate anomaly");
                }

                if (anomalyObj != null)
                {
                    anomalyObj.transform.parent = this.anomaliesContainer.transform;
                    AnomalyVisual AnoVisual = anomalyObj.GetComponent<AnomalyVisual>();

                    AnoVisual.AnomalyData = new ID<Anomaly>(anomaly);
                    AnoVisual.anomaly = anomalyObj;

                    anomalies.Add(anomaly.ID, AnoVisual);
                    AnoVisual.SetupNodeData(anomaly);
                    nodes.Add(anomaly.ID, AnoVisual);

                    // Created inactive, so the visibility pass below decides whether it shows.
                    anomalies[anomaly.ID].gameObject.SetActive(false);
                }
            }

            // Consumed anomalies are skipped in both branches and keep whatever active state they
            // already had.
            if (this.anomalies[anomaly.ID] != null)
            {
                if (this.anomalies[anomaly.ID].AnomalyData.obj != null)
                {
                    // An inactive anomaly becomes active when the local civilization knows it, is
                    // omniscient, or the universe has showAnomalies set.
                    if (!this.anomalies[anomaly.ID].gameObject.activeInHierarchy)
					{
						if (this.anomalies[anomaly.ID].AnomalyData.obj.consumed)
							continue;

						bool found = Client.GetLocalPlayerCivilization().knownAnomalies.Find(st => st.ID == anomaly.ID) != null;
						// The detection sound plays only for a known anomaly that is still
						// inactive, which means once, on the pass where it is first shown, and
						// never during automatic play.
						if (found && !Client.GetLocalPlayer().automaticPlay && AudioManager.Ref != null)
						{
							AudioManager.Ref.Play("ANOMALY_DETECTED");
						}

						if(found || omniscient || Client.GetLocalPlayerCivilization().universe.showAnomalies)
						{
							this.anomalies[anomaly.ID].gameObject.SetActive(true);
						}
                    }
                    else
                    {
                        // An active anomaly is hidden again only when none of the three visibility
                        // reasons still applies.
                        if (this.anomalies[anomaly.ID].AnomalyData.obj.consumed)
                        {
                            continue;
                        }

                        bool found = Client.GetLocalPlayerCivilization().knownAnomalies.Find(st => st.ID == anomaly.ID) != null;
                        if (!omniscient && !found && !Client.GetLocalPlayerCivilization().universe.showAnomalies)
                        {
                            this.anomalies[anomaly.ID].gameObject.SetActive(false);
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// Only deactivates the visual; the entries stay in anomalies and nodes, and an unknown ID is
    /// ignored.
    /// </summary>
    public void RemoveAnomaly(int stID)
    {
        if (this.anomalies.ContainsKey(stID))
        {
            this.anomalies[stID].gameObject.SetActive(false);
        }
    }

    /// <summary>
    /// Creates the visual for the universe's Antaran spawn portal, if there is one. It registers
    /// the visual in nodes, shows it with its open animation only if the local civilization's
    /// visibility slot is set, and hands it the start-portal prefab.
    /// </summary>
    private void CreateAntaranSpawnPortalVisual()
    {
        AntaranSpawnPortal antaranSpawnPortal = Client.GetUniverse().antaranSpawnPortal;

        if (antaranSpawnPortal != null)
        {
            Vector3 portalPosition = new Vector3(antaranSpawnPortal.position.x * setup.scaleGalaxy, antaranSpawnPortal.position.z * setup.scaleGalaxy, antaranSpawnPortal.position.y * setup.scaleGalaxy);

            // Create the Antaran Spawn Portal gameobject, add the child relationship with itself to use visual fx.
            GameObject antaranSpawnPortalObj = GameObject.Instantiate(antaranSpawnPortalConstantPrefab, portalPosition, Quaternion.identity) as GameObject;
            if (antaranSpawnPortalObj == null)
            {
                Debug.LogError("cannot instantiate Antaran Spawn Portal");
            }

            if (antaranSpawnPortalObj != null)
            {
                // The portal is parented under the anomalies root, so CreateAnomalies(true) must
                // have run first.
                antaranSpawnPortalObj.transform.parent = this.anomaliesContainer.transform;
                AntaranSpawnPortalVisual AntaranSpawnPortalVisual = antaranSpawnPortalObj.GetComponent<AntaranSpawnPortalVisual>();
                // A component is added when the prefab lacks one, so the code below always has a
                // visual to set up.
                if(AntaranSpawnPortalVisual == null)
                {
                    AntaranSpawnPortalVisual = antaranSpawnPortalObj.AddComponent<AntaranSpawnPortalVisual>();
                }
                AntaranSpawnPortalVisual.AntaranSpawnPortalData = new ID<AntaranSpawnPortal>(antaranSpawnPortal);
                this.antaranSpawnPortalVisual = AntaranSpawnPortalVisual;
                this.antaranSpawnPortalVisual.SetupNodeData(antaranSpawnPortal);
                nodes.Add(antaranSpawnPortal.ID, this.antaranSpawnPortalVisual);
                // Hidden by default; the visibility check below turns it on only for civilizations
                // that can see it.
                this.antaranSpawnPortalVisual.gameObject.SetActive(false);

                Civilization currentCiv = Client.GetUniverse().GetCivilizationByID(Client.GetLocalCivilizationID());
                // Visibility is indexed by the civilization's index field, not by its ID.
                if (antaranSpawnPortal.Visibility.Get(currentCiv.index) == true)
                {
                    this.antaranSpawnPortalVisual.gameObject.SetActive(true);
                    this.antaranSpawnPortalVisual.PlayOpenAnimation();
                }
                // Runs whatever the visibility was, so the visual holds its start prefab even
                // while hidden.
                this.antaranSpawnPortalVisual.SetSpawnPortalStartPrefab(this.antaranSpawnPortalStartPrefab);
            }
        }
    }

    /// <summary>
    /// Callback for the spawn-portal open animation. It ends the -26 animation that the
    /// MessageOnAntaranSpawnPortalDetected branch of OnMessage starts.
    /// </summary>
    private void OnAntaranSpawnPortalAnimationEnd()
    {
        VelnotoGame.Get().synchronizator.NotifyAnimationEnded(-26);
    }

    /// <summary>
    /// Callback for the star's interdimensional-portal open animation. It ends the -27 animation
    /// that the MessageOnAntaranPortalOpened branch of OnMessage starts.
    /// </summary>
    private void OnAntaranInterdimensionalPortalAnimationEnd()
    {
        VelnotoGame.Get().synchronizator.NotifyAnimationEnded(-27);
    }

    /// <summary>
    /// Moves the one spawn-portal visual to the portal's new position and rebinds it to the new
    /// data, creating it first if it does not exist yet.
    /// </summary>
    private void RespawnAntaranSpawnPortalVisual(AntaranSpawnPortal antaranSpawnPortal, bool isVisible)
    {
        // Creation also adds the portal to nodes, so it is done only when no visual exists; a
        // second Add with the same ID would throw.
        if(this.antaranSpawnPortalVisual == null)
        {
            CreateAntaranSpawnPortalVisual();
        }

        Vector3 newStarPos = new Vector3(antaranSpawnPortal.position.x * setup.scaleGalaxy, antaranSpawnPortal.position.z * setup.scaleGalaxy, antaranSpawnPortal.position.y * setup.scaleGalaxy);
        this.antaranSpawnPortalVisual.transform.localPosition = newStarPos;
        this.antaranSpawnPortalVisual.AntaranSpawnPortalData = new ID<AntaranSpawnPortal>(antaranSpawnPortal);
        this.antaranSpawnPortalVisual.SetupNodeData(antaranSpawnPortal);
        // Always left hidden here; a later MessageOnAntaranSpawnPortalDetected decides whether it
        // shows.
        this.antaranSpawnPortalVisual.gameObject.SetActive(false);
    }

    /// <summary>
    /// Builds the planets and warp gates inside one star. Each is registered in the lookup tables
    /// and starts hidden, and the gate objects are stored on the StarIcon in the order the star
    /// returns them.
    /// </summary>
    public void CreateDetailedStarSystem(StarIcon starV)
    {
        Star star = starV.StarData.obj;
        GameObject starGo = starV.gameObject;

        // Build Detailed planets for the star
        starV.planets = this.planetFactory.BuildPlanets(star.GetPlanets(), starGo.transform);
        // The factory's array may hold null slots; those are skipped and not registered.
        foreach (PlanetInfo info in starV.planets)
        {
            if (info == null)
            {
                continue;
            }
            SetupPlanet(info);
            // Planets start hidden and are shown when discovery events make them visible.
            info.gameObject.SetActive(false);
        }

        // Build warpgates for the star
        List<GameObject> localGates = new List<GameObject>();
        // Each gate is placed at its own scaled position and turned to face the far end of its
        // link, so the gate points along its lane.
        foreach (Warpgate warpgate in star.GetWarpgates())
        {
            // Backend positions go through Utils.Vec3ToInvVector3 before scaling, the same way for
            // the start and for the far end.
            Vector3 localstart = Utils.Vec3ToInvVector3(warpgate.position) * setup.scaleGalaxy;
            Vector3 localend = Utils.Vec3ToInvVector3(warpgate.GetEndPoint().position) * setup.scaleGalaxy;
            Quaternion lookrot = Quaternion.LookRotation(localend - localstart);

            // Basic links use WarpgatePrefab and every other link type uses WormholePrefab.
            GameObject gatego = GameObject.Instantiate((warpgate.linkType == LinkType.Basic) ? this.WarpgatePrefab : this.WormholePrefab,
                localstart, lookrot) as GameObject;
            WarpGateVisual warpgateVisual = gatego.GetComponent<WarpGateVisual>();

            warpgateVisual.SetupNodeData(warpgate);

            // The CelestialBodyInfo on the gate gets an ID handle, which GetCelestialBodyInfo
            // reaches through warpGates.
            gatego.GetComponent<CelestialBodyInfo>().celestialBody = new ID<CelestialBody>(warpgate);
            // Setting transform.parent keeps the world position, so the gate stays at its absolute
            // scaled position under the star.
            gatego.transform.parent = starV.transform;
            warpgateVisual.gameObject.SetActive(false);
            localGates.Add(gatego);
            nodes.Add(warpgate.ID, warpgateVisual);

            // All renderers of the gate are switched off, so only the dot added below marks the
            // gate.
            Renderer[] renders = warpgateVisual.GetComponentsInChildren<Renderer>();
            foreach (var render in renders)
            {
                render.enabled = false;
            }

            warpgateVisual.InstantiateChild<WarpNodeDot>(AssetManager.Get().Resource<GameObject>("ContentPrefabs/Galaxy/WarpNodeDot.prefab"));
        }
        // CreateStars reads warpGates[0] from this array right after this call, so at least one
        // gate is expected per star.
        starV.warpGates = localGates.ToArray();
    }

    /// <summary>
    /// Registers a built planet in planets and nodes, binds its node data, sets up any
    /// asteroid-field ring, and replays discovery if the galaxy manager already holds visual data
    /// for it, so a rebuilt planet comes back looking as known.
    /// </summary>
    void SetupPlanet(PlanetInfo planetInfo)
    {
        PlanetVisual planetvisual = planetInfo.GetComponent<PlanetVisual>();

        var planet = planetInfo.planetObj.obj;
        // planets is keyed by planet.id and nodes by planet.ID. Both Adds throw if the planet is
        // already registered, so DestroyPlanetContent must run before a rebuild.
        this.planets.Add(planet.id, planetInfo);
        this.nodes.Add(planet.ID, planetvisual);
        
        planetvisual.SetupNodeData(planet);

        AsteroidField af = planetInfo.GetComponent<AsteroidField>();
        if (af != null)
        {
            // The ring radius is the planet's orbit distance times the galaxy scale; for example,
            // orbitDistance 4 at scale 10 gives 40.
            af.radio = planet.orbitDistance * this.setup.scaleGalaxy;
            af.Initialize();
        }

        VisualPlanetData vData = galaxyManager.Get<VisualPlanetData>(planet.id);
        if(vData != null)
        {
            planetvisual.OnDiscovered(vData);
        }
    }

    /// <summary>
    /// Resets every gate to WarpGateVisual.defaultColor and clears every star's empire ring. Lane
    /// colours already sent to the galaxy lane renderer are not repainted here;
    /// RefreshWarpgatesColors does that.
    /// </summary>
    public void ClearEmpireLanesAndRings()
    {
        //Clear Lanes
        foreach (var warpGate in this.warpGates.Values)
        {
            warpGate.color = WarpGateVisual.defaultColor;
        }

        //Clear Rings
        foreach (var star in this.stars.Values)
        {
            star.ClearEmpireRing();
        }
    }

    /// <summary>
    /// Sends the current end colours of every warp-to-warp link to the galaxy lane renderer. Gates
    /// with no source are skipped, and the far gate is read from warpGates, which throws if it is
    /// not registered.
    /// </summary>
    public void RefreshWarpgatesColors()
    {
        foreach (var warpGate in this.warpGates.Values)
        {
            if (warpGate.WarpgateSource == null)
                continue;
            foreach (NavigationNode connection in warpGate.WarpgateSource.GetAllInterstelarEndPoints())
            {
                if (connection is Warpgate)
                {
                    int idCon = connection.ID;
                    UpdateLaneColors(warpGate, this.warpGates[idCon]);
                }
            }
        }
    }

    /// <summary>
    /// Recolours one lane with one colour per end. The pair is built from a's side with a's link
    /// type, so it must match a pair that was added in CreateStars.
    /// </summary>
    public void UpdateLaneColors(WarpGateVisual a, WarpGateVisual b)
    {
        if (a != null && b != null)
        {
            this.galaxyLaneRenderer.SetNodeColor(new UnconnectLine.ConnectionPair(a.WarpgateSource, b.WarpgateSource, a.WarpgateSource.linkType), a.color, b.color);
        }
    }

    /// <summary>
    /// Shows or hides a node's block marker to match the node data's blocked state. It logs an
    /// error and stops if the ID is not a navigation node, and it does nothing when the node has no
    /// visual or no marker.
    /// </summary>
    public void UpdateNavigationNodeBlockingState(VisualNodeData nodeData)
    {
        BlockMarker blocker = null;
        NavigationNode node = (Client.GetUniverse().GetObject(nodeData.ID) as NavigationNode);
        if (node == null)
        {
            Debug.LogError("invalid navigation node");
            return;
        }
        
        NavNodeVisual visual = this.Get<NavNodeVisual>(nodeData.ID);
        if(visual != null)
        {
            blocker = visual.GetBlockMarker();
        }
        
        if (blocker == null)
        {
            return;
        }

        // A blocked node shows the marker, otherwise it is removed; nodes without a marker are
        // skipped.
        bool newState = nodeData.IsBlocked();

        blocker.Set(newState ? BlockMarker.State.Enabled : BlockMarker.State.Disabled);
    }

    /// <summary>
    /// Selects the local civilization's next idle fleet and moves the camera to it. This only runs
    /// when the current UI state has an empire bottom bar, and the bar's notifications are
    /// refreshed without a forced update afterwards.
    /// </summary>
    public void CycleToNextFleet(bool centerEvenIfOutOfContext = false)
    {
        SWFEmpireBottomBar empireBar = UIManager.Get().GetCurrentState().GetSWF<SWFEmpireBottomBar>();
        if (empireBar == null)
        {
            return;
        }
        // GetNextIdleFleet may give null; FocusCameraOnFleetAndSelect then does nothing, but the
        // bar is still refreshed.
        Fleet fleet = FleetHelper.GetNextIdleFleet(Client.GetLocalPlayerCivilization());
        FocusCameraOnFleetAndSelect(fleet);
        empireBar.RefreshNotifications(false);
    }

    /// <summary>
    /// Sends a camera focus and then a fleet selection for the same fleet; a null fleet sends
    /// neither.
    /// </summary>
    public void FocusCameraOnFleetAndSelect(Fleet fleet)
    {
        if (fleet == null)
        {
            return;
        }
        
        Client.Get().DispatchMessage(new MessageCameraFocuser(fleet, null));
        Client.Get().DispatchMessage(new MessageSelectFleet(fleet, true)); //this will select the icons
    }


    /// <summary>
    /// The selected 3D star-system icon wins over the 2D galaxy icon; with neither selected the
    /// result is null.
    /// </summary>
    public Transform GetSelectedFleetTransform()
    {
        if (this.fleetIcons3D.IsAnyFleetIconSelected())
        {
            return this.fleetIcons3D.GetSelectedFleetIcon().transform;
        }
        else if (this.fleetIcons2D.SelectedFleetIcon != null)
        {
            return this.fleetIcons2D.SelectedFleetIcon.transform;
        }

        return null;
    }

    #region Server messages

    /// <summary>
    /// Sends each message to its handler. The first if/else chain and the second one are separate,
    /// so a single message can be handled once in each chain, and more than one
    /// MessageVisualNodeChanged can follow from one message.
    /// </summary>
    public override void OnMessage(Message message)
    {        
        // At each turn end the notification list is cleared, and the user's chosen NextTurnSound
        // setting is played, with STARMAP_ENDTURN as the default.
        if (message.IsType<MessageOnPlayerTurnEnded>())
        {
            this.CleanNotifications();
            if (AudioManager.Ref != null)
            {
                AudioManager.Ref.Play(UserSettings.GetSettings(UserSettings.Type.Sound).GetString("NextTurnSound", "STARMAP_ENDTURN"));
            }
        }
        else if (message.IsType<MessageServerStatusChanged>())
        {
            MessageServerStatusChanged statusChangeMsg = message.Cast<MessageServerStatusChanged>();
            if (statusChangeMsg.newServerStage == Universe.ServerStatus.TurnComplete)
            {
                // On TurnComplete the visual fleets are unselected, anomalies are re-checked
                // without recreating the container, and leader level-ups and contacts are
                // dispatched again for the UI.
                VisualFleet.RequestUnselectAllVisualFleets();

                this.CreateAnomalies(false);
                this.CheckForLeveledLeaders();
                this.CheckForContactedLeaders();
            }
        }
        else if (message.IsType<MessageOnPlanetDestroyed>())
        {
            // The planet is rebuilt in place only when the galaxy manager has no visual data for
            // it. The rebuilt planet is created hidden because known is false.
            MessageOnPlanetDestroyed destroyed = message.Cast<MessageOnPlanetDestroyed>();
            // if it's not the player's planet
            if (this.galaxyManager != null && this.galaxyManager.Get<VisualNodeData>(destroyed.PlanetChanged.ID) == null)
            {
                DestroyPlanetContent(destroyed.PlanetChanged);
                CreatePlanetContent(destroyed.PlanetChanged, false);
            }
        }
        else if (message.IsType<MessageOnSupernovaStar>())
        {
            // A supernova message comes first as a start and later as an end. The start spawns the
            // explosion and records the message in runningSupernovas; the end removes that record.
            MessageOnSupernovaStar newMsgSupernova = message.Cast<MessageOnSupernovaStar>();
            if (newMsgSupernova.IsEnded())
            {
                MessageOnSupernovaStar msgToRemove = null;
                // If several running messages share the star ID, the loop keeps the last one it
                // finds.
                foreach (MessageOnSupernovaStar msg in runningSupernovas)
                {
                    if (msg.RelatedStar.ID == newMsgSupernova.RelatedStar.ID)
                    {
                        msgToRemove = msg;
                    }
                }
                
                // An end message with no matching start does nothing. With a match, an animation
                // start is reported for the star ID before the record is removed.
                if (msgToRemove != null)
                {
                    VelnotoGame.Get().synchronizator.NotifyAnimationStarted(newMsgSupernova.RelatedStar.ID, newMsgSupernova);
                    runningSupernovas.Remove(msgToRemove);
                }
                
            }
            else
            {
                // The explosion effect is spawned at the star visual; its AutoDestroy callback, or
                // an immediate call when the prefab has none, runs OnSupernovaAnimEnded.
                StarVisual sv = this.Get<StarVisual>(newMsgSupernova.RelatedStar.ID);
                AutoDestroy ad = SpawnExplotion(sv.supernovaExplosionPrefab, sv.transform);
                runningSupernovas.Add(newMsgSupernova);
                if (ad)
                {
                    ad.SetCallback(delegate
                    {
                        OnSupernovaAnimEnded(newMsgSupernova.RelatedStar);
                    });
                }
                else
                {
                    OnSupernovaAnimEnded(newMsgSupernova.RelatedStar);
                }
            }
        }
        else if (message.IsType<MessageOnSettlementDestroyed>())
        {
            this.empireZoneManager.RefreshAll();
        }

        // The galaxy manager turns a node-changed message into the listener callbacks further
        // down, such as OnNodeChanged.
        if (message.IsType<MessageOnNodeChanged>())
        {
            if(this.galaxyManager != null)
            {
                this.galaxyManager.DeriveNodeChangedMessage(message as MessageOnNodeChanged);
            }
        }
        else if (message.IsType<MessageOnAntaranSpawnPortalCreated>())
        {
            // The visibility worked out here goes to RespawnAntaranSpawnPortalVisual, which always
            // leaves the visual hidden; the Detected message shows it later.
            MessageOnAntaranSpawnPortalCreated msgAntaranSpawnPortalCreated = message as MessageOnAntaranSpawnPortalCreated;
            AntaranSpawnPortal antaranSpawnPortal = msgAntaranSpawnPortalCreated.GetAntaranSpawnPortal();
            bool isVisible = msgAntaranSpawnPortalCreated.IsVisible(Client.GetLocalPlayerCivilization());
            bool omniscient = Client.GetUniverse().GetLocalPlayerCivilization().IsOmniscient();
            if (omniscient) { isVisible = true; }
            this.RespawnAntaranSpawnPortalVisual(antaranSpawnPortal, isVisible);
        }
        else if (message.IsType<MessageOnAntaranSpawnPortalDetected>())
        {
            // Omniscient civilizations always count the portal as visible. The visual's active
            // state follows that result directly.
            MessageOnAntaranSpawnPortalDetected msgAntaranSpawnPortalDetected = message as MessageOnAntaranSpawnPortalDetected;
            bool isVisible = msgAntaranSpawnPortalDetected.IsVisible(Client.GetLocalPlayerCivilization());
            bool omniscient = Client.GetUniverse().GetLocalPlayerCivilization().IsOmniscient();
            if (omniscient) { isVisible = true; }
            this.antaranSpawnPortalVisual.gameObject.SetActive(isVisible);

            // The end callback is set only outside automatic play. Start is reported below only
            // when the portal is visible and outside automatic play, so each reported start comes
            // with a callback that reports its end.
            System.Action antaranSpawnPortalOpenAnimationCallback = null;
            if (!Client.GetLocalPlayer().automaticPlay)
            {
                antaranSpawnPortalOpenAnimationCallback = this.OnAntaranSpawnPortalAnimationEnd;
            }

            if (isVisible)
            {
                this.antaranSpawnPortalVisual.PlayOpenAnimation(antaranSpawnPortalOpenAnimationCallback); //sets callback on animation end
            }

            if (isVisible && !Client.GetLocalPlayer().automaticPlay)
            {
                VelnotoGame.Get().synchronizator.NotifyAnimationStarted(-26, msgAntaranSpawnPortalDetected);
            }
        }
        else if (message.IsType<MessageOnAntaranSpawnPortalDestroyed>())
        {
            // The close animation plays only if the local civilization can see the portal, and the
            // visual is deactivated when it finishes; otherwise the visual is left as it is.
            MessageOnAntaranSpawnPortalDestroyed msgAntaranSpawnPortalDestroyed = message as MessageOnAntaranSpawnPortalDestroyed;

            bool isVisible = msgAntaranSpawnPortalDestroyed.IsVisible(Client.GetLocalPlayerCivilization());
            bool omniscient = Client.GetUniverse().GetLocalPlayerCivilization().IsOmniscient();
            if (omniscient) { isVisible = true; }
            if (isVisible)
            {
                System.Action AntaranSpawnPortalCloseAnimationCallback = () =>
                {
                    this.antaranSpawnPortalVisual.gameObject.SetActive(false);
                };
                this.antaranSpawnPortalVisual.PlayCloseAnimation(AntaranSpawnPortalCloseAnimationCallback); //sets callback on animation end
            }
        }
        else if (message.IsType<MessageOnAntaranPortalOpened>())
        {
            // The star gets its portal-opened state and an animation controller, which is added if
            // missing. The open animation has a forced end time of 3 seconds and ends through
            // OnAntaranInterdimensionalPortalAnimationEnd.
            MessageOnAntaranPortalOpened messageOnAntaranPortalOpened = message as MessageOnAntaranPortalOpened;
            Star star = messageOnAntaranPortalOpened.GetStar();
            if (this.nodes.ContainsKey(star.ID))
            {
                StarVisual starVisual = this.nodes[star.ID] as StarVisual;
                starVisual.OnAntaranPortalOpened();
                AntaranPortalAnimationController antaranPortalAnimationController = starVisual.gameObject.GetComponent<AntaranPortalAnimationController>();
                if (antaranPortalAnimationController == null)
                {
                    antaranPortalAnimationController = starVisual.gameObject.AddComponent<AntaranPortalAnimationController>();
                }
                antaranPortalAnimationController.PlayOpenAnimation(this.OnAntaranInterdimensionalPortalAnimationEnd);
                antaranPortalAnimationController.SetForcedAnimationEndTime(3f);
            }
            // The -27 start is reported only when the local civilization sees the event and
            // automatic play is off.
            bool isVisible = messageOnAntaranPortalOpened.IsVisible(Client.GetLocalPlayerCivilization());
            if (isVisible && !Client.GetLocalPlayer().automaticPlay)
            {
                VelnotoGame.Get().synchronizator.NotifyAnimationStarted(-27, messageOnAntaranPortalOpened);
            }
        }
        else if (message.IsType<MessageOnAntaranPortalClosed>())
        {
            MessageOnAntaranPortalClosed messageOnAntaranPortalClosed = message as MessageOnAntaranPortalClosed;
            Star star = messageOnAntaranPortalClosed.GetStar();
            if (this.nodes.ContainsKey(star.ID))
            {
                StarVisual starVisual = this.nodes[star.ID] as StarVisual;
                starVisual.OnAntaranPortalClosed();
            }
        }
        else if (message.IsType<MessageRefreshPlanet>())
        {
            // The refresh goes to the UI manager in general and then to the SWFPlanet screen in
            // particular.
            UIManager.Get().DispatchMessage(message);
            UIManager.Get().DispatchMessage<SWFPlanet>(message);
        }
        else if (message.IsType<MessageGoToObject>())
        {
            // Navigation targets are told apart by runtime type. Stars and planets lock the
            // camera, while gates, the spawn portal and anomalies get a camera move to their
            // visual's position.
            MessageGoToObject msgGoTo = message as MessageGoToObject;
            if (msgGoTo.objectType == MessageGoToObject.ObjectType.NavigationNode)
            {
                NavigationNode focusedObject = Client.GetUniverse().GetObject(msgGoTo.id) as NavigationNode;
                if (focusedObject is Star)
                {
                    // Each lookup uses the table for that kind and throws if the target was never
                    // built.
                    StarIcon starIcon = this.stars[msgGoTo.id];
                    galaxyCameraController.SetStarLock(starIcon);
                }
                else if (focusedObject is Planet)
                {
                    // The fleet selection is cleared before a planet lock, and the same is done
                    // before focusing a fleet below.
                    UnselectFleet();
                    galaxyCameraController.SetPlanetLock(planets[msgGoTo.id]);
                }
                else if (focusedObject is Warpgate)
                {
                    WarpGateVisual warpGate = this.warpGates[msgGoTo.id];
                    galaxyCameraController.StartTransitionToGalaxyVisualPosition(warpGate.transform.position);
                }
                else if (focusedObject is AntaranSpawnPortal)
                {
                    galaxyCameraController.StartTransitionToGalaxyVisualPosition(this.antaranSpawnPortalVisual.transform.position);
                }
                else if (focusedObject is Anomaly)
                {
                    AnomalyVisual AnoV = this.anomalies[msgGoTo.id];
                    galaxyCameraController.StartTransitionToGalaxyVisualPosition(AnoV.transform.position);
                }
            }
            else if (msgGoTo.objectType == MessageGoToObject.ObjectType.Fleet)
            {
                Fleet fleet = Client.GetUniverse().GetObject(msgGoTo.id) as Fleet;
                UnselectFleet();
                FocusCameraOnFleetAndSelect(fleet);
            }
        }
        else if (message.IsType<MessageOnFleetAction>())
        {
            // Starts target picking for a fleet order. Both handled modes need the fleet to be
            // orbiting a node; any other mode, or an attack or jump from a fleet not in orbit, is
            // logged as unhandled.
            MessageOnFleetAction fleetMsg = message as MessageOnFleetAction;
            VisualFleet fleet = fleetMsg.GetFleet;
            if (fleetMsg.InitialState == State.PickToAttack && fleet.Orbiting != null)
            {
                // The mode is set before anything else, so the early return below leaves the view
                // in attack picking.
                this.SetTargetPicking(State.PickToAttack);
                Settlement pickedSettlement = null;
                List<VisualFleet> pickedFleets = new List<VisualFleet>();

                // The ships split off in the galaxy UI decide which attack actions their
                // blueprints allow at the orbited node.
                List<ShipInfo> splitShips = UIManager.Get().GetState<UIStateGalaxy>(0, string.Empty).GetSplitData();
                if (splitShips.Count == 0)
                {
                    return;
                }
                List<ShipBlueprint> blueprints = FleetHelper.ExtractBlueprints(splitShips);

                // cd1, cd2, cs and co are the settlement-side actions (bombard, destroy planet,
                // invade, attack orbital defences); cf is attacking fleets at the node.
                bool cd1 = FleetHelper.HasActionBombardSettlementAtNode(fleet.Owner, fleet.Orbiting, blueprints);
                bool cd2 = FleetHelper.HasActionDestroyPlanet(fleet.Owner, fleet.Orbiting, blueprints);
                bool cs = FleetHelper.HasActionInvadeSettlementAtNode(fleet.Owner, fleet.Orbiting, blueprints);
                bool co = FleetHelper.HasActionAttackOrbitalDefensesAtNode(fleet.Owner, fleet.Orbiting, blueprints);
                bool cf = FleetHelper.HasActionAttackAtNode(fleet.Owner, fleet.Orbiting, blueprints);

                // Highligh the settlement reticle
                if (cd1 || cs || co || cd2)
                {
                    // Any settlement-side action marks the node's settlement with a reticle:
                    // development nodes through the settlements manager, colonies through the
                    // planet's PlanetInfo.
                    pickedSettlement = fleet.Orbiting.GetSettlement();

                    if (pickedSettlement is NodeDevelopment)
                    {
                        this.settlements.SetReticleVisible(pickedSettlement.Placement.ID, true);
                    }
                    else if (pickedSettlement is Colony)
                    {
                        this.planets[pickedSettlement.Placement.ID].SetReticleVisible(true);
                    }
                }

                // Every combat-capable fleet with a visual gets a 3D reticle and joins the
                // candidate list.
                if (cf)
                {
                    List<Fleet> combatableFleets = fleet.CollectCombatableFleets();
                    for (int i = 0; i < combatableFleets.Count; i++)
                    {
                        VisualFleet vFleet = this.fleetsManager.GetVisualFleet(combatableFleets[i]);
                        if (vFleet != null)
                        {
                            this.fleetIcons3D.ShowRecticle(vFleet);
                            pickedFleets.Add(vFleet);
                        }
                    }
                }

                // With a single owner among all candidates, no choice is needed and the target is
                // taken at once. For example, two fleets and a colony all owned by the same
                // civilization lead straight to attacking the first fleet; a second owner among
                // them leaves the view in attack picking for the player to click a target.
                bool sameOwner = true;

                for (int i = 0; i < pickedFleets.Count; i++)
                {
                    sameOwner &= pickedFleets[0].Owner == pickedFleets[i].Owner;
                }

                if (pickedSettlement != null && pickedFleets.Count > 0)
                {
                    sameOwner &= pickedSettlement.Owner == pickedFleets[0].Owner;
                }

                // Fleets come before the settlement. With no candidates at all, sameOwner stays
                // true but nothing is attacked.
                if (sameOwner)
                {
                    if (pickedFleets.Count > 0)
                    {
                        this.ActionTargetAtFleet(fleet, pickedFleets[0]);
                    }
                    else if (pickedSettlement != null)
                    {
                        this.ActionTargetAtSettlement(fleet, pickedSettlement);
                    }
                }
            }
            else if (fleetMsg.InitialState == State.PickToTravelJumpGate  && fleet.Orbiting != null)
            {
                // For jump-gate travel the camera zooms to 1, the normal reachable markers are
                // hidden, and an in-range icon is shown on the star of each other settlement owned
                // by the fleet's owner that can provide a hyperjump.
                this.SetTargetPicking(State.PickToTravelJumpGate);
                //Making more visible the fleets by reducing zoom
                galaxyCameraController.SetZoomTo(1f, false);
                fleetIcons2D.DoHideReachableTargets();
                foreach (var candidateSettlement in Client.GetLocalPlayerCivilization().GetKnownSettlements().Select(s=>s.settlementBase))
                {
                    // Settlements of other owners and the settlement at the fleet's own node are
                    // skipped.
                    if (candidateSettlement.Owner != fleet.Owner) continue;
                    if (candidateSettlement.Placement == fleet.Orbiting) continue;// it's the local settlement
                    if (candidateSettlement.CanProvideHyperjump())
                    {
                        GalaxyTargeteable to = this.stars[candidateSettlement.Placement.GetStar().ID].targeteable;
                        to.showInRangeIcon = true;
                    }
                }
            }
            else
            {
                Debug.LogError("unhandled message on fleet action: " + fleetMsg.InitialState);
            }
        }
        else if (message.IsType<MessageCameraTransitionEnded>())
        {
            // The end of a camera transition reports the end of animation -13 and lets the
            // tutorial sequencer check its queue.
            VelnotoGame.Get().synchronizator.NotifyAnimationEnded(-13);
            GameStage.Ref.GetComponent<TutorialSequencer>().CheckQueuedTutorial();
        }
        else if (message.IsType<MessageHighlightNode>())
        {
            MessageHighlightNode msgHighlight = message.Cast<MessageHighlightNode>();
            this.HandleHighlightNode(msgHighlight);
        }
        else if (message.IsType<MessageOnShipBlueprintUpgraded>())
        {
            // Collects every local ship whose fleet can upgrade blueprints, whose blueprint
            // matches the message (a blueprintID of -1 matches all), and whose blueprint has an
            // upgrade. The popup is shown only if at least one ship qualifies.
            if ((message as MessageOnShipBlueprintUpgraded).IsClientRelevant())
            {
                List<Ship> shipsRelevantForUpgrade = new List<Ship>();

                foreach (var fleet in Client.GetUniverse().GetLocalPlayerCivilization().fleets)
                {
                    if (!fleet.CanUpgradeBlueprints()) continue;

                    foreach (var ship in fleet.Ships)
                    {
                        if (ship.blueprint.ID == (message as MessageOnShipBlueprintUpgraded).blueprintID || (message as MessageOnShipBlueprintUpgraded).blueprintID == -1)
                        {
                            if (ship.blueprint.blueprintUpgradedBy != null)
                            {
                                shipsRelevantForUpgrade.Add(ship);
                            }
                        }
                    }
                }

                if (shipsRelevantForUpgrade.Count > 0)
                {
                    // The popup state is pushed, and animation -14 reported as started, only when
                    // the popup is not already on top, so repeated messages reuse the same popup.
                    if (!(UIManager.Get().GetCurrentState() is UIStateShipUpgradePopup))
                    {
                        UIManager.Get().PushState<UIStateShipUpgradePopup>();
                        VelnotoGame.Get().synchronizator.NotifyAnimationStarted(-14, message as MessageOnShipBlueprintUpgraded);
                    }
                    UIManager.Get().GetState<UIStateShipUpgradePopup>(0, string.Empty).ShowUpgradePopup(shipsRelevantForUpgrade, false);
                }
            }
        }
        else if (message.IsType<MessagePlayerVictorius>())
        {
            // A military win by another civilization shows nothing here and returns early. Any
            // other victory shows the end-game popup once and ends the game, reporting animation
            // -7.
            MessagePlayerVictorius victoryMessage = message as MessagePlayerVictorius;
            MajorCivilization victoriousPlayer = Client.GetUniverse().GetObject(victoryMessage.CivID) as MajorCivilization;
            if( victoriousPlayer.ID != Client.GetLocalCivilizationID() && victoryMessage.victoryType == Universe.VictoryType.Military)
            {
                //nothing to do, we will receive a loose message soon
                return;
            }

            // The popup is built only if no end-game popup state exists, so a second victory
            // message does not stack another popup.
            UIStateEndGamePopup endgamePopupState = UIManager.Get().GetState<UIStateEndGamePopup>(0, string.Empty);
            if (endgamePopupState == null)
            {
                // An empty state is pushed and everything down to the starmap is cleared, so the
                // popup sits straight above the starmap.
                UIManager.Get().PushState(new UIState("EmptyStateForever"));
                UIManager.Get().GetCurrentState().ClearUntil<UIStateStarmap>(false);
                string headerIcon = string.Empty;
                // The header image name comes from the victory type; a type not listed leaves the
                // name empty.
                switch (victoryMessage.victoryType)
                {
                    case Universe.VictoryType.Diplomatic:
                        headerIcon = "victory_diplomatic";
                        break;
                    case Universe.VictoryType.Economic:
                        headerIcon = "victory_economic";
                        break;
                    case Universe.VictoryType.Military:
                        headerIcon = "victory_military";
                        break;
                    case Universe.VictoryType.Scientific:
                        headerIcon = "victory_scientific";
                        break;
                    case Universe.VictoryType.Excellence:
                        headerIcon = "victory_excellence";
                        break;
                    case Universe.VictoryType.Antarans:
                        headerIcon = "victory_antarans";
                        break;
                }
                // For example, a Diplomatic victory gives VICTORY_DIPLOMATIC_AUDIO. The key is
                // emptied when StageCinematicVictoryView will show a cinematic for that type.
                string audio = "VICTORY_" + victoryMessage.victoryType.ToString().ToUpper() + "_AUDIO";
                if(StageCinematicVictoryView.MustShowCinematicVictory(victoryMessage.victoryType))
                    audio = string.Empty;
                // Title and description keys are built from the winner's race filename in upper
                // case plus the victory type. For example, filename abc and type Economic give
                // ABC_VICTORY_TITLE and ABC_VICTORY_ECONOMIC_DESCRIPTION.
                UIManager.Get().PushState(new UIStateEndGamePopup(Localization.Get().GetText(victoriousPlayer.race.filename.ToUpper() + "_VICTORY_TITLE")
                    , Localization.Get().GetText(victoriousPlayer.race.filename.ToUpper() + "_VICTORY_" + victoryMessage.victoryType.ToString().ToUpper() + "_DESCRIPTION")
                    , "assets/popup_headers/" + headerIcon + ".png", audio, victoriousPlayer));
            }

            VelnotoGame game = VelnotoGame.Get();
            // OnGameEnded receives whether the local civilization is the winner, and it runs even
            // when the popup already existed.
            game.OnGameEnded(victoryMessage.CivID == Client.GetLocalCivilizationID(), victoryMessage);

            VelnotoGame.Get().synchronizator.NotifyAnimationStarted(-7, message as MessagePlayerVictorius);
        }
        else if (message.IsType<MessageGuidedTutorial>())
        {
            // Old highlights are always removed first, so at most one guided-tutorial highlight is
            // on at a time; a null focused node just clears them.
            MessageGuidedTutorial msgGuided = message.Cast<MessageGuidedTutorial>();
            if (msgGuided.focusedNode != null)
            {
                this.RemoveAllGuidedTutorialHighlight();
                this.AddGuidedTutorialHighlight(msgGuided.focusedNode);
            }
            else
            {
                this.RemoveAllGuidedTutorialHighlight();
            }
        }
        else if (message.IsType<MessageRefreshTraffic>())
        {
            // Traffic updates are passed to the star visual's SystemTraffic component when it has
            // one. A star ID with no StarVisual gives null, and the GetComponent call on it would
            // throw.
            MessageRefreshTraffic msgRTraffic = (MessageRefreshTraffic)message;
            StarVisual SV = Get<StarVisual>(msgRTraffic.starID);
            SystemTraffic trafficSV = SV.GetComponent<SystemTraffic>();
            if (trafficSV)
            {
                trafficSV.UpdateTraffic();
            }
        }
        else if (message.IsType<MessageRemoveTraffic>())
        {
            MessageRemoveTraffic msgRTraffic = (MessageRemoveTraffic)message;
            StarVisual SV = Get<StarVisual>(msgRTraffic.starID);
            SystemTraffic trafficSV = SV.GetComponent<SystemTraffic>();
            if (trafficSV)
            {
                trafficSV.RemoveTraffic(Client.GetUniverse().GetCivilizationByID(msgRTraffic.civID));
            }
        }
        else if (message.IsType<Localization.MessageOnMainLanguageChanged>())
        {
            // Star names are rebuilt in the galaxy manager and on each star visual that exists,
            // then the message is passed on through the late sink.
            this.galaxyManager.RefreshStarNames();
            foreach (var star in Client.GetUniverse().Stars)
            {
                StarVisual SV = Get<StarVisual>(star.ID);
                if(SV!=null)
                    SV.RefreshCurvedName();
            }

            //needed to valid CurSysName in SWFGalaxyEvents
            VelnotoGame.Get().LateMsgSink.Dispatch(message);
        }
        else if (message.IsType<MessageAntaranEventFrontend>())
        {
            // The audience stage is made current and launched only when it exists and automatic
            // play is off; in that case animation -5 is reported as started.
            MessageAntaranEventFrontend msgAntaranEvent = message as MessageAntaranEventFrontend;
            StageAudienceView StageAView = GameStage.Ref.GetStage<StageAudienceView>();
            if (StageAView != null && !Client.GetLocalPlayer().automaticPlay)
            {
                VelnotoGame.Get().synchronizator.NotifyAnimationStarted(-5, msgAntaranEvent);
                GameStage.Ref.SetCurrent(StageAView);
                StageAView.Launch(msgAntaranEvent);
            }
        }
    }

    /// <summary>
    /// Sends a contact message for every leader the local civilization has contacted. It runs at
    /// every TurnComplete, so listeners get all contacts again each turn.
    /// </summary>
    private void CheckForContactedLeaders()
    {
        Civilization player = Client.GetLocalPlayerCivilization();
        foreach (Leader leader in player.contactedLeaders)
        {
            Client.Get().DispatchMessage(new MessageOnLeaderContacted(player, leader));
        }
    }

    /// <summary>
    /// Sends a level-up message for each hired leader with unspent bonus points. The new rank comes
    /// from the leader's experience and the old rank is the one just before it in the rank list.
    /// </summary>
    void CheckForLeveledLeaders()
    {
        Civilization player = Client.GetLocalPlayerCivilization();
        foreach (Leader leader in player.Leaders)
        {
            if (!leader.Hired) continue;

            if (leader.BonusPoints > 0)
            {
                Leader.RankInfo currentRank = Leader.GetRankInfoByExperience(leader.Ranks, leader.Experience);
                // For example, if the current rank is at index 2 in Ranks, the old rank is looked
                // up at level 1.
                Leader.RankInfo oldRank = Leader.GetRankInfoByLevel(leader.Ranks, leader.Ranks.IndexOf(currentRank) - 1);
                Client.Get().DispatchMessage(new MessageOnLeaderLevelUp(leader, oldRank, currentRank));
            }
        }
    }

    /// <summary>
    /// Stops the highlight on every tracked node and empties the list.
    /// </summary>
    void RemoveAllGuidedTutorialHighlight()
    {
        foreach (NavNodeVisual visualNode in this.guidedTutorialHighlights)
        {
            visualNode.StopGuidedTutorialHightlight();
        }

        this.guidedTutorialHighlights.Clear();
    }

    /// <summary>
    /// Starts the highlight on the node's visual and tracks it so it can be stopped later; the
    /// visual must exist.
    /// </summary>
    void AddGuidedTutorialHighlight(VisualNodeData visualNode)
    {
        NavNodeVisual visual = this.Get<NavNodeVisual>(visualNode.ID);
        visual.StartGuidedTutorialHighlight();
        this.guidedTutorialHighlights.Add(visual);
    }

    /// <summary>
    /// Passes a spy target choice to the espionage state, and logs an error without acting when
    /// that state is not present.
    /// </summary>
    internal void SendSpyToTarget(int targetID)
    {
        if (UIManager.Get().GetState<UIStateEspionage>(0, string.Empty) == null)
        {
            Debug.LogError("A spy input order was received outside the espionage management state!");
            return;
        }

        UIManager.Get().GetState<UIStateEspionage>(0, string.Empty).OnTargetChosen(targetID);
    }

    /// <summary>
    /// A single shared highlight object marks the focused node. A null focus destroys it; otherwise
    /// it is created on first use at the node's position, or moved there if it already exists.
    /// </summary>
    void HandleHighlightNode(MessageHighlightNode msgHighlight)
    {
        if (msgHighlight.focusedNode == null)
        {
            if (instancedHighlightForNodes != null)
            {
                Destroy(instancedHighlightForNodes);
            }
            return;
        }

        NavNodeVisual visualNode = this.Get<NavNodeVisual>(msgHighlight.focusedNode.ID);
        if(visualNode != null)
        {
            // Without a highlightNodePrefab nothing is created and the focus is ignored.
            if (instancedHighlightForNodes == null && highlightNodePrefab != null)
            {
                instancedHighlightForNodes = GameObject.Instantiate<GameObject>(highlightNodePrefab);
                instancedHighlightForNodes.transform.position = visualNode.transform.position;
            }
            else if (instancedHighlightForNodes != null)
            {
                instancedHighlightForNodes.transform.position = visualNode.transform.position;
            }
        }
    }

    /// <summary>
    /// Plays the planet's destruction effect and then replaces the planet's objects with a fresh,
    /// visible build. When a destruction message is given, the planet's animation end is reported
    /// after the effect finishes, or at once if the effect has no AutoDestroy.
    /// </summary>
    void RunPlanetDestruction(Planet planet, MessageOnPlanetDestroyed msgPlanetDestroyed = null)
    {
        // The effect prefab and transform are read before DestroyPlanetContent removes the planet
        // from the tables.
        GameObject prefab = planets[planet.ID].destructionEffect;
        Transform planetTransform = planets[planet.ID].transform;
        AutoDestroy ad = SpawnExplotion(prefab, planetTransform);

        DestroyPlanetContent(planet);
        // replaceInStar is false, so the star's planet array keeps its old entry for this planet.
        CreatePlanetContent(planet, true, false);

        // After m seconds run the assync methods
        if (ad && msgPlanetDestroyed != null)
        {
            // Without a message no end is reported, because the caller did not start a tracked
            // animation.
            ad.SetCallback(delegate
            {
                OnPlanetDestroyedAnimEnded(planet);
            });
        }
        else if(msgPlanetDestroyed != null)
        {
            OnPlanetDestroyedAnimEnded(planet);
        }
    }

    /// <summary>
    /// Spawns an effect at an object's position and plays the planet explosion sound there. It
    /// returns the effect's AutoDestroy, or null when an input is null or the prefab has none;
    /// callers fall back to finishing at once on null.
    /// </summary>
    static AutoDestroy SpawnExplotion(GameObject fxPrefab, Transform destroyedObject)
    {
        if(fxPrefab == null || destroyedObject == null)
        {
            return null;
        }
        
        Vector3 fxPosition;
        // The effect sits 0.015 units above the object; for example, an object at y 2 gives an
        // effect at y 2.015.
        fxPosition = destroyedObject.position + (Vector3.up * 0.015f);

        GameObject fxObject = GameObject.Instantiate(fxPrefab, fxPosition, Quaternion.identity) as GameObject;
        fxObject.transform.localScale = destroyedObject.localScale;
        // Parenting to the destroyed object's parent, not to the object itself, keeps the effect
        // alive when the object is destroyed right afterwards.
        fxObject.transform.SetParent(destroyedObject.transform.parent);

        AutoDestroy ad = fxObject.GetComponent<AutoDestroy>();
        if(fxObject != null && fxObject.transform != null)
            AudioManager.Ref.Play("SFX_PLANET_EXPLODE_GALAXY_VIEW", fxObject.transform);
        else
            AudioManager.Ref.Play("SFX_PLANET_EXPLODE_GALAXY_VIEW");

        return ad;
    }

    /// <summary>
    /// Builds a new planet object under its star, registers it through SetupPlanet, and shows it
    /// only if known is true. When replaceInStar is set, the star's planet array entry with the
    /// same planet ID is pointed at the new PlanetInfo.
    /// </summary>
    void CreatePlanetContent(Planet planet, bool known, bool replaceInStar = false)
    {
        var root = this.Get<StarVisual>(planet.Root.ID).transform;
        PlanetInfo planetInfo = planetFactory.BuildPlanet(planet, root);
        // SetupPlanet adds to planets and nodes, so the old entries must already be gone; every
        // caller runs DestroyPlanetContent first.
        SetupPlanet(planetInfo);
        planetInfo.gameObject.SetActive(known);
        if(replaceInStar)
        {
            for(int i = 0; i < stars[planet.Root.ID].planets.Length; i++)
            {
                if( stars[planet.Root.ID].planets[i].planetObj.id == planet.ID)
                {
                    stars[planet.Root.ID].planets[i] = planets[planet.ID];
                    break;
                }
            }
        }
    }

    /// <summary>
    /// Removes the planet from planets and nodes before destroying its object, so lookups stop
    /// finding it straight away. The object itself is removed when Unity processes the Destroy.
    /// </summary>
    void DestroyPlanetContent(Planet planet)
    {
        GameObject planetGo = planets[planet.ID].gameObject;
        planets.Remove(planet.ID);
        nodes.Remove(planet.ID);

        Destroy(planetGo);
    }

    /// <summary>
    /// Ends the synchronizator animation tracked under the planet's ID.
    /// </summary>
    public void OnPlanetDestroyedAnimEnded(Planet planet)
    {
        VelnotoGame.Get().synchronizator.NotifyAnimationEnded(planet.ID);
    }

    /// <summary>
    /// Runs when a supernova effect finishes. It reports the end for the star only when no start
    /// message for that star is still in runningSupernovas.
    /// </summary>
    public void OnSupernovaAnimEnded(Star star)
    {
        MessageOnSupernovaStar msgToRemove = null;
        foreach (MessageOnSupernovaStar msg in runningSupernovas)
        {
            if (msg.RelatedStar.ID == star.ID)
            {
                msgToRemove = msg;
            }
        }
        if (msgToRemove == null)
        {
            VelnotoGame.Get().synchronizator.NotifyAnimationEnded(star.ID);
        }
    }

    /// <summary>
    /// Runs when a first-contact effect finishes. It hides the first-contact state on a fleet's 3D
    /// icon, then ends the animation that CreateContactBling started under the focused object's ID.
    /// </summary>
    void OnContactBlingEnded(ObjectBase focusedObject)
    {
        if (focusedObject is Fleet)
        {
            VisualFleet vFleet = this.fleetsManager.GetVisualFleet(focusedObject as Fleet);
            if (vFleet != null)
            {
                FleetIconStarSystem2 iconfleet = this.fleetIcons3D.GetFleetIcon(vFleet);
                iconfleet.SetVisibleByFirstContact(false);
            }
        }

        VelnotoGame.Get().synchronizator.NotifyAnimationEnded(focusedObject.ID);
    }

    #endregion

    #region commands

    /// <summary>
    /// Sends a nested-icon selection message with no icon, which clears the current selection.
    /// </summary>
    public void UnselectFleet()
    {
        VelnotoGame.Get().DispatchMessage(new MessageNestedIconSelected(null, false, false));
    }

    /// <summary>
    /// Moves the camera to the planet's visual position; the planet must be in planets.
    /// </summary>
    public void SetCameraOnPlanet(int planetID)
    {
        galaxyCameraController.StartTransitionToGalaxyVisualPosition(planets[planetID].transform.position);
    }

    /// <summary>
    /// After an order is given to a fleet, either automatic cycling moves to the next idle fleet,
    /// or the selection is cleared.
    /// </summary>
    public void OnUserActionAppliedOnFleet(VisualFleet focusedFleet, FleetAction action)
    {
        if (!this.CycleToIdleFleetIfAutomaticCycleActive())
        {
            VelnotoGame.Get().DispatchMessage(new MessageNestedIconSelected(null, false, false));
        }
    }

    /// <summary>
    /// Returns whether it moved on to another idle fleet. When cycling was not requested, it only
    /// refreshes the next-fleet button and returns false.
    /// </summary>
    public bool CycleToIdleFleetIfAutomaticCycleActive()
    {
        if (!this.automaticFleetCyclingRequested)
        {
            this.RefreshNextFleetButton();
            return false;
        }
        return this.ProcessNextIdleFleet();
    }

    /// <summary>
    /// Returns true if there are more vIdle fleets that are cycled to
    /// </summary>
    /// <returns></returns>
    public bool ProcessNextIdleFleet()
    {
        // Counts the local civilization's idle fleets. If any remain it cycles to the next,
        // otherwise it refreshes the next-fleet button.
        bool hasIdleFleets = FleetHelper.GetIdleFleets(Client.GetLocalPlayerCivilization()).Count > 0;
        if (hasIdleFleets)
        {
            this.CycleToNextFleet();
        }
        else
        {
            this.RefreshNextFleetButton();
        }
        return hasIdleFleets;
    }

    /// <summary>
    /// Refreshes the bottom bar's notifications without forcing, but only when the current UI state
    /// has that bar.
    /// </summary>
    public void RefreshNextFleetButton()
    {
        SWFEmpireBottomBar empireBar = UIManager.Get().GetCurrentState().GetSWF<SWFEmpireBottomBar>();
        if (empireBar != null)
        {
            empireBar.RefreshNotifications(false);
        }
    }

    /// <summary>
    /// Turns off the STRATEGY_ACTIONS input maps that OnStageEnabled turned on.
    /// </summary>
    public override void End()
    {
		GameInput.Get().SetMapStatesById(false, "STRATEGY_ACTIONS");
    }

    /// <summary>
    /// Picking is ended before the null check, so a call with a missing fleet still leaves attack
    /// picking.
    /// </summary>
    public void ActionTargetAtFleet(VisualFleet currentFleet, VisualFleet targetFleet)
    {
        this.SetTargetPicking(State.None);
        if (currentFleet == null || targetFleet == null)
        {
            return;
        }

        currentFleet.DoTurnActionAttack(targetFleet);
    }

    /// <summary>
    /// Same as ActionTargetAtFleet, with a settlement as the target.
    /// </summary>
    public void ActionTargetAtSettlement(VisualFleet currentFleet, Settlement targetSettlement)
    {
        this.SetTargetPicking(State.None);
        if (currentFleet == null || targetSettlement == null)
        {
            return;
        }

        currentFleet.DoTurnActionAttack(targetSettlement);
    }

    /// <summary>
    /// True only during attack picking when the selected 3D fleet icon orbits the given node. A
    /// selected icon must exist in that mode.
    /// </summary>
    public bool IsPickingAttackOverNode(NavigationNode navigationNode)
    {
        if (pickingState != State.PickToAttack)
        {
            return false;
        }

        return fleetIcons3D.GetSelectedFleetIcon().Orbiting.ID == navigationNode.ID;
    }

    /// <summary>
    /// Switches the picking mode and replaces the cursor stack with one cursor that fits it. Attack
    /// gets the attack cursor and both move modes get the move cursor. Any other mode, including
    /// PickToColonize, hides all fleet, planet and settlement reticles and uses the normal cursor.
    /// </summary>
    public void SetTargetPicking(State state)
    {
        // All cursors are popped first so only the new one is left on the stack.
        CursorManager.Instance.PopAllCursors();

        pickingState = state;
        if (state ==  State.PickToAttack)
        {
            CursorManager.Instance.PushCursor(CursorManager.VelnotoCursors.ATTACK);
        }
        else if (state == State.PickToMove)
        {
            CursorManager.Instance.PushCursor(CursorManager.VelnotoCursors.MOVE);
        }
        else if (state == State.PickToTravelJumpGate)
        {
            CursorManager.Instance.PushCursor(CursorManager.VelnotoCursors.MOVE);
        }
        else
        {
            fleetIcons3D.HideAllRecticles();
            foreach (PlanetInfo pinfo in planets.Values)
                pinfo.SetReticleVisible(false);
            // -1 together with false is passed to the settlements manager to hide its reticle.
            this.settlements.SetReticleVisible(-1, false);

            CursorManager.Instance.PushCursor(CursorManager.VelnotoCursors.NORMAL);
        }
    }

    public bool IsPicking(State checkState)
    {
        return pickingState == checkState;
    }

    /// <summary>
    /// Clears the fleet selection before selecting the spy, so a fleet and a spy are never both
    /// selected here.
    /// </summary>
    public void SelectSpy(SpyAgent agent)
    {
        VisualFleet.RequestUnselectAllVisualFleets();
        this.selectedSpyID = agent.ID;
    }

    /// <summary>
    /// Puts the selection back to -1, hides every espionage target marker on stars and planets, and
    /// tells the espionage state, if present, that the agent was deselected.
    /// </summary>
    public void DeselectSpy()
    {
        this.selectedSpyID = -1;

        GalaxyUtils.HideAllEspionageTargets(this.stars, this.planets);
        if (UIManager.Get().GetState<UIStateEspionage>(0, string.Empty) != null)
            UIManager.Get().GetState<UIStateEspionage>(0, string.Empty).OnAgentDeselected();
    }
    #endregion

    #region Notifications UI

    /// <summary>
    /// Acts on a clicked notification according to its runtime type. Many types move the camera and
    /// select a fleet, colony types also open planet view, research types open the research stage
    /// in a mode picked from the research state, and scripted notifications run their listed
    /// actions in order.
    /// </summary>
    public void ProcessNotificationClick(Notification notification)
    {
        if (notification is NotificationColonyRevolt)
        {
            // The colony is looked up by ID and the camera is focused on the navigation node of
            // its colonized planet.
            Client.Get().DispatchMessage(new MessageCameraFocuser(Client.GetUniverse().GetObject<NavigationNode>(((Client.GetUniverse().GetObject((notification as NotificationColonyRevolt).colonyID)) as Colony).ColonizedPlanet.ID), new List<int>()));
        }
        else if (notification is NotificationIndependentPlanetDiscovered)
        {
            NotificationIndependentPlanetDiscovered notif = notification as NotificationIndependentPlanetDiscovered;
            Planet planet = Client.GetUniverse().GetObject(notif.planetID) as Planet;

            Client.Get().DispatchMessage(new MessageCameraFocuser(planet, new List<int>()));
        }
        else if (notification is NotificationIndependentPlanetBlocked)
        {
            NotificationIndependentPlanetBlocked notif = notification as NotificationIndependentPlanetBlocked;
            // Independent-planet notifications go through DoShowIndependentPlanet, which may show
            // a refusal popup instead of the planet.
            this.DoShowIndependentPlanet(notif.civilization);
        }
        else if (notification is NotificationIndependentStatusChange)
        {
            NotificationIndependentStatusChange notif = notification as NotificationIndependentStatusChange;
            Planet independentPlanet = Client.GetUniverse().GetObject(notif.planetID) as Planet;
            this.DoShowIndependentPlanet(independentPlanet.Colony.Owner as IndependentCivilization);
        }
        else if (notification is NotificationNewShipsAvailable)
        {
            // The ship editor opens only when the universe allows ship design; otherwise the click
            // does nothing.
            if (Client.GetUniverse().allowShipDesign)
            {
                Client.Get().DispatchMessage(new MessageShipBlueprintEditor());
            }
        }
        else if (notification is NotificationResearchAgreement)
        {
            // With no past research, the screen opens with an empty key and branch -1.
            string lastResearch = string.Empty;
            int lastResearchBranch = -1;
            if (Client.GetLocalPlayerCivilization().research.LastResearch != null)
            {
                lastResearch = Client.GetLocalPlayerCivilization().research.LastResearch.key;
                lastResearchBranch = Client.GetLocalPlayerCivilization().research.GetSelectedBranch(Client.GetLocalPlayerCivilization().research.LastResearch);
            }
            NotificationResearchAgreement researchNotification = notification as NotificationResearchAgreement;
            GameStage.Ref.SetCurrent<StageResearchView>();
            GameStage.Ref.GetStage<StageResearchView>().Launch(StageResearchView.ResearchState.TECH_COMPLETED, lastResearch, lastResearchBranch, researchNotification.GetNewTechOrigin());
        }
        else if (notification is NotificationResearchCompleted)
        {
            string lastResearch = string.Empty;
            int lastResearchBranch = -1;
            if (Client.GetLocalPlayerCivilization().research.LastResearch != null)
            {
                lastResearch = Client.GetLocalPlayerCivilization().research.LastResearch.key;
            }
            NotificationResearchCompleted researchNotification = notification as NotificationResearchCompleted;
            VisualFleet.RequestUnselectAllVisualFleets();
            GameStage.Ref.SetCurrent<StageResearchView>();

            Civilization civ = Client.GetUniverse().GetLocalPlayerCivilization();
            // The tech shown is the current research if it exists and is complete; otherwise it is
            // the last research.
            Technology hitNode = civ.research.CurrentResearch;
            if (hitNode == null || !civ.research.FindTreeNode(hitNode).IsComplete(civ.universe))
            {
                hitNode = Client.GetLocalPlayerCivilization().research.LastResearch;
            }

            // For a branched tech whose branch is unset, or when the notification has tech app
            // keys, the player picks a branch if any is available. With no branch available the
            // tech is shown as completed together with those keys. Other cases fall through to the
            // completed view of the last research.
            lastResearchBranch = Client.GetLocalPlayerCivilization().research.GetSelectedBranch(hitNode);
            if (hitNode.IsBranchedNode())
            {
                if (lastResearchBranch == -1 || (researchNotification.techAppKeys != null && researchNotification.techAppKeys.Count > 0))
                {
                    if (Client.GetLocalPlayerCivilization().research.GetAvailableBranches(hitNode).Count > 0)
                    {
                        GameStage.Ref.GetStage<StageResearchView>().Launch(StageResearchView.ResearchState.TECH_SELECT_BRANCH, hitNode.key, lastResearchBranch, researchNotification.GetNewTechOrigin());
                    }
                    else
                    {
                        GameStage.Ref.GetStage<StageResearchView>().Launch(StageResearchView.ResearchState.TECH_COMPLETED, hitNode.key, -1, ResearchComponent.NewTechOrigin.NORMAL, researchNotification.techAppKeys != null ? researchNotification.techAppKeys.ToArray() : null);
                    }
                    return;
                }
            }
            GameStage.Ref.GetStage<StageResearchView>().Launch(StageResearchView.ResearchState.TECH_COMPLETED, lastResearch, lastResearchBranch, researchNotification.GetNewTechOrigin());
        }
        else if (notification is NotificationResearchRequired)
        {
            string lastResearch = string.Empty;
            int lastResearchBranch = -1;
            NotificationResearchRequired researchRequired = notification as NotificationResearchRequired;
            VisualFleet.RequestUnselectAllVisualFleets();
            GameStage.Ref.SetCurrent<StageResearchView>();
            // A civilization with no past research opens the investigation view and returns before
            // the branch logic.
            if (Client.GetLocalPlayerCivilization().research.LastResearch != null)
            {
                lastResearch = Client.GetLocalPlayerCivilization().research.LastResearch.key;
            }
            else //Player with no tech
            {
                GameStage.Ref.GetStage<StageResearchView>().Launch(StageResearchView.ResearchState.TECH_INVESTIGATION, string.Empty, -1, ResearchComponent.NewTechOrigin.NORMAL);
                return;
            }
            Civilization civ = Client.GetUniverse().GetLocalPlayerCivilization();
            Technology hitNode = civ.research.CurrentResearch;
            if (hitNode == null || !civ.research.FindTreeNode(hitNode).IsComplete(civ.universe))
            {
                hitNode = Client.GetLocalPlayerCivilization().research.LastResearch;
            }
            lastResearchBranch = Client.GetLocalPlayerCivilization().research.GetSelectedBranch(hitNode);

            if (hitNode.IsBranchedNode())
            {
                if (lastResearchBranch == -1 || (researchRequired.techAppKeys != null && researchRequired.techAppKeys.Count > 0))
                {
                    if (Client.GetLocalPlayerCivilization().research.GetAvailableBranches(hitNode).Count > 0)
                    {
                        GameStage.Ref.GetStage<StageResearchView>().Launch(StageResearchView.ResearchState.TECH_SELECT_BRANCH, hitNode.key, lastResearchBranch, researchRequired.GetNewTechOrigin());
                    }
                    else
                    {
                        GameStage.Ref.GetStage<StageResearchView>().Launch(StageResearchView.ResearchState.TECH_COMPLETED, hitNode.key, -1, ResearchComponent.NewTechOrigin.NORMAL, researchRequired.techAppKeys != null ? researchRequired.techAppKeys.ToArray() : null);
                    }
                    return;
                }
            }
            GameStage.Ref.GetStage<StageResearchView>().Launch(StageResearchView.ResearchState.TECH_COMPLETED, lastResearch, lastResearchBranch, researchRequired.GetNewTechOrigin());
        }
        else if (notification is NotificationShipsUpgraded)
        {
            // Ship upgrades open the research stage in its ship-upgrade mode, keyed by the last
            // research and its branch.
            string lastResearch = string.Empty;
            int lastResearchBranch = -1;
            if (Client.GetLocalPlayerCivilization().research.LastResearch != null)
            {
                lastResearch = Client.GetLocalPlayerCivilization().research.LastResearch.key;
                lastResearchBranch = Client.GetLocalPlayerCivilization().research.GetSelectedBranch(Client.GetLocalPlayerCivilization().research.LastResearch);
            }
            NotificationShipsUpgraded researchNotification = notification as NotificationShipsUpgraded;
            GameStage.Ref.SetCurrent<StageResearchView>();
            GameStage.Ref.GetStage<StageResearchView>().Launch(StageResearchView.ResearchState.TECH_SHIP_UPGRADES, lastResearch, lastResearchBranch, researchNotification.GetNewTechOrigin());
        }
        else if (notification is NotificationThreateningFleetDetected)
        {
            NotificationThreateningFleetDetected detectedFleet = notification as NotificationThreateningFleetDetected;
            Fleet scanner = detectedFleet.scanner as Fleet;

            // The camera goes to the detected fleet, while the fleet that spotted it is the one
            // selected, if it is a fleet.
            Client.Get().DispatchMessage(new MessageCameraFocuser(detectedFleet.detectedFleet, new List<int>()));
            if (scanner != null)
            {
                Client.Get().DispatchMessage(new MessageSelectFleet(scanner, false));
            }
        }
        else if (notification is NotificationISEOpen)
        {
            UIStatePopup.LaunchISEScreen(null);
        }
        else if (notification is IEspionageNotification)
        {
            // The espionage screen opens with the agent selected, or with -1 when the agent is
            // missing or deleted.
            SpyAgent spy = Client.GetUniverse().GetObject((notification as IEspionageNotification).AgentID) as SpyAgent;
            int selectedSpyID = -1;
            if (spy != null && !spy.IsDeleted())
            {
                selectedSpyID = spy.ID;
            }
            UIManager.Get().PushState<UIStateEspionage>(selectedSpyID);
        }
        else if (notification is NotificationColonyShipArrived)
        {
            // The camera focuses on the fleet of the ship that arrived; the fleet is selected only
            // when it is not null.
            NotificationColonyShipArrived notif = notification as NotificationColonyShipArrived;
            Ship s = Client.GetUniverse().GetObject(notif.shipID) as Ship;
            Fleet f = s.GetFleet();

            Client.Get().DispatchMessage(new MessageCameraFocuser(f, new List<int>()));
            if (f != null)
            {
                Client.Get().DispatchMessage(new MessageSelectFleet(f, false));
            }
        }
        else if (notification is NotificationSpaceMonsterDetected)
        {
            NotificationSpaceMonsterDetected n = notification as NotificationSpaceMonsterDetected;
            Fleet f = Client.GetUniverse().GetObject(n.fleetID) as Fleet;
            Client.Get().DispatchMessage(new MessageCameraFocuser(f, new List<int>()));
            // The monster fleet is selected only when it is tracked by the fleets manager and its
            // visual is visible; the camera focus is sent in every case.
            if (f != null && this.fleetsManager.IsFleetTracked(f) && this.fleetsManager.GetVisualFleet(f).IsVisible())
            {
                Client.Get().DispatchMessage(new MessageSelectFleet(f, false));
            }
        }
        else if (notification is NotificationProductionFinished)
        {
            // Colony notifications clear the fleet selection, focus the camera on the colony's
            // planet and open planet view through the planets table.
            VisualFleet.RequestUnselectAllVisualFleets();
            NotificationProductionFinished notif = notification as NotificationProductionFinished;
            Colony colonyInContext = notif.context.obj as Colony;

            Client.Get().DispatchMessage(new MessageCameraFocuser(colonyInContext.Placement, null));
            Client.Get().DispatchMessage(new MessagePlanetView(this.planets[colonyInContext.Placement.id]));
        }
        else if (notification is NotificationColonyMaxed)
        {
            VisualFleet.RequestUnselectAllVisualFleets();
            NotificationColonyMaxed notif = notification as NotificationColonyMaxed;
            Colony colonyInContext = notif.context.obj as Colony;

            Client.Get().DispatchMessage(new MessageCameraFocuser(colonyInContext.Placement, null));
            Client.Get().DispatchMessage(new MessagePlanetView(this.planets[colonyInContext.Placement.id]));
        }
        else if (notification is NotificationColonyGrowth)
        {
            VisualFleet.RequestUnselectAllVisualFleets();
            NotificationColonyGrowth notif = notification as NotificationColonyGrowth;
            Colony colonyInContext = notif.context.obj as Colony;

            Client.Get().DispatchMessage(new MessageCameraFocuser(colonyInContext.Placement, null));
            Client.Get().DispatchMessage(new MessagePlanetView(this.planets[colonyInContext.Placement.id]));
        }
        else if (notification is NotificationColonyIsIdle)
        {
            VisualFleet.RequestUnselectAllVisualFleets();
            NotificationColonyIsIdle notif = notification as NotificationColonyIsIdle;
            Colony colonyInContext = notif.context.obj as Colony;

            Client.Get().DispatchMessage(new MessageCameraFocuser(colonyInContext.Placement, null));
            Client.Get().DispatchMessage(new MessagePlanetView(this.planets[colonyInContext.Placement.id]));
        }
        else if (notification is NotificationColonyBlockaded)
        {
            // A blockade only moves the camera; planet view does not open.
            NotificationColonyBlockaded notif = notification as NotificationColonyBlockaded;
            Colony colonyInContext = notif.context.obj as Colony;
            Client.Get().DispatchMessage(new MessageCameraFocuser(colonyInContext.Placement, null));
        }
        else if (notification is NotificationHeavyInvestmentDone)
        {
            UIManager.Get().PushState<UIStateEmpireManagement>();
        }
        else if (notification is NotificationScripted)
        {
            // Scripted actions run in the order given. Any action that needs a node target stops
            // all the remaining actions when the notification has none.
            NotificationScripted n = notification as NotificationScripted;
            IEnumerable<NotificationScripted.ScriptedAction> actions = n.GetActions();
            foreach (NotificationScripted.ScriptedAction sa in actions)
            {
                // The target is fetched again for each action and may be null.
                NavigationNode nn = n.GetNavigationNodeTarget();//can be null
                switch (sa)
                {
                    case NotificationScripted.ScriptedAction.CAMERA_FOCUS:
                        if (nn == null)
                        {
                            Debug.LogError("[StageGalaxyView] notification type: " + n.GetNotificationType().key + " is not navigationNode context!");
                            return;
                        }
                        Client.Get().DispatchMessage(new MessageCameraFocuser(nn, null));
                        break;
                    case NotificationScripted.ScriptedAction.PLANET_VIEW:
                        if (nn == null)
                        {
                            Debug.LogError("[StageGalaxyView] notification type: " + n.GetNotificationType().key + " is not navigationNode context!");
                            return;
                        }
                        // Planet view needs the target to be in planets, so this action expects a
                        // planet target.
                        Client.Get().DispatchMessage(new MessagePlanetView(this.planets[nn.id]));
                        break;
                    case NotificationScripted.ScriptedAction.RESEARCH_VIEW:
                        // Same tech choice as the research notifications, but a branched tech with
                        // no branch set and no available branches opens the investigation view
                        // instead.
                        string lastResearch = string.Empty;
                        int lastResearchBranch = -1;
                        if (Client.GetLocalPlayerCivilization().research.LastResearch != null)
                        {
                            lastResearch = Client.GetLocalPlayerCivilization().research.LastResearch.key;
                        }
                        VisualFleet.RequestUnselectAllVisualFleets();
                        GameStage.Ref.SetCurrent<StageResearchView>();

                        Civilization civ = Client.GetUniverse().GetLocalPlayerCivilization();
                        Technology hitNode = civ.research.CurrentResearch;
                        if (hitNode == null || !civ.research.FindTreeNode(hitNode).IsComplete(civ.universe))
                        {
                            hitNode = Client.GetLocalPlayerCivilization().research.LastResearch;
                        }
                        lastResearchBranch = Client.GetLocalPlayerCivilization().research.GetSelectedBranch(hitNode);

                        if (hitNode.IsBranchedNode() && lastResearchBranch == -1)
                        {
                            if (Client.GetLocalPlayerCivilization().research.GetAvailableBranches(hitNode).Count > 0)
                            {
                                GameStage.Ref.GetStage<StageResearchView>().Launch(StageResearchView.ResearchState.TECH_SELECT_BRANCH, hitNode.key, lastResearchBranch, ResearchComponent.NewTechOrigin.NORMAL);
                            }
                            else
                            {
                                GameStage.Ref.GetStage<StageResearchView>().Launch(StageResearchView.ResearchState.TECH_INVESTIGATION, string.Empty, -1, ResearchComponent.NewTechOrigin.NORMAL);
                            }
                        }
                        else
                        {
                            GameStage.Ref.GetStage<StageResearchView>().Launch(StageResearchView.ResearchState.TECH_COMPLETED, lastResearch, lastResearchBranch, ResearchComponent.NewTechOrigin.NORMAL);
                        }
                        break;
                    case NotificationScripted.ScriptedAction.POI_BLING:
                        if (nn == null)
                        {
                            Debug.LogError("[StageGalaxyView] notification type: " + n.GetNotificationType().key + " is not navigationNode context!");
                            return;
                        }
                        Client.Get().DispatchMessage(new MessageFirstContactBling(nn, null));
                        break;
                    case NotificationScripted.ScriptedAction.AUDIENCE_VIEW:
                        // The notification is taken as a player-deal notification. A proposition
                        // opens the audience only if the deal still validates; other deals open it
                        // whenever there is a deal.
                        NotificationPlayerDeal aSDNotif = notification as NotificationPlayerDeal;
                        Deal deal = aSDNotif.GetDeal();
                        if (deal != null)
                        {
                            bool showAudience = true;
                            if (aSDNotif.IsProposition())
                            {
                                showAudience = deal.Validate();
                            }
                            if (showAudience)
                            {
                                Client.Get().DispatchMessage(new MessageAudienceFrontend(deal.sender, deal.receiver, Relationship.DealProposalType.GENERIC, deal));
                            }
                        }
                        break;
                    case NotificationScripted.ScriptedAction.SHOW_TECH_UNLOCKED:
                        // The user keys are taken as a list of strings, and the completed-tech
                        // view opens with diplomacy as the origin only when the list has entries.
                        List<string> dealKeys = null;
                        if (n.GetUserKeys() != null)
                        {
                            dealKeys = (List<string>)n.GetUserKeys();
                            if (dealKeys != null && dealKeys.Count > 0)
                            {
                                GameStage.Ref.SetCurrent<StageResearchView>();
                                GameStage.Ref.GetStage<StageResearchView>().Launch(StageResearchView.ResearchState.TECH_COMPLETED, string.Empty, -1, ResearchComponent.NewTechOrigin.DIPLOMACY, dealKeys.ToArray());
                            }
                        }
                        break;
                    case NotificationScripted.ScriptedAction.PATH_TO_VICTORY_VIEW:
                        SWFEmpireTopBar.DoOpenPathToVictoryScreen();
                        break;
                }
            }
        }
        else if (notification is NotificationEspionageReport)
        {
            NotificationEspionageReport reportNote = notification as NotificationEspionageReport;
            // Only reports from missions that include the StealTech effect open the research
            // screen, showing the stolen tech and its app key.
            if (SerializedData<MissionType>.Get(reportNote.missionTypeKey).Effects.Contains(MissionEffect.StealTech))
            {
                //Show the stolen tech screen;
                GameStage.Ref.SetCurrent<StageResearchView>();
                GameStage.Ref.GetStage<StageResearchView>().Launch(StageResearchView.ResearchState.TECH_COMPLETED, reportNote.techKey, reportNote.branch, ResearchComponent.NewTechOrigin.STOLEN, new string[] { reportNote.techAppKey });
            }
        }
        else if (notification is NotificationEnemyAgentCaptive)
        {
            // The captured agent's mission is sent back to the universe as a foiled enemy mission.
            NotificationEnemyAgentCaptive captiveNote = notification as NotificationEnemyAgentCaptive;
            Client.GetUniverse().DispatchMessage(new MessageEnemyMissionFoiled((Client.GetUniverse().GetObject(captiveNote.missionID) as Mission)));
        }
    }
    #endregion

    public int notificationCount = -1;

    /// <summary>
    /// Adds a notification unless the list already contains it, then forces the bottom bar, if
    /// present, to refresh, even when nothing was added.
    /// </summary>
    public void AddNotification(global::Backend.Notifications.Notification toAdd)
    {
        if (!this.notifications.Contains(toAdd))
        {
            this.notifications.Add(toAdd);
        }
        SWFEmpireBottomBar empireBar = UIManager.Get().GetCurrentState().GetSWF<SWFEmpireBottomBar>();
        if (empireBar != null)
        {
            empireBar.RefreshNotifications(true);
        }
    }

    /// <summary>
    /// Appends the local civilization's turn notifications that report ShouldSerialize; it does
    /// nothing when there is no local civilization.
    /// </summary>
    public void GetBackEndNotifications()
    {
        Civilization localPlayerCiv = Client.GetUniverse().GetLocalPlayerCivilization();
        if (localPlayerCiv == null)
        {
            return;
        }

        this.notifications.AddRange(localPlayerCiv.TurnNotifications.Where(m => m.ShouldSerialize()));
    }

    public bool RefreshNotificationValidity()
    {
        bool anyRemoved = false;
        // Walking from the end keeps the indexes of unvisited items valid after RemoveAt. For
        // example, with items [A, B, C] where B is invalid, C is checked first, then B is removed,
        // then A.
        for (int i = notifications.Count - 1; i >= 0; i--)
        {
            if (!notifications[i].IsStillValid())
            {
                notifications.RemoveAt(i);
                anyRemoved = true;
            }
        }
        return anyRemoved;
    }

    /// <summary>
    /// notificationCount is reset to -1 whenever the list changes through this method or
    /// CleanNotifications.
    /// </summary>
    public void RemoveNotification(global::Backend.Notifications.Notification toRemove)
    {
        this.notifications.Remove(toRemove);
        this.notificationCount = -1;
    }

    public void CleanNotifications()
    {
        this.notifications.Clear();
        this.notificationCount = -1;
    }

    /// <summary>
    /// Linear search by notification id; returns null when none matches.
    /// </summary>
    public global::Backend.Notifications.Notification FindNotificationByID(int id)
    {
        foreach (global::Backend.Notifications.Notification notification in this.notifications)
        {
            if (notification.id == id)
            {
                return notification;
            }
        }
        return null;
    }

    /// <summary>
    /// True if the auto_turn has to be stoped due to new notifications. the Checking key= "AutoTurnIgnore" in the gameplay config file
    /// </summary>
    /// <returns></returns>
    public bool stopAutoTurnDueToNotification()
    {
        // The ignore list comes from the AutoTurnIgnore gameplay setting, with a built-in default
        // list of type names separated by spaces.
        bool removeAutoTurn = false;
        string refAutoTurnIgnore = UserSettings.GetSettings(UserSettings.Type.Gameplay).GetString("AutoTurnIgnore", "NotificationAnomalyDetected NotificationColonyGrowth NotificationDevelopmentProductionFinished NotificationNewShipsAvailable NotificationProductionFinished NotificationSpaceMonsterDetected NotificationSpyArrived NotificationThreateningFleetDetected NotificationStarDiscovered");
        foreach (var notification in this.notifications)
        {
            // Matching is by substring of the whole list text, so any type name that appears
            // inside that text counts as ignored. The first notification not matched is logged and
            // ends the search with true; an empty list returns false.
            if (refAutoTurnIgnore.IndexOf(notification.GetType().Name) == -1)
            {
                Client.UCPLog(notification.GetType().Name);
                removeAutoTurn = true;
                break;
            }
        }
        return removeAutoTurn;
    }

	// These notifications should be resolved before leaving Galaxy View
	public bool HasBlockingNotifications()
	{
		// A notification with MustResolve priority blocks leaving the galaxy view, except during
		// automatic play, where this always returns false.
		Player player = Client.GetLocalPlayer();
		if (player != null && player.automaticPlay) return false;

		foreach (var notification in this.notifications)
		{
			if (notification.priority == Notification.Priority.MustResolve)
			{
				return true;
			}
		}
		return false;
	}

    /// <summary>
    /// Shows a newly discovered node and passes it its data. For a warp gate it also tells the
    /// parent star and reveals each lane whose far gate is discovered too, then broadcasts
    /// NodeDiscovered.
    /// </summary>
    public void OnNodeDiscovered(VisualNodeData nodeData)
    {
        NavNodeVisual visual = this.Get<NavNodeVisual>(nodeData.ID);
        if (visual != null)
        {
            visual.gameObject.SetActive(true);
            visual.OnDiscovered(nodeData);
        }

        // Gate discovery reveals the gate on its parent star, and each revealed lane also reveals
        // the gate at the far star.
        if (nodeData is VisualWarpgateData)
        {
            var parentStar = this.Get<StarVisual>(nodeData.Parent.ID);
            parentStar.OnWarpGateReveal();

            Warpgate gate = nodeData.NodeSource as Warpgate;
            var gate_connections = gate.GetAllInterstelarEndPoints().ToList();
            for (int i = 0; i < gate_connections.Count; i++)
            {
                // A lane is revealed only when both gates are discovered, so whichever end is
                // discovered second reveals it.
                if (gate_connections[i] is Warpgate && visual.Discovered && this.Get<NavNodeVisual>(gate_connections[i].id).Discovered)
				{
					// Same exclusion as in CreateStars: same-owner jump-gate links listed only
					// once were never added as lanes, so they are not revealed.
					if (gate.HasJumpGate() && gate_connections[i].HasJumpGate() && gate.JumpGateOwner() == gate_connections[i].JumpGateOwner() && gate.GetAllInterstelarEndPoints().Count(m => m == gate_connections[i]) <= 1)
						continue;

                    // All three renderers get the same pair, so they stay in step with each other.
                    starLaneRenderer.Reveal(new UnconnectLine.ConnectionPair(gate, gate_connections[i], gate.linkType));
					dottedLaneRenderer.Reveal(new UnconnectLine.ConnectionPair(gate, gate_connections[i], gate.linkType));
                    galaxyLaneRenderer.Reveal(new UnconnectLine.ConnectionPair(gate, gate_connections[i], gate.linkType));
                    var parentStar2 = this.Get<StarVisual>(gate_connections[i].Root.ID);
                    parentStar2.OnWarpGateReveal();
                }
            }
        }

        VelnotoGame.Get().DispatchMessage(new MessageVisualNodeChanged(nodeData, MessageVisualNodeChanged.Type.NodeDiscovered));
    }

    /// <summary>
    /// Hides a node that has become undiscovered, removes its settlement markers for an unknown
    /// reason, hides every lane from a warp gate in all three renderers, and broadcasts
    /// NodeUndiscovered.
    /// </summary>
    public void OnNodeUndiscovered(VisualNodeData changedNode)
    {
        NavNodeVisual visual = this.Get<NavNodeVisual>(changedNode.ID);
        if (visual != null)
        {
            visual.gameObject.SetActive(false);
            visual.OnUndiscovered();
        }

        if (this.settlements)
        {
            this.settlements.Remove(changedNode, visual, Settlement.LostReason.Unknown);
        }

        if (changedNode is VisualWarpgateData)
        {
            Warpgate gate = changedNode.NodeSource as Warpgate;
            List<NavigationNode> gate_connections = gate.GetAllInterstelarEndPoints().ToList();
            for (int i = 0; i < gate_connections.Count; i++)
            {
                if (gate_connections[i] is Warpgate)
                {
                    // Hiding has no both-ends or jump-gate check, so every warp-to-warp link from
                    // the gate is hidden.
                    starLaneRenderer.Hide(new UnconnectLine.ConnectionPair(gate, gate_connections[i], gate.linkType));
					dottedLaneRenderer.Hide(new UnconnectLine.ConnectionPair(gate, gate_connections[i], gate.linkType));
					galaxyLaneRenderer.Hide(new UnconnectLine.ConnectionPair(gate, gate_connections[i], gate.linkType));
                }
            }
        }

        VelnotoGame.Get().DispatchMessage(new MessageVisualNodeChanged(changedNode, MessageVisualNodeChanged.Type.NodeUndiscovered));
    }

    /// <summary>
    /// Refreshes a node whose visibility changed, together with its settlement markers and block
    /// marker, and broadcasts NodeDetected. A planet is rebuilt when its asteroid-field or relic
    /// look no longer matches its biome.
    /// </summary>
    public void OnNodeVisibilityChanged(VisualNodeData changedNode)
    {
        NavNodeVisual visual = this.Get<NavNodeVisual>(changedNode.ID);

        if (visual != null)
        {
            visual.OnForcedRefresh();
        }

        if (this.settlements)
        {
            this.settlements.Refresh(changedNode, visual);
        }

        this.UpdateNavigationNodeBlockingState(changedNode);
        VelnotoGame.Get().DispatchMessage(new MessageVisualNodeChanged(changedNode, MessageVisualNodeChanged.Type.NodeDetected));

        // The planet is rebuilt only after the broadcast; afterwards the PlanetVisual passed in is
        // a destroyed object and the new one is in nodes.
        if (this.MustRefreshPlanetPrefab(visual as PlanetVisual, changedNode as VisualPlanetData))
        {
            this.UpdatePlanetPrefab(changedNode, changedNode.NodeSource as Planet, visual as PlanetVisual);
        }
    }
	
	/// <summary>
	/// Marks a node as explored, refreshes its settlement flags and block marker, plays a discovery
	/// sound for stars and planets, and broadcasts NodeExplored.
	/// </summary>
	public void OnNodeExplored(VisualNodeData nodeData)
    {
		string soundKey = string.Empty;

        NavNodeVisual visual = this.Get<NavNodeVisual>(nodeData.ID);

        if (visual != null)
        {
            visual.OnExplored();
        }

		// Only stars and planets have a discovery sound; other node kinds leave the key empty and
		// stay silent.
		if (nodeData is VisualStarData)
		{
			soundKey = "STAR_DISCOVERY";
		}
		else if (nodeData is VisualPlanetData)
		{
			soundKey = "PLANET_DISCOVERY";
		}

		if (this.settlements)
        {
            this.settlements.Refresh(nodeData, visual); // show flags after discovery
        }

        this.UpdateNavigationNodeBlockingState(nodeData);

		// The sound is skipped during BuildUniverse and within the safe zone of the last one. For
		// example, with the last sound at 10.0 s, a discovery at 11.5 s is silent (1.5 is not over
		// 2.0), and one at 12.1 s plays and moves the mark to 12.1.
		if (!this.buildingUniverse &&
            (Time.timeSinceLevelLoad - this.lastDiscoveryAudioTime) > OVERLAP_DISCOVERYAUDIO_SAFEZONE &&
			!string.IsNullOrEmpty(soundKey))
		{
			this.lastDiscoveryAudioTime = Time.timeSinceLevelLoad;
			AudioManager.Ref.Play(soundKey, visual);
		}

        VelnotoGame.Get().DispatchMessage(new MessageVisualNodeChanged(nodeData, MessageVisualNodeChanged.Type.NodeExplored));
    }

    /// <summary>
    /// Marks a node as unexplored, hides a gate on its parent star, refreshes the settlement flags,
    /// and broadcasts NodeUnexplored.
    /// </summary>
    public void OnNodeUnexplored(VisualNodeData nodeData)
    {        
        NavNodeVisual visual = this.Get<NavNodeVisual>(nodeData.ID);
        if (visual != null)
        {
            visual.OnUnexplored();
        }

        if (nodeData is VisualWarpgateData)
        {
            var parentStar = this.Get<StarVisual>(nodeData.Parent.ID);
            parentStar.OnWarpGateHide();
        }

        if (this.settlements)
        {
            this.settlements.Refresh(nodeData, visual); // hide flags after fog of war appears
        }

        VelnotoGame.Get().DispatchMessage(new MessageVisualNodeChanged(nodeData, MessageVisualNodeChanged.Type.NodeUnexplored));
    }

    /// <summary>
    /// Does the same steps as OnNodeVisibilityChanged: refresh, settlement markers, block marker,
    /// the NodeDetected broadcast and a planet rebuild when needed.
    /// </summary>
    public void OnNodeDetected(VisualNodeData changedNode)
    {
        NavNodeVisual visual = this.Get<NavNodeVisual>(changedNode.ID);

        if (visual != null)
        {
            visual.OnForcedRefresh();
        }

        if (this.settlements)
        {
            this.settlements.Refresh(changedNode, visual);
        }

        this.UpdateNavigationNodeBlockingState(changedNode);
        VelnotoGame.Get().DispatchMessage(new MessageVisualNodeChanged(changedNode, MessageVisualNodeChanged.Type.NodeDetected));

        if (this.MustRefreshPlanetPrefab(visual as PlanetVisual, changedNode as VisualPlanetData))
        {
            this.UpdatePlanetPrefab(changedNode, changedNode.NodeSource as Planet, visual as PlanetVisual);
        }
    }

    /// <summary>
    /// True when the visual's kind no longer fits the biome, in either direction. For example, a
    /// plain planet visual whose data now has biome_asteroid_field gives true, and an
    /// asteroid-field visual whose biome is no longer biome_asteroid_field also gives true; the
    /// same two checks apply to biome_relics and relic visuals. Missing arguments give false.
    /// </summary>
    private bool MustRefreshPlanetPrefab(PlanetVisual planetVisual, VisualPlanetData visualPlanetData)
    {
        if (planetVisual == null || visualPlanetData == null)
        {
            return false;
        }
        return (!planetVisual.IsAsteroidField() && visualPlanetData.Biome.key == "biome_asteroid_field")
            || (planetVisual.IsAsteroidField() && visualPlanetData.Biome.key != "biome_asteroid_field")
            || (!planetVisual.IsAntaranRelic() && visualPlanetData.Biome.key == "biome_relics")
            || (planetVisual.IsAntaranRelic() && visualPlanetData.Biome.key != "biome_relics");
    }

    /// <summary>
    /// Same steps as OnNodeDetected, but broadcasts NodeDetectionLost and never rebuilds the
    /// planet.
    /// </summary>
    public void OnNodeDetectionLost(VisualNodeData changedNode)
    {
        NavNodeVisual visual = this.Get<NavNodeVisual>(changedNode.ID);

        if (visual != null)
        {
            visual.OnForcedRefresh();
        }

        if (this.settlements)
        {
            this.settlements.Refresh(changedNode, visual);
        }

        this.UpdateNavigationNodeBlockingState(changedNode);
        VelnotoGame.Get().DispatchMessage(new MessageVisualNodeChanged(changedNode, MessageVisualNodeChanged.Type.NodeDetectionLost));
    }

    /// <summary>
    /// Handles node changes forwarded by the galaxy manager: star renames redraw the curved name,
    /// settlement creation and destruction update markers and related views, and block changes
    /// update the block marker.
    /// </summary>
    public void OnNodeChanged(VisualNodeData changedNode, MessageOnNodeChanged messageOnNodeChanged)
    {
        NavNodeVisual visual = this.Get<NavNodeVisual>(changedNode.ID);

        if (messageOnNodeChanged is MessageOnStarRenamed)
        {
            StarVisual star = visual as StarVisual;
            if (star != null)
            {
                star.RefreshCurvedName();
            }
        }
        else if (messageOnNodeChanged is MessageOnSettlementCreated)
        {
            // A colonized planet starts the colonization sequence before its settlement is added
            // and the SettlementBuilded broadcast goes out.
            if (messageOnNodeChanged is MessageOnPlanetColonized)
            {
                this.RunColonizationSequence(changedNode, messageOnNodeChanged);
            }

            // Only development settlements are added to the settlements manager here.
            if (changedNode.Settlement is VisualDevelopData)
            {
                this.settlements.Add(changedNode, visual);
            }
            VelnotoGame.Get().DispatchMessage(new MessageVisualNodeChanged(changedNode, MessageVisualNodeChanged.Type.SettlementBuilded));
        }
        else if (messageOnNodeChanged is MessageOnSettlementDestroyed)
        {
            MessageOnSettlementDestroyed msgSettDest = messageOnNodeChanged as MessageOnSettlementDestroyed;

            // The removal is guarded, so a destroyed settlement with no marker is skipped.
            if (this.settlements.HasSettlementAt(changedNode))
            {
                this.settlements.Remove(changedNode, visual, msgSettDest.reason);
            }

            this.UpdateNavigationNodeBlockingState(changedNode);
            // Radar zones are refreshed only when the local civilization was the last owner.
            if (msgSettDest.lastOwner.ID == Client.GetLocalCivilizationID())
            {
                this.radarZoneManager.RefreshAll();
            }

            // For a planet, that owner's traffic on the planet is hidden in the star's
            // SystemTraffic, if the star has that component.
            if (changedNode is VisualPlanetData)
            {
                StarVisual sVis = this.Get<StarVisual>(changedNode.GetStarID());
                SystemTraffic solarTraffic = sVis.GetComponent<SystemTraffic>();
                if (solarTraffic)
                {
                    solarTraffic.HidePlanetTraffic(changedNode.ID, msgSettDest.lastOwner);
                }
            }
            VelnotoGame.Get().DispatchMessage(new MessageVisualNodeChanged(changedNode, MessageVisualNodeChanged.Type.SettlementLost));
        }
        else if (messageOnNodeChanged is MessageOnNodeBlockChanged)
        {
            this.UpdateNavigationNodeBlockingState(changedNode);
        }
    }

    /// <summary>
    /// For a planet the local player just colonized outside automatic play, it locks the camera on
    /// the planet and clears the UI down to the starmap with a transition state on top. It then
    /// hides the empire bar and switches to the colonization stage with the planet, reporting
    /// animation -11 as started first.
    /// </summary>
    void RunColonizationSequence(VisualNodeData changedNode, MessageOnNodeChanged messageOnNodeChanged)
    {
        // Each guard returns only when report.Error returns true.
        if (changedNode == null && report.Error("ColonizationSequence. changedNode is null"))
        {
            return;
        }

        if (changedNode.Settlement == null && report.Error("ColonizationSequence. changedNode.Settlement is null"))
        {
            return;
        }

        VisualPlanetData planet = changedNode as VisualPlanetData;
        // The galaxy view is fetched from GameStage, and its camera and planets table are used for
        // the lock.
        StageGalaxyView view = GameStage.Ref.GetStage<StageGalaxyView>();

        if (changedNode.Settlement.Owner.ID == Client.GetLocalCivilizationID() && !Client.GetLocalPlayer().automaticPlay)
        {
            VelnotoGame.Get().synchronizator.NotifyAnimationStarted(-11, messageOnNodeChanged);
            view.galaxyCameraController.SetPlanetLock(view.planets[changedNode.ID]);
            UIManager.Get().PushState<UIState>("StarToPlanetTransition");
            UIManager.Get().GetCurrentState().ClearUntil<UIStateStarmap>();
            UIManager.Get().DispatchMessage<UIStateStarmap>(new Message("HideEmpireBar"));
            GameStage.Ref.GetStage<StageColonizationView>().SetPlanet(planet);
            GameStage.Ref.SetCurrent<StageColonizationView>();
            UIManager.Get().DispatchMessage<SWFEmpireBottomBar>(new Message("RefreshNotifications"));
        }
    }

	/// <summary>
	/// Passes settlement changes on. Development settlements go to the settlements manager, and
	/// each matching message type sends its own MessageVisualNodeChanged. These are separate if
	/// statements, so one message can raise more than one broadcast.
	/// </summary>
	public void OnSettlementChanged(VisualNodeData changedNode, MessageOnSettlementChanged messageOnSettlementChanged)
    {
        NavNodeVisual visual = this.Get<NavNodeVisual>(changedNode.ID);

        if (changedNode.Settlement is VisualDevelopData)
        {
            this.settlements.OnSettlementChangedAtNode(changedNode, visual, messageOnSettlementChanged);
        }

        // A destroyed structure refreshes the node and, for a locally owned settlement, the radar
        // zones.
        if (messageOnSettlementChanged is MessageOnStructureDestroyed)
        {
            visual.OnForcedRefresh();
            if (changedNode.Settlement.Owner.ID == Client.GetLocalCivilizationID())
            {
                this.radarZoneManager.RefreshAll();
            }
        }

        if (messageOnSettlementChanged is MessageOnBuildStatusChanged)
        {
            VelnotoGame.Get().DispatchMessage(new MessageVisualNodeChanged(changedNode, MessageVisualNodeChanged.Type.SettlementBuildChanged));
        }

        if (messageOnSettlementChanged is MessageOnSettlementOwnerChanged)
        {
            VelnotoGame.Get().DispatchMessage(new MessageVisualNodeChanged(changedNode, MessageVisualNodeChanged.Type.SettlementOwnerChanged));
        }

        if (messageOnSettlementChanged is MessageOnColonyProductionQueueChanged)
        {
            visual.OnForcedRefresh();
            VelnotoGame.Get().DispatchMessage(new MessageVisualNodeChanged(changedNode, MessageVisualNodeChanged.Type.SettlementProductionChanged));
        }

        if (messageOnSettlementChanged is global::Galaxy.MessageOnColonyEconomyChanged)
        {
            VelnotoGame.Get().DispatchMessage(new MessageVisualNodeChanged(changedNode, MessageVisualNodeChanged.Type.SettlementDistributionChanged));
        }

        if (messageOnSettlementChanged is MessageOnColonyEventState)
        {
            VelnotoGame.Get().DispatchMessage(new MessageVisualNodeChanged(changedNode, MessageVisualNodeChanged.Type.SettlementEventStateChanged));
        }

        if (messageOnSettlementChanged is MessageOnColonyBlockaded)
        {
            VelnotoGame.Get().DispatchMessage(new MessageVisualNodeChanged(changedNode, MessageVisualNodeChanged.Type.SettlementBlockaded));
        }

        // A revolt status change is sent out as an owner change.
        if (messageOnSettlementChanged is MessageColonyRevoltStatus)
        {
            VelnotoGame.Get().DispatchMessage(new MessageVisualNodeChanged(changedNode, MessageVisualNodeChanged.Type.SettlementOwnerChanged));
        }

    }

    /// <summary>
    /// Handles planet changes. Destruction triggers a galaxy event and the destruction effect,
    /// biome changes refresh or rebuild the planet, and spy changes are broadcast.
    /// </summary>
    public void OnPlanetChanged(VisualNodeData changedNode, MessageOnPlanetChanged messageOnPlanetChanged)
    {
        if (messageOnPlanetChanged is MessageOnPlanetDestroyed)
        {
            MessageOnPlanetDestroyed msgPlanetDestroyed = messageOnPlanetChanged as MessageOnPlanetDestroyed;

            // The galaxy event is raised only when the current UI state has the events screen and
            // an attacker is known, and it uses the attacker owner's race colour.
            if ((UIManager.Get().GetCurrentState().GetSWF<SWFGalaxyEvents>() != null) && (msgPlanetDestroyed.attacker != null))
            {
                UIManager.Get().GetCurrentState().GetSWF<SWFGalaxyEvents>().OnMessage(new MessageOnGalaxyEvent(MessageOnGalaxyEvent.EventType.PlanetDestroy, changedNode.NodeSource.ID, msgPlanetDestroyed.attacker.owner.race.color));
            }

            // Only a stellar-converter destruction passes the message on, so only that case
            // reports an animation end when the effect finishes.
            if (msgPlanetDestroyed != null && msgPlanetDestroyed.PlanetDestroyedByStellarConverter())
            {
                this.RunPlanetDestruction(messageOnPlanetChanged.PlanetChanged, msgPlanetDestroyed);
            }
            else
            {
                this.RunPlanetDestruction(messageOnPlanetChanged.PlanetChanged);
            }
        }
        else if (messageOnPlanetChanged is MessageOnPlanetBiomeChanged)
        {
            PlanetVisual planetVisual = this.Get<PlanetVisual>(changedNode.ID);
            planetVisual.RefreshBiome();
            // A rebuild happens only when the message asks for it; otherwise the biome is just
            // refreshed.
            if ((messageOnPlanetChanged as MessageOnPlanetBiomeChanged).RecreatePlanet)
            {
                this.UpdatePlanetPrefab(changedNode, messageOnPlanetChanged.PlanetChanged, planetVisual);
            }
        }
        else if (messageOnPlanetChanged is MessageOnPlanetSpiesChanged)
        {
            VelnotoGame.Get().DispatchMessage(new MessageVisualNodeChanged(changedNode, MessageVisualNodeChanged.Type.NodeSpyChanged));
        }
    }

    /// <summary>
    /// Rebuilds a planet's objects in place and points its star's planet array at the new build. It
    /// then takes the new visual from nodes, because the one passed in is now destroyed, and
    /// replays discovery and a refresh with the galaxy manager's current data.
    /// </summary>
    public void UpdatePlanetPrefab(VisualNodeData changedNode, Planet planetChanged, PlanetVisual nodeVisual)
    {
        this.DestroyPlanetContent(planetChanged);
        this.CreatePlanetContent(planetChanged, true, true);

        VisualNodeData visualData = this.galaxyManager.Get<VisualNodeData>(changedNode.ID);
        nodeVisual = this.Get<PlanetVisual>(changedNode.ID);
        nodeVisual.OnDiscovered(visualData);
        nodeVisual.OnForcedRefresh();
    }

    #region PlayerMessages

    /// <summary>
    /// FX to alert first contact with the focusedObject
    /// </summary>
    /// <param name="msgContactBling"></param>
    /// <param name="focusedObject"></param>
    internal void TriggerContactBling(MessageFirstContactBling msgContactBling, ObjectBase focusedObject)
    {
        // Fleets are located through their 3D star-system icon, which also gets first-contact
        // visibility. A planet, star, gate or anomaly uses its table entry, and the spawn portal
        // uses its visual or the origin if it has none. Any other kind only logs a warning, so no
        // bling and no animation start happen.
        if (focusedObject is Fleet)
        {
            VisualFleet vFleet = this.fleetsManager.GetVisualFleet(focusedObject as Fleet);
            if (vFleet != null)
            {
                FleetIconStarSystem2 iconfleet = this.fleetIcons3D.GetFleetIcon(vFleet);
                CreateContactBling(msgContactBling, iconfleet.transform.position, iconfleet);
            }
        }
        else
        {
            CelestialBody cb = focusedObject as CelestialBody;
            Vector3 pos = Vector3.zero;

            // insert the aproprieate visual at the proper bling pos and call the method
            if (cb is Star)
            {
                pos = this.stars[cb.ID].transform.position;
            }
            else if (cb is Planet)
            {
                pos = this.planets[cb.ID].transform.position;
            }
            else if (cb is Warpgate)
            {
                pos = this.warpGates[cb.ID].transform.position;
            }
            else if (cb is Anomaly)
            {
                pos = this.anomalies[cb.ID].transform.position;
            }
            else if (cb is AntaranSpawnPortal)
            {
                pos = this.antaranSpawnPortalVisual != null ? this.antaranSpawnPortalVisual.transform.position : pos;
            }
            else
            {
                OnContactBlingCreationError("Unknown type of celestial body made the first contact: " + cb.GetType().Name);
                return;
            }
            CreateContactBling(msgContactBling, pos);
        }
    }

    /// <summary>
    /// Creation of the FirstContactBling
    /// </summary>
    /// <param name="msgContactBling"></param>
    /// <param name="position"></param>
    /// <param name="fiss"></param>
    private void CreateContactBling(MessageFirstContactBling msgContactBling, Vector3 position, FleetIconStarSystem2 fiss = null)
    {
        // Without a bling prefab only a warning is logged and nothing starts.
        if (this.firstContactBling == null)
        {
            OnContactBlingCreationError("There is no FirstContactBling prefab!");
            return;
        }

        // The bling is parented to this stage, so it is kept independent of the fleet or body it
        // marks.
        GameObject goContactBling = GameObject.Instantiate(this.firstContactBling, position, Quaternion.identity) as GameObject;
        goContactBling.transform.SetParent(this.transform);
        AutoDestroy ad = goContactBling.GetComponent<AutoDestroy>();
        // The animation start is reported, and the fleet icon shown, only when the effect has an
        // AutoDestroy whose callback can report the end. Without one only a warning is logged,
        // while the sound below still plays.
        if (ad)
        {
            VelnotoGame.Get().synchronizator.NotifyAnimationStarted(msgContactBling.FocusedObject.ID, msgContactBling);
            if (fiss != null)
            {
                fiss.SetVisibleByFirstContact(true);
            }
            ad.SetCallback(delegate
            {
                OnContactBlingEnded(msgContactBling.FocusedObject);
            });
        }
        else
        {
            OnContactBlingCreationError("There is no AutoDestroy component in the firstContactBling prefab");
        }

        if (AudioManager.Ref != null)
        {
            AudioManager.Ref.Play("FIRST_CONTACT_BLING");
        }
    }

    /// <summary>
    /// Warnings are prefixed with T and the current universe turn.
    /// </summary>
    private void OnContactBlingCreationError(string msg)
    {
        Debug.LogWarning("T" + Client.GetUniverse().turn + ": " + msg);
    }

    #endregion

    #region Diplomacy

    /// <summary>
    /// Go to Planet view
    /// </summary>
    /// <param name="planetID"></param>
    public void ChangeToPlanetView(int planetID)
    {
        // Planet view opens only on a human player's turn, while no blocking synchronizator
        // messages are being processed, and while enterPlanetsDisabled is false. The fleet
        // selection is cleared before the planet lookup.
        if (!VelnotoGame.Get().IsHumanPlayersTurn)
            return;

        if (VelnotoGame.Get().synchronizator.IsProcessingBlockingMessages())
        {
            return;
        }

        if (this.enterPlanetsDisabled)
        {
            return;
        }

        this.UnselectFleet();

        PlanetInfo planetInfo;
        // An ID not in planets does nothing more after the fleet selection is cleared.
        if (this.planets.TryGetValue(planetID, out planetInfo))
        {            
            Civilization civ = Client.GetUniverse().GetLocalPlayerCivilization();
            var knowndata = civ.GetKnownNode(Client.GetUniverse().GetObject(planetID) as Planet);
            // A planet whose known settlement belongs to an independent civilization with a minor
            // relationship to the local one opens the independent-planet flow; every other planet
            // gets a camera lock.
            if (knowndata != null && knowndata.KnownSettlement != null && knowndata.KnownSettlement.owner is IndependentCivilization && (knowndata.KnownSettlement.owner as IndependentCivilization).HasMinorRelationshipWith(civ))
            {
                IndependentCivilization independentCiv = knowndata.KnownSettlement.owner as IndependentCivilization;                
                this.DoShowIndependentPlanet(independentCiv);
            }
            else
            {
                this.galaxyCameraController.SetPlanetLock(planetInfo);
            }            
        }
    }

    /// <summary>
    /// Capital planet of the last independent civilization shown, so a second request for the same
    /// planet sends nothing.
    /// </summary>
    public Planet queuedIndependentPlanet = null;
    void DoShowIndependentPlanet(IndependentCivilization independentCiv)
    {
        // A civilization that hates the local one shows a fixed popup. Otherwise the
        // independent-planet message is sent once per capital planet, until
        // queuedIndependentPlanet holds something else.
        Civilization civ = Client.GetUniverse().GetLocalPlayerCivilization();
        Planet planet = independentCiv.CapitalColony.Placement as Planet;

        if (independentCiv.IsHatedCivilization(civ))
        {
            ButtonData okButton = new ButtonData(Localization.Get().GetText("FE_OK"), "OK", null, null, false);
            UIManager.Get().ShowPopup("FE_INDEPENDENT_PLANET_MESSAGE_TITLE", "FE_INDEPENDENT_PLANET_MESSAGE_DESCRIPTION", new ButtonData[] { okButton });
        }
        else if (this.queuedIndependentPlanet != planet)
        {
            Client.Get().DispatchMessage(new MessageShowIndependentPlanet(independentCiv, false, false));
            this.queuedIndependentPlanet = planet;
        }
    }
    #endregion

    bool PlanetIsNear(GameObject planet, GameObject[] planets)
    {

        foreach (GameObject planet2 in planets)
        {
            if (planet2 != null && planet2 != planet)
            {
                if ((planet2.transform.localPosition - planet.transform.localPosition).magnitude < 1.5f)
                    return true;
            }
        }

        return false;
    }

    /// <summary>
    /// One fleet action entry as read from the YAML mapping, keyed by id in FLEET_ACTIONS.
    /// </summary>
    public class FleetActionInfo
    {
        public string id;
        public string icon;
        public string tooltip;
        public string input;
        public bool separator;
    }

    /// <summary>
    /// Reads the global YAML mapping; a FLEET_ACTIONS entry replaces the whole FLEET_ACTIONS table.
    /// Other keys are ignored, and a null source leaves the table as it was.
    /// </summary>
    public static void DeSerializeGlobalMapping(Mapping source)
    {
        if (source == null)
            return;

        foreach (MappingEntry item in source.Entries)
        {
            string entryKey = item.Key.ToString();
            switch (entryKey)
            {
                case "FLEET_ACTIONS":
                    FLEET_ACTIONS = DeSerializeYAMLFleetActions(item.Value as Sequence);
                    break;
            }
        }
    }

    /// <summary>
    /// Each mapping in the sequence becomes one FleetActionInfo, filled from its id, icon, tooltip,
    /// input and separator keys; other keys are ignored.
    /// </summary>
    private static Dictionary<string, FleetActionInfo> DeSerializeYAMLFleetActions(Sequence sequence)
    {
        Dictionary<string, FleetActionInfo> r = new Dictionary<string, FleetActionInfo>();
        foreach (Mapping fleetActionProperties in sequence.Entries)
        {
            FleetActionInfo fai = new FleetActionInfo();
            foreach (MappingEntry item in fleetActionProperties.Entries)
            {
                string entryKey = item.Key.ToString();
                switch (entryKey)
                {
                    case "id":
                        fai.id = item.Value.ToString();
                        break;
                    case "icon":
                        fai.icon = item.Value.ToString();
                        break;
                    case "tooltip":
                        fai.tooltip = item.Value.ToString();
                        break;
                    case "input":
                        fai.input = item.Value.ToString();
                        break;
                    case "separator":
                        // separator is true only for the exact text yes; for example, Yes or true
                        // give false.
                        fai.separator = item.Value.ToString() == "yes";
                        break;
                }
            }
            // Dictionary.Add throws for a repeated id and for an entry with no id (a null key), so
            // each entry needs its own id.
            r.Add(fai.id, fai);
        }
        return r;
    }

    /// <summary>
    /// Fleet action definitions by id, empty until DeSerializeGlobalMapping reads a FLEET_ACTIONS
    /// entry.
    /// </summary>
    public static Dictionary<string, FleetActionInfo> FLEET_ACTIONS = new Dictionary<string, FleetActionInfo>();

    public SpyETADrawerSettings spyETASetup;
	public bool drawNavigationWebDebug;
}
