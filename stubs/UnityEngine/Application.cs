// Stand-in for the engine (UnityEngine): Application, as a Linux player with the folders the host sets.
using System;
using System.Globalization;
using System.IO;

namespace UnityEngine
{
	public static class Application
	{
		internal static string s_DataPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data");
		internal static string s_PersistentDataPath = Path.Combine(Path.GetTempPath(), "unity-persistent");
		internal static string s_StreamingAssetsPath = Path.Combine(s_DataPath, "StreamingAssets");

		public delegate void LogCallback(string condition, string stackTrace, LogType type);

		public static event LogCallback logMessageReceivedThreaded;

		internal static void RaiseLog(string condition, string stackTrace, LogType type)
		{
			LogCallback handler = logMessageReceivedThreaded;
			if (handler != null) handler(condition, stackTrace ?? StackTraceUtility.ExtractStackTrace(), type);
		}

		public static string dataPath { get { return s_DataPath; } }
		public static string persistentDataPath { get { return s_PersistentDataPath; } }
		public static string streamingAssetsPath { get { return s_StreamingAssetsPath; } }
		public static RuntimePlatform platform { get { return RuntimePlatform.LinuxPlayer; } }
		public static bool isEditor { get { return false; } }
		public static string unityVersion { get { return "5.6.7f1"; } }
		/// <summary>
		/// This stub gives a fixed value; Unity returns the version set in the project's player
		/// settings.
		/// </summary>
		public static string version { get { return "1.0"; } }
		public static int targetFrameRate { get; set; } = -1;
		public static ThreadPriority backgroundLoadingPriority { get; set; } = ThreadPriority.BelowNormal;

		// The language of this machine's user interface culture (English where it names none).
		public static SystemLanguage systemLanguage
		{
			get
			{
				CultureInfo culture = CultureInfo.CurrentUICulture;
				while (!culture.IsNeutralCulture && !culture.Equals(CultureInfo.InvariantCulture)) culture = culture.Parent;
				if (culture.Equals(CultureInfo.InvariantCulture)) return SystemLanguage.English;
				SystemLanguage language;
				return Enum.TryParse(culture.EnglishName, out language) ? language : SystemLanguage.Unknown;
			}
		}

		public static void LoadLevel(string name) { EngineHost.QueueSceneLoad(name, false); }
		public static AsyncOperation LoadLevelAsync(string levelName) { return EngineHost.QueueSceneLoad(levelName, false); }
		public static AsyncOperation LoadLevelAdditiveAsync(string levelName) { return EngineHost.QueueSceneLoad(levelName, true); }
		public static string loadedLevelName { get { return EngineHost.s_ActiveScene; } }

		public static void Quit() { EngineHost.RequestQuit(); }
		public static void CancelQuit() { EngineHost.s_QuitCancelled = true; }
		/// <summary>
		/// This stub does nothing; Unity opens the URL with the system's default handler, such as
		/// the browser.
		/// </summary>
		public static void OpenURL(string url) { }
	}
}
