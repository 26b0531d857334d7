// Stand-in for the engine's audio (plain placeholders: no sound device; sources and mixers hold their
// values, clips are silent and empty).
using System.Collections.Generic;
using UnityEngine.Audio;

namespace UnityEngine
{
	public enum AudioType { WAV = 20, OGGVORBIS = 14 }

	public enum AudioDataLoadState { Unloaded, Loaded }

	public class AudioClip : Object
	{
		public float length { get { return 0f; } }
		public int samples { get { return 0; } }
		public int channels { get { return 2; } }
		public AudioDataLoadState loadState { get { return AudioDataLoadState.Loaded; } }

		/// <summary>
		/// Leaves data untouched and reports success, unlike Unity, which fills it with the clip's
		/// samples.
		/// </summary>
		public bool GetData(float[] data, int offsetSamples) { return true; }
	}

	public class AudioSource : Behaviour
	{
		public AudioClip clip;
		public float volume = 1f;
		public float pitch = 1f;
		public bool loop;
		public float time;
		public int timeSamples;
		public AudioMixerGroup outputAudioMixerGroup;
		bool playing;

		// Clips are silent and empty, so a playing source is done at once.
		public bool isPlaying { get { return playing && clip != null && time < clip.length; } }

		public void Play() { playing = true; time = 0f; timeSamples = 0; }
		/// <summary>
		/// Ignores the delay and starts at once, unlike Unity, which waits that many seconds.
		/// </summary>
		public void PlayDelayed(float delay) { Play(); }
		public void Stop() { playing = false; }
		public void Pause() { playing = false; }
		public void UnPause() { playing = true; }
	}

	public class AudioListener : Behaviour { }
}

namespace UnityEngine.Audio
{
	public class AudioMixerGroup : Object { }

	public class AudioMixer : Object
	{
		readonly Dictionary<string, float> parameters = new Dictionary<string, float>();
		readonly List<AudioMixerGroup> groups = new List<AudioMixerGroup>();

		public bool SetFloat(string name, float value) { parameters[name] = value; return true; }

		public bool GetFloat(string name, out float value) { return parameters.TryGetValue(name, out value); }

		public AudioMixerGroup[] FindMatchingGroups(string subPath)
		{
			AudioMixerGroup group = groups.Find(g => g.name == subPath);
			if (group == null)
				groups.Add(group = new AudioMixerGroup { name = subPath });
			return new[] { group };
		}
	}
}
