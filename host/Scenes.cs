// What each scene the code loads holds: the root objects and components the code looks up or dereferences there,
// with the serialized fields it reads set, and blank placeholders for art. A scene's objects are built under
// inactive roots and woken together once their fields are set, as a loaded scene would be.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Backend.Civilizations;
using Rewired;
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public static class Scenes
{
	public static void Register()
	{
		EngineHost.RegisterScene("Startup", Startup);
		EngineHost.RegisterScene("MainMenu", MainMenu);
		EngineHost.RegisterScene("Core", Core);
		Stages.Register();
	}

	// The editor's test scenes: MainMenu with the boot root and the game's TestWatcher (or TestCustomRace) beside VelnotoGame.
	public static void MainMenuWithWatcher(Type watcher)
	{
		Wake(BootRoot(watcher));
		Application.LoadLevel("MainMenu");
	}

	static void Startup()
	{
		Wake(BootRoot());
		Wake(Root("Startup", typeof(VelnotoInit), typeof(BuildDebug)));
	}

	// Kept for the whole run (VelnotoGame.Awake marks it DontDestroyOnLoad).
	static GameObject BootRoot(params Type[] extra)
	{
		GameObject root = Root("VelnotoGame");
		InputData.Fill(Child(root, "Input", typeof(InputManager), typeof(GameInput), typeof(QuickShortcuts), typeof(Keybinding.ControlMappingCustom)).GetComponent<InputManager>());
		GameObject canvas = Child(root, "UI Canvas", typeof(RectTransform), typeof(Canvas), typeof(GraphicRaycaster));
		Child(canvas, "Version", typeof(UIVersion));
		Child(root, "EventSystem", typeof(EventSystem));
		Child(root, "GameTime", typeof(GameTime));
		LoginUI.Register();
		GameObject uiCamera = Child(root, "UI Camera", typeof(Camera), typeof(VelnotoBlur), typeof(UIManager));
		Child(root, "AudioManager", typeof(AudioManager)).GetComponent<AudioManager>().masterMixer = new AudioMixer();
		// a cursor for each one the code pushes (the list is read by the cursor's number), each with its own blank texture
		var cursors = new List<CursorManager.CursorData>();
		for (int c = 0; c <= (int)CursorManager.VelnotoCursors.ROTATE; c++)
			cursors.Add(new CursorManager.CursorData { texture = new Texture2D(4, 4), cursor = (CursorManager.VelnotoCursors)c });
		Child(root, "CursorManager", typeof(CursorManager)).GetComponent<CursorManager>().Cursors = cursors;

		var game = root.AddComponent<VelnotoGame>();
		game.scenesToLoad = Stages.SceneList();
		game.UICamera = uiCamera.GetComponent<Camera>();
		game.UIRoot = (RectTransform)canvas.transform;
		game.UICanvas = canvas.GetComponent<Canvas>();
		game.defaultResources = Placeholders.DefaultResources();
		game.loadingStyle = new GUIStyle();
		game.errorStyle = new GUIStyle();
		foreach (Type t in extra) root.AddComponent(t);
		return root;
	}

	static void MainMenu()
	{
		GameObject root = Root("MainMenu");
		var menu = root.AddComponent<MainMenuController>();
		int count = Enum.GetValues(typeof(MainMenuController.CameraState)).Length;
		menu.Cameras = new GameObject[count];
		menu.ShowHideObjects = new GameObject[count];
		for (int i = 0; i < count; i++)
		{
			menu.Cameras[i] = Child(root, "Camera " + (MainMenuController.CameraState)i, typeof(Camera), typeof(DepthOfFieldScatter));
			menu.ShowHideObjects[i] = Child(root, "Show " + (MainMenuController.CameraState)i);
			// each screen's view from its own spot around the set, so the main camera glides over frames from one to the next
			menu.Cameras[i].transform.localRotation = Quaternion.Euler(10f, 20f + 35f * i, 0f);
			menu.Cameras[i].transform.localPosition = menu.Cameras[i].transform.localRotation * new Vector3(0f, 0f, -20f);
		}
		Set(menu, "mainMenuCamera", Child(root, "Main Menu Camera", typeof(Camera), typeof(DepthOfFieldScatter)).GetComponent<Camera>());
		menu.emperorContainer = Child(root, "Emperors").transform;
		Wake(root);
		// MainMenuController.Start instantiates each major race's emperor (ContentPrefabs/RaceSelection/<race file>);
		// the races are known once VelnotoGame has loaded the data.
		foreach (RaceType race in SerializedData<RaceType>.ToArray())
			Placeholders.Resource("ContentPrefabs/RaceSelection/" + race.filename, typeof(Animator));
	}

	static void Core()
	{
		GameObject root = Root("GameStage");
		GameObject cameraObj = Child(root, "MainCameraContainer");
		GameObject camera = Child(cameraObj, "Main Camera", typeof(Camera), typeof(CustomCameraPostFX), typeof(VelnotoBlur));
		camera.tag = "MainCamera";
		camera.GetComponent<CustomCameraPostFX>().material = new Material(Shader.Find("PostFX"));
		var stage = root.AddComponent<GameStage>();
		stage.cameraObj = cameraObj.transform;
		stage.gameCamera = camera.GetComponent<Camera>();
		root.AddComponent<VisualActionsSequencer>();
		root.AddComponent<TutorialSequencer>();
		Wake(root);
	}

	// ---- building blocks

	public static GameObject Root(string name, params Type[] components)
	{
		var go = new GameObject(name);
		go.SetActive(false);
		foreach (Type t in components) go.AddComponent(t);
		return go;
	}

	// Components a [RequireComponent] of an earlier one already brought are not added twice.
	public static GameObject Child(GameObject parent, string name, params Type[] components)
	{
		var go = new GameObject(name);
		go.transform.SetParent(parent.transform, false);
		foreach (Type t in components)
			if (go.GetComponent(t) == null)
				go.AddComponent(t);
		return go;
	}

	public static void Wake(GameObject root) { root.SetActive(true); }

	// A serialized field the code keeps private, set as the scene file would.
	public static void Set(object target, string field, object value)
	{
		target.GetType().GetField(field, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).SetValue(target, value);
	}
}
