// Stand-in for the engine (UnityEngine): AnimationCurve, cubic Hermite between keys, clamped outside them.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
	[Serializable]
	public class AnimationCurve
	{
		readonly List<Keyframe> m_Keys = new List<Keyframe>();

		public AnimationCurve(params Keyframe[] keys) { this.keys = keys; }

		public Keyframe[] keys
		{
			get { return m_Keys.ToArray(); }
			set
			{
				m_Keys.Clear();
				if (value != null) m_Keys.AddRange(value);
				m_Keys.Sort((a, b) => a.time.CompareTo(b.time));
			}
		}

		public int length { get { return m_Keys.Count; } }
		public Keyframe this[int index] { get { return m_Keys[index]; } }

		public static AnimationCurve Linear(float timeStart, float valueStart, float timeEnd, float valueEnd)
		{
			// With equal start and end times this stub keeps two keys with flat tangents; Unity
			// returns a curve of a single key at the start time and value.
			float slope = timeEnd != timeStart ? (valueEnd - valueStart) / (timeEnd - timeStart) : 0f;
			return new AnimationCurve(new Keyframe(timeStart, valueStart, 0f, slope), new Keyframe(timeEnd, valueEnd, slope, 0f));
		}

		public static AnimationCurve EaseInOut(float timeStart, float valueStart, float timeEnd, float valueEnd)
		{
			// With equal times this stub also keeps two keys, where Unity returns a single key.
			return new AnimationCurve(new Keyframe(timeStart, valueStart, 0f, 0f), new Keyframe(timeEnd, valueEnd, 0f, 0f));
		}

		public int AddKey(float time, float value)
		{
			int index = AddKey(new Keyframe(time, value));
			if (index >= 0) SmoothTangents(index, 0f);
			return index;
		}

		// -1 when a key already sits at that time.
		public int AddKey(Keyframe key)
		{
			int index = 0;
			while (index < m_Keys.Count && m_Keys[index].time < key.time) index++;
			if (index < m_Keys.Count && m_Keys[index].time == key.time) return -1;
			m_Keys.Insert(index, key);
			return index;
		}

		// Tangent through the neighbours (flat at the ends); weight 0 keeps it, weight 1 flattens it.
		public void SmoothTangents(int index, float weight)
		{
			Keyframe k = m_Keys[index];
			float slope = 0f;
			if (index > 0 && index < m_Keys.Count - 1)
			{
				Keyframe prev = m_Keys[index - 1], next = m_Keys[index + 1];
				float sIn = (k.value - prev.value) / (k.time - prev.time);
				float sOut = (next.value - k.value) / (next.time - k.time);
				slope = (sIn + sOut) * 0.5f;
			}
			else if (m_Keys.Count > 1)
			{
				Keyframe other = m_Keys[index == 0 ? 1 : index - 1];
				slope = (other.value - k.value) / (other.time - k.time);
			}
			slope *= 1f - Mathf.Clamp01(weight);
			k.inTangent = slope;
			k.outTangent = slope;
			m_Keys[index] = k;
		}

		public float Evaluate(float time)
		{
			int n = m_Keys.Count;
			if (n == 0) return 0f;
			if (time <= m_Keys[0].time) return m_Keys[0].value;
			if (time >= m_Keys[n - 1].time) return m_Keys[n - 1].value;
			int i = 1;
			while (m_Keys[i].time < time) i++;
			Keyframe a = m_Keys[i - 1], b = m_Keys[i];
			float dt = b.time - a.time;
			if (float.IsInfinity(a.outTangent) || float.IsInfinity(b.inTangent)) return a.value;
			float t = (time - a.time) / dt;
			float t2 = t * t, t3 = t2 * t;
			return (2f * t3 - 3f * t2 + 1f) * a.value + (t3 - 2f * t2 + t) * a.outTangent * dt
				+ (-2f * t3 + 3f * t2) * b.value + (t3 - t2) * b.inTangent * dt;
		}
	}
}
