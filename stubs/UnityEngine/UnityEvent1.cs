// Stand-in for the engine (UnityEngine.Events): UnityEvent<T0> (abstract, as in the engine).
using System;

namespace UnityEngine.Events
{
	[Serializable]
	public abstract class UnityEvent<T0> : UnityEventBase
	{
		public void AddListener(UnityAction<T0> call) { Add(call); }
		public void Invoke(T0 arg0) { foreach (Delegate call in Listeners()) ((UnityAction<T0>)call)(arg0); }
	}
}
