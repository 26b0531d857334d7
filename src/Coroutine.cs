/*
 * Runs actions after a real-time delay on a coroutine host that is made on demand and kept across
 * scenes; an instance already in a scene takes over as the singleton in Awake.
 */
using UnityEngine;
using System.Collections;
using System;

public class Coroutine : MonoBehaviour {

	static Coroutine self;
	public static Coroutine Instance {
		get {
			if (self == null) {
				var go = new GameObject("Coroutine_Singleton");
				self = go.AddComponent<Coroutine>();
				DontDestroyOnLoad(go);
			}
			return self;
		}
	}

	void Awake() {
		self = this;
	}

	public static UnityEngine.Coroutine Invoke(System.Action action, float delay = 0) {
		return Instance.StartCoroutine(self.InvokeInternal(action, delay));
	}

	public static void Stop(UnityEngine.Coroutine routine) {
		if (routine != null) {
			Instance.StopCoroutine(routine);
		}
	}

	/// <summary>
	/// Waits on realtimeSinceStartup, so time scale does not stretch the delay; with a delay of 0
	/// the action runs at once.
	/// </summary>
	IEnumerator InvokeInternal(System.Action action, float delay) {
		var start = Time.realtimeSinceStartup;
		while (Time.realtimeSinceStartup < start + delay) {
			yield return null;
		}
		action.Invoke();
	}
}
