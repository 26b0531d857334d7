// Stand-in for the engine (UnityEngine.Events): UnityEventBase, the list of listeners added.
using System;
using System.Collections.Generic;

namespace UnityEngine.Events
{
	[Serializable]
	public abstract class UnityEventBase
	{
		readonly List<Delegate> m_Listeners = new List<Delegate>();

		internal void Add(Delegate listener) { m_Listeners.Add(listener); }
		internal Delegate[] Listeners() { return m_Listeners.ToArray(); }

		public void RemoveAllListeners() { m_Listeners.Clear(); }
	}
}
