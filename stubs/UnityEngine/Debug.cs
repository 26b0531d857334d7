// Stand-in for the engine (UnityEngine): Debug. Logs go to the console with their level and raise
// Application.logMessageReceivedThreaded; drawing calls do nothing.
using System;

namespace UnityEngine
{
	public static class Debug
	{
		public static bool isDebugBuild { get { return false; } }

		static void Write(LogType type, string message, string stackTrace)
		{
			// At the program's exit a finalizer may log after the runtime has closed the console's stream.
			try { Console.WriteLine("[" + type + "] " + message + (type == LogType.Exception ? "\n" + stackTrace : "")); }
			catch (NotSupportedException) { }
			Application.RaiseLog(message, stackTrace, type);
		}

		static string Text(object message) { return message == null ? "Null" : message.ToString(); }

		public static void Log(object message) { Write(LogType.Log, Text(message), null); }
		public static void LogWarning(object message) { Write(LogType.Warning, Text(message), null); }
		public static void LogError(object message) { Write(LogType.Error, Text(message), null); }

		public static void LogException(Exception exception)
		{
			string trace = exception.StackTrace ?? "";
			for (Exception inner = exception.InnerException; inner != null; inner = inner.InnerException)
				trace += "\nRethrow of " + inner.GetType().FullName + ": " + inner.Message + "\n" + inner.StackTrace;
			Write(LogType.Exception, exception.GetType().FullName + ": " + exception.Message, trace);
		}

		public static void Assert(bool condition, string message) { if (!condition) Write(LogType.Assert, message, null); }

		public static void DrawLine(Vector3 start, Vector3 end, Color color) { }
		public static void DrawLine(Vector3 start, Vector3 end, Color color, float duration) { }
		public static void DrawRay(Vector3 start, Vector3 dir, Color color, float duration) { }
	}
}
