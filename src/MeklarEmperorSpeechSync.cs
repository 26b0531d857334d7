using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

/// <summary>
/// Same loudness analysis as the Darlok effect, but the result goes to the MeklarScreen each step.
/// </summary>
public class MeklarEmperorSpeechSync : MonoBehaviour
{
	[Serializable]
	public class SpeechSettings
	{
		public float minTolerance = 0f;
		public int smoothTimes = 1;
		public int smoothNeighbours = 30;
		public int promedyNeighbours = 3500;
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
		// Reset every step, so silence drops to zero at once instead of holding the last value.
		this.currentSampleAverage = 0f;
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
		if (!this.audioClipDataMap.ContainsKey(audioClip))
		{
			// The buffer holds interleaved samples for every channel, matching the timeSamples
			// times channels index.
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
	/// The window is clipped to the buffer, and the divisor is the window size plus one; with 3500
	/// neighbours that gives 3501.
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
		return num3 / (num2 - num + 1);
	}

	/// <summary>
	/// Averaging runs in place across interleaved channels, so neighbouring channels mix together.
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
