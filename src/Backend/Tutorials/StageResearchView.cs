/*
 * Runs the research screen of the game as a stage in which a race-specific advisor model, called
 * the mentat, reacts to research events with animations, voice lines and subtitles. The advisor is
 * created once the main game initializes, and each visit starts with Launch, which settles the
 * ResearchState, decides whether a completed tech is still news and then builds or refreshes the
 * research UI through GotoState. Later screen changes either call GotoState at once or set a
 * camera timer that Update finishes. Update also runs a hover timer that plays the advisor's
 * recommendation voice lines. Stage enable and disable register message observers and swap the
 * shadow projection, and End unwinds the UI states and hands control to the galaxy stage.
 */
using Backend;
using Backend.Civilizations;
using Backend.Core;
using Backend.Diplomacy;
using Backend.Research;
using Backend.Tutorials;
using UnityEngine;
using UnityEngine.UI;

public class StageResearchView : Stage
{
	/// <summary>
	/// Screens the research stage can show; NONE (-1) is the value before the first Launch and
	/// after the stage is disabled.
	/// </summary>
	public enum ResearchState {
		NONE				= -1,
		TECH_INVESTIGATION	= 0,
		TECH_COMPLETED		= 1,
		TECH_TECHTREE		= 2,
		TECH_SHIP_UPGRADES	= 3,
		TECH_SELECT_BRANCH	= 4,

	};


	public ResearchState State {
		get {
			return state;
		}
		set {
			state = value;
		}
	}

	public GameObject hologramContainer;
	private GameObject hologram;

	public float HologramScaleFactor = 0.75f;
	/// <summary>
	/// Count of positive start-research voice variants; the random pick is 0..3 and shifted to the
	/// suffixes 1..4.
	/// </summary>
	private const int researchPossitiveCount = 4;

	private ResearchState state = ResearchState.NONE;
	public Camera CameraUsing;
	public Transform Container;
	public GameObject gameObjectsToHide;
	public BlackFade blackFade;
	[Range(0.0f, 5.0f)]
	public float ToCompleteAnimationTime = 1.0f;
	public AnimationCurve ToCompleteAnimationCurve = new AnimationCurve();
	[Range(0.0f, 5.0f)]
	public float ToResearchagonAnimationTime = 1.0f;
	public AnimationCurve ToResearchagonAnimationCurve = new AnimationCurve();

	public string lastCompletedTech = string.Empty;
	/// <summary>
	/// Turn on which the last discovery was recorded; -1 means none yet, so HasRecentDiscovery
	/// starts out false.
	/// </summary>
	private int lastTechCompletedTurn = -1;
	private Civilization currentCiv;
	private string raceName = string.Empty;
	private string mentatName;
	private GameObject mentatMeshesContainer;
	private MentatVisual mentatVisual;
	public string[] lastCompletedTechApps;
	private float animTime;
	private bool movingCamera;
	private bool triggerMentatAnimation;
	private int discoverPos;
	/// <summary>
	/// -1 marks a discovery that was not a branched node, and TriggerMentat then picks the plain
	/// event name instead of the "_internal" one.
	/// </summary>
	public int lastCompletedTechBranchIndex = -1;
	private ResearchComponent.NewTechOrigin newTechOrigin;
	private MentatResearchVisualTestTool testView;
	private int lastRandomIndex;
	public bool mustShowGuidedTutorial = false;
	public bool guidedTutorialFocusOnTechSelection = false;

	// Mentat recomendation advisor FSM
	private int currentRecomendationIndex = -1;
	private int lastRecomendationIndexPlayed = -1;
	private float delayToPlayRecomendation = 1f;
	private float elapsedTime = 0f;
	/// <summary>
	/// Indices 0..3 match the index passed to OnRecomendationMouseOver.
	/// </summary>
	private string[] recomendationsMap = new string[]{"mentat_recomendation_military","mentat_recomendation_economic","mentat_recomendation_scientific","mentat_recomendation_social"};

