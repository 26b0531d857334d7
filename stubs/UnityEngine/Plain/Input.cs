// Stand-in for the engine's Input, Screen and Cursor: a key or mouse button is held while the host (or a test) holds it
// (EngineHost.SetKey), as sampled at the start of each frame; the mouse stays at 0 and moves no axis. The screen is a
// display with a few modes; its size is what SetResolution last set, kept between starts as the player keeps it.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
	public enum KeyCode
	{
		None = 0, Backspace = 8, Tab = 9, Return = 13, Pause = 19, Escape = 27, Space = 32, Minus = 45, Equals = 61, Delete = 127,
		Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
		LeftBracket = 91, RightBracket = 93, BackQuote = 96,
		A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
		Keypad0 = 256, Keypad1, Keypad2, Keypad3, Keypad4, Keypad5, Keypad6, Keypad7, Keypad8, Keypad9,
		UpArrow = 273, DownArrow, RightArrow, LeftArrow, Insert, Home, End, PageUp, PageDown,
		F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
		CapsLock = 301, RightShift = 303, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt,
		AltGr = 313, Mouse0 = 323, Mouse1, Mouse2, Mouse3, Mouse4, Mouse5, Mouse6
	}

	public enum CursorLockMode { None, Locked }

	public enum CursorMode { Auto }

	public static class Input
	{
		internal static readonly HashSet<KeyCode> s_Pressed = new HashSet<KeyCode>();
		static HashSet<KeyCode> s_Held = new HashSet<KeyCode>(), s_Before = new HashSet<KeyCode>();

		// At the start of a frame: what is held now, and what was held in the frame before.
		internal static void NextFrame()
		{
			s_Before = s_Held;
			s_Held = new HashSet<KeyCode>(s_Pressed);
		}

		public static Vector3 mousePosition { get { return Vector3.zero; } }
		public static bool anyKeyDown { get { return s_Held.Any(k => !s_Before.Contains(k)); } }
		public static bool GetKey(KeyCode key) { return s_Held.Contains(key); }
		public static bool GetKey(string name) { return false; }
		public static bool GetKeyDown(KeyCode key) { return s_Held.Contains(key) && !s_Before.Contains(key); }
		public static bool GetKeyUp(KeyCode key) { return !s_Held.Contains(key) && s_Before.Contains(key); }
		public static bool GetKeyUp(string name) { return false; }
		public static float GetAxis(string axisName) { return 0f; }
		public static bool GetMouseButton(int button) { return GetKey(KeyCode.Mouse0 + button); }
		public static bool GetMouseButtonDown(int button) { return GetKeyDown(KeyCode.Mouse0 + button); }
		public static bool GetMouseButtonUp(int button) { return GetKeyUp(KeyCode.Mouse0 + button); }
	}

	public struct Resolution
	{
		public int width;
		public int height;
	}

	public static class Screen
	{
		public static int width { get; private set; } = 1920;
		public static int height { get; private set; } = 1080;
		public static bool fullScreen;
		public static Resolution currentResolution { get { return new Resolution { width = width, height = height }; } }
		public static Resolution[] resolutions
		{
			get { return new[] { new Resolution { width = 1280, height = 720 }, new Resolution { width = 1600, height = 900 }, new Resolution { width = 1920, height = 1080 } }; }
		}

		public static void SetResolution(int width, int height, bool fullscreen)
		{
			Screen.width = width;
			Screen.height = height;
			fullScreen = fullscreen;
		}

		// The player's start reads the display mode it kept at its last quit.
		internal static void Restore()
		{
			SetResolution(PlayerPrefs.GetInt("Screenmanager Resolution Width", 1920), PlayerPrefs.GetInt("Screenmanager Resolution Height", 1080),
				PlayerPrefs.GetInt("Screenmanager Is Fullscreen mode", 0) == 1);
		}

		internal static void Keep()
		{
			PlayerPrefs.SetInt("Screenmanager Resolution Width", width);
			PlayerPrefs.SetInt("Screenmanager Resolution Height", height);
			PlayerPrefs.SetInt("Screenmanager Is Fullscreen mode", fullScreen ? 1 : 0);
		}
	}

	public static class Cursor
	{
		public static bool visible = true;
		public static CursorLockMode lockState;
		public static void SetCursor(Texture2D texture, Vector2 hotspot, CursorMode cursorMode) { }
	}
}
