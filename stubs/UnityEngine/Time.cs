// Stand-in for the engine (UnityEngine): Time. Game time advances by EngineHost.FrameStep each frame.
using System.Diagnostics;

namespace UnityEngine
{
	public static class Time
	{
		static readonly Stopwatch s_Clock = Stopwatch.StartNew();
		internal static double s_UnscaledTime, s_Time;
		internal static float s_LevelLoadTime;
		internal static int frameCount;

		public static float time { get { return (float)s_Time; } }
		public static float deltaTime { get { return unscaledDeltaTime * timeScale; } }
		/// <summary>
		/// Unsmoothed in this stub, while the engine's smoothDeltaTime averages deltaTime over
		/// recent frames.
		/// </summary>
		public static float smoothDeltaTime { get { return deltaTime; } }
		public static float unscaledTime { get { return (float)s_UnscaledTime; } }
		public static float unscaledDeltaTime { get { return EngineHost.FrameStep; } }
		public static float fixedDeltaTime { get; set; } = 0.02f;
		public static float timeScale { get; set; } = 1f;
		public static float realtimeSinceStartup { get { return (float)s_Clock.Elapsed.TotalSeconds; } }
		public static float timeSinceLevelLoad { get { return time - s_LevelLoadTime; } }
	}
}
