// The stage scenes VelnotoGame.scenesToLoad names, loaded additively after Core: each holds one Stage and a
// StageloaderEventDispatcher that hands it to GameStage once the stage's own objects are awake.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Backend.Civilizations;
using Backend.Fleets;
using Backend.Galaxy.GalaxyModels;
using UnityEngine;

static class Stages
{
	static readonly Dictionary<string, Func<GameObject, Stage>> scenes = new Dictionary<string, Func<GameObject, Stage>>
	{
		{ "GalaxyView", GalaxyView },
		{ "DiplomacyView", DiplomacyView },
		{ "ResearchView", ResearchView },
		{ "AudienceView", AudienceView },
		{ "ShipBlueprintView", ShipBlueprintView },
		{ "TacticalView", TacticalView },
		{ "GalacticCouncilView", GalacticCouncilView },
		{ "GNNView", GNNView },
		{ "CinematicVictoryView", CinematicVictoryView },
		{ "GuardianView", o => o.AddComponent<StageGuardianView>() },
		{ "StellarConverterView", StellarConverterView },
		{ "ColonizationView", ColonizationView },
	};

	public static void Register()
	{
		foreach (var scene in scenes)
		{
			Func<GameObject, Stage> build = scene.Value;
			EngineHost.RegisterScene(scene.Key, () => Load(build));
		}
	}

	// The race's intro cinematic comes first, as VelnotoGame.LoadScenes expects; its art is not here, so it is skipped.
	public static VelnotoGame.SceneToLoad[] SceneList()
	{
		var intro = new VelnotoGame.SceneToLoad { name = "intro", skip = true };
		return new[] { intro }.Concat(scenes.Keys.Select(name => new VelnotoGame.SceneToLoad { name = name, skip = false })).ToArray();
	}

	// The stage's object is saved inactive (GameStage.SetCurrent enables it); the rest of the scene wakes on load.
	static void Load(Func<GameObject, Stage> build)
	{
		GameObject scene = Scenes.Root("Scene");
		GameObject stageObject = Scenes.Child(scene, "Stage");
		stageObject.SetActive(false);
		Stage stage = build(stageObject);
		scene.name = stageObject.name + " Scene";
		Scenes.Wake(scene);
		GameObject loader = Scenes.Root("Stage Loader");
		loader.AddComponent<StageloaderEventDispatcher>().stage = stage;
		Scenes.Wake(loader);
	}

