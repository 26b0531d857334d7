/*
 * Plays sounds that are looked up by key in a link table. Each row of that table holds a mixer
 * group path, a source config prefab name and one or more clip paths, and the manager makes a new
 * configured AudioSource or reuses a pooled one at a position or under a component. PlayIndex does
 * the work, and the other Play overloads forward to it and then reparent the source it returns. An
 * interceptor registered for a key may rewrite that key before lookup, a timestamp map blocks
 * rapid repeats, and pooled sources are keyed by config plus path and come back through
 * RecycleSound. The volume helpers map a 0..1 level onto the mixer's dB range on a log scale.
 */
using Backend.Core;
using UnityEngine;
using System.Collections.Generic;
using UnityEngine.Audio;
using System.Linq;

public class AudioManager : MonoBehaviour {

	/// <summary>
	/// Registered per key through PushEventInterceptor; it gets the key and the format parameters
	/// by reference, so it can send the play to another row or change its arguments.
	/// </summary>
	public delegate void OnPlayEvent(ref string key, ref object[] parameters);

	private const float LN10 = 2.3025851f;

	/// <summary>
	/// Column positions within a link-table row: the mixer group path, the source config prefab
	/// name, then clip paths from SND_PATH_INDEX onward; a row needs at least one path, hence four
	/// columns.
	/// </summary>
	private const int SND_MIXER_INDEX = 1;
	private const int SND_CONFIG_INDEX = 2;
	private const int SND_PATH_INDEX = 3;
	private const int SND_MIN_COLUMNS = 4;

	public AudioMixer masterMixer;
	public string defaultMixer = "Master";
	/// <summary>
	/// Bounds of the mixer attenuation that SetVolume and GetVolume map a 0..1 volume onto.
	/// </summary>
	public float mindB = -80;
	public float maxdB;

	public float uniqueSndTimeframe = 0.1f; // maximum allow play the same sound in the time frame, incase the sound do not get stop and cause noise

	Dictionary<string, AudioMixerGroup> groupsCache = new Dictionary<string, AudioMixerGroup>();
	/// <summary>
	/// Idle pooled sources, keyed by source config name joined with clip path; a key gets a list
	/// once a pooled source with that key has been created.
	/// </summary>
	Dictionary<string, List<AudioSourceConfig>> soundPool = new Dictionary<string, List<AudioSourceConfig>>();
	Dictionary<string, float> sndsTimeStamp = new Dictionary<string, float>(); // Prevent pretty much instantenous play of same sound

	SettingsGroup soundSettings = UserSettings.GetSettings(UserSettings.Type.Sound);
	/// <summary>
	/// Caches each delay-prefixed path, keyed by its formatted text, as the path without the prefix
	/// plus the delay in seconds.
	/// </summary>
	Dictionary<string, KeyValuePair<string, float>> soundPathDelayMap = new Dictionary<string, KeyValuePair<string, float>>();
	Dictionary<string, OnPlayEvent> eventsInterceptor = new Dictionary<string, OnPlayEvent>();

	static AudioManager self;

	/// <summary>
	/// Anchors to the manager when t is null, then reparents the playing source under t at local
	/// zero so it follows t.
	/// </summary>
	public AudioSourceConfig Play(string key, Component t = null, bool pooled = false, params object[] parameters) {
		if (t == null) {
			t = this;
		}

		var playingConfig = Play(key, t.transform.position, pooled, parameters);

		if (playingConfig != null) {
			playingConfig.playContainer = t.transform;
			playingConfig.transform.parent = t.transform;
			playingConfig.transform.localPosition = Vector3.zero;
		}
		return playingConfig;
	}

	public AudioSourceConfig Play(string key, Vector3 pos, bool pooled = false, params object[] parameters) {
		return PlayIndex(key, pos, pooled, null, null, parameters);
	}

	public AudioSourceConfig PlayIndex(string key, Component t = null, bool pooled = false, int? forcedIndex = null, int? skipIndex = null, params object[] parameters) {
		if (t == null) {
			t = this;
		}

		var playingConfig = PlayIndex(key, t.transform.position, pooled, forcedIndex, skipIndex, parameters);

		if (playingConfig != null) {
			playingConfig.playContainer = t.transform;
			playingConfig.transform.parent = t.transform;
			playingConfig.transform.localPosition = Vector3.zero;
		}
		return playingConfig;
	}

