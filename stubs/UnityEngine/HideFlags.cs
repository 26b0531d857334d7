// Stand-in for the engine (UnityEngine): HideFlags (kept, no effect).
using System;

namespace UnityEngine
{
	[Flags]
	public enum HideFlags
	{
		DontSave = 52,
		HideAndDontSave = 61
	}
}
