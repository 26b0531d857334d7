using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// One playing sound on an AudioSource: plays, pauses and stops it, and when it ends or is
/// stopped either destroys its object or hands it back to the AudioManager pool.
/// </summary>
public class AudioSourceConfig : MonoBehaviour
{
	/// <summary>
	/// Whether AudioManager refuses the same key again within its unique-sound timeframe.
	/// </summary>
	public bool allowTimeCap = true;

	[System.NonSerialized]
	public string hash;
	/// <summary>
	/// The Transform the sound follows, or the Vector3 it was played at.
	/// </summary>
	[System.NonSerialized]
	public object playContainer;
	[System.NonSerialized]
	public object[] playParams;

	protected string key;
	protected int sndIndex = -1;
	protected bool ended;
	protected UnityEngine.Coroutine playRoutine;
	protected float originalVolume = 1f;

	public AudioSource Source { get; private set; }

	public string Key
	{
		get { return key; }
	}

	public bool AutoDestroy { get; set; }

	void Awake()
	{
		Source = GetComponent<AudioSource>();
		originalVolume = Source.volume;
	}

	/// <summary>
	/// Also resumes a paused source. The end of the clip is awaited in real time from the current
	/// play position; looping clips never end on their own.
	/// </summary>
	public virtual void Play(string key = null)
	{
		this.key = key;
		ended = false;
		sndIndex = FindSoundIndex();
		Source.volume = originalVolume;
		Source.Play();

		Coroutine.Stop(playRoutine);
		playRoutine = null;
		if (!Source.loop && Source.clip != null)
			playRoutine = Coroutine.Invoke(OnClipEnded, (Source.clip.length - Source.time) / Mathf.Max(Mathf.Abs(Source.pitch), 0.01f));
	}

	public virtual void Stop()
	{
		OnDestroyed();
	}

	public virtual void Pause()
	{
		Coroutine.Stop(playRoutine);
		playRoutine = null;
		Source.Pause();
	}

	public virtual void SetTime(float time)
	{
		Source.time = time;
	}

	protected virtual void OnClipEnded()
	{
		playRoutine = null;
		OnDestroyed();
	}

	/// <summary>
	/// Runs once per play.
	/// </summary>
	protected virtual void OnDestroyed()
	{
		if (ended)
			return;
		ended = true;
		Coroutine.Stop(playRoutine);
		playRoutine = null;
		Source.Stop();
		if (AutoDestroy)
			Destroy(gameObject);
		else
			AudioManager.Ref.RecycleSound(this);
	}

	void OnDestroy()
	{
		Coroutine.Stop(playRoutine);
	}

	/// <summary>
	/// Which of the key's clip columns this source plays, found by matching the pool hash (config
	/// name plus clip path) against each column without its "[delay]" prefix; -1 if none.
	/// </summary>
	private int FindSoundIndex()
	{
		List<string> row = string.IsNullOrEmpty(key) || hash == null ? null : LinkTable.Get().GetLinkList(key);
		if (row == null)
			return -1;
		try
		{
			for (int i = 3; i < row.Count; i++)
			{
				string path = row[i].Substring(row[i].LastIndexOf(']') + 1);
				if (path.Length > 0 && hash.EndsWith(string.Format(path, playParams ?? new object[0])))
					return i - 3;
			}
		}
		catch (System.FormatException)
		{
		}
		return -1;
	}
}