	static Stage GalaxyView(GameObject stageObject)
	{
		stageObject.name = "Stage1 GalaxyView";
		GameObject scene = stageObject.transform.parent.gameObject;
		var stage = stageObject.AddComponent<StageGalaxyView>();
		stage.useMainCamera = true;
		GameObject camera = Scenes.Child(scene, "CameraController", typeof(GalaxyCamera));
		stage.controller = camera;
		stage.galaxyCameraController = camera.GetComponent<GalaxyCamera>();
		// the map's keys, hover and clicks (its Start finds the stage and both fleet-icon managers)
		Scenes.Child(scene, "UserInput", typeof(GalaxyViewUserInput));
		GameObject fleets = Scenes.Child(scene, "Fleets", typeof(VisualFleetsManager), typeof(StarSystemFleetsManager), typeof(GalaxyFleetsManager));
		stage.fleetsManager = fleets.GetComponent<VisualFleetsManager>();
		stage.fleetIcons3D = fleets.GetComponent<StarSystemFleetsManager>();
		stage.fleetIcons2D = fleets.GetComponent<GalaxyFleetsManager>();
		stage.fleetIcons3D.galaxyView = stage.fleetIcons2D.galaxyView = stage;
		GameObject icon3D = Placeholders.Prefab("FleetIcon3D", typeof(GalaxyTargeteable), typeof(FleetIconStarSystem2), typeof(FleetIconCommon),
			typeof(FleetIconOrbiter), typeof(FleetIconTraveller), typeof(FleetIconBHTraveller), typeof(FleetIconLookAt), typeof(FleetIconBlinkFXController));
		foreach (MonoBehaviour part in icon3D.GetComponentsInChildren<MonoBehaviour>(true))
			if (!(part is GalaxyTargeteable))
				Placeholders.FillAll(part);
		FleetIconSettings iconSetup = icon3D.GetComponent<FleetIconCommon>().setup;
		Placeholders.FillAll(iconSetup);
		foreach (PathDrawerSettings path in new[] { iconSetup.pathSetupEstimated, iconSetup.pathSetupPlayer, iconSetup.pathSetupNoPlayer, iconSetup.pathSetupThreat, iconSetup.pathSetupDebug })
		{
			Placeholders.FillAll(path);
			Placeholders.Add(path.dotPrefab, typeof(MeshRenderer));
		}
		icon3D.GetComponent<FleetIconOrbiter>().enabled = icon3D.GetComponent<FleetIconTraveller>().enabled = icon3D.GetComponent<FleetIconBHTraveller>().enabled = false;
		stage.fleetIcons3D.fleetIconPrefab3D = icon3D.GetComponent<FleetIconStarSystem2>();
		GameObject warp = icon3D.GetComponent<FleetIconTraveller>().visualFXWarp;
		Scenes.Child(warp, "ShipIcon_Warp_FX_Back");
		Scenes.Child(warp, "ShipIcon_Warp_FX_Front");
		// the black hole's flash a fleet shows going in and out (FleetIconCommon.ShowBlackHoleFX reads its duration)
		Placeholders.Add(icon3D.GetComponent<FleetIconCommon>().visualFXBlackhole, typeof(ParticleSystem));
		Placeholders.Fill(stage.fleetIcons3D, "fleetIconSetup", "visibilityGrid");
		Placeholders.Fill(stage.fleetIcons2D, "fleetIconSetup");
		stage.fleetIcons2D.FleetIconPrefab = Placeholders.Prefab("FleetIcon2D", typeof(GalaxyTargeteable), typeof(FleetIconGalaxy));
		stage.fleetIcons2D.FleetIconPrefab.GetComponent<FleetIconGalaxy>().setup = iconSetup;
		Placeholders.Fill(stage, "setup", "planetFactory", "combatVisualization", "uuiGalaxy", "settlements", "galaxyManager",
			"radarZoneManager", "empireZoneManager", "galaxyDecoration", "pathDrawersContainer", "fleetLight");
		// the icon of an outpost (SettlementsManager.GetNewIcon), its target with the collider its visibility switches
		var settlement = Placeholders.Prefab("Settlement", typeof(SettlementIcon)).GetComponent<SettlementIcon>();
		stage.settlements.settlementPrefab = settlement.gameObject;
		settlement.setup = iconSetup;
		Placeholders.Fill(settlement, "targetReticle");
		Placeholders.Add(Placeholders.Fill(settlement, "targeteable"), typeof(SphereCollider));
		// the sparks over a structure under construction (SettlementIcon.StartBuildingFX; the asset manager loads its path
		// without the extension)
		Placeholders.Resource("ContentPrefabs/FleetIconsStarSystem/fleeticon_BuildingActive");
		stage.combatVisualization.galaxyEventColonization = Placeholders.Prefab("Colonization", typeof(AutoDestroy)).GetComponent<AutoDestroy>();
		stage.combatVisualization.galaxyEventInvasion = Placeholders.Prefab("Invasion", typeof(AutoDestroy)).GetComponent<AutoDestroy>();
		Placeholders.FillAll(stage.combatVisualization);
		stage.StarSystemPrefab = Placeholders.Prefab("StarSystem", typeof(StarIcon), typeof(StarVisual));
		var starIcon = stage.StarSystemPrefab.GetComponent<StarIcon>();
		Placeholders.Add(Placeholders.Fill(starIcon, "name3D", "empireRing"), typeof(MeshRenderer));
		// the star's target (espionage range marks), with the collider its Update reads
		Placeholders.Add(Placeholders.Fill(starIcon, "targeteable"), typeof(SphereCollider));
		Placeholders.Fill(stage.StarSystemPrefab.GetComponent<StarVisual>(), "curvedStarName");
		stage.WarpgatePrefab = stage.WormholePrefab = Placeholders.Prefab("Warpgate", typeof(WarpGateVisual), typeof(CelestialBodyInfo));
		stage.starLaneWebPrefab = Placeholders.Prefab("StarLaneWeb", typeof(MeshFilter), typeof(MeshRenderer), typeof(UnconnectLine));
		stage.dottedLanePrefab = Placeholders.Prefab("DottedLane", typeof(StarLaneVisual));
		stage.galaxyLaneWebPrefab = Placeholders.Prefab("GalaxyLaneWeb", typeof(MeshFilter), typeof(MeshRenderer), typeof(UnconnectLine));
		stage.dynamicNodePrefab = Placeholders.Prefab("Anomaly", typeof(AnomalyVisual));
		stage.antaranSpawnPortalConstantPrefab = Placeholders.Prefab("AntaranSpawnPortal", typeof(AntaranSpawnPortalVisual));
		Placeholders.Fill(stage, "antaranSpawnPortalStartPrefab", "closeGalaxyPrefab", "farGalaxyPrefab");
		// The galaxy model's own decoration (VelnotoGame.SetGalaxyPrefabs loads it by the names in the galaxy data).
		foreach (ModelledGalaxyData size in SerializedData<GalaxyType>.ToArray().SelectMany(g => g.GalaxySizes))
			foreach (string prefab in new[] { size.CloseGalaxyPrefab, size.FarGalaxyPrefab }.Where(p => p != string.Empty))
				Placeholders.Resource(prefab);
		// The star art StarVisual loads by the names in the star data.
		foreach (Backend.Galaxy.StarType star in SerializedData<Backend.Galaxy.StarType>.ToArray())
			foreach (string prefab in star.galaxyViewPrefabs)
				Placeholders.Resource(prefab);
		Placeholders.Resource("ContentPrefabs/Galaxy/OutterOrbit", typeof(MeshFilter), typeof(MeshRenderer), typeof(OutterOrbit));
		Placeholders.Fill(Placeholders.Resource("ContentPrefabs/Galaxy/WarpNodeDot", typeof(WarpNodeDot)).GetComponent<WarpNodeDot>(), "A");
		var line = Placeholders.Resource("ContentPrefabs/Galaxy/WarpNodeLine", typeof(WarpNodeLine)).GetComponent<WarpNodeLine>();
		Placeholders.Add(Placeholders.Fill(line, "lineDotted"), typeof(MeshFilter));
		Placeholders.Add(Placeholders.Fill(line, "lineFull"), typeof(MeshFilter));
		Placeholders.Fill(stage.galaxyCameraController, "activeMgr");
		Placeholders.Fill(stage.galaxyCameraController.activeMgr, "ptraffic", "setup", "colonyLights", "outpost", "ships", "satellites");
		// the close-up a combat away from a planet spawns (GalaxyCamera.SetCombatLock: a star, an asteroid field, a warp
		// gate, an Antaran relic or portal): the camera whose pose the view takes, the spot the ships circle
		// (CombatVisualization.CreateShip)
		GameObject closeUp = Placeholders.Prefab("CombatCloseUp");
		Scenes.Child(closeUp, "Camera", typeof(Camera));
		Scenes.Child(closeUp, "ShipsPosition");
		GalaxyCamera galaxyCamera = stage.galaxyCameraController;
		galaxyCamera.combatPrefabGeneric = galaxyCamera.combatPrefabAsteroid = galaxyCamera.combatPrefabWarpGate = galaxyCamera.combatPrefabAntaranRelic = galaxyCamera.combatPrefabAntaranPortal = closeUp;
		Placeholders.Fill(stage.planetFactory, "setup");
		stage.planetFactory.planetBasePrefab = Placeholders.Prefab("Planet", typeof(PlanetInfo), typeof(PlanetVisual));
		stage.planetFactory.satelliteBasePrefab = Placeholders.Prefab("Satellite", typeof(PlanetInfo), typeof(SatelliteVisual));
		// the planet view's camera (CelestialBodyInfo.GetViewCamera, whose pose GalaxyCamera.SetPlanetLock gives the game
		// camera): three units back from the body and facing it, clear of the largest body (a gas giant, scaled 1.6); its
		// turner (the player drags it round on the planet screen), the body the colony's traffic circles and the builder of
		// its structure spots
		foreach (GameObject body in new[] { stage.planetFactory.planetBasePrefab, stage.planetFactory.satelliteBasePrefab })
		{
			Scenes.Child(body, "Camera", typeof(Camera)).transform.localPosition = new Vector3(0f, 0f, -3f);
			body.GetComponent<PlanetInfo>().autoRotate = Scenes.Child(body, "Turner", typeof(AutoRotate), typeof(DragRotate)).GetComponent<AutoRotate>();
			var spots = (StructureSpotsBuilder)Placeholders.Fill(body.GetComponent<PlanetInfo>(), "baseRenderer", "bodyReference", "structureBuilder");
			Placeholders.Fill((PlanetViewVisualSettings)Placeholders.Fill(spots, "setup"), "buildingPrefab");
		}
		// the planet's surface (the tactical view's backdrop and the stellar converter's stage build it and reveal it)
		var planet = ((GameObject)stage.planetFactory.planetBasePrefab).GetComponent<PlanetInfo>();
		var biome = (BiomeController)Placeholders.Fill(planet, "biomeController");
		Placeholders.Fill((ArtPlanetFade)Placeholders.Fill(biome, "planetRenderer", "atmosphereInGalaxy", "fadeController"), "render");
		GameObject asteroids = Placeholders.Prefab("Asteroids", typeof(PlanetInfo), typeof(PlanetVisual), typeof(AsteroidField));
		Placeholders.Fill(asteroids.GetComponent<AsteroidField>(), "setup", "meshRenderer", "meshFilter");
		stage.planetFactory.asteroidPrefab = stage.planetFactory.antaranRelicPrefab = asteroids;
		Placeholders.Fill(stage.uuiGalaxy, "galaxyCameraUI", "starsystemCameraUI", "developsController", "fleetFlags", "fleetEtas", "planetColonies", "starNames");
		Widget(stage.uuiGalaxy.developsController, "progressBarPrefab");
		var flag = (Velnoto.UI.FleetIconFlags)Placeholders.Fill(stage.uuiGalaxy.fleetFlags, "iconFlagPrefab");
		flag.borders = flag.backs = Sprites(typeof(FleetHelper.ShipIconState));
		flag.ranks = Sprites(typeof(FleetHelper.ShipIconRank));
		Placeholders.FillAll(flag);
		Widget(stage.uuiGalaxy.planetColonies, "colonyWidgetPrefab");
		Widget(stage.uuiGalaxy.starNames, "starWidgetPrefab");
		Placeholders.Fill(stage.radarZoneManager, "setup", "galaxyCamera", "zoneMaterial");
		Placeholders.Fill(stage.empireZoneManager, "setup", "galaxyCamera");
		stage.empireZoneManager.civZonePrefab = Placeholders.Prefab("CivZone", typeof(EmpireZone));
		Placeholders.Fill(stage.empireZoneManager.civZonePrefab.GetComponent<EmpireZone>(), "setup", "zoneMaterial");
		return stage;
	}

