// Stand-in for the engine (UnityEngine.Events): UnityEvent (holds its listeners; Invoke calls them, as a click does).
using System;

namespace UnityEngine.Events
{
	[Serializable]
	public class UnityEvent : UnityEventBase
	{
		public void AddListener(UnityAction call) { Add(call); }
		public void Invoke() { foreach (Delegate call in Listeners()) ((UnityAction)call)(); }
	}
}