	/// <summary>
	/// Set by the first pre-render callback so the advisor setup runs once per visit; End clears
	/// it.
	/// </summary>
	private bool onPreRender = false;
	private const float uiSubtitleHeightInBranchSelection = 45f;
    private GenericSubtitlePlayer subtitlePlayer;
    private ShadowProjection originalShadowMapProjection;

	// Use this for initialization
	void Awake() {

		// Hide VelnotoGame's Main Camera
		// NOTE: The research agonum had 2 cameras, one was in the code and another in the VelnotoGame.main.unity. I added to the
		// future "Mentat" game object a clone of it's camera transform and deactivated the camera, hence it is not
		// deteted by the code to deactivate for research stage.
		Transform t = Container.FindChild("Mentat").FindChild("Shot_CAM_CTRL");

		// The advisor camera is turned off and the stage camera is parented under it with an
		// identity local transform, so the research view keeps the shot the advisor rig defines.
		if (t != null)
		{
			GameObject camera = t.FindChild("CameraUsing").gameObject;
			if (camera.activeInHierarchy && camera.GetComponent<Camera>())
				camera.GetComponent<Camera>().enabled = false;

			//Si la camara de mentat existe se copia la posición de current a para usarla en research
			if(t != null && camera != null)
			{
				CameraUsing.transform.parent = camera.transform;
				CameraUsing.transform.localPosition = new Vector3(0.0f,0.0f,0.0f);
				CameraUsing.transform.localRotation = new Quaternion(0.0f,0.0f,0.0f,1.0f);
				CameraUsing.transform.localScale = new Vector3(1.0f,1.0f,1.0f);
				CameraUsing.GetComponent<Camera>().enabled = true;
			}
		}
		if (CameraUsing != null)
        {
            // Calls OnCameraUsingPreRendererCallback before the stage camera renders.
            CameraUsing.gameObject.AddComponent<CameraPreRendererHelper>().SetPreRenderCallback(OnCameraUsingPreRendererCallback);
        }

        if (subtitlePlayer == null)
        {
            subtitlePlayer = gameObject.AddComponent<GenericSubtitlePlayer>();
            subtitlePlayer.Create("ContentPrefabs/UI/UI Subtitles Advisor Research");
        }
	}

	public override void Start()
	{
	    base.Start ();
	}

	/// <summary>
	/// Passes the current state to the advisor once per visit, before rendering, and for
	/// TECH_COMPLETED shows the model and sets the discovery animator flag, so the first frame
	/// already shows the discovery pose.
	/// </summary>
	private void OnCameraUsingPreRendererCallback()
	{
	    if (!onPreRender)
	    {
	        onPreRender = true;
            mentatVisual.OnCameraPreRenderer(State);
            if (State == ResearchState.TECH_COMPLETED)
            {
                ShowMentat(true);
                mentatVisual.SetBoolTrigger(discoverPos, true);
            }
	    }
	}

	public override void OnStageLoaded()
	{
		// The advisor prefab is tied to the local player's race, so it can only be created after
		// the main game has initialized.
		VelnotoGame.Get().OnMainGameInitialized += InstantiateMentat;

		// Cached animator parameter hash, used by every SetBoolTrigger call in this class.
		discoverPos = Animator.StringToHash("DiscoverPos");
		base.OnStageLoaded ();
	}

	/// <summary>
	/// Observers registered here are removed in OnStageDisabled, and the shadow projection saved
	/// here is put back there; enabling twice without a disable would save CloseFit as the
	/// original.
	/// </summary>
	public override void OnStageEnabled()
	{
		// Register to receive messages.
		Client.Get().RegisterMessageObserver<MessageRefreshResearch>(this);
        VelnotoGame.Get().MsgSink.RegisterObserver<MessageGuidedTutorial>(this, -1);

		blackFade.Reset ();
	    ChangeShadowMapProjection(ShadowProjection.CloseFit);
	}

	public override void OnStageDisabled()
	{
		Client.Get().UnregisterMessageObserver<MessageRefreshResearch>(this);
		VelnotoGame.Get().MsgSink.UnregisterObserver<MessageGuidedTutorial>(this);
        State = ResearchState.NONE;
	    mustShowGuidedTutorial = false;
        RestoreShadowMapProjection();
        
	}

