// Stand-in for the engine (UnityEngine.Events): UnityEventBase, a list of listeners called in the order added.
using System;
using System.Collections.Generic;

namespace UnityEngine.Events
{
	[Serializable]
	public abstract class UnityEventBase
	{
		readonly List<Delegate> m_Listeners = new List<Delegate>();

		internal void Add(Delegate listener) { m_Listeners.Add(listener); }
		internal Delegate[] Listeners { get { return m_Listeners.ToArray(); } }

		public void RemoveAllListeners() { m_Listeners.Clear(); }
	}
}