	/// <summary>
	/// Returns null for an empty key, a repeat inside the timeframe, a missing or too-short row, an
	/// empty path or a missing clip; otherwise it returns the source it started or scheduled.
	/// </summary>
	public AudioSourceConfig PlayIndex(string key, Vector3 pos, bool pooled = false, int? forcedIndex = null, int? skipIndex = null, params object[] parameters) {
		float delay = 0;
		if (string.IsNullOrEmpty(key)) {
			return null;
		}
		OnPlayEvent interceptor = null;
		// The interceptor runs before the repeat check and the row lookup, so both of them use the
		// key it may have rewritten.
		eventsInterceptor.TryGetValue(key, out interceptor);
		if (interceptor != null) {
			interceptor(ref key, ref parameters);
		}
		float time = 0;
		sndsTimeStamp.TryGetValue(key, out time);
		// Sound was played recently, ignoring it
		if (time + uniqueSndTimeframe > Time.unscaledTime) {
			return null;
		}

		List<string> sndlist = LinkTable.Get().GetLinkList(key);

		if (sndlist == null) {
			Debug.LogWarning("Sound key " + key + " not found!");
			return null;
		}
		if (sndlist.Count < SND_MIN_COLUMNS) {
			return null;
		}
		// Number of clip paths in the row: with 5 columns, max is 2 and the choices are columns 3
		// and 4.
		int max = sndlist.Count - (SND_MIN_COLUMNS - 1);
		int i = 0;
		if (forcedIndex == null) {
			// Up to ten random draws to avoid skipIndex; if every draw hits it, i stays 0.
			int l = 10;
			while (l-- > 0) {
				var newR = UnityEngine.Random.Range(0, max);

				if (skipIndex != null && newR == skipIndex) {
					continue;
				}
				i = newR;
				break;
			}
		} else {
			i = forcedIndex.Value;
		}


		string soundPath = sndlist[SND_PATH_INDEX + i];

		if (string.IsNullOrEmpty(soundPath)) {
			return null;
		}

		try {
			soundPath = string.Format(soundPath, parameters);

			// Handling delay
			if (soundPath[0] == '[') {
				// A path may start with a bracketed delay, e.g. "[0.5]Foo/Bar". The text before
				// the last ']' with '[' removed gives "0.5", and removing "[0.5]" leaves
				// "Foo/Bar", which plays after 0.5 seconds.
				var pathDelayKey = soundPath;
				if (!soundPathDelayMap.ContainsKey(pathDelayKey)) {
					int endBracketIndex = soundPath.LastIndexOf(']');
					var durationStr = soundPath.Remove(endBracketIndex);
					durationStr = durationStr.Replace("[", string.Empty);
					durationStr = durationStr.Trim();
					var duration = Utils.ParseFloat(durationStr);
					// Getting the text inside the square brackets as the "duration"
					var durationPart = "[" + durationStr + "]";
					string tmpSoundPath = soundPath.Replace(durationPart, string.Empty);
					soundPathDelayMap.Add(pathDelayKey, new KeyValuePair<string, float>(tmpSoundPath, duration));
				}
				soundPath = soundPathDelayMap[pathDelayKey].Key;
				delay = soundPathDelayMap[pathDelayKey].Value;
			}
		} catch (System.Exception e) {
			// On a format or parse failure the error is logged and soundPath keeps whatever value
			// it had reached, so playback goes on with that value.
			Client.LogException(e);
		}

		if (string.IsNullOrEmpty(soundPath)) {
			return null;
		}

		string sourceName = string.Format(sndlist[SND_CONFIG_INDEX], parameters);

		// Pool key; rows that share a config and a path share pooled sources.
		var hash = sourceName + soundPath;

		AudioSourceConfig source = null;
		List<AudioSourceConfig> sounds;
		if (pooled && soundPool.TryGetValue(hash, out sounds)) {
			if (sounds.Count > 0) {
				// Reuses the most recently recycled source.
				source = sounds.Last();
				sounds.RemoveAt(sounds.Count - 1);
			}
		}

		if (source == null) { // Did not find in pool
			AudioClip sound = AssetManager.Get().Resource<AudioClip>("Audio/" + soundPath);
			if (AssetManager.Get().IsNullOrDefault(sound)) {
				Debug.LogWarning("Sound '" + soundPath + "' not found! Caused by key: " + key);
				return null;
			}

			GameObject prefab = AssetManager.Get().Resource<GameObject>("Audio/AudioSources/" + sourceName);

			if (prefab != null) {
				var go = Instantiate(prefab);
				source = go.GetComponent<AudioSourceConfig>();
			} else {
				Debug.LogWarning("Sound Config prefab '" + sourceName + "' not found! Caused by key: " + key);
			}

			// Reached when the config prefab is missing or has no AudioSourceConfig; a bare
			// GameObject with a default AudioSource is used instead.
			if (source == null) { // Fallback generic
				GameObject go = new GameObject();
				go.AddComponent<AudioSource>();
				source = go.AddComponent<AudioSourceConfig>();
			}
			source.gameObject.name = "Sound_" + key;
			source.hash = hash;
			source.Source.clip = sound;
			source.Source.outputAudioMixerGroup = GetMixerGroup(string.Format(sndlist[SND_MIXER_INDEX], parameters));
			// Pooled sources are kept alive for RecycleSound, and the empty list is made here so
			// that recycling under this hash has a list to go to.
			source.AutoDestroy = !pooled;
			if (pooled && !soundPool.ContainsKey(hash)) {
				soundPool.Add(hash, new List<AudioSourceConfig>());
			}
		}

		source.transform.parent = transform; // Making sure our sound managed outside of the current scene (so it can continue to play)
		source.transform.position = pos;
		source.playContainer = pos;
		source.playParams = parameters;
		if (delay <= 0) {
			source.Play(key);
		} else {
			// A delayed play goes through Coroutine.Invoke, which counts real time.
			Coroutine.Invoke(() => source.Play(key), delay);
		}
		// Only sources flagged allowTimeCap record a timestamp, so other sources can repeat
		// without the timeframe check.
		if (source.allowTimeCap) {
			sndsTimeStamp[key] = Time.unscaledTime;
		}
		return source;
	}