	public override void OnStageDestroyed()
	{
		VelnotoGame.Get().OnMainGameInitialized -= InstantiateMentat;
		base.OnStageDestroyed ();
	}

	/// <summary>
	/// Returns early when a civilization is already stored, or when none is stored and the local
	/// civilization is also null, so the advisor prefab is instantiated at most once per stored
	/// civilization.
	/// </summary>
	private void InstantiateMentat()
	{
		// Don't instantiate mentat if there is already a mentat instantiated AND we are in the same stage because we don't have
		// to recreate the mentat.
		if( currentCiv != null || currentCiv == Client.GetLocalPlayerCivilization() )
		{
			return;
		}
		currentCiv = Client.GetLocalPlayerCivilization();

		// The prefab path is "ContentPrefabs/Mentats/" plus the shielded race file name plus
		// "_mentat".
		mentatName = Client.Get().ShieldResource( currentCiv.race.filename, false ) + "_mentat";

		GameObject res = AssetManager.Get().Resource<GameObject>("ContentPrefabs/Mentats/" + mentatName, true );
		GameObject instance = GameObject.Instantiate(
			res,
			new Vector3(0.0f,0.0f,0.0f),
			Quaternion.identity) as GameObject;

		instance.name = "Mentat";
		instance.transform.parent = Container.transform;
		instance.transform.localRotation = Quaternion.Euler(0.0f, 0.0f, 0.0f);
		mentatVisual = instance.GetComponent<MentatVisual>();

		raceName = Utils.ToTitleCase(currentCiv.race.filename);

		// ShowMentat toggles only the baked geometry child when it exists, so the root and its
		// animator stay active; without that child the whole instance is toggled.
		Transform mentatGeoTrans = instance.transform.FindChild("GEO_baked");
		if(mentatGeoTrans != null)
		{
			mentatMeshesContainer = mentatGeoTrans.gameObject;
		}
		else
		{
			mentatMeshesContainer = instance;
		}

		mentatVisual.SetShowSubtitleAction(ShowSubtitle);
	}

	private void SetVisualStateBeforeRendering( ResearchState state )
	{
	    OnCameraUsingPreRendererCallback();
	}

	/// <summary>
	/// Decides whether a TECH_COMPLETED launch is still news. For example, if tech "X" was recorded
	/// on turn 12 and Launch runs again on turn 12 with "X" and a NORMAL origin, the state drops to
	/// TECH_INVESTIGATION. A different turn, tech or non-NORMAL origin records the discovery,
	/// unless the universe is still on turn 0. A stored discovery from an older turn is then
	/// cleared for NORMAL origins, and any non-DIPLOMACY origin arms the advisor greeting that
	/// TriggerMentat plays.
	/// </summary>
	public void Launch( ResearchState state, string completedTech, int branch, ResearchComponent.NewTechOrigin newTechOrigin = ResearchComponent.NewTechOrigin.NORMAL, string[] techAppKeys = null)
	{
		mentatVisual.onTestScene = false;
		mentatVisual.StopVoice();

        State = state;
		if( this.state == ResearchState.TECH_COMPLETED )
		{
			if(lastTechCompletedTurn != Client.GetUniverse().turn || newTechOrigin != ResearchComponent.NewTechOrigin.NORMAL || lastCompletedTech != completedTech )
			{
				// Just making sure it's not the turn no for the very first turn, when the server is
				// actually returning turn 0 and nothing actually got researched.
				if(Client.GetUniverse().turn > 0)
				{
					lastTechCompletedTurn = Client.GetUniverse().turn;
					lastCompletedTech = completedTech;
					lastCompletedTechApps = techAppKeys;
					lastCompletedTechBranchIndex = branch;
				}
				else
				{
					this.state = ResearchState.TECH_INVESTIGATION;
				}
			}
			else
			{
				this.state = ResearchState.TECH_INVESTIGATION;
			}
			this.newTechOrigin = newTechOrigin;
		}

		if( this.state == ResearchState.TECH_SELECT_BRANCH)
		{
			lastCompletedTechApps = techAppKeys;
			this.newTechOrigin = newTechOrigin;
		}

		if(lastCompletedTech.Length > 0 && lastTechCompletedTurn != Client.GetUniverse().turn && newTechOrigin == ResearchComponent.NewTechOrigin.NORMAL)
		{
			lastCompletedTech = string.Empty;
			lastCompletedTechApps = null;
			lastCompletedTechBranchIndex = -1;
		}

		if(newTechOrigin != ResearchComponent.NewTechOrigin.DIPLOMACY)
		{
			triggerMentatAnimation = true;
		}

		// GotoState must come first so the UI exists, and then the pre-render setup runs straight
		// away instead of waiting for the first rendered frame.
		GotoState();
		SetVisualStateBeforeRendering( state );
	}

