/*
 * Shows timed subtitle lines in a UI text after Play is called, timing by the audio source's
 * position when one is set and otherwise by level time since Play.
 */
using UnityEngine;
using UnityEngine.UI;

public class SubtitlePlayer : MonoBehaviour
{
	private int lastLine = 0;

	public string strCurrentLine;

	private float elapsed = 0;
	private float startTime = -1;


        public AudioSource audioRef = null;
	public SubtitleData subtitles;
       public UnityEngine.UI.Text subtitleText; //Drag in the UI


	public void Awake()
	{

	}

	public void Play()
	{
		startTime = Time.timeSinceLevelLoad;
		lastLine = 0;
	}
		
	public virtual void Update()
	{
		if(startTime<0) return;

		if(subtitles == null) return;

		if(audioRef)
			elapsed = audioRef.time;
		else
			elapsed = Time.timeSinceLevelLoad - startTime;

		// Scanning resumes at lastLine and stops at the first entry not yet due, so entries need
		// ascending times.
		for(int i=lastLine;i<subtitles.entry.Length;i++)
			if(elapsed > subtitles.entry[i].time)
		{
			strCurrentLine = subtitles.entry[i].text;
			lastLine = i+1;
		}
		else
			break;

        if(strCurrentLine!=string.Empty)
		if(subtitleText != null)
			subtitleText.text = strCurrentLine;
	}
}
