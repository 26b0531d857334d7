using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using Xunit;

public class EngineTests
{
	class Probe : MonoBehaviour
	{
		public readonly List<string> Log = new List<string>();
		int updates;

		void Awake() { Log.Add("Awake"); }

		void Start()
		{
			Log.Add("Start");
			StartCoroutine(Wait());
		}

		void Update() { Log.Add("Update"); updates++; }
		void OnDestroy() { Log.Add("OnDestroy"); }

		IEnumerator Wait()
		{
			Log.Add("wait");
			yield return new WaitForSeconds(0.05f);
			// frames of 1/30 s: 0.05 s have passed after the third frame's Update
			Log.Add("waited " + updates);
		}
	}

	[Fact]
	public void BehaviourRunsAwakeStartUpdateAndWaitsForSeconds()
	{
		var probe = new GameObject("probe").AddComponent<Probe>();
		Assert.Equal(new[] { "Awake" }, probe.Log);
		EngineHost.RunFrame();
		Assert.Equal(new[] { "Awake", "Start", "wait", "Update" }, probe.Log);
		EngineHost.RunFrame();
		Assert.DoesNotContain(probe.Log, entry => entry.StartsWith("waited"));
		EngineHost.RunFrame();
		Assert.Equal(new[] { "Awake", "Start", "wait", "Update", "Update", "Update", "waited 3" }, probe.Log);
		Object.Destroy(probe.gameObject);
		EngineHost.RunFrame();
	}

	[Fact]
	public void DestroyedObjectComparesEqualToNullAfterTheFrame()
	{
		var go = new GameObject("doomed");
		var probe = go.AddComponent<Probe>();
		Object.Destroy(go);
		Assert.True(go != null);
		EngineHost.RunFrame();
		Assert.True(go == null);
		Assert.True(probe == null);
		Assert.False((bool)go);
		Assert.Equal("OnDestroy", probe.Log[probe.Log.Count - 1]);
		Assert.Null(GameObject.Find("doomed"));
	}
}