	public ResearchComponent.NewTechOrigin DiscoveryOrigin {
		get {
			return newTechOrigin;
		}
	}

	/// <summary>
	/// Test path: hides the stage camera object and marks the advisor as being in the test scene,
	/// so ShowText logs lines. It creates the test tool once and re-enables it on later calls, and
	/// its exit callback disables the tool and ends the stage.
	/// </summary>
	public void DebugLaunch( string raceName)
	{
		CameraUsing.gameObject.SetActive(false);
		mentatVisual.onTestScene = true;
		mentatVisual.StopVoice();

		if( testView == null )
		{
			testView = gameObject.AddComponent<MentatResearchVisualTestTool>();
			testView.SetMentat( this.raceName, mentatVisual );
			testView.onExitCallback = delegate { testView.enabled = false; End(); };
		}
		else
		{
			testView.enabled = true;

		}

		triggerMentatAnimation = true;
		mentatVisual.SetBoolTrigger( discoverPos, state == ResearchState.TECH_COMPLETED );


		ShowMentat(state != ResearchState.TECH_TECHTREE);
		GameStage.Ref.RestoreCamera();
		GameStage.Ref.ChangeCamera( CameraUsing );
	}

	/// <summary>
	/// Clearing onPreRender lets the next Launch run the pre-render setup again. The research UI is
	/// popped before the stage switch and the top bar after it, the reverse of the push order in
	/// GotoState.
	/// </summary>
	public override void End()
	{
		CleanSubtitle();
        onPreRender = false;
		blackFade.Reset ();
		GameStage.Ref.RestoreCamera();

		AudioManager.Ref.StopChannel( "VO" );
		AudioManager.Ref.Play( "MUSIC_AMBIENT" );

		UIManager.Get().PopState<UIStateResearch>(true);
		GameStage.Ref.SetCurrent<StageGalaxyView>();
		UIManager.Get().PopState<UIStateOnlyTopBar>(true);

	}

	public void ReturnFromTechTree()
	{
		State = ResearchState.TECH_INVESTIGATION;
		GotoState();
	}

	// Called when changing to another state
	private void GotoState()
	{
		mentatVisual.StopVoice();
		CleanSubtitle();

		UIStateResearch researchState = UIManager.Get().GetState<UIStateResearch>();

		if(researchState != null)
		{
			researchState.RefreshScreen();
		}
		else
		{
			UIManager.Get().PushState<UIStateOnlyTopBar>();
			researchState = UIManager.Get().PushState<UIStateResearch>(this);
		}

		mentatVisual.SetBoolTrigger( discoverPos, state == ResearchState.TECH_COMPLETED );

		ShowMentat(state != ResearchState.TECH_TECHTREE);



		if(state == ResearchState.TECH_TECHTREE)
		{
			researchState.ShowTechTree();
		}

	}

