// Stand-in for the engine's animation (plain placeholders: animators hold their parameter values and
// the last state played; nothing is animated and clips have no frames). A trigger plays the clip of its name in the
// animator's controller, if it has one, and the clip's events are sent to the object's scripts when it ends; the
// controller's parameters are those triggers.
using System.Collections.Generic;

namespace UnityEngine
{
	public enum AnimatorControllerParameterType { Int = 3, Trigger = 9 }

	public class AnimationEvent
	{
		public string functionName;
	}

	public class AnimationClip : Object
	{
		public float length;
		public AnimationEvent[] events = new AnimationEvent[0];
	}

	public class AnimationState
	{
		public float time;
	}

	public class Animation : Behaviour
	{
		readonly Dictionary<string, AnimationState> states = new Dictionary<string, AnimationState>();
		public AnimationClip clip;
		public bool isPlaying { get { return false; } }

		/// <summary>
		/// A name that has no clip still yields a new state here, unlike Unity's Animation indexer,
		/// which returns null for an unknown name.
		/// </summary>
		public AnimationState this[string name]
		{
			get
			{
				AnimationState state;
				if (!states.TryGetValue(name, out state))
					states[name] = state = new AnimationState();
				return state;
			}
		}

		public bool Play() { return false; }
		public bool Play(string animation) { return false; }
		public bool IsPlaying(string name) { return false; }
		public void Stop() { }
		public void Rewind() { }
		public void Sample() { }
	}

	public class Avatar : Object { }

	public class RuntimeAnimatorController : Object
	{
		public AnimationClip[] animationClips = new AnimationClip[0];
	}

	public class AnimatorControllerParameter
	{
		public string name;
		public AnimatorControllerParameterType type;
		public int nameHash { get { return Animator.StringToHash(name); } }
	}

	public struct AnimatorStateInfo
	{
		public int fullPathHash;
		public bool IsTag(string tag) { return false; }
	}

	public struct AnimatorClipInfo
	{
		public AnimationClip clip;
	}

	public class Animator : Behaviour
	{
		readonly Dictionary<int, object> values = new Dictionary<int, object>();
		int state;
		public Avatar avatar;
		public RuntimeAnimatorController runtimeAnimatorController;

		public static int StringToHash(string name)
		{
			unchecked
			{
				int hash = (int)2166136261;
				foreach (char c in name)
					hash = (hash ^ c) * 16777619;
				return hash;
			}
		}

		// The controller's parameters: a trigger for each of its clips (the clip SetTrigger plays).
		public AnimatorControllerParameter[] parameters
		{
			get
			{
				AnimationClip[] clips = runtimeAnimatorController == null ? new AnimationClip[0] : runtimeAnimatorController.animationClips;
				return System.Array.ConvertAll(clips, c => new AnimatorControllerParameter { name = c.name, type = AnimatorControllerParameterType.Trigger });
			}
		}

		public void SetTrigger(string name) { SetTrigger(StringToHash(name)); }
		public void SetTrigger(int id)
		{
			values[id] = true;
			AnimationClip clip = runtimeAnimatorController == null ? null : System.Array.Find(runtimeAnimatorController.animationClips, c => StringToHash(c.name) == id);
			if (clip == null) return;
			values[id] = false;
			state = id;
			EngineHost.PlayClip(this, clip);
		}
		public void ResetTrigger(string name) { ResetTrigger(StringToHash(name)); }
		public void ResetTrigger(int id) { values[id] = false; }
		/// <summary>
		/// Any name is stored with no check, unlike Unity, which logs a warning when the controller
		/// has no parameter of that name.
		/// </summary>
		public void SetBool(string name, bool value) { values[StringToHash(name)] = value; }
		public void SetBool(int id, bool value) { values[id] = value; }
		public bool GetBool(string name) { return GetBool(StringToHash(name)); }
		public bool GetBool(int id) { object v; return values.TryGetValue(id, out v) && (bool)v; }
		public void SetInteger(string name, int value) { values[StringToHash(name)] = value; }

		public void Play(string stateName) { state = StringToHash(stateName); }
		public void Play(int stateNameHash) { state = stateNameHash; }
		/// <summary>
		/// The layer argument is ignored here, and the normalized time in the next overload is
		/// ignored too; only the state hash is kept.
		/// </summary>
		public void Play(int stateNameHash, int layer) { state = stateNameHash; }
		public void Play(int stateNameHash, int layer, float normalizedTime) { state = stateNameHash; }
		public void Stop() { }

		public bool HasState(int layerIndex, int stateID) { return false; }
		public bool IsInTransition(int layerIndex) { return false; }
		public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layerIndex) { return new AnimatorStateInfo { fullPathHash = state }; }
		public AnimatorClipInfo[] GetCurrentAnimatorClipInfo(int layerIndex) { return new AnimatorClipInfo[0]; }
		public AnimatorClipInfo[] GetNextAnimatorClipInfo(int layerIndex) { return new AnimatorClipInfo[0]; }
	}
}
