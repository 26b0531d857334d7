/*
 * Runs one audio source inside a named channel and fades its volume in and out, with all instances
 * sharing two static registries: the active sources per channel and one paused source per key.
 * Play registers the source in its channel, sets up the fade-in and stops the channels it is set
 * to stop. Stop switches to the fade-out curve. Update moves the timer forward each frame, sets
 * the volume from the current curve, and ends the source when the fade-out is done. Sources with
 * resume set are paused instead of destroyed, so a later Play with the same key continues them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class ChannelSourceConfig : AudioSourceConfig
{
	public string channel;

	public bool cycle;

	public bool resume;

	public string[] stopsChannels;

	public bool unique = true;

	[Space(10f)]
	public float fadeInTime;

	public AnimationCurve fadeInCurve = AnimationCurve.Linear(0f, 0f, 1f, 1f);

	[Space(5f)]
	public float fadeOutTime;

	public AnimationCurve fadeOutCurve = AnimationCurve.Linear(0f, 1f, 1f, 0f);

	private AnimationCurve curve;

	private float duration;

	private float timer;

	/// <summary>
	/// Maps each channel name to the sources now playing in it, shared by every instance.
	/// </summary>
	public static Dictionary<string, List<ChannelSourceConfig>> channels = new Dictionary<string, List<ChannelSourceConfig>>();

	/// <summary>
	/// Holds at most one paused resumable source per key; registering a new one destroys the
	/// previous one.
	/// </summary>
	public static Dictionary<string, ChannelSourceConfig> pausedChannels = new Dictionary<string, ChannelSourceConfig>();

	public static List<ChannelSourceConfig> GetChannelAudios(string channel)
	{
		if (ChannelSourceConfig.channels.ContainsKey(channel))
		{
			return ChannelSourceConfig.channels[channel];
		}
		// An unknown channel gives a new empty list, not a stored one, so adding to it has no
		// effect on the registry.
		return new List<ChannelSourceConfig>();
	}

	public static List<ChannelSourceConfig> GetPausedChannelAudios()
	{
		return ChannelSourceConfig.pausedChannels.Values.ToList<ChannelSourceConfig>();
	}

	public static void StopChannel(string channel, bool immediate = false)
	{
		if (!ChannelSourceConfig.channels.ContainsKey(channel))
		{
			return;
		}
		// Goes from the end so RemoveAt does not shift entries not yet visited; each source leaves
		// the list before it starts fading out.
		for (int i = ChannelSourceConfig.channels[channel].Count - 1; i >= 0; i--)
		{
			ChannelSourceConfig channelSourceConfig = ChannelSourceConfig.channels[channel][i];
			ChannelSourceConfig.channels[channel].RemoveAt(i);
			channelSourceConfig.Stop(immediate);
		}
	}

	public override void Stop()
	{
		this.Stop(false);
	}

	public virtual void Stop(bool immediate)
	{
		this.curve = this.fadeOutCurve;
		this.duration = this.fadeOutTime;
		if (immediate)
		{
			// With the timer already at the full duration, the Update call here adds deltaTime,
			// reaches progress 1 on the fade-out curve and ends the source at once.
			this.timer = this.duration;
			this.Update();
		}
		else
		{
			// Estimates the current level, then scans the fade-out curve in steps of 0.05 for the
			// first point at or below it and starts the timer there, so the fade-out begins near
			// the present volume.
			float value = (this.duration <= 0f) ? 1f : this.fadeInCurve.Evaluate(this.timer / this.duration);
			for (float step = 0f; step < 1f; step += 0.05f)
			{
				if (this.fadeOutCurve.Evaluate(step) <= value)
				{
					this.timer = Mathf.Min(step, 1f);
					break;
				}
			}
		}
	}

	public override void Play(string key = null)
	{
		// Needs a non-null key here, because Dictionary.TryGetValue throws on a null key; if a
		// paused source exists, it plays again and this new one is discarded.
		if (this.resume)
		{
			ChannelSourceConfig channelSourceConfig = null;
			if (ChannelSourceConfig.pausedChannels.TryGetValue(key, out channelSourceConfig))
			{
				ChannelSourceConfig.pausedChannels.Remove(key);
				channelSourceConfig.Play(key);
				this.Source.Stop();
				UnityEngine.Object.Destroy(base.gameObject);
				return;
			}
		}
		if (this.cycle)
		{
			// Turning looping off lets the clip end, so OnClipEnded can start the next clip.
			this.Source.loop = false;
		}
		base.Play(key);
		if (this.stopsChannels != null)
		{
			for (int i = 0; i < this.stopsChannels.Length; i++)
			{
				ChannelSourceConfig.StopChannel(this.stopsChannels[i], false);
			}
		}
		this.curve = this.fadeInCurve;
		this.duration = this.fadeInTime;
		this.timer = 0f;
		List<ChannelSourceConfig> list = null;
		if (!ChannelSourceConfig.channels.TryGetValue(this.channel, out list))
		{
			list = new List<ChannelSourceConfig>();
			ChannelSourceConfig.channels.Add(this.channel, list);
		}
		if (this.unique)
		{
			// A second source with the same non-empty key in the channel destroys itself;
			// otherwise all earlier sources in the channel fade out before this one is added.
			if (!string.IsNullOrEmpty(key) && list.Any((ChannelSourceConfig s) => s.key == key))
			{
				UnityEngine.Object.Destroy(base.gameObject);
				return;
			}
			ChannelSourceConfig.StopChannel(this.channel, false);
		}
		list.Add(this);
	}

	public override void SetTime(float time)
	{
		// Resumable sources ignore SetTime and keep their current position.
		if (!this.resume)
		{
			base.SetTime(time);
		}
	}

	protected override void OnClipEnded()
	{
		base.OnClipEnded();
		if (this.cycle)
		{
			Transform transform = this.playContainer as Transform;
			if ((object)transform != null)
			{
				AudioManager.Ref.PlayIndex(this.key, transform, false, null, new int?(this.sndIndex), this.playParams);
			}
			else
			{
				AudioManager.Ref.PlayIndex(this.key, (Vector3)this.playContainer, false, null, new int?(this.sndIndex), this.playParams);
			}
		}
	}

	public virtual void Update()
	{
		if (this.ended)
		{
			return;
		}
		this.timer += Time.deltaTime;
		// Progress is clamped to 1, and a zero duration gives 1 at once; for example, a 2 s
		// fade-in with the timer at 0.5 s gives progress 0.25 and a quarter of the original volume
		// on the linear curve.
		float progress = (this.duration <= 0f) ? 1f : Mathf.Min(this.timer / this.duration, 1f);
		if (this.timer <= this.duration)
		{
			this.Source.volume = this.originalVolume * this.curve.Evaluate(progress);
		}
		if (this.curve == this.fadeOutCurve && progress == 1f)
		{
			this.OnDestroyed();
			this.ended = true;
		}
	}

	public override void Pause()
	{
		if (this.resume)
		{
			ChannelSourceConfig pausedSource = null;
			ChannelSourceConfig.pausedChannels.TryGetValue(this.key, out pausedSource);
			if (pausedSource != null)
			{
				UnityEngine.Object.Destroy(pausedSource);
			}
			ChannelSourceConfig.pausedChannels[this.key] = this;
			Coroutine.Stop(this.playRoutine);
			this.playRoutine = null;
		}
		base.Pause();
	}

	protected override void OnDestroyed()
	{
		// Resumable sources pause here instead of being destroyed; every source is removed from
		// its channel list either way.
		if (this.resume)
		{
			this.Pause();
		}
		else
		{
			base.OnDestroyed();
		}
		ChannelSourceConfig.channels[this.channel].Remove(this);
	}
}
