// Not an engine API: the host-facing driver of this stand-in for the engine (UnityEngine).
// The host sets the folders, registers a set-up for each scene and runs frames; everything the engine
// player would do between frames (lifecycle messages, coroutines, invokes, destroys, scene loads) happens here.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
	public static class EngineHost
	{
		static readonly List<GameObject> s_Objects = new List<GameObject>();
		static readonly List<MonoBehaviour> s_Behaviours = new List<MonoBehaviour>();
		static readonly List<Coroutine> s_Coroutines = new List<Coroutine>();
		static readonly List<InvokeEntry> s_Invokes = new List<InvokeEntry>();
		static readonly List<KeyValuePair<Object, float>> s_DestroyQueue = new List<KeyValuePair<Object, float>>();
		static readonly List<SceneLoad> s_PendingLoads = new List<SceneLoad>();
		static readonly List<ClipPlay> s_Clips = new List<ClipPlay>();
		static readonly Dictionary<string, Action> s_Scenes = new Dictionary<string, Action>();
		static readonly Dictionary<(Type, string, int), MethodInfo> s_Methods = new Dictionary<(Type, string, int), MethodInfo>();
		static long s_Serial;
		static double s_NextFixedTime;
		static bool s_InFrame;
		static bool s_QuitPending;
		internal static bool s_QuitCancelled;
		internal static string s_ActiveScene = "";

		class InvokeEntry
		{
			public MonoBehaviour Owner;
			public string Method;
			public float Time;
		}

		class ClipPlay
		{
			public Animator Animator;
			public AnimationClip Clip;
			public float End;
			public int Frame;
		}

		class SceneLoad
		{
			public string Name;
			public bool Additive;
			public AsyncOperation Operation;
		}

		/// <summary>Game seconds one RunFrame advances (unscaled); 1/30 s by default.</summary>
		public static float FrameStep { get; set; } = 1f / 30f;

		/// <summary>Set once Application.Quit has gone through (OnApplicationQuit sent, not cancelled); a start's SetPaths clears it.</summary>
		public static bool QuitRequested { get; private set; }

		/// <summary>A start's folders: what the player keeps there (PlayerPrefs, the display mode) is read from them.</summary>
		public static void SetPaths(string dataPath, string persistentDataPath, string streamingAssetsPath = null)
		{
			Application.s_DataPath = dataPath;
			Application.s_PersistentDataPath = persistentDataPath;
			Application.s_StreamingAssetsPath = streamingAssetsPath ?? System.IO.Path.Combine(dataPath, "StreamingAssets");
			PlayerPrefs.Unload();
			Screen.Restore();
			QualitySettings.Restore();
			QuitRequested = false;
		}

		/// <summary>A key (or a mouse button, KeyCode.Mouse0 and on) held down or let go on this machine's keyboard and mouse;
		/// the game sees it from the next frame.</summary>
		public static void SetKey(KeyCode key, bool held)
		{
			if (held) Input.s_Pressed.Add(key);
			else Input.s_Pressed.Remove(key);
		}

		/// <summary>The host's set-up for a scene, called when the game loads it by name.</summary>
		public static void RegisterScene(string name, Action setup) { s_Scenes[name] = setup; }

		/// <summary>An asset (e.g. a placeholder prefab) that Resources.Load returns for a path under Resources.</summary>
		public static void RegisterResource(string path, Object asset) { Resources.s_Assets[path] = asset; }

		/// <summary>One frame: scene loads, Start, FixedUpdate, Update, coroutines and invokes, LateUpdate,
		/// end-of-frame coroutines, destroys, quit; then game time advances by FrameStep * Time.timeScale.</summary>
		public static void RunFrame()
		{
			s_InFrame = true;
			Time.frameCount++;
			Input.NextFrame();
			ProcessSceneLoads();
			foreach (MonoBehaviour mb in s_Behaviours.ToArray()) StartIfDue(mb);
			for (; s_NextFixedTime <= Time.s_Time; s_NextFixedTime += Time.fixedDeltaTime > 0f ? Time.fixedDeltaTime : 0.02f)
				Broadcast("FixedUpdate");
			foreach (MonoBehaviour mb in s_Behaviours.ToArray())
			{
				StartIfDue(mb);
				if (mb.m_Started && mb.isActiveAndEnabled) Send(mb, "Update");
			}
			ResumeCoroutines(false);
			RunInvokes();
			SendClipEvents();
			Broadcast("LateUpdate");
			foreach (MonoBehaviour mb in s_Behaviours.ToArray())
				if (mb.m_Awoken && mb.isActiveAndEnabled) Render(mb);
			ResumeCoroutines(true);
			var doomed = s_DestroyQueue.FindAll(e => e.Value <= Time.time);
			s_DestroyQueue.RemoveAll(e => e.Value <= Time.time);
			foreach (var e in doomed) DestroyNow(e.Key);
			s_Objects.RemoveAll(go => go.m_Destroyed);
			s_Behaviours.RemoveAll(mb => !mb.IsNativeObjectAlive);
			s_Coroutines.RemoveAll(co => co.m_Done);
			if (s_QuitPending) DoQuit();
			Time.s_UnscaledTime += FrameStep;
			Time.s_Time += Time.deltaTime;
			s_InFrame = false;
		}

		// A script on an enabled camera hears of its rendering: OnPreRender before, OnPostRender after.
		internal static void Render(MonoBehaviour mb)
		{
			if (FindMethod(mb.GetType(), "OnPreRender", 0) == null && FindMethod(mb.GetType(), "OnPostRender", 0) == null) return;
			Camera camera = mb.GetComponent<Camera>();
			if (camera == null || !camera.isActiveAndEnabled) return;
			Send(mb, "OnPreRender");
			Send(mb, "OnPostRender");
		}

		static void StartIfDue(MonoBehaviour mb)
		{
			if (mb.m_Started || !mb.m_Awoken || !mb.isActiveAndEnabled) return;
			mb.m_Started = true;
			Send(mb, "Start");
		}

		static void Broadcast(string message)
		{
			foreach (MonoBehaviour mb in s_Behaviours.ToArray())
				if (mb.m_Started && mb.isActiveAndEnabled) Send(mb, message);
		}

		// ---- objects and components

		internal static void Register(GameObject go) { s_Objects.Add(go); }

		internal static GameObject[] AllGameObjects() { return s_Objects.FindAll(go => !go.m_Destroyed).ToArray(); }

		internal static Component AddComponent(GameObject go, Type type, bool lifecycle)
		{
			if (type == null || !typeof(Component).IsAssignableFrom(type) || type.IsAbstract)
			{
				Debug.LogError("AddComponent asking for invalid type " + type);
				return null;
			}
			if (typeof(Transform).IsAssignableFrom(type) && (object)go.m_Transform != null)
			{
				if (type == typeof(RectTransform) && !(go.m_Transform is RectTransform)) return ToRectTransform(go);
				return type.IsInstanceOfType(go.m_Transform) ? go.m_Transform : null;
			}
			if (lifecycle) AddRequired(go, type);
			Component c;
			try
			{
				c = (Component)Activator.CreateInstance(type, true);
			}
			catch (TargetInvocationException e)
			{
				Debug.LogException(e.InnerException);
				return null;
			}
			c.m_GameObject = go;
			go.m_Components.Add(c);
			if (c is Transform) go.m_Transform = (Transform)c;
			var mb = c as MonoBehaviour;
			if ((object)mb != null)
			{
				ConstructSerialized(mb, 0);
				s_Behaviours.Add(mb);
				if (lifecycle && go.activeInHierarchy) Wake(mb);
			}
			return c;
		}

		// As the engine's serializer does for a script: an unset serialized field of a [Serializable] class gets a new
		// instance (its own fields likewise, a few levels deep), an unset serialized array or List an empty one.
		static void ConstructSerialized(object target, int depth)
		{
			if (depth > 7) return;
			for (Type t = target.GetType(); t != null && t.Assembly != typeof(Object).Assembly; t = t.BaseType)
				foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
				{
					if (f.IsInitOnly || !(f.IsPublic && !f.IsNotSerialized) && !HasAttribute(f, "SerializeField") || f.GetValue(target) != null) continue;
					Type ft = f.FieldType;
					object value = null;
					if (ft.IsArray && ft.GetArrayRank() == 1 && Serializable(ft.GetElementType()))
						value = Array.CreateInstance(ft.GetElementType(), 0);
					else if (ft.IsGenericType && ft.GetGenericTypeDefinition() == typeof(List<>) && Serializable(ft.GetGenericArguments()[0]))
						value = Activator.CreateInstance(ft);
					else if (ft.IsClass && !ft.IsAbstract && Custom(ft) && !typeof(Object).IsAssignableFrom(ft))
					{
						// The constructor without arguments, or one that takes only a params array (AnimationCurve).
						foreach (ConstructorInfo ctor in ft.GetConstructors(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
						{
							ParameterInfo[] ps = ctor.GetParameters();
							if (ps.Length == 0) value = ctor.Invoke(null);
							else if (ps.Length == 1 && ps[0].IsDefined(typeof(ParamArrayAttribute), false)) value = ctor.Invoke(new object[] { Array.CreateInstance(ps[0].ParameterType.GetElementType(), 0) });
							if (value != null) break;
						}
						if (value != null) ConstructSerialized(value, depth + 1);
					}
					if (value != null) f.SetValue(target, value);
				}
		}

		static bool Serializable(Type t)
		{
			return t.IsPrimitive || t.IsEnum || t == typeof(string) || typeof(Object).IsAssignableFrom(t) || Custom(t);
		}

		// A [Serializable] non-generic class or struct of the game (not of the runtime's own libraries).
		static bool Custom(Type t)
		{
			return t.IsSerializable && !t.IsGenericType && !typeof(Delegate).IsAssignableFrom(t) && t.Assembly != typeof(object).Assembly
				&& !t.Assembly.GetName().Name.StartsWith("System");
		}

		// [RequireComponent(typeof(X))]: any attribute of that name; its Type fields name what to add first.
		static void AddRequired(GameObject go, Type type)
		{
			foreach (object attr in type.GetCustomAttributes(true))
			{
				if (!attr.GetType().Name.StartsWith("RequireComponent")) continue;
				foreach (FieldInfo f in attr.GetType().GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
				{
					var required = f.GetValue(attr) as Type;
					if (required != null && (object)go.GetComponent(required) == null) AddComponent(go, required, true);
				}
			}
		}

		static RectTransform ToRectTransform(GameObject go)
		{
			Transform old = go.m_Transform;
			var rt = new RectTransform();
			rt.m_GameObject = go;
			rt.CopyLocal(old);
			rt.m_Parent = old.m_Parent;
			rt.m_Children = old.m_Children;
			foreach (Transform child in rt.m_Children) child.m_Parent = rt;
			if ((object)old.m_Parent != null) old.m_Parent.m_Children[old.m_Parent.m_Children.IndexOf(old)] = rt;
			go.m_Components[go.m_Components.IndexOf(old)] = rt;
			go.m_Transform = rt;
			old.m_Children = new List<Transform>();
			old.m_Destroyed = true;
			return rt;
		}

		static void Wake(MonoBehaviour mb)
		{
			mb.m_Awoken = true;
			Send(mb, "Awake");
			if (mb.IsNativeObjectAlive && mb.m_Enabled && mb.m_GameObject.activeInHierarchy) Send(mb, "OnEnable");
		}

		// Called when go's activeInHierarchy has turned to `active`: wakes/enables or disables its behaviours and its active children's.
		internal static void Activate(GameObject go, bool active)
		{
			foreach (Component c in go.m_Components.ToArray())
			{
				var mb = c as MonoBehaviour;
				if ((object)mb == null || !mb.IsNativeObjectAlive) continue;
				if (active)
				{
					if (!go.activeInHierarchy) return;
					if (!mb.m_Awoken) Wake(mb);
					else if (mb.m_Enabled) Send(mb, "OnEnable");
				}
				else
				{
					if (mb.m_Awoken && mb.m_Enabled) Send(mb, "OnDisable");
					StopCoroutines(mb, co => true);
				}
			}
			foreach (Transform child in go.m_Transform.m_Children.ToArray())
				if (child.m_GameObject.m_ActiveSelf) Activate(child.m_GameObject, active);
		}

		// Destroyed at the end of the frame in which `delay` game seconds have passed.
		internal static void QueueDestroy(Object obj, float delay)
		{
			if (obj != null) s_DestroyQueue.Add(new KeyValuePair<Object, float>(obj, Time.time + delay));
		}

		internal static void DestroyNow(Object obj)
		{
			if ((object)obj == null || obj.m_Destroyed || obj.m_Destroying) return;
			obj.m_Destroying = true;
			var go = obj as GameObject;
			var c = obj as Component;
			if ((object)go != null)
			{
				foreach (Component comp in go.m_Components.ToArray())
					if (!(comp is Transform)) DestroyComponent(comp);
				foreach (Transform child in go.m_Transform.m_Children.ToArray()) DestroyNow(child.m_GameObject);
				Transform parent = go.m_Transform.m_Parent;
				if ((object)parent != null) parent.m_Children.Remove(go.m_Transform);
				go.m_Transform.m_Destroyed = true;
			}
			else if ((object)c != null)
			{
				if (c is Transform)
				{
					obj.m_Destroying = false;
					Debug.LogError("Can't destroy Transform component of '" + c.name + "'. If you want to destroy the game object, please call 'Destroy' on the game object instead.");
					return;
				}
				DestroyComponent(c);
				c.m_GameObject.m_Components.Remove(c);
			}
			obj.m_Destroyed = true;
		}

		static void DestroyComponent(Component c)
		{
			var mb = c as MonoBehaviour;
			if ((object)mb != null)
			{
				if (mb.m_Awoken)
				{
					if (mb.m_Enabled && mb.m_GameObject.activeInHierarchy) Send(mb, "OnDisable");
					Send(mb, "OnDestroy");
				}
				StopCoroutines(mb, co => true);
				CancelInvoke(mb);
			}
			c.m_Destroyed = true;
		}

		// A GameObject (or a component's GameObject) is copied with its components and children, then woken;
		// any other object is copied field by field.
		internal static Object Clone(Object original, KeyValuePair<Vector3, Quaternion>? pose)
		{
			if (original == null) throw new ArgumentException("The Object you want to instantiate is null.");
			var comp = original as Component;
			GameObject source = (object)comp != null ? comp.m_GameObject : original as GameObject;
			if ((object)source == null) return original.CloneShallow();
			var map = new Dictionary<Object, Object>();
			GameObject clone = CloneTree(source, map);
			clone.m_Name = source.m_Name + "(Clone)";
			foreach (var pair in map)
				if (pair.Key is Component) CopyFields((Component)pair.Key, (Component)pair.Value, map);
			if (pose.HasValue)
			{
				clone.m_Transform.position = pose.Value.Key;
				clone.m_Transform.rotation = pose.Value.Value;
			}
			if (clone.activeInHierarchy) Activate(clone, true);
			return map[original];
		}

		static GameObject CloneTree(GameObject source, Dictionary<Object, Object> map)
		{
			var go = new GameObject(source.m_Name);
			go.m_ActiveSelf = source.m_ActiveSelf;
			go.layer = source.layer;
			go.tag = source.tag;
			go.hideFlags = source.hideFlags;
			map[source] = go;
			foreach (Component c in source.m_Components)
			{
				Component copy = AddComponent(go, c.GetType(), false);
				if ((object)copy == null) continue;
				if (c is Transform) ((Transform)copy).CopyLocal((Transform)c);
				map[c] = copy;
			}
			foreach (Transform child in source.m_Transform.m_Children)
			{
				GameObject childCopy = CloneTree(child.m_GameObject, map);
				childCopy.m_Transform.m_Parent = go.m_Transform;
				go.m_Transform.m_Children.Add(childCopy.m_Transform);
			}
			return go;
		}

		// Copies what the engine would serialize: for game types the public and [SerializeField] fields,
		// for the engine's own components every field. References into the cloned tree point at the copies;
		// arrays and lists are copied.
		static void CopyFields(Component from, Component to, Dictionary<Object, Object> map)
		{
			for (Type t = from.GetType(); t != null && t != typeof(MonoBehaviour) && t != typeof(Behaviour) && t != typeof(Component) && t != typeof(Transform); t = t.BaseType)
			{
				bool engine = t.Assembly == typeof(Object).Assembly;
				foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
				{
					if (f.IsInitOnly) continue;
					if (!engine && !(f.IsPublic && !f.IsNotSerialized) && !HasAttribute(f, "SerializeField")) continue;
					f.SetValue(to, Remap(f.GetValue(from), map));
				}
			}
			var b = from as Behaviour;
			if ((object)b != null) ((Behaviour)to).m_Enabled = b.m_Enabled;
		}

		static bool HasAttribute(FieldInfo f, string name)
		{
			foreach (object a in f.GetCustomAttributes(true))
				if (a.GetType().Name == name || a.GetType().Name == name + "Attribute") return true;
			return false;
		}

		static object Remap(object value, Dictionary<Object, Object> map)
		{
			Object mapped;
			var o = value as Object;
			if ((object)o != null) return map.TryGetValue(o, out mapped) ? mapped : value;
			var array = value as Array;
			if (array != null)
			{
				var copy = (Array)array.Clone();
				if (typeof(Object).IsAssignableFrom(array.GetType().GetElementType()))
					for (int i = 0; i < copy.Length; i++) copy.SetValue(Remap(copy.GetValue(i), map), i);
				return copy;
			}
			if (value != null && value.GetType().IsGenericType && value.GetType().GetGenericTypeDefinition() == typeof(List<>))
			{
				var list = (IList)Activator.CreateInstance(value.GetType(), value);
				for (int i = 0; i < list.Count; i++) list[i] = Remap(list[i], map);
				return list;
			}
			return value;
		}

		// ---- messages

		static MethodInfo FindMethod(Type type, string name, int argc)
		{
			var key = (type, name, argc);
			MethodInfo found;
			if (s_Methods.TryGetValue(key, out found)) return found;
			for (Type t = type; t != null && found == null; t = t.BaseType)
				foreach (MethodInfo m in t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
					if (m.Name == name && m.GetParameters().Length == argc && !m.ContainsGenericParameters) { found = m; break; }
			s_Methods[key] = found;
			return found;
		}

		static object Invoke(MethodInfo m, object target, object[] args)
		{
			try
			{
				return m.Invoke(target, args);
			}
			catch (TargetInvocationException e)
			{
				Debug.LogException(e.InnerException ?? e);
				return null;
			}
		}

		// Calls a message with no argument; a Start that returns an IEnumerator runs as a coroutine.
		internal static bool Send(MonoBehaviour mb, string name)
		{
			MethodInfo m = FindMethod(mb.GetType(), name, 0);
			if (m == null) return false;
			var routine = Invoke(m, mb, null) as IEnumerator;
			if (routine != null && mb.IsNativeObjectAlive && mb.m_GameObject.activeInHierarchy) StartCoroutine(mb, routine, null);
			return true;
		}

		internal static bool TryCall(object target, string name, object value, out object result)
		{
			MethodInfo m = value != null ? FindMethod(target.GetType(), name, 1) ?? FindMethod(target.GetType(), name, 0)
				: FindMethod(target.GetType(), name, 0) ?? FindMethod(target.GetType(), name, 1);
			result = null;
			if (m == null) return false;
			result = Invoke(m, target, m.GetParameters().Length == 1 ? new[] { value } : null);
			return true;
		}

		internal static bool SendMessage(GameObject go, string name, object value)
		{
			if (!go.activeInHierarchy) return false;
			bool received = false;
			foreach (Component c in go.m_Components.ToArray())
			{
				object ignored;
				if (c is MonoBehaviour && c.IsNativeObjectAlive && TryCall(c, name, value, out ignored)) received = true;
			}
			return received;
		}

		// ---- coroutines and invokes

		internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine, string methodName)
		{
			var co = new Coroutine { m_Owner = owner, m_Routine = routine, m_MethodName = methodName };
			s_Coroutines.Add(co);
			Step(co);
			return co;
		}

		static void Step(Coroutine co)
		{
			if (co.m_Done) return;
			bool more;
			try
			{
				more = co.m_Routine.MoveNext();
			}
			catch (Exception e)
			{
				Debug.LogException(e);
				more = false;
			}
			if (co.m_Done) return;
			if (!more)
			{
				co.m_Done = true;
				foreach (Coroutine waiting in s_Coroutines.ToArray())
					if (!waiting.m_Done && waiting.m_Wait == co) Step(waiting);
				return;
			}
			object wait = co.m_Routine.Current;
			var nested = wait as IEnumerator;
			if (nested != null && !(wait is CustomYieldInstruction)) wait = StartCoroutine(co.m_Owner, nested, null);
			co.m_Wait = wait;
			co.m_Serial = ++s_Serial;
			co.m_Frame = Time.frameCount;
			var seconds = wait as WaitForSeconds;
			if (seconds != null) co.m_ResumeTime = Time.s_Time + seconds.m_Seconds;
		}

		// After Update (endOfFrame false) or after LateUpdate (true): steps every coroutine whose wait is over.
		// A yield null or WaitForSeconds never resumes in the frame it was made in.
		static void ResumeCoroutines(bool endOfFrame)
		{
			long limit = s_Serial;
			foreach (Coroutine co in s_Coroutines.ToArray())
			{
				if (co.m_Done || co.m_Serial > limit) continue;
				if (!co.m_Owner.IsNativeObjectAlive) co.m_Done = true;
				else if (IsReady(co, endOfFrame)) Step(co);
			}
		}

		static bool IsReady(Coroutine co, bool endOfFrame)
		{
			object wait = co.m_Wait;
			if (wait is WaitForEndOfFrame) return endOfFrame;
			if (endOfFrame) return false;
			bool earlierFrame = co.m_Frame < Time.frameCount;
			if (wait is WaitForSeconds) return earlierFrame && Time.s_Time >= co.m_ResumeTime;
			var nested = wait as Coroutine;
			if (nested != null) return nested.m_Done;
			var custom = wait as CustomYieldInstruction;
			if (custom != null) return !custom.keepWaiting;
			var op = wait as AsyncOperation;
			if (op != null) return op.isDone;
			return earlierFrame;
		}

		internal static void StopCoroutines(MonoBehaviour owner, Predicate<Coroutine> match)
		{
			foreach (Coroutine co in s_Coroutines)
				if (ReferenceEquals(co.m_Owner, owner) && match(co)) co.m_Done = true;
		}

		internal static void AddInvoke(MonoBehaviour owner, string method, float delay)
		{
			s_Invokes.Add(new InvokeEntry { Owner = owner, Method = method, Time = Time.time + delay });
		}

		internal static void CancelInvoke(MonoBehaviour owner) { s_Invokes.RemoveAll(e => ReferenceEquals(e.Owner, owner)); }

		static void RunInvokes()
		{
			foreach (InvokeEntry e in s_Invokes.ToArray())
			{
				if (!s_Invokes.Contains(e) || Time.time < e.Time) continue;
				s_Invokes.Remove(e);
				if (!e.Owner.IsNativeObjectAlive) continue;
				MethodInfo m = FindMethod(e.Owner.GetType(), e.Method, 0);
				if (m == null) Debug.LogError("Trying to Invoke method: " + e.Owner.GetType().Name + "." + e.Method + " couldn't be called.");
				else Invoke(m, e.Owner, null);
			}
		}

		// ---- animation

		// A clip an animator plays from now; one clip at a time an animator.
		internal static void PlayClip(Animator animator, AnimationClip clip)
		{
			s_Clips.RemoveAll(p => ReferenceEquals(p.Animator, animator));
			s_Clips.Add(new ClipPlay { Animator = animator, Clip = clip, End = Time.time + clip.length, Frame = Time.frameCount });
		}

		// After Update: the events of the clips that have ended (not in the frame they started), on an animator still playing.
		static void SendClipEvents()
		{
			foreach (ClipPlay p in s_Clips.FindAll(p => p.Frame < Time.frameCount && Time.time >= p.End))
			{
				s_Clips.Remove(p);
				if (p.Animator.isActiveAndEnabled)
					foreach (AnimationEvent e in p.Clip.events)
						SendMessage(p.Animator.gameObject, e.functionName, null);
			}
		}

		// ---- scenes and quitting

		// The load happens at the start of a following frame (an async one once allowSceneActivation is set).
		internal static AsyncOperation QueueSceneLoad(string name, bool additive)
		{
			if (!s_Scenes.ContainsKey(name))
			{
				Debug.LogError("Scene '" + name + "' couldn't be loaded because it has not been added to the build settings or the AssetBundle has not been loaded.");
				return null;
			}
			var load = new SceneLoad { Name = name, Additive = additive, Operation = new AsyncOperation() };
			s_PendingLoads.Add(load);
			return load.Operation;
		}

		static void ProcessSceneLoads()
		{
			while (s_PendingLoads.Count > 0)
			{
				SceneLoad load = s_PendingLoads[0];
				if (!load.Operation.allowSceneActivation)
				{
					load.Operation.progress = 0.9f;
					return;
				}
				s_PendingLoads.RemoveAt(0);
				LoadScene(load.Name, load.Additive);
				load.Operation.progress = 1f;
				load.Operation.isDone = true;
			}
		}

		// A single load destroys every root object not kept by DontDestroyOnLoad, then runs the host's set-up.
		static void LoadScene(string name, bool additive)
		{
			if (!additive)
			{
				foreach (GameObject go in AllGameObjects())
					if ((object)go.m_Transform.m_Parent == null && !go.m_DontDestroyOnLoad) DestroyNow(go);
				s_ActiveScene = name;
				Time.s_LevelLoadTime = Time.time;
			}
			try
			{
				s_Scenes[name]();
			}
			catch (Exception e)
			{
				Debug.LogException(e);
			}
		}

		internal static void RequestQuit()
		{
			s_QuitPending = true;
			if (!s_InFrame) DoQuit();
		}

		static void DoQuit()
		{
			s_QuitPending = false;
			s_QuitCancelled = false;
			foreach (MonoBehaviour mb in s_Behaviours.ToArray())
				if (mb.IsNativeObjectAlive && mb.m_Awoken && mb.m_GameObject.activeInHierarchy) Send(mb, "OnApplicationQuit");
			if (s_QuitCancelled) return;
			Screen.Keep();
			QualitySettings.Keep();
			PlayerPrefs.Save();
			QuitRequested = true;
		}
	}
}