	/// <summary>
	/// Clears the resume flag on channel sources and destroys suspended ones, for one channel or
	/// for all channels when channel is null.
	/// </summary>
	public void ResetChannelResumes(string channel = null) {
		var resumes = ChannelSourceConfig.channels.Values.SelectMany((l) => {
			return l;
		}).Where((l) => {
			return l.resume && (channel == null || l.channel == channel);
		}).ToList();
		
		resumes.ForEach((c) => {
			c.resume = false;
		});


		// Deleting suspended sources
		var suspended = ChannelSourceConfig.pausedChannels.Values.Where((c) => {
			return channel == null || c.channel == channel;
		}).ToList();

		foreach (var s in suspended) {
			ChannelSourceConfig.pausedChannels.Remove(s.Key);
			Destroy(s.gameObject);
		}
	}

	public void PushEventInterceptor(string key, OnPlayEvent e) {
		eventsInterceptor[key] = e;
	}

	public AudioSourceConfig PlayDirect(AudioClip audioClip, Component t = null, string mixerGroup = null, string sourceConfigPath = null) {
		if (t == null) {
			t = this;
		}

		var playingConfig = PlayDirect(audioClip, t.transform.position, mixerGroup, sourceConfigPath);

		if (playingConfig != null) {
			playingConfig.transform.parent = t.transform;
			playingConfig.transform.localPosition = Vector3.zero;
		}

		return playingConfig;
	}

	/// <summary>
	/// Plays a clip without the link table, using the given prefab path or else the Generic source
	/// prefab, and always auto-destroys it; the mixer group is set only when one is named.
	/// </summary>
	public AudioSourceConfig PlayDirect(AudioClip audioClip, Vector3 pos, string mixerGroup = null, string sourceConfigPath = null) {
		if (audioClip == null) {
			Client.LogWarning("AudioManager.PlayDirect NULL audioclip");
			return null;
		}
		GameObject go = null; 
		if (!string.IsNullOrEmpty(sourceConfigPath)) {
			var prefab = AssetManager.Get().Resource<GameObject>(sourceConfigPath);
			if (prefab != null) {
				go = Instantiate(prefab);
			}
		}

		if (go == null) {
			var generic = AssetManager.Get().Resource<GameObject>("Audio/AudioSources/Generic");
			go = Instantiate(generic);
			if (!string.IsNullOrEmpty(sourceConfigPath)) {
				Debug.LogWarning("AudioManager.PlayDirect - cant find source config, path: " + sourceConfigPath);
			}
		}
		
		AudioSourceConfig source = go.GetComponent<AudioSourceConfig>();
		source.gameObject.name = "SoundDirect_" + audioClip.name;
		source.Source.clip = audioClip;
		if (!string.IsNullOrEmpty(mixerGroup)) {
			source.Source.outputAudioMixerGroup = GetMixerGroup(mixerGroup);
		}
		source.AutoDestroy = true;
		source.transform.parent = transform; // Making sure our sound managed outside of the current scene (so it can continue to play)
		source.transform.position = pos;
		source.Play();
		return source;
	}

	public List<ChannelSourceConfig> GetPlayingAudios(string channel) {
		return ChannelSourceConfig.GetChannelAudios(channel);
	}

