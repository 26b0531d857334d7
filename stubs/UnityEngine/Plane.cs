// Stand-in for the engine (UnityEngine): Plane (points p with Dot(normal, p) + distance == 0).
namespace UnityEngine
{
	/// <summary>
	/// Offers Raycast alone, unlike Unity's Plane, which also has normal, distance, GetSide and
	/// GetDistanceToPoint members.
	/// </summary>
	public struct Plane
	{
		readonly Vector3 m_Normal;
		readonly float m_Distance;

		public Plane(Vector3 inNormal, Vector3 inPoint)
		{
			m_Normal = inNormal.normalized;
			m_Distance = -Vector3.Dot(m_Normal, inPoint);
		}

		public Plane(Vector3 inNormal, float d)
		{
			m_Normal = inNormal.normalized;
			m_Distance = d;
		}

		public bool Raycast(Ray ray, out float enter)
		{
			float along = Vector3.Dot(ray.direction, m_Normal);
			float toPlane = -Vector3.Dot(ray.origin, m_Normal) - m_Distance;
			if (Mathf.Approximately(along, 0f))
			{
				enter = 0f;
				return false;
			}
			enter = toPlane / along;
			return enter > 0f;
		}
	}
}
