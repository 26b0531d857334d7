// Stand-in for the engine (UnityEngine): Behaviour, a component that can be enabled and disabled.
namespace UnityEngine
{
	public class Behaviour : Component
	{
		internal bool m_Enabled = true;

		public bool enabled
		{
			get { return m_Enabled; }
			set
			{
				if (m_Enabled == value) return;
				m_Enabled = value;
				var mb = this as MonoBehaviour;
				if ((object)mb != null && mb.m_Awoken && IsNativeObjectAlive && m_GameObject.activeInHierarchy)
					EngineHost.Send(mb, value ? "OnEnable" : "OnDisable");
			}
		}

		internal bool isActiveAndEnabled { get { return m_Enabled && IsNativeObjectAlive && m_GameObject.activeInHierarchy; } }
	}
}
