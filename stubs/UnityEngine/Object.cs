// Stand-in for the engine (UnityEngine): Object, base of everything the engine owns.
// A destroyed object (or a component without a GameObject) compares equal to null and converts to false.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
	public class Object
	{
		static int s_NextId;
		int m_InstanceID = --s_NextId;
		internal bool m_Destroyed;
		internal bool m_Destroying;
		internal string m_Name = "";

		public string name
		{
			get
			{
				var c = this as Component;
				return (object)c != null && (object)c.m_GameObject != null ? c.m_GameObject.m_Name : m_Name;
			}
			set
			{
				var c = this as Component;
				if ((object)c != null && (object)c.m_GameObject != null) c.m_GameObject.m_Name = value;
				else m_Name = value;
			}
		}

		public HideFlags hideFlags { get; set; }

		internal bool IsNativeObjectAlive
		{
			get
			{
				if (m_Destroyed) return false;
				var c = this as Component;
				return (object)c == null || (object)c.m_GameObject != null;
			}
		}

		static bool CompareBaseObjects(Object a, Object b)
		{
			bool aNull = (object)a == null, bNull = (object)b == null;
			if (aNull && bNull) return true;
			if (bNull) return !a.IsNativeObjectAlive;
			if (aNull) return !b.IsNativeObjectAlive;
			return ReferenceEquals(a, b);
		}

		public static bool operator ==(Object x, Object y) { return CompareBaseObjects(x, y); }
		public static bool operator !=(Object x, Object y) { return !CompareBaseObjects(x, y); }
		public static implicit operator bool(Object exists) { return !CompareBaseObjects(exists, null); }

		public override bool Equals(object other)
		{
			var o = other as Object;
			if ((object)o == null && other != null) return false;
			return CompareBaseObjects(this, o);
		}

		public override int GetHashCode() { return m_InstanceID; }
		public override string ToString() { return name + " (" + GetType().FullName + ")"; }

		public static Object Instantiate(Object original) { return EngineHost.Clone(original, null); }

		public static Object Instantiate(Object original, Vector3 position, Quaternion rotation)
		{
			return EngineHost.Clone(original, new KeyValuePair<Vector3, Quaternion>(position, rotation));
		}

		public static T Instantiate<T>(T original) where T : Object { return (T)Instantiate((Object)original); }
		public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object { return (T)Instantiate((Object)original, position, rotation); }

		internal Object CloneShallow()
		{
			var copy = (Object)MemberwiseClone();
			copy.m_InstanceID = --s_NextId;
			copy.m_Name = m_Name + "(Clone)";
			return copy;
		}

		public static void Destroy(Object obj) { EngineHost.QueueDestroy(obj, 0f); }
		public static void Destroy(Object obj, float t) { EngineHost.QueueDestroy(obj, t); }
		public static void DestroyObject(Object obj) { EngineHost.QueueDestroy(obj, 0f); }
		public static void DestroyImmediate(Object obj) { EngineHost.DestroyNow(obj); }

		public static void DontDestroyOnLoad(Object target)
		{
			GameObject go = target as GameObject;
			var c = target as Component;
			if ((object)c != null) go = c.gameObject;
			// For a child object this marks its root, unlike Unity, which works only on root
			// objects and logs a warning for others.
			if ((object)go != null) go.transform.root.gameObject.m_DontDestroyOnLoad = true;
		}

		public static Object FindObjectOfType(Type type)
		{
			foreach (GameObject go in EngineHost.AllGameObjects())
			{
				if (!go.activeInHierarchy) continue;
				if (type.IsInstanceOfType(go)) return go;
				foreach (Component c in go.m_Components)
					if (type.IsInstanceOfType(c)) return c;
			}
			return null;
		}

		public static T FindObjectOfType<T>() where T : Object { return (T)FindObjectOfType(typeof(T)); }
	}
}