	/// <summary>
	/// The channel's playing sources plus every paused source; the paused ones are not filtered by
	/// channel.
	/// </summary>
	public List<ChannelSourceConfig> GetAllAudios(string channel) {
		var playing = new List<ChannelSourceConfig>();
		playing.AddRange(ChannelSourceConfig.GetChannelAudios(channel));
		playing.AddRange(ChannelSourceConfig.GetPausedChannelAudios());
		return playing;
	}

	/// <summary>
	/// Caches lookups by path, null results included, so a missing group is searched for only once.
	/// </summary>
	AudioMixerGroup GetMixerGroup(string mixerPath) {
		AudioMixerGroup group = null;
		if (!groupsCache.TryGetValue(mixerPath, out group)) {
			group = FindMixerGroup(mixerPath);
			groupsCache[mixerPath] = group;
		}
		return group;
	}

	/// <summary>
	/// Tries the full path, then drops the last segment and retries, e.g. "Master/SFX/UI", then
	/// "Master/SFX", then "Master"; returns null when nothing matches.
	/// </summary>
	AudioMixerGroup FindMixerGroup(string mixerPath) {
		if (string.IsNullOrEmpty(mixerPath)) {
			return null;
		}
		var group = masterMixer.FindMatchingGroups(mixerPath);
		if (group.Length > 0) {
			return group[0];
		}
		var i = mixerPath.LastIndexOf("/");
		if (i >= 0) {
			var newMixer = mixerPath.Substring(0, i);
			Debug.LogWarning("Mixer Group '" + mixerPath + "' not found! Fallbacking to: " + newMixer);
			return FindMixerGroup(newMixer);
		}
		return null;
	}

	public void RecycleSound(AudioSourceConfig sound) {
		soundPool[sound.hash].Add(sound);
	}

	/// <summary>
	/// Maps volume to dB over two decades on a log scale. With mindB -80 and maxdB 0, 1 gives 0 dB,
	/// 0.1 gives -40 dB and 0.01 gives -80 dB, and smaller positive values are clamped to mindB.
	/// </summary>
	public void SetVolume(string mixer, float volume) {
		if (volume <= 0) {
			volume = float.MinValue;
		}

		float range = maxdB - mindB;
		float value = Mathf.Max(Mathf.Log10(volume * 100) , 0) / Mathf.Log10(100f)  * range + mindB;
		masterMixer.SetFloat(mixer + "Volume", value);
	}

	/// <summary>
	/// Inverse of SetVolume: -40 dB with the same range gives 10^1/100 = 0.1, and the result is
	/// clamped to 0..1.
	/// </summary>
	public float GetVolume(string mixer) {
		float value;
		masterMixer.GetFloat(mixer + "Volume", out value);
		float range = maxdB - mindB;
		float volume = Mathf.Pow(10, (((float)value - mindB) / range * Mathf.Log10(100f))) / 100;
		return Mathf.Clamp01(volume);
	}

	public void StopChannel(string channel, bool immediate = false) {
		ChannelSourceConfig.StopChannel(channel, immediate);
	}

	/// <summary>
	/// Finds or creates the manager on demand, and clears the static channel registries each time
	/// it does. A manager made here survives scene loads and loads the Master mixer from resources.
	/// </summary>
	public static AudioManager Ref {
		get {
			if (self == null) {
				self = FindObjectOfType<AudioManager>();
				ChannelSourceConfig.pausedChannels.Clear();
				ChannelSourceConfig.channels.Clear();
				if (self == null) {
					var singleton = new GameObject("AudioManager");
					DontDestroyOnLoad(singleton);
					self = singleton.AddComponent<AudioManager>();
					if (self.masterMixer == null) {
						var mastermix = AssetManager.Get().Resource<AudioMixer>("Audio/AudioMixer/Master");
						self.masterMixer = mastermix;
					}
				}
			}

			return self;
		}
	}

	float? masterdB = null;
	/// <summary>
	/// The first mute records the default mixer's current dB, and unmuting before any mute does
	/// nothing. Unmuting sets the volume from the stored "Master" setting divided by 100.
	/// </summary>
	public void Mute(bool state = true) {
		if (masterdB == null) {
			if (state) {
				float value;
				masterMixer.GetFloat(defaultMixer + "Volume", out value);
				masterdB = value;
			} else {
				return;
			}
		}
		var vol = state ? mindB : soundSettings.GetFloat("Master", 0) / 100;
		SetVolume(defaultMixer, vol);
	}

	public void UnMute() {
		Mute(false);
	}

	void Update() {
		sndsTimeStamp.Clear();
	}
}