	/// <summary>
	/// When playVoiceAct is false, neither the voice line nor the MessageResearchTechChanged
	/// message is sent.
	/// </summary>
	public void OnTechStartToInvestigate(string techArea, bool playVoiceAct = true)
	{
		if(!playVoiceAct)
			return;

		int randomIndex = lastRandomIndex;
		// Redraws until the pick differs from the previous one; for example, if the last pick was
		// 2 and the draws are 2 then 0, the event is "mentat_start_research_possitive_1".
		while(randomIndex == lastRandomIndex)
		{
			randomIndex = Random.Range(0, researchPossitiveCount);
		}
		lastRandomIndex = randomIndex;

		randomIndex ++;

		string eventName = "mentat_start_research_possitive_" + randomIndex;
		mentatVisual.PlayMentatResearchEvent( raceName, eventName );

		ShowText(mentatVisual.GetCurrentResearchEventTextKey());
		VelnotoGame.Get ().DispatchMessage (new MessageResearchTechChanged (techArea));
	}

	public void OnTechStartToInvestigate(bool playVoiceAct = true)
	{
		if(!playVoiceAct)
			return;

		int randomIndex = lastRandomIndex;
		while(randomIndex == lastRandomIndex)
		{
			randomIndex = Random.Range(0, researchPossitiveCount);
		}
		lastRandomIndex = randomIndex;

		randomIndex ++;

		string eventName = "mentat_start_research_possitive_" + randomIndex;
		mentatVisual.PlayMentatResearchEvent( raceName, eventName );

		ShowText(mentatVisual.GetCurrentResearchEventTextKey());
	}

    /// <summary>
    /// Plays the greeting for the current state once per arming by Launch or DebugLaunch. States
    /// with no event name, such as TECH_TECHTREE, still clear the flag.
    /// </summary>
    public void TriggerMentat()
    {
        if (triggerMentatAnimation)
        {
            string eventName = string.Empty;

            if (State == ResearchState.TECH_INVESTIGATION)
            {
                Civilization civ = Client.GetUniverse().GetLocalPlayerCivilization();
                eventName = (civ.research.CurrentResearch == null) ? "mentat_choose_no_research" : "mentat_welcome_researching";
            }
            else if (state == ResearchState.TECH_COMPLETED)
            {
                if (lastCompletedTechBranchIndex == -1)
                {
                    eventName = "mentat_new_tech_added";
                }
                else
                {
                    eventName = "mentat_new_tech_added_{0}internal";
                }

                // For a non-NORMAL origin such as DIPLOMACY the event is built from the
                // lower-cased origin name, "mentat_new_tech_added_diplomacy", plus "_internal" for
                // a branched tech. For NORMAL origins an empty string fills the {0} placeholder.
                if (newTechOrigin != ResearchComponent.NewTechOrigin.NORMAL)
                {
                    string localizationKey = "mentat_new_tech_added_{0}";
                    eventName = StringEnrichment.Format(localizationKey, newTechOrigin.ToString().ToLower());
                    if (lastCompletedTechBranchIndex != -1)
                        eventName += "_internal";
                }
                else
                {
                    eventName = StringEnrichment.Format(eventName, string.Empty);
                }
            }
			else if (state == ResearchState.TECH_SHIP_UPGRADES)
			{
				eventName = "mentat_select_ship_upgrade";
				mentatVisual.SetShipUpgrade (true);
			}

            if (!string.IsNullOrEmpty(eventName))
            {
                mentatVisual.PlayMentatResearchEvent(raceName, eventName, State);
                ShowText(mentatVisual.GetCurrentResearchEventTextKey());
            }
            triggerMentatAnimation = false;
        }
    }

	/// <summary>
	/// Hiding the advisor also clears its subtitle, so no line stays on screen without a speaker.
	/// </summary>
	public void ShowMentat(bool active)
	{
		mentatVisual.StopVoice();
		mentatMeshesContainer.SetActive( active );

		if (!active)
			CleanSubtitle();
	}

	// Update is called once per frame
	public override void Update () {

		// A delayed screen change waits ToCompleteAnimationTime for TECH_COMPLETED, and
		// ToResearchagonAnimationTime for investigation or ship upgrades, before GotoState applies
		// it.
		if(movingCamera)
		{
			animTime += Time.deltaTime;

			if(state == ResearchState.TECH_COMPLETED)
			{
				if(animTime >= ToCompleteAnimationTime)
				{
					movingCamera = false;
					GotoState();
				}
			}
			else if(state == ResearchState.TECH_INVESTIGATION)
			{
				if(animTime >= ToResearchagonAnimationTime)
				{
					movingCamera = false;
					GotoState();
				}
			}
			else if(state == ResearchState.TECH_SHIP_UPGRADES)
			{
				if(animTime >= ToResearchagonAnimationTime)
				{
					movingCamera = false;
					GotoState();
				}
			}
		}

		RecomendationAdvisorFSM();
	}

