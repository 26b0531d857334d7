/*
 * Drives a shader distortion value from the loudness of the voice clip that is playing.
 * SetAudioConfig reads a clip's interleaved samples once, smooths them in place and caches them
 * per clip. FixedUpdate then resolves the playing source, which is either the one passed in or the
 * first on the "Emperor" channel, falling back to "VO". It averages absolute sample values in a
 * window around the playhead and writes the clamped result to every renderer's material. Cancel
 * drops the source, so the next step looks it up again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class DarlokEmperorSpeechSync : MonoBehaviour
{
	/// <summary>
	/// The smoothing fields only affect clips cached after a change, while the tolerance, window
	/// and gain fields are read on every FixedUpdate.
	/// </summary>
	[Serializable]
	public class SpeechSettings
	{
		public float minTolerance = 0f;
		public int smoothTimes = 1;
		public int smoothNeighbours = 60;
		/// <summary>
		/// Width of the loudness window, in interleaved samples around the playhead.
		/// </summary>
		public int promedyNeighbours = 6000;
		/// <summary>
		/// Samples at or above minTolerance are multiplied by this, after GetAverage clamps it to
		/// between 1 and maxAmp.
		/// </summary>
		public float ampFactor = 1f;
	}

	private float currentSampleAverage = 0f;

	public Renderer[] renderers;

	private AudioSource currentAudioSource;

	/// <summary>
	/// One-element placeholder until SetAudioConfig runs, so the Length check in FixedUpdate works
	/// before any clip is set.
	/// </summary>
	private float[] audioClipData = new float[1];

	private float maxAmp = 15f;

	private Dictionary<AudioClip, float[]> audioClipDataMap = new Dictionary<AudioClip, float[]>();

	public SpeechSettings speechSettings = new SpeechSettings();

	private void Start()
	{
	}

	private AudioSource GetDefaultEmperorVOAudioSource()
	{
		// Prefers "Emperor"; "VO" is queried only when that call returns null or an empty list.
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
		// timeSamples is compared against the buffer length before being multiplied by the channel
		// count; the buffer holds every channel, so the index stays in range; the value is held from
		// the last frame when nothing plays.
		if (this.currentAudioSource != null && this.currentAudioSource.isPlaying && this.currentAudioSource.timeSamples < this.audioClipData.Length)
		{
			this.currentSampleAverage = this.GetAverage(this.currentAudioSource.timeSamples * this.currentAudioSource.clip.channels, this.speechSettings.promedyNeighbours, this.audioClipData.Length, this.speechSettings.minTolerance, this.speechSettings.ampFactor);
		}
		this.currentSampleAverage = Mathf.Clamp(this.currentSampleAverage, 0f, 1f);
		for (int i = 0; i < this.renderers.Length; i++)
		{
			// Maps the 0..1 average to 1..3; for example, 0.25 gives (0.25 + 0.5) * 2 = 1.5.
			float value = (this.currentSampleAverage + 0.5f) * 2f;
			this.renderers[i].material.SetFloat("_DistortAnim", value);
		}
	}

	public void SetAudioConfig(AudioClip audioClip, AudioSource audioSource = null)
	{
		if (audioClip == null)
		{
			return;
		}
		// A null source is stored as is, so FixedUpdate falls back to looking one up.
		this.currentAudioSource = audioSource;
		if (!this.audioClipDataMap.ContainsKey(audioClip))
		{
			// Samples times channels, because GetData fills interleaved frames.
			float[] clipSamples = new float[audioClip.samples * audioClip.channels];
			audioClip.GetData(clipSamples, 0);
			for (int i = 0; i < this.speechSettings.smoothTimes; i++)
			{
				this.SmoothArray(ref clipSamples, this.speechSettings.smoothNeighbours);
			}
			this.audioClipDataMap.Add(audioClip, clipSamples);
		}
		this.audioClipData = this.audioClipDataMap[audioClip];
		// Reset so the previous clip's level does not carry into the new one.
		this.currentSampleAverage = 0f;
	}

	private float GetAverage(int currentIndex, int neighBours, int maxSamples, float minTolerance, float ampFactor = 1f)
	{
		ampFactor = Mathf.Clamp(ampFactor, 1f, this.maxAmp);
		// The window is [currentIndex - n/2, currentIndex + n/2), clamped to the buffer; index
		// 10000 with 6000 neighbours gives 7000..12999.
		int windowStart = currentIndex - neighBours / 2;
		windowStart = Mathf.Clamp(windowStart, 0, maxSamples);
		int windowEnd = currentIndex + neighBours / 2;
		windowEnd = Mathf.Clamp(windowEnd, 0, maxSamples);
		float amplitudeSum = 0f;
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
			amplitudeSum += amplitude;
		}
		// Divides by the sample count plus one, so a full 6000-sample window is divided by 6001;
		// an empty window returns 0.
		return amplitudeSum / (windowEnd - windowStart + 1);
	}

	private void SmoothArray(ref float[] array, int neighBours = 5)
	{
		// Smooths in place, so each average already includes entries updated earlier in the pass;
		// with 60 neighbours, index 100 averages entries 70..129 and index 0 averages 0..29.
		for (int i = 0; i < array.Length; i++)
		{
			int windowStart = i - neighBours / 2;
			windowStart = Mathf.Clamp(windowStart, 0, array.Length);
			int windowEnd = i + neighBours / 2;
			windowEnd = Mathf.Clamp(windowEnd, 0, array.Length);
			float windowSum = 0f;
			for (int j = windowStart; j < windowEnd; j++)
			{
				windowSum += array[j];
			}
			array[i] = windowSum / (windowEnd - windowStart);
		}
	}

	public void Cancel()
	{
		this.currentSampleAverage = 0f;
		// The next FixedUpdate queries the audio manager again; the cached data of the last clip
		// stays selected.
		this.currentAudioSource = null;
	}
}
