// The stage scenes VelnotoGame.scenesToLoad names, loaded additively after Core: each holds one Stage and a
// StageloaderEventDispatcher that hands it to GameStage once the stage's own objects are awake.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

static class Stages
{
	static readonly Dictionary<string, Func<GameObject>> scenes = new Dictionary<string, Func<GameObject>>
	{
		{ "GalaxyView", GalaxyView },
		{ "DiplomacyView", DiplomacyView },
	};

	public static VelnotoGame.SceneToLoad[] SceneList()
	{
		foreach (var scene in scenes)
		{
			Func<GameObject> build = scene.Value;
			EngineHost.RegisterScene(scene.Key, () => Load(build));
		}
		return scenes.Keys.Select(name => new VelnotoGame.SceneToLoad { name = name, skip = false }).ToArray();
	}

	static void Load(Func<GameObject> build)
	{
		GameObject root = build();
		Scenes.Wake(root);
		GameObject loader = Scenes.Root("Stage Loader");
		loader.AddComponent<StageloaderEventDispatcher>().stage = root.GetComponent<Stage>();
		Scenes.Wake(loader);
	}

	static GameObject GalaxyView()
	{
		GameObject root = Scenes.Root("Stage1 GalaxyView");
		var stage = root.AddComponent<StageGalaxyView>();
		return root;
	}

	static GameObject DiplomacyView()
	{
		GameObject root = Scenes.Root("DiplomacyView", typeof(SceneInfo));
		var stage = root.AddComponent<StageDiplomacyView>();
		stage.emperorContainer = Scenes.Child(root, "Emperors").transform;
		stage.blackFade = Scenes.Child(root, "Black Fade", typeof(BlackFade)).GetComponent<BlackFade>();
		return root;
	}
}