	/// <summary>
	/// Does nothing when the discovery screen is already showing; otherwise it switches at once or
	/// after the timed move in Update.
	/// </summary>
	public void ShowDiscoveryScreen(bool instant)
	{
		if(this.state == ResearchState.TECH_COMPLETED )
		{
			return;
		}

		State = ResearchState.TECH_COMPLETED;
		if(instant)
		{
			GotoState();
		}
		else
		{
			movingCamera = true;
			animTime = 0;
		}
	}

	public void ShowResearchagonScreen(bool instant, bool shipUpgrades, bool  cancelAnimation = false )
	{
		// Animator triggers are reset, and the cancel applied, even when the early return below
		// keeps the state unchanged.
		mentatVisual.ResetAllTriggers ();

		if (cancelAnimation) {
			mentatVisual.Cancel ();
		}

		if(State == ResearchState.TECH_INVESTIGATION )
		{
			return;
		}

		if (shipUpgrades)
			State = ResearchState.TECH_SHIP_UPGRADES;
		else
			State = ResearchState.TECH_INVESTIGATION;

		if(instant)
		{
			GotoState();
		}
		else
		{
			movingCamera = true;
			animTime = 0;
		}
	}

	/// <summary>
	/// Records the discovery for the current turn, so HasRecentDiscovery returns true, and always
	/// switches through the timed camera move.
	/// </summary>
	public void ShowTechCompletedScreen(string completedTech, int branchIdx)
	{

		State = ResearchState.TECH_COMPLETED;
		lastTechCompletedTurn = Client.GetUniverse().turn;
		lastCompletedTech = completedTech;
		lastCompletedTechBranchIndex = branchIdx;

		if(lastCompletedTech.Length > 0 && lastTechCompletedTurn != Client.GetUniverse().turn)
		{
			lastCompletedTech = string.Empty;
			lastCompletedTechApps = null;
			lastCompletedTechBranchIndex = -1;
		}

		movingCamera = true;
		animTime = 0;
	}


	public void ShowTechApp(string techapp)
	{
		// Avoid Using more than one object at the same time. This should be refactored
		// and solved with a efective update system.
		if(hologram != null)
		{
		    Destroy(hologram);
			hologram = null;
		}

		// "%civ%" in the resource path is replaced by the local race's file name in lower case, so
		// one tech app entry can point to a prefab for each race.
		if(techapp.Contains ("%civ%")){
			techapp = techapp.Replace ("%civ%", Client.GetLocalPlayerCivilization ().race.filename.ToLower ());
		}
		
		GameObject res = AssetManager.Get().Resource<GameObject>(techapp, true);
		if(res == null)
		{
			Debug.LogError("[StageResearchView] GameObject path: " + techapp + " can not instanciate. Please check it. Return.");
			return;
		}

        hologram = Instantiate(res, hologramContainer.transform.position, Quaternion.identity) as GameObject;
        hologram.transform.parent = hologramContainer.transform;
        hologram.transform.localRotation = Quaternion.Euler(0.0f, 0.0f, 0.0f);
		// The prefab's own scale is multiplied after parenting, so a unit scale becomes 0.75 with
		// the default factor.
		hologram.transform.localScale *= HologramScaleFactor;

	}

