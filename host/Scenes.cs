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
	static Type[] besideGame = new Type[0];

	public static void Register()
	{
		EngineHost.RegisterScene("SecureLogin", SecureLogin);
		EngineHost.RegisterScene("Startup", Startup);
		EngineHost.RegisterScene("MainMenu", MainMenu);
		EngineHost.RegisterScene("Core", Core);
		Stages.Register();
	}

	// The program's start, as the player's program makes it: the first scene (SecureLogin) loads Startup, whose boot root holds
	// the components given beside VelnotoGame (the editor's test components, TestWatcher or TestCustomRace), then MainMenu.
	public static void Start(params Type[] beside)
	{
		besideGame = beside;
		Application.LoadLevel("SecureLogin");
	}

	// The first scene after the splash (its movies are art and stay out, their flags down): LoginScreen on the root picks the
	// first start's languages, builds the EULA and popup helper layers under its canvas and loads Startup in the background;
	// the scene's EULA panel holds a page for each language.
	static void SecureLogin()
	{
		LoginUI.FirstScene();
		GameObject root = Root("SecureLogin");
		var screen = root.AddComponent<LoginScreen>();
		Child(root, "SecureLogin Camera", typeof(Camera));
		GameObject canvas = Child(root, "Canvas", typeof(RectTransform), typeof(Canvas), typeof(GraphicRaycaster));
		Set(screen, "canvas", canvas);
		screen.background = Child(canvas, "Background", typeof(RectTransform), typeof(Image));
		screen.loadingSprite = Child(canvas, "Loading Sprite", typeof(RectTransform), typeof(Image));
		screen.loader = Child(canvas, "Loader", typeof(RectTransform), typeof(Text)).GetComponent<Text>();
		GameObject panel = Child(canvas, "EULA Panel", typeof(RectTransform));
		GameObject text = Child(panel, "Text Panel", typeof(RectTransform));
		GameObject pages = Child(text, "Eula ScrollRect", typeof(RectTransform), typeof(ScrollRect));
		Child(pages, "EULA PlaceHolder", typeof(RectTransform));
		foreach (Language language in Localization.Get().GetLanguageList())
			Child(pages, "EULA " + language.Name, typeof(RectTransform));
		Child(text, "Eula Scrollbar", typeof(RectTransform), typeof(Scrollbar));
		foreach (string button in new[] { "Agree Button", "Decline Button" })
			Child(Child(panel, button, typeof(RectTransform), typeof(Button)), "Text", typeof(RectTransform), typeof(Text));
		panel.AddComponent<SecureLoginEULAPanel>();
		foreach (Text label in canvas.GetComponentsInChildren<Text>(true))
			label.font = LoginUI.Font;
		Wake(root);
	}

	static void Startup()
	{
		Wake(BootRoot(besideGame));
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