	// The tactical battle: the stage with its controller and overlay, the camera rig (the tactical and the cinematic
	// camera), a node for each side's squadrons, one for the weapon effects; the settings asset with a config per battle
	// size; the scenario of each star, the empty squadron and each race's ship of each hull model (ContentPrefabs/Tactical).
	static Stage TacticalView(GameObject stageObject)
	{
		stageObject.name = "TacticalView";
		var controller = stageObject.AddComponent<TacticalController>();
		var overlay = stageObject.AddComponent<TacticalOverlay>();
		var stage = stageObject.AddComponent<StageTacticalView>();
		// the effects are the manager's children, all destroyed at a battle's end (WeaponEffectsManager.Clear)
		Scenes.Child(stageObject, "Weapon Effects", typeof(WeaponEffectsManager));
		GameObject camera = Scenes.Child(stageObject, "Tactical Camera", typeof(Camera), typeof(Bloom), typeof(CustomCameraPostFX), typeof(TacticalCamera));
		camera.GetComponent<CustomCameraPostFX>().material = new Material(Shader.Find("PostFX"));
		// the stage switches the main camera off and looks its own up as the main one
		camera.tag = "MainCamera";
		camera.SetActive(false);
		overlay.minMaxRangePrefab = Placeholders.Prefab("MinMaxRange", typeof(MeshFilter), typeof(MeshRenderer), typeof(MinMaxRangeMesh));
		stage.tacticalCamera = overlay.camera = camera.GetComponent<Camera>();
		controller.tacticalCamera = camera.GetComponent<TacticalCamera>();
		controller.cinematicCamera = Scenes.Child(stageObject, "Cinematic Camera", typeof(Camera), typeof(CinematicCamera)).GetComponent<CinematicCamera>();
		stage.sides = new[] { Scenes.Child(stageObject, "Attacker"), Scenes.Child(stageObject, "Defender") };
		var settings = stage.tacticalSettings = new TacticalSettings();
		settings.battlefieldConfigs = Enum.GetValues(typeof(Backend.Tactical.Battlefield.BattleSize)).Cast<object>().Select(s => new TacticalSettings.BattlefieldConfig()).ToArray();
		settings.animToIsometric = new TacticalSettings.CamIntroConfig();
		settings.animToTopDown = new TacticalSettings.CamIntroConfig();
		foreach (UnityEngine.Object part in new UnityEngine.Object[] { stage, controller, overlay, settings, controller.cinematicCamera })
			Placeholders.FillAll(part);
		GameObject scenario = Placeholders.Prefab("TacticalScenario");
		Scenes.Child(scenario, "Planet");
		foreach (string star in SerializedData<Backend.Galaxy.StarType>.ToArray().Select(t => t.key).Concat(new[] { "star_far_blue", "star_black_hole", AntaranCivilization.STAGE_TACTICAL_VIEW_ANTARAN_PORTAL_FAR }))
			EngineHost.RegisterResource("ContentPrefabs/Tactical/Scenario/TacticalScenario_" + star, scenario);
		Placeholders.Resource("ContentPrefabs/Tactical/EmptySquad", typeof(TacticalSquadronVisual));
		foreach (string model in SerializedData<Backend.Tactical.TacticalObstacleType>.ToArray().SelectMany(t => t.models))
			Placeholders.Resource(model, typeof(TacticalObstacleVisual));
		Placeholders.Resource("ContentPrefabs/Tactical/Obstacles/GasCloud_0", typeof(TacticalNebulaeVisual));
		Placeholders.Resource("ContentPrefabs/Tactical/Obstacles/GasCloud_1", typeof(TacticalNebulaeVisual));
		Placeholders.Resource("ContentPrefabs/Tactical/Obstacles/SpaceMines_0", typeof(TacticalMineVisual));
		// each weapon's effect (and its point-defense one), with the visual of its projectile's class; and the effects of
		// the hits that the pulsar, the lightning field and the plasma web make with a model of their own
		// (TacticalPulsar, TacticalLightningField: "null"; TacticalPlasmaWeb: "plasma_web_damage")
		var effects = SerializedData<WeaponType>.ToArray().Select(weapon => new { weapon.model, visual = typeof(TacticalProjectileVisual).Assembly.GetType(weapon.className + "Visual") ?? typeof(TacticalProjectileVisual) })
			.Concat(new[] { new { model = "null", visual = typeof(TacticalNullVisual) }, new { model = "plasma_web_damage", visual = typeof(TacticalPlasmaWebDamageVisual) } });
		foreach (var weapon in effects)
		{
			Type visual = weapon.visual;
			GameObject effect = Placeholders.Prefab("weaponeffect_" + weapon.model, visual);
			Placeholders.FillAll(effect.GetComponent(visual));
			// its steps (flash, traveling, impact...): a beam draws its traveling step's line with a copy of its material
			foreach (FieldInfo step in visual.GetFields().Where(f => f.FieldType == typeof(WeaponEffectStep)))
			{
				var made = (WeaponEffectStep)step.GetValue(effect.GetComponent(visual));
				made.gameObject.AddComponent<LineRenderer>().sharedMaterial = new Material(Shader.Find(step.Name));
			}
			foreach (string suffix in new[] { "", "_point_defense" })
				EngineHost.RegisterResource("ContentPrefabs/Tactical/WeaponEffects/weaponeffect_" + weapon.model + suffix, effect);
		}
		GameObject ship = Placeholders.Prefab("TacticalShip", typeof(TacticalShipVisual));
		Placeholders.FillAll(ship.GetComponent<TacticalShipVisual>());
		foreach (RaceType race in SerializedData<RaceType>.ToArray())
			foreach (string model in SerializedData<ShipHullModel>.ToArray().SelectMany(m => m.models))
				EngineHost.RegisterResource(string.Format("ContentPrefabs/Tactical/Ships/{0}/{0}_{1}", race.filename.ToLower(), model), ship);
		return stage;
	}