	public override void OnMessage(Message message)
	{
		// Acts only on refreshes for the local civilization. The research UI is refreshed only
		// when it is the current UI state, and the completed-tech screen is shown only when the
		// last research is a branched node and the message asks for it.
		if(message.IsType<MessageRefreshResearch>() && (message as MessageRefreshResearch).civID == Client.GetLocalCivilizationID())
		{
			UIStateResearch researchState = UIManager.Get().GetCurrentState() as UIStateResearch;
			if(researchState != null )
            {
                researchState.Refresh();
            }
            if(Client.GetLocalPlayerCivilization().research.LastResearch != null)
            {
                bool choseBranchedTech = Client.GetLocalPlayerCivilization ().research.LastResearch.IsBranchedNode ();
                if (choseBranchedTech && (message as MessageRefreshResearch).showResearchCompleted)
                {
                    var branch = Client.GetLocalPlayerCivilization().research.GetSelectedBranch(Client.GetLocalPlayerCivilization().research.LastResearch);
                    GameStage.Ref.GetStage<StageResearchView>().ShowTechCompletedScreen(Client.GetLocalPlayerCivilization().research.LastResearch.key, branch);
                }
            }
            
		} else if (message.IsType<MessageGuidedTutorial>())
	    {
	        // Stores the request so the research UI can start the guided tutorial, with tech
	        // selection in focus when the message asks for it.
	        var guidedTutorial = message.Cast<MessageGuidedTutorial>();
	        mustShowGuidedTutorial = true;
	        guidedTutorialFocusOnTechSelection = guidedTutorial.focusResearchOnTechSelection;
	    }
	}

	public bool HasRecentDiscovery()
	{	
		return lastTechCompletedTurn == Client.GetUniverse().turn;
	}

	/// <summary>
	/// Only writes to the log in the test scene; in the game, subtitles come from the advisor
	/// through ShowSubtitle.
	/// </summary>
	public void ShowText( string text )
	{
		if(mentatVisual.onTestScene)
			Debug.Log("Mentat Says: " + text);
	}

	/// <summary>
	/// Hides the meshes directly instead of calling ShowMentat, and also stops the running
	/// animation, so the tech tree shows no advisor.
	/// </summary>
	public void OnShowTechTree()
	{
		mentatVisual.StopVoice();
		mentatVisual.StopAnimation();
		mentatMeshesContainer.SetActive(false);

		CleanSubtitle();
	}

	public void PlayVisualMentatEvent( string eventName )
	{
		mentatVisual.PlayMentatResearchEvent( raceName, eventName );
		ShowText(mentatVisual.GetCurrentResearchEventTextKey());
	}

	/// <summary>
	/// Plays a recommendation as sound only, used when the advisor model is hidden. Unknown or
	/// empty event names do nothing.
	/// </summary>
	public void PlayMentatRecomendationSound( string eventName)
	{
		if(eventName == string.Empty)
			return;

		MentatResearchEvent resEvent = SerializedData<MentatResearchEvent>.Get( eventName );
		if( resEvent == null )
		{
			return;
		}
		string civName = Client.Get().ShieldResource( raceName, true );

		string path = MentatResearchEvent.MENTAT_RESEARCH_SOUNDS_PATH + civName + "/" + resEvent.sound;
		// For Russian voice every "Audio" in the path becomes "Russian", and "Audio/" is then put
		// in front of the whole path.
		if(Localization.Get()		.GetCurrentVoiceLanguage().Name == "Russian")
		{
			path = path.Replace("Audio","Russian");
			path = "Audio/" + path;
		}
		AudioClip soundToPlay = AssetManager.Get().Resource<AudioClip>(path);

		string channelID = "VO/Mentat"+civName;
		string audioSourcePath = "Audio/AudioSources/Mentats/Mentat"+civName;

		AudioManager.Ref.PlayDirect( soundToPlay , null, channelID, audioSourcePath);
	}

	/// <summary>
	/// Indices outside 0..3 are ignored. A valid index restarts the delay timer.
	/// </summary>
	public void OnRecomendationMouseOver( int index)
	{
		if(index >= 0 && index < recomendationsMap.Length)
		{
			elapsedTime = 0f;
			currentRecomendationIndex = index;
		}
	}

	public void OnRecomendationMouseOut( int index)
	{
		currentRecomendationIndex = -1;
	}

