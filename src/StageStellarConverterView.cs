/*
 * Plays a cutscene of a planet being destroyed by a stellar converter. Launch pushes UI states,
 * builds the scenario for the planet's star type and spawns a stripped-down copy of the planet
 * plus the attacking ship, then starts the animation and music. While the clip plays, Update fires
 * configured sounds by elapsed time, and it calls End once the clip stops or reaches its length.
 * End stops audio, destroys the spawned objects, rewinds the animation, pops the UI state and
 * stage, and reports that the screen has closed. Sounds are drawn from sfxList, a working copy of
 * sfxGroup rebuilt in Awake and after every run.
 */
using Backend;
using Backend.Core;
using Backend.Fleets;
using Backend.Galaxy;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class StageStellarConverterView : Stage 
{
	/// <summary>
	/// One timed sound: SFX_Key is passed to AudioManager once elapsed time reaches delay, and
	/// trigged marks it as fired so it plays only once per run.
	/// </summary>
	[Serializable]
	public class SFX
	{
		public string SFX_Key = string.Empty;
		public float delay;
		[HideInInspector]
		public bool trigged = false;

		public void Reset()
		{
			trigged = false;
		}
	}

	public Transform scenarioRoot;
	public Transform planetContainer;
	public Transform shipContainer;
	public Transform cannonRef;
	public SFX[] sfxGroup = new SFX[0];

	public static string Identifier = "PlanetDestroyedScreen";

	private GameObject currentScenario;
	private Animation anim;

	private GameObject shipRef;
	private GameObject planetRef;

	private float elapsedTime;

    private List<SFX> sfxList = new List<SFX>();
	private List<AudioSourceConfig> audioSourceList = new List<AudioSourceConfig>();

	public void Launch (MessageOnStellarConverter msg)
	{
		// The named generic state is pushed and cleared first, so the modal converter state with
		// its skip button sits on top; End pops back using that same name.
		UIManager.Get ().PushState<UIState> ("StagePlanetDestroyedView");
        UIManager.Get().GetCurrentState().Clear();
		UIManager.Get().PushState<UIStateStellarConverter>();

		SetScenario (msg);
		SetShip (msg);

		// Sample applies the clip's first frame before playing, so objects start in their opening
		// pose.
		anim.Sample ();
		anim.Play ();

		AudioManager.Ref.Play("MUSIC_PLANET_DESTROYED");
		AudioManager.Ref.Play ("AMBIENCE_PLANET_DESTROYED");
	}

	private void SetShip(MessageOnStellarConverter msg)
	{
		Fleet fleet = Client.GetUniverse().GetObject<Fleet>(msg.attackerFleetID);
		if(fleet == null)
			return;

		// Among the fleet's ships that carry the converter module, picks the one with the highest
		// hull class; if there is no such ship, no ship is shown.
		Ship ship = fleet.Ships.Where(s => s.HasSpecialModule("shipmodule_stellar_converter")).OrderByDescending(s => s.blueprint.hull.hullClass).FirstOrDefault();
		if(ship == null)
			return;

		CreateTacticalShip(ship);
	}
		
	private void CreateTacticalShip(Ship ship)
	{
		TacticalShipVisual shipView = null;

		// Placeholders: {0} is the container folder, {1} is the race name used both as the folder
		// and as the file prefix, and {2} is the model.
		string uiPath = "ContentPrefabs/Tactical/{0}/{1}/{1}_{2}";
		string civBase = ship.owner.race.filename.ToLower();
		string model = ship.blueprint.model;

		SettingsGroup settings = UserSettings.GetSettings(UserSettings.Type.Content);
		// Fallback chain: the pixel model if that setting is on, then the race's normal model,
		// then the human model of the same name. A failed attempt returns null and passes to the
		// next step.
		if (settings.GetBool("UseRetroFleets"))
		{
			string basicHullname = Backend.Fleets.ShipHullModel.GetModelName(ship.blueprint.hull.key);

			shipView = InstantiateShipVisual(uiPath, "PixelShips", civBase, basicHullname + "_pixel");
		}

		if(shipView == null)
			shipView = InstantiateShipVisual (uiPath, "Ships", civBase, model);

		// faz um try-catch seco, caso der erro, instancia a nave do humano
		if (shipView == null)
			shipView = InstantiateShipVisual (uiPath, "Ships", "human", model);

		if (shipView == null) {
			Debug.LogError ("Error loading ShipVisual for Civ: " + civBase + " Model: " + model + "  (Final path: " + uiPath + ")");	
			return;
		}

		shipView.transform.position = Vector3.zero;
		shipView.transform.rotation = Quaternion.identity;
		shipView.transform.parent = shipContainer;
		shipView.transform.localRotation = Quaternion.identity;

		Vector3 posOffset = Vector3.zero;
		// Measured while the ship sits at the origin under the container's rotation, so
		// subtracting the SCposition child's position from cannonRef places that child on the
		// cannon point. Without the child, an offset of 0,0,2 is used.
		Transform scPosition = shipView.transform.FindChild ("SCposition");
		if (scPosition != null) {
			posOffset = scPosition.position;
		} else {
			posOffset = new Vector3(0,0,2);
		}
		// desloca 
		shipView.transform.position = cannonRef.transform.position - posOffset;

		// tira o hit de nave, senão vai impedir a explosão da estrela
		shipView.enabled = false;
		shipRef = shipView.gameObject;
	}

	private TacticalShipVisual InstantiateShipVisual(string path, string container, string owner, string model)
	{
		string path2 = string.Format (path, container, owner, model);
		TacticalShipVisual shipView = null;
		try {
			// A load or instantiate failure becomes null, so the caller can try the next path; a
			// prefab without the component also gives null.
			shipView = GameObject.Instantiate (AssetManager.Get().Resource<GameObject> (path2)).GetComponent<TacticalShipVisual> ();
		} catch (Exception) {
			shipView = null;
		}

		return shipView;
	}

	private void SetScenario(MessageOnStellarConverter msg)
	{
		// Selects the child named "scenario_" plus the star type key, so each star type needs a
		// matching scenario child under scenarioRoot.
		Planet planet = Client.GetUniverse().GetObject<Planet>(msg.planetID);
		string starTypeKey = planet.GetStar().starType.key;
		currentScenario = scenarioRoot.FindChild("scenario_" + starTypeKey).gameObject;
		currentScenario.SetActive(true);

		StageGalaxyView stage = GameStage.Ref.GetStage<StageGalaxyView>();
		if(stage == null)
			return;

		// Swaps backend y and z into scene axes and applies the galaxy scale; for example, (1,2,3)
		// with scale 10 gives (10,30,20).
		Vector3 pos = new UnityEngine.Vector3(planet.position.x, planet.position.z, planet.position.y) * stage.planetFactory.setup.scaleGalaxy;
		planetRef = GameObject.Instantiate(stage.planetFactory.planetBasePrefab, pos, planetContainer.rotation) as GameObject;
		planetRef.transform.parent = planetContainer;
		planetRef.name = planet.Name;
		planetRef.transform.ChangeLayersRecursively("TransparentFX");

		PlanetInfo info = planetRef.GetComponent<PlanetInfo>();
		info.planetObj = new ID<Planet>(planet);
		info.celestialBody = new ID<CelestialBody>(planet);
		info.Initialize(planet.Size.scaleFactor, planet);
		info.hasBeenVisited = true;
		info.ChangeBiome(SerializedData<PlanetBiomeType>.Get(msg.biomeKey));

		// forçando o reveal da planeta
		info.biomeController.RevealSurface();
		// RevealSurface may start the fade animation, so this call jumps the fade straight to
		// fully revealed.
		info.biomeController.fadeController.ForceSurfaceRevealed();

		info.SetMaterial(true);
        
		// caso tenha colony, ele coloca as luzes
		if(planet != null && planet.HasColony())
		{
			if(info.baseRenderer.material.HasProperty("_Emission")){
				if(info.baseRenderer.material.GetTexture("_Emission") == null)
				{
					Texture2D emissionTexture = AssetManager.Get().Resource<Texture2D>(planet.Colony.GetOwner().race.cityLight);
					info.baseRenderer.material.SetTexture("_Emission", emissionTexture);
				}
			}

			float maxPop = planet.EstimateMaxPopulation(planet.Colony.Owner);
			// The population fraction is clamped to 0..1. At a quarter of max population,
			// _LightAmount is 3 and _LightAmount2 is 1.5; at full population, the floors of 1.5
			// and 0.7 apply.
			float percPop = Mathf.Clamp01(planet.Colony.Population / maxPop);

			info.baseRenderer.material.SetFloat("_LightAmount", Mathf.Max(4f * (1f - percPop), 1.5f));
			info.baseRenderer.material.SetFloat("_LightAmount2", Mathf.Max(2f * (1f - percPop), 0.7f));
		}

		// pega o que interessa e desliga o que não interessa
		Transform tPlanetInfo = info.gameObject.transform;
		tPlanetInfo.ChangeLayersRecursively("TransparentFX");
		tPlanetInfo.localPosition = Vector3.zero;
		tPlanetInfo.localScale = Vector3.one;

		// Scripts are collected before the children are deactivated, while they are still active,
		// so the loop below still reaches them.
		MonoBehaviour[] scripts = info.gameObject.GetComponentsInChildren<MonoBehaviour>();

		foreach(Transform t in tPlanetInfo)
		    t.gameObject.SetActive(false);

		// Every script except AutoRotate ends up disabled. The biome controller's object is
		// reactivated at unit scale with its LightSet object turned off, and PlanetLights supplies
		// its level3 texture as the light mask when the material has one.
		for (int j = 0; j < scripts.Length; j++)
		{
		    if (scripts[j].GetType() == typeof(AutoRotate))
		    {
		        (scripts[j] as AutoRotate).rotationSpeed.y = 0.2f;
		        scripts[j].enabled = true;
		    }
		    else
		    {
				if(scripts[j].GetType() == typeof(PlanetLights) && info.baseRenderer.material.HasProperty("_LMask"))
		            info.baseRenderer.material.SetTexture("_LMask", (scripts[j] as PlanetLights).level3);

		        if (scripts[j].GetType() == typeof(BiomeController))
		        {
		            scripts[j].gameObject.transform.localScale = Vector3.one;
		            scripts[j].gameObject.SetActive(true);

		            LightSet ls = scripts[j].GetComponentInChildren<LightSet>();
		            if (ls != null)
		                ls.gameObject.SetActive(false);
		        }

		        scripts[j].enabled = false;
		    }
		}
	}

	public void Awake()
	{
		anim = GetComponentInChildren<Animation>();
        sfxList = sfxGroup.ToList();
	}

	public override void Update ()
	{
		// Treats "Take 001" as the playing clip's state; the cutscene ends when playback stops or
		// that state's time reaches the clip length.
		if( anim.isPlaying && anim["Take 001"].time < anim.clip.length )
			RunSFXDelayTimer();
		else
			End();
	}

	private void RunSFXDelayTimer()
	{
        elapsedTime += Time.deltaTime;

        // At most one sound fires per frame, the first eligible entry in list order; fired entries
        // are removed so later searches get shorter.
        SFX sfx = sfxList.FirstOrDefault(m => elapsedTime >= m.delay && !m.trigged);
        if (sfx != null)
		{
            sfx.trigged = true;
            PlaySFX(sfx);
            sfxList.Remove(sfx);
		}
	}

	private void PlaySFX(SFX sfx)
	{
		AudioSourceConfig asc = AudioManager.Ref.Play(sfx.SFX_Key);
		if (asc != null)
		    audioSourceList.Add(asc);
	}

	private void StopSFX()
	{
		foreach(AudioSourceConfig asc in audioSourceList)
		{
		    if (asc != null && asc.Source != null && asc.Source.isPlaying)
		        asc.Stop();
		}

		audioSourceList.Clear();
		elapsedTime = 0;
		ResetSFX();
	}

	private void ResetSFX()
	{
		for(int i=0; i < sfxGroup.Length; ++i)
		    sfxGroup[i].Reset();

		// Rebuilding the list from sfxGroup after clearing every trigged flag lets the next run
		// fire all sounds again.
		sfxList = sfxGroup.ToList();
		elapsedTime = 0;
	}

	public override void End()
	{
		AudioManager.Ref.StopChannel("Music");
		AudioManager.Ref.StopChannel("Ambience");
		StopSFX();

        if (shipRef != null)
        {
            Destroy(shipRef);
            shipRef = null;
        }

        if (planetRef != null)
        {
            Destroy(planetRef);
            planetRef = null;
        }

		// The camera and its post effect must exist under this stage. The effect is reset with
		// both fade flags set for the next showing.
		CustomCameraPostFX fxController = GetComponentInChildren<Camera>().GetComponentInChildren<CustomCameraPostFX>();
		fxController.Reset();
		fxController.isFadeIn = true;
		fxController.isFadeOut = true;
		
		anim["Take 001"].time = 0;
		anim.Rewind();
		anim.Sample();

		UIManager.Get().PopState("StagePlanetDestroyedView", true);
		GameStage.Ref.PopStage();

        // Hides the scenario, so the next Launch activates only the one for its own star type.
        currentScenario.SetActive(false);

		Client.Get ().OnMessage (new MessageOnScreenClosed(Identifier));
	}
}