	// The research stage puts the local race's mentat (ContentPrefabs/Mentats/<race file>_mentat) in its container when
	// the match starts; the advisor's subtitles. The mentat's animator plays a blank clip for each trigger its events name,
	// which ends at once with the events the clip carries (Speak: the voice and the subtitle; ActionEnded); a silent clip
	// for each event's sound, in either voice language's folder, and the voice's sound source.
	static Stage ResearchView(GameObject stageObject)
	{
		var stage = stageObject.AddComponent<StageResearchView>();
		Placeholders.Add(Placeholders.Fill(stage, "Container", "blackFade"), typeof(MeshRenderer));
		var events = SerializedData<Backend.Diplomacy.MentatResearchEvent>.ToArray();
		var talk = new RuntimeAnimatorController
		{
			animationClips = events.Select(e => e.animatorTrigger).Where(t => t != "").Distinct().Select(t => new AnimationClip
			{
				name = t, events = new[] { new AnimationEvent { functionName = "Speak" }, new AnimationEvent { functionName = "ActionEnded" } }
			}).ToArray()
		};
		foreach (RaceType race in SerializedData<RaceType>.ToArray())
		{
			GameObject mentat = Placeholders.Resource("ContentPrefabs/Mentats/" + race.filename + "_mentat", typeof(Animator), typeof(MentatVisual));
			mentat.GetComponent<Animator>().runtimeAnimatorController = talk;
			string raceName = Utils.ToTitleCase(race.filename);
			foreach (string sound in events.Select(e => e.sound).Where(s => s != ""))
			{
				string path = Backend.Diplomacy.MentatResearchEvent.MENTAT_RESEARCH_SOUNDS_PATH + raceName + "/" + sound;
				EngineHost.RegisterResource(path, new AudioClip());
				EngineHost.RegisterResource("Audio/" + path.Replace("Audio", "Russian"), new AudioClip());
			}
			AudioSources("Mentats/Mentat" + raceName);
		}
		Subtitles("Advisor Research");
		return stage;
	}

