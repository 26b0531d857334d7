// Stand-in for the engine (UnityEngine.Events): UnityEvent (plain: holds its listeners; no input raises it).
using System;

namespace UnityEngine.Events
{
	[Serializable]
	public class UnityEvent : UnityEventBase
	{
		public void AddListener(UnityAction call) { Add(call); }
	}
}
