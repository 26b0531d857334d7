// Stand-in for the engine (UnityEngine): MonoBehaviour. Its messages (Awake, Start, Update...) are called
// by name at any access level by EngineHost, as the engine does.
using System.Collections;

namespace UnityEngine
{
	public class MonoBehaviour : Behaviour
	{
		internal bool m_Awoken;
		internal bool m_Started;

		public static void print(object message) { Debug.Log(message); }

		bool CanRunCoroutines
		{
			get
			{
				if (IsNativeObjectAlive && m_GameObject.activeInHierarchy) return true;
				Debug.LogError("Coroutine couldn't be started because the the game object '" + name + "' is inactive!");
				return false;
			}
		}

		public Coroutine StartCoroutine(IEnumerator routine)
		{
			if (routine == null) throw new System.NullReferenceException("routine is null");
			return CanRunCoroutines ? EngineHost.StartCoroutine(this, routine, null) : null;
		}

		public Coroutine StartCoroutine(string methodName, object value)
		{
			object result;
			EngineHost.TryCall(this, methodName, value, out result);
			var routine = result as IEnumerator;
			if (routine == null)
			{
				Debug.LogError("Coroutine '" + methodName + "' couldn't be started!");
				return null;
			}
			return CanRunCoroutines ? EngineHost.StartCoroutine(this, routine, methodName) : null;
		}

		public void StopCoroutine(Coroutine routine) { EngineHost.StopCoroutines(this, co => co == routine); }
		public void StopCoroutine(IEnumerator routine) { EngineHost.StopCoroutines(this, co => co.m_Routine == routine); }
		public void StopCoroutine(string methodName) { EngineHost.StopCoroutines(this, co => methodName != null && co.m_MethodName == methodName); }
		public void StopAllCoroutines() { EngineHost.StopCoroutines(this, co => true); }

		public void Invoke(string methodName, float time) { EngineHost.AddInvoke(this, methodName, time); }
		public void CancelInvoke() { EngineHost.CancelInvoke(this); }
	}
}
