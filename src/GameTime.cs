/*
 * Keeps wall-clock timers with Stopwatch, independent of Unity's time scale: time counts seconds
 * since Awake, and deltaTime is the real time between consecutive Update calls. Each Update also
 * publishes real time to shaders as _RealTime.
 */
using UnityEngine;
using Backend.Tactical;
using Backend;
using System.Diagnostics;

public class GameTime : MonoBehaviour 
{	
	public static float scaledTime
	{
		get
		{
			return UnityEngine.Time.deltaTime;
		}
	}

	public static float time
	{
		get
		{
			return (float)sinceLaunchTimer.Elapsed.TotalSeconds;
		}
	}

	public static float deltaTime = 0;
	static Stopwatch sinceLaunchTimer;

	static Stopwatch timer;
	
	void Awake()
	{
		sinceLaunchTimer = new Stopwatch();
		timer = new Stopwatch();
		
		sinceLaunchTimer.Start();
		timer.Start();
	}

	void Update()
	{
		timer.Stop();
		// The stopwatch is stopped, read and restarted every Update, so each value covers exactly
		// one frame gap.
		deltaTime = (float)timer.Elapsed.TotalSeconds;
		timer.Reset();
		timer.Start();

		float t = Time.realtimeSinceStartup;
        Vector4 shaderTime = new Vector4(t / 20.0f, t, t * 2.0f, t * 3.0f);	//from unity supporting file
        Shader.SetGlobalVector("_RealTime", shaderTime);
	}
}
