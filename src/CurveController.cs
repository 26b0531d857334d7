/*
 * Plays an AnimationCurve forward or backward across its key time range. The caller advances it
 * through Update(deltaTime) and reads GetProgress; Play and PlayBackward reset the state before
 * running.
 */
using System;
using UnityEngine;

[Serializable]
public class CurveController
{
	public AnimationCurve curve;

	private float progress = 0.0f;

	private float elapsedTime;
	private bool  running;
	private bool  isForward = true;

	private float startTime;
	private float endTime;

	private CurveController() {}

	
	public void Play()
	{
		ResetForward();

		Run();
	}

	public void PlayBackward()
	{
		ResetBackward();

		Run();
	}

	public void ResetForward()
	{
		// With no keys the reset is skipped and the old state kept, yet Play still sets running.
		if(curve.length < 1)
			return;
		
		isForward = true;
		
		progress = 0.0f;
		startTime = curve[0].time;
		endTime = curve[curve.length - 1].time;
		elapsedTime = startTime;
	}
	
	public void ResetBackward()
	{
		if(curve.length < 1)
			return;

		isForward = false;
		
		progress = 1.0f;
		startTime = curve[curve.length - 1].time;
		endTime = curve[0].time;
		elapsedTime = startTime;
	}

	public void Update(float deltaTime)
	{
		if( !running )
			return;

		if(isForward)
		{
			elapsedTime += deltaTime;

			// The sum equals endTime, so playback stops once elapsed time passes the last key.
			// Progress is then evaluated at that overshoot time.
			if(elapsedTime > startTime + (endTime - startTime))
			{
				running = false;
			}
		}
		else
		{
			elapsedTime -= deltaTime;

			// Going backward, startTime is the last key and endTime the first, so playback stops
			// once elapsed time drops below the first key.
			if(elapsedTime < startTime + (endTime - startTime))
			{
				running = false;
			}
		}

		progress = curve.Evaluate(elapsedTime);
	}

	public bool IsEnded()
	{
		// A curve stopped partway counts as not ended.
		if( running )
			return false;

		if(isForward)
		{
			return (elapsedTime > startTime + (endTime - startTime));
		}
		else
		{
			return (elapsedTime < startTime + (endTime - startTime));
		}
	}

	public void Run()
	{
		running = true;
	}

	public void Stop()
	{
		running = false;
	}

	public bool IsRunningForward()
	{
		return isForward;
	}

	public float GetProgress()
	{
		return progress;
	}

	public bool IsRunning()
	{
		return running;
	}

	public float GetDuration()
	{
		return endTime - startTime;
	}

	/// <summary>
	/// Maps a normalized value onto the key range and clamps it; keys at 0 and 2 with a value of
	/// 0.25 evaluate at time 0.5. The curve needs at least one key.
	/// </summary>
	public float GetProgressFor(float normalizedValue)
	{
		float start = curve[0].time;
		float end = curve[curve.length-1].time;	

		float evalTime = start + normalizedValue * (end - start);

		if(evalTime < start) evalTime = start;
		else if(evalTime > end) evalTime = end;

		return curve.Evaluate(evalTime);
	}


}