	// The subtitles (ContentPrefabs/UI/UI Subtitles <name>) that the stage's GenericSubtitlePlayer puts under it: the subtitle
	// layer with its two images and the text the player reads.
	static void Subtitles(string name)
	{
		LoginUI.Layer(Placeholders.Resource("ContentPrefabs/UI/UI Subtitles " + name, typeof(RectTransform)), null, typeof(UIGNNSubtitles), "Background Image",
			"GausBlur Filter Image", "SubtitlesText", typeof(UnityEngine.UI.Text));
	}

	// The news studio: the director with the two anchor robots (a jaw each) and the camera rig, whose camera moves to
	// one of six shots and whose render starts the broadcast; the intro video screen; a silent clip for each news sound; the
	// news' subtitles.
	static Stage GNNView(GameObject stageObject)
	{
		stageObject.name = "GNN";
		var stage = stageObject.AddComponent<StageGNNView>();
		stage.video = Scenes.Child(stageObject, "Video", typeof(MeshRenderer), typeof(VideoTexture)).GetComponent<VideoTexture>();
		var director = Scenes.Child(stageObject, "Director", typeof(GNNDirectorController)).GetComponent<GNNDirectorController>();
		director.gnn_male_robot = Robot(stageObject, "Anchor 1");
		director.gnn_female_robot = Robot(stageObject, "Anchor 2");
		GameObject rig = Scenes.Child(stageObject, "Camera Rig", typeof(Animator), typeof(GNNCameraController));
		var shots = Scenes.Child(rig, "Camera", typeof(Camera), typeof(GNNCameraSwitch), typeof(CameraPreRendererHelper)).GetComponent<GNNCameraSwitch>();
		shots.Cameras = Enumerable.Range(0, 6).Select(i => Scenes.Child(rig, "Shot " + i).transform).ToArray();
		rig.GetComponent<GNNCameraController>().cameraSwitch = shots;
		Scenes.Child(rig, "Black Fade", typeof(MeshRenderer), typeof(BlackFade));
		director.gnn_camera = rig.transform;
		foreach (GNNEvent news in SerializedData<GNNEvent>.ToArray())
			foreach (string sound in news.GetEventTypesArray().SelectMany(t => t.steps).SelectMany(step => step.sounds))
				EngineHost.RegisterResource(GNNEvent.GNN_SOUNDS_PATH + sound, new AudioClip());
		AudioSources("GenericMusic", "GNN/Anchor1", "GNN/Anchor2");
		Subtitles("GNN");
		return stage;
	}

