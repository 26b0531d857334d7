// Stand-in for the engine (UnityEngine): Coroutine, a running IEnumerator of a MonoBehaviour, stepped by EngineHost.
using System.Collections;

namespace UnityEngine
{
	public sealed class Coroutine : YieldInstruction
	{
		internal MonoBehaviour m_Owner;
		internal IEnumerator m_Routine;
		internal string m_MethodName;
		internal bool m_Done;
		internal object m_Wait;
		internal double m_ResumeTime;
		internal long m_Serial;
		internal int m_Frame;

		internal Coroutine() { }
	}
}