	/// <summary>
	/// Runs each frame from Update. Once a recommendation has been hovered for
	/// delayToPlayRecomendation seconds (1 by default), it is played as a visual event while the
	/// advisor is visible, or as sound alone otherwise.
	/// </summary>
	private void RecomendationAdvisorFSM()
	{

		if(currentRecomendationIndex != -1)
		{
			elapsedTime += Time.deltaTime;

			if(elapsedTime >= delayToPlayRecomendation)
			{
				// If attached advisor is playing then just select the advisor recommendation if's not playing.

				// Sometimes, mentatVisual.GetCurrentAnimatorStateInfo(0).fullPathHash != mentatVisual.GetDefaultAnimatorState()
				// seems not to work and always return false...
				if(	mentatMeshesContainer.activeInHierarchy &&
				   	lastRecomendationIndexPlayed == currentRecomendationIndex &&
					(  mentatVisual.GetAnimatorController().GetCurrentAnimatorStateInfo(0).fullPathHash != mentatVisual.GetDefaultAnimatorState() ||
                   	   mentatVisual.GetAnimatorController().IsInTransition(0)) )
				{
					return;
				}

				elapsedTime = 0f;
				string recomendation = recomendationsMap[currentRecomendationIndex];
				lastRecomendationIndexPlayed = currentRecomendationIndex;
				// Clearing the index makes each hover play at most once; the mouse must leave and
				// come back to play again.
				currentRecomendationIndex = -1;

				if(mentatMeshesContainer.activeInHierarchy)
				{
					PlayVisualMentatEvent(recomendation);
				}
				else
				{
					PlayMentatRecomendationSound(recomendation);
				}
			}
		}
	}

	/// <summary>
	/// Passed to the advisor in InstantiateMentat so its events can put their subtitle text on
	/// screen.
	/// </summary>
	public void ShowSubtitle(string textKey)
	{
		subtitlePlayer.SetText(textKey);
	}

	public void CleanSubtitle()
	{
		subtitlePlayer.SetText(string.Empty);
	}

    public void ShowSubtitlesAtOriginalPosition()
    {
        if (subtitlePlayer != null)
        {
            var subtitleUIText = subtitlePlayer.GetSubtitleUIText();
            if (subtitleUIText != null)
            {
				var position = new Vector3(subtitlePlayer.GetOriginalUITextAnchoredPosition().x,
					subtitlePlayer.GetOriginalUITextAnchoredPosition().y,
					subtitlePlayer.GetOriginalUITextAnchoredPosition().z);

				subtitleUIText.rectTransform.anchoredPosition = position;
            }
        }
    }

	/// <summary>
	/// Keeps the current x and z and moves the subtitle to a fixed height of 45 for the branch
	/// selection screen; ShowSubtitlesAtOriginalPosition undoes this with the position saved by the
	/// player.
	/// </summary>
	public void ShowSubtitlesAtBottom()
	{
		if (subtitlePlayer != null)
		{
			var subtitleUIText = subtitlePlayer.GetSubtitleUIText();
			if (subtitleUIText != null)
			{
				var position = new Vector3(subtitleUIText.rectTransform.anchoredPosition.x,
					uiSubtitleHeightInBranchSelection,
					((Vector3)subtitleUIText.rectTransform.anchoredPosition).z);

				subtitleUIText.rectTransform.anchoredPosition = position;
			}
		}
	}

    /// <summary>
    /// Saves the global quality setting before changing it, so RestoreShadowMapProjection can put
    /// it back when the stage is disabled.
    /// </summary>
    private void ChangeShadowMapProjection(ShadowProjection shadowProjection)
    {
        originalShadowMapProjection = QualitySettings.shadowProjection;
        QualitySettings.shadowProjection = shadowProjection;
    }

    private void RestoreShadowMapProjection()
    {
        QualitySettings.shadowProjection = originalShadowMapProjection;
    }
}

//=====================================================================
// Tutorial TriggerableActions needed in stageResearchView
//=====================================================================
namespace Backend.Tutorials
{
    /// <summary>
    /// Serialized data entry that holds only a type string, marked as static game data.
    /// </summary>
    [GameStaticData]
    public class TriggerableAction : SerializedData<TriggerableAction>
    {
        public string type;
    }
}
