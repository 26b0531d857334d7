// Stand-in for the engine (UnityEngine): StackTraceUtility.
using System.Diagnostics;

namespace UnityEngine
{
	public static class StackTraceUtility
	{
		public static string ExtractStackTrace() { return new StackTrace(1, true).ToString(); }
	}
}
