/*
 * Feeds a 0..1 loudness value for the playing voice line to a MeklarScreen on each physics step.
 * SetAudioConfig caches a smoothed copy of each clip's interleaved samples. FixedUpdate resolves
 * the source (the one given, or the first on "Emperor", else "VO"), averages absolute samples in a
 * window around the playhead, clamps the result and passes it to meklarScreen. The value is reset
 * to 0 on each step, so it drops to 0 as soon as nothing plays.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class MeklarEmperorSpeechSync : MonoBehaviour
{
	[Serializable]
	public class SpeechSettings
	{
		public float minTolerance = 0f;
		public int smoothTimes = 1;
		public int smoothNeighbours = 30;
		public int promedyNeighbours = 3500;
		/// <summary>
		/// Gain for samples reaching minTolerance; GetAverage clamps it to 1..maxAmp before use.
		/// </summary>
		public float ampFactor = 2.5f;
	}

	private float currentSampleAverage = 0f;

	public MeklarScreen meklarScreen;

	private AudioSource currentAudioSource;

	private float[] audioClipData = new float[1];

	private float maxAmp = 15f;

	private Dictionary<AudioClip, float[]> audioClipDataMap = new Dictionary<AudioClip, float[]>();

	public SpeechSettings speechSettings = new SpeechSettings();

	private void Awake()
	{
		// Only logs; FixedUpdate checks the reference again, so a missing screen just means no
		// output.
		if (this.meklarScreen == null)
		{
			Debug.LogError("[MeklarEmperorSpeechSync] meklarScreen reference is null!! Please set it on editor!");
		}
	}

	private AudioSource GetDefaultEmperorVOAudioSource()
	{
		List<ChannelSourceConfig> playingAudios = AudioManager.Ref.GetPlayingAudios("Emperor");
		if (playingAudios == null || playingAudios.Count == 0)
		{
			playingAudios = AudioManager.Ref.GetPlayingAudios("VO");
		}
		ChannelSourceConfig channelSourceConfig = (playingAudios == null) ? null : playingAudios.FirstOrDefault<ChannelSourceConfig>();
		return (!(channelSourceConfig != null)) ? null : channelSourceConfig.Source;
	}

	private void FixedUpdate()
	{
		if (this.currentAudioSource == null)
		{
			this.currentAudioSource = this.GetDefaultEmperorVOAudioSource();
		}
		this.currentSampleAverage = 0f;
		// timeSamples counts frames and is checked against the buffer length before it is
		// multiplied by the channel count, which keeps the index inside the interleaved buffer.
		if (this.currentAudioSource != null && this.currentAudioSource.isPlaying && this.currentAudioSource.timeSamples < this.audioClipData.Length)
		{
			this.currentSampleAverage = this.GetAverage(this.currentAudioSource.timeSamples * this.currentAudioSource.clip.channels, this.speechSettings.promedyNeighbours, this.audioClipData.Length, this.speechSettings.minTolerance, this.speechSettings.ampFactor);
		}
		this.currentSampleAverage = Mathf.Clamp(this.currentSampleAverage, 0f, 1f);
		if (this.meklarScreen != null)
		{
			this.meklarScreen.SetAudioClipSampleAverage(this.currentSampleAverage);
		}
	}

	public void SetAudioConfig(AudioClip audioClip, AudioSource audioSource = null)
	{
		if (audioClip == null)
		{
			return;
		}
		this.currentAudioSource = audioSource;
		// Each clip is smoothed once, so later changes to smoothTimes or smoothNeighbours leave
		// cached clips as they were.
		if (!this.audioClipDataMap.ContainsKey(audioClip))
		{
			float[] clipSamples = new float[audioClip.samples * audioClip.channels];
			audioClip.GetData(clipSamples, 0);
			for (int i = 0; i < this.speechSettings.smoothTimes; i++)
			{
				this.SmoothArray(ref clipSamples, this.speechSettings.smoothNeighbours);
			}
			this.audioClipDataMap.Add(audioClip, clipSamples);
		}
		this.audioClipData = this.audioClipDataMap[audioClip];
		this.currentSampleAverage = 0f;
	}

	private float GetAverage(int currentIndex, int neighBours, int maxSamples, float minTolerance, float ampFactor = 1f)
	{
		ampFactor = Mathf.Clamp(ampFactor, 1f, this.maxAmp);
		// With the default 3500, playhead index 5000 gives the window 3250..6749; near the start,
		// the window is cut off at 0.
		int windowStart = currentIndex - neighBours / 2;
		windowStart = Mathf.Clamp(windowStart, 0, maxSamples);
		int windowEnd = currentIndex + neighBours / 2;
		windowEnd = Mathf.Clamp(windowEnd, 0, maxSamples);
		float total = 0f;
		for (int i = windowStart; i < windowEnd; i++)
		{
			float amplitude = Mathf.Abs(this.audioClipData[i]);
			if (amplitude < minTolerance)
			{
				amplitude = 0f;
			}
			else
			{
				amplitude *= ampFactor;
			}
			total += amplitude;
		}
		// The divisor is the sample count plus one, so 3500 summed samples are divided by 3501.
		return total / (windowEnd - windowStart + 1);
	}

	private void SmoothArray(ref float[] array, int neighBours = 5)
	{
		// In-place moving average over [i - n/2, i + n/2); with 30 neighbours, index 50 averages
		// entries 35..64, including earlier entries already rewritten.
		for (int i = 0; i < array.Length; i++)
		{
			int windowStart = i - neighBours / 2;
			windowStart = Mathf.Clamp(windowStart, 0, array.Length);
			int windowEnd = i + neighBours / 2;
			windowEnd = Mathf.Clamp(windowEnd, 0, array.Length);
			float total = 0f;
			for (int j = windowStart; j < windowEnd; j++)
			{
				total += array[j];
			}
			array[i] = total / (windowEnd - windowStart);
		}
	}

	public void Cancel()
	{
		this.currentSampleAverage = 0f;
		this.currentAudioSource = null;
	}
}
