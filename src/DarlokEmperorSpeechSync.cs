using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

/// <summary>
/// Drives the "_DistortAnim" material value from the loudness of the emperor voice clip.
/// </summary>
public class DarlokEmperorSpeechSync : MonoBehaviour
{
	[Serializable]
	public class SpeechSettings
	{
		public float minTolerance = 0f;
		public int smoothTimes = 1;
		public int smoothNeighbours = 60;
		public int promedyNeighbours = 6000;
		public float ampFactor = 1f;
	}

	private float currentSampleAverage = 0f;

	public Renderer[] renderers;

	private AudioSource currentAudioSource;

	private float[] audioClipData = new float[1];

	private float maxAmp = 15f;

	private Dictionary<AudioClip, float[]> audioClipDataMap = new Dictionary<AudioClip, float[]>();

	public SpeechSettings speechSettings = new SpeechSettings();

	private void Start()
	{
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
		// Falls back to the first playing "Emperor" source, then "VO", when no source was given.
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
			// Maps the clamped average 0..1 to 1..3.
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
		this.currentAudioSource = audioSource;
		if (!this.audioClipDataMap.ContainsKey(audioClip))
		{
			// Each clip is read and smoothed once, then cached by clip so repeated lines skip that
			// cost.
			float[] array = new float[audioClip.samples * audioClip.channels];
			audioClip.GetData(array, 0);
			for (int i = 0; i < this.speechSettings.smoothTimes; i++)
			{
				this.SmoothArray(ref array, this.speechSettings.smoothNeighbours);
			}
			this.audioClipDataMap.Add(audioClip, array);
		}
		this.audioClipData = this.audioClipDataMap[audioClip];
		this.currentSampleAverage = 0f;
	}

	/// <summary>
	/// Mean absolute amplitude over a window of neighBours samples centred on currentIndex, with
	/// the window clipped to the buffer; values under minTolerance count as zero and ampFactor is
	/// limited to 1..15.
	/// </summary>
	private float GetAverage(int currentIndex, int neighBours, int maxSamples, float minTolerance, float ampFactor = 1f)
	{
		ampFactor = Mathf.Clamp(ampFactor, 1f, this.maxAmp);
		int num = currentIndex - neighBours / 2;
		num = Mathf.Clamp(num, 0, maxSamples);
		int num2 = currentIndex + neighBours / 2;
		num2 = Mathf.Clamp(num2, 0, maxSamples);
		float num3 = 0f;
		for (int i = num; i < num2; i++)
		{
			float num4 = Mathf.Abs(this.audioClipData[i]);
			if (num4 < minTolerance)
			{
				num4 = 0f;
			}
			else
			{
				num4 *= ampFactor;
			}
			num3 += num4;
		}
		// The divisor is one more than the window size; with 6000 neighbours that gives 6001.
		return num3 / (num2 - num + 1);
	}

	/// <summary>
	/// Box blur in place, so later samples average values that were already smoothed.
	/// </summary>
	private void SmoothArray(ref float[] array, int neighBours = 5)
	{
		for (int i = 0; i < array.Length; i++)
		{
			int num = i - neighBours / 2;
			num = Mathf.Clamp(num, 0, array.Length);
			int num2 = i + neighBours / 2;
			num2 = Mathf.Clamp(num2, 0, array.Length);
			float num3 = 0f;
			for (int j = num; j < num2; j++)
			{
				num3 += array[j];
			}
			array[i] = num3 / (num2 - num);
		}
	}

	public void Cancel()
	{
		this.currentSampleAverage = 0f;
		this.currentAudioSource = null;
	}
}
