/*
 * Fades the renderer's material color from colorStart to colorEnd over duration seconds; Reset
 * restarts the fade and IsDone reports when it has finished.
 */
using UnityEngine;

public class BlackFade: MonoBehaviour
{
	public Color colorStart = Color.red;
	public Color colorEnd = Color.green;
	public float duration = 1.0F;
	float Timer = 0.0f;
	public bool Intro = true;
	
	void Start()
	{
		GetComponent<Renderer>().enabled = true;
		GetComponent<Renderer>().material.color = colorStart;	
		Timer = 0.0f;
	}
	
	public bool IsDone
	{
		get
		{
			return Timer >= duration;
		}
	}

	public void Reset()
	{
		Timer = 0f;
	}

	public void Update() 
	{
		// Color.Lerp clamps Timer/duration to 1, so the color holds at colorEnd once the fade is
		// over.
		GetComponent<Renderer>().material.color = Color.Lerp (colorStart, colorEnd, Timer/duration);
		Timer += Time.deltaTime;
	}

	public void SetDefaultState()
	{
		GetComponent<Renderer>().material.color = colorStart;
	}
}