	// The audience scene of each race (ContentPrefabs/Audiences/race_<race file>_audience, the Antarans' in lower case)
	// that StageAudienceView.Launch instantiates: its render settings, its camera (SceneInfo) on a rig, and the emperor
	// (AudienceCharacterController) with its black fade.
	static Stage AudienceView(GameObject stageObject)
	{
		stageObject.name = "AudienceView";
		var stage = stageObject.AddComponent<StageAudienceView>();
		GameObject audience = Placeholders.Prefab("Audience", typeof(RenderSettingsApply), typeof(SceneInfo));
		audience.GetComponent<SceneInfo>().SceneCamera = Scenes.Child(Scenes.Child(audience, "Camera Rig"), "Camera", typeof(Camera)).GetComponent<Camera>();
		Scenes.Child(Scenes.Child(audience, "Emperor", typeof(AudienceCharacterController)), "Black Fade", typeof(MeshRenderer), typeof(BlackFade));
		foreach (string race in SerializedData<RaceType>.ToArray().Select(r => r.filename).Concat(new[] { "antaran" }))
			EngineHost.RegisterResource("ContentPrefabs/Audiences/race_" + race + "_audience", audience);
		return stage;
	}

	// The sound sources AudioManager.PlayDirect clones (Audio/AudioSources/<name>).
	static void AudioSources(params string[] names)
	{
		foreach (string name in names)
			Placeholders.Resource("Audio/AudioSources/" + name, typeof(AudioSource), typeof(AudioSourceConfig));
	}

	static Transform Robot(GameObject stageObject, string name)
	{
		GameObject robot = Scenes.Child(stageObject, name, typeof(GNNRobotController));
		robot.GetComponent<GNNRobotController>().jawBone = Scenes.Child(robot, "Jaw").transform;
		return robot.transform;
	}

