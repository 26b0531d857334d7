// Stand-in for the engine (UnityEngine.Events): UnityEvent, listeners called in the order added.
using System;

namespace UnityEngine.Events
{
	[Serializable]
	public class UnityEvent : UnityEventBase
	{
		public void AddListener(UnityAction call) { Add(call); }

		public void Invoke()
		{
			foreach (Delegate d in Listeners) ((UnityAction)d)();
		}
	}
}