	// One sprite per value of the enum that indexes the array.
	static Sprite[] Sprites(Type indexEnum)
	{
		return Enum.GetValues(indexEnum).Cast<object>().Select(v => new Sprite()).ToArray();
	}

	// A UI widget prefab with its images and labels.
	static void Widget(Component owner, string field)
	{
		Placeholders.FillAll((Component)Placeholders.Fill(owner, field));
	}

	static Stage DiplomacyView(GameObject stageObject)
	{
		stageObject.name = "DiplomacyView";
		stageObject.AddComponent<SceneInfo>();
		var stage = stageObject.AddComponent<StageDiplomacyView>();
		Placeholders.Fill(stage, "emperorContainer", "blackFade");
		stage.blackFade.gameObject.AddComponent<MeshRenderer>();
		return stage;
	}

	// The council chamber: the candidates' container (EmperorController knows it by its name), two tribunes with their
	// guide nodes, the intro's camera director (saved inactive: an Animation, its camera with a fade), the main camera
	// (CouncilCamera with a fade) on a rig, the tribunes' backdrop and the camera's start pose; the hologram of each
	// race's emperor and candidate (an EmperorController, with its camera pose and field-of-view guide).
	static Stage GalacticCouncilView(GameObject stageObject)
	{
		stageObject.name = "GalacticCouncilView";
		var stage = stageObject.AddComponent<StageGalacticCouncilView>();
		stage.emperorContainer = Scenes.Child(stageObject, "Emperor_Container");
		stage.leftTribune = Tribune(stageObject, "Left Tribune");
		stage.rightTribune = Tribune(stageObject, "Right Tribune");
		stage.introCameraDirector = Scenes.Child(stageObject, "Intro Camera Director", typeof(Animation));
		stage.introCamera = Scenes.Child(stage.introCameraDirector, "Camera", typeof(Camera)).GetComponent<Camera>();
		Fade(stage.introCamera.gameObject);
		stage.introCameraDirector.SetActive(false);
		stage.mainSceneCamera = Scenes.Child(Scenes.Child(stageObject, "Camera Rig"), "Camera", typeof(CouncilCamera)).GetComponent<CouncilCamera>();
		Fade(stage.mainSceneCamera.gameObject);
		stage.TribunesBackground = Scenes.Child(stageObject, "Tribunes Background");
		stage.cameraStartPosition = Scenes.Child(stageObject, "Camera Start");
		GameObject emperor = Placeholders.Prefab("Emperor", typeof(EmperorController));
		var controller = emperor.GetComponent<EmperorController>();
		controller.cameraPosition = Scenes.Child(emperor, "Camera Position");
		controller.fovGuide = Scenes.Child(emperor, "FOV Guide");
		foreach (RaceType race in SerializedData<RaceType>.ToArray())
			foreach (string kind in new[] { "Emperors/", "Candidates/" })
				EngineHost.RegisterResource("ContentPrefabs/GalacticCouncil/" + kind + Backend.Core.Client.Get().ShieldResource(race.filename), emperor);
		return stage;
	}

	static GameObject Tribune(GameObject stageObject, string name)
	{
		GameObject tribune = Scenes.Child(stageObject, name, typeof(EmperorDistributor));
		tribune.GetComponent<EmperorDistributor>().tribuneGuide = new[] { Scenes.Child(tribune, "Node 0"), Scenes.Child(tribune, "Node 1") };
		return tribune;
	}

	// A camera's fade (FadeTransition) on a renderer of its own.
	static void Fade(GameObject camera)
	{
		Scenes.Child(camera, "Fade", typeof(MeshRenderer), typeof(FadeTransition)).GetComponent<FadeTransition>().fadingRate = AnimationCurve.Linear(0, 0, 1, 1);
	}

	// The colonization stage: the canvas its subtitles are written on (a Canvas so named, with the text SubtitlesText in
	// a font) and the cinematic's placeholder, which stands in for each race's cinematic of each biome.
	static Stage ColonizationView(GameObject stageObject)
	{
		var stage = stageObject.AddComponent<StageColonizationView>();
		GameObject text = Scenes.Child(Scenes.Child(stageObject, "Canvas", typeof(Canvas)), "SubtitlesText", typeof(UnityEngine.UI.Text));
		text.GetComponent<UnityEngine.UI.Text>().font = new Font();
		Placeholders.Resource("ContentPrefabs/Cinematics/Colonization/PlaceHolder/Colonization_Placeholder");
		return stage;
	}

	// The stellar converter's stage: a scenario for each star type (scenario_<star type>, shown by the stage) under its
	// root, the planet's and the ship's containers, the cannon's mark, the cinematic (an Animation whose clip is the
	// take it plays) and the stage's camera with its post effect.
	static Stage StellarConverterView(GameObject stageObject)
	{
		var stage = stageObject.AddComponent<StageStellarConverterView>();
		// first, as End finds it before the planet's own camera
		Scenes.Child(stageObject, "Camera", typeof(Camera), typeof(CustomCameraPostFX)).GetComponent<CustomCameraPostFX>().material = new Material(Shader.Find("PostFX"));
		stage.scenarioRoot = Scenes.Child(stageObject, "Scenarios").transform;
		foreach (Backend.Galaxy.StarType star in SerializedData<Backend.Galaxy.StarType>.ToArray())
			Scenes.Child(stage.scenarioRoot.gameObject, "scenario_" + star.key).SetActive(false);
		stage.planetContainer = Scenes.Child(stageObject, "Planet").transform;
		stage.shipContainer = Scenes.Child(stageObject, "Ship").transform;
		stage.cannonRef = Scenes.Child(stageObject, "Cannon").transform;
		Scenes.Child(stageObject, "Cinematic", typeof(Animation)).GetComponent<Animation>().clip = new AnimationClip { name = "Take 001" };
		return stage;
	}

	// The ship design scene: its camera (SceneInfo) on a rig, turned about the ship's container by MouseRotateShipDesign,
	// the sky, a light set per race (named by the race file), the black fade, and the ship models ShowShip loads
	// (ContentPrefabs/Tactical/Ships/<race>/<race>_<model>) with the renderers TacticalShipVisual names.
	static Stage ShipBlueprintView(GameObject stageObject)
	{
		stageObject.name = "ShipBlueprintView";
		var stage = stageObject.AddComponent<StageShipBlueprintView>();
		Camera camera = Scenes.Child(Scenes.Child(stageObject, "Camera Rig"), "Camera", typeof(Camera)).GetComponent<Camera>();
		camera.gameObject.tag = "MainCamera";
		stageObject.AddComponent<SceneInfo>().SceneCamera = camera;
		stage.shipContainer = Scenes.Child(stageObject, "Ship Container").transform;
		var rotate = stageObject.AddComponent<MouseRotateShipDesign>();
		rotate.camera = camera;
		rotate.target = stage.shipContainer.gameObject;
		Placeholders.Fill(stage, "Sky", "blackFade", "lineTexture");
		Placeholders.Add(stage.blackFade, typeof(MeshRenderer));
		RaceType[] races = SerializedData<RaceType>.ToArray();
		stage.lightsContainters = races.Select(r => Scenes.Child(stageObject, r.filename.ToLower())).ToArray();
		GameObject ship = Placeholders.Prefab("Ship", typeof(TacticalShipVisual));
		ship.GetComponent<TacticalShipVisual>().rendererContainer = Scenes.Child(ship, "Renderers", typeof(MeshFilter), typeof(MeshRenderer));
		foreach (string race in races.Select(r => r.filename.ToLower()))
			foreach (string model in SerializedData<ShipHullModel>.ToArray().SelectMany(m => m.models))
				EngineHost.RegisterResource("ContentPrefabs/Tactical/Ships/" + race + "/" + race + "_" + model, ship);
		return stage;
	}

	// The victory cinematic: StageCinematicVictoryView.Launch falls back on the placeholder cinematic, whose camera's
	// post effect gives the length (the stage's default 2 seconds) and whose canvas ("Canvas") holds the subtitles.
	static Stage CinematicVictoryView(GameObject stageObject)
	{
		stageObject.name = "CinematicVictoryView";
		GameObject cinematic = Placeholders.Resource("ContentPrefabs/Cinematics/EndGame/PlaceHolder/Victory_Placeholder");
		var postFX = Scenes.Child(cinematic, "Camera", typeof(Camera), typeof(CustomCameraPostFX)).GetComponent<CustomCameraPostFX>();
		postFX.material = new Material(Shader.Find("PostFX"));
		postFX.defaultPostEffectLength = 2f;
		GameObject subtitles = Scenes.Child(Scenes.Child(cinematic, "Canvas", typeof(RectTransform), typeof(Canvas)), "SubtitlesText", typeof(RectTransform), typeof(UnityEngine.UI.Text));
		subtitles.GetComponent<UnityEngine.UI.Text>().font = new Font { name = "FONT_SUBTITLES" };
		return stageObject.AddComponent<StageCinematicVictoryView>();
	}
}
