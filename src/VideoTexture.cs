/*
 * Plays the MovieTexture held as the renderer's main texture once and reports its start and end
 * through optional callbacks. Awake finds the texture and may start playback. Update watches it
 * and calls DoFinalize when it stops playing, while Stop halts it without running the finish
 * callback. The shared flags finished, wasPlaying and stopped keep the finish step from repeating.
 */
using System;
using UnityEngine;

public class VideoTexture : MonoBehaviour
{
    /// <summary>
    /// Not used
    /// </summary>
    public string videoIdentifier;

    /// <init>true</init>
    ///<summary>When the MovieTexture starts</summary>
    public bool playOnAwake = true;

    private Action onStartCallback;
    private Action onFinishCallback;

    private MovieTexture mt;
    private bool finished;
    private bool wasPlaying;
    private float timer;
    private bool stopped;
    private bool hideOnEnd;

	/// <summary>
	/// Get the Texture defined in the Renderer MainTexture.
	/// If is a MovieTexture them play the file once.
    /// This component will only look at the Renderer material mainTexture.
	/// </summary>
    void Awake()
    {
        mt = GetComponent<Renderer>().material.mainTexture as MovieTexture;
        if(mt == null)
        {
            string error = "[MovieTexture] Can not find a MovieTexuure as Renderer material mainTexture in GameObject: {0}";
            error = StringEnrichment.Format(error, gameObject.name);
            Debug.LogWarning(error);
            // Runs the finish callback if one is already set, then disables the component so
            // Update never reads the null texture.
            DoFinalize();
            this.enabled = false;

            return;
        }

        mt.loop = false;
        if(playOnAwake == true)
        {
            Play();
        }
    }

    public void SetOnStartCallback(Action action)
    {
        onStartCallback = action;
    }

    public void SetOnFinishCallback(Action action)
    {
        onFinishCallback = action;
    }

    public void Play(bool hideOnEnd = false)
    {
        SetVisible(true);

        timer = 0f;
        stopped = false;
        finished = false;
        this.hideOnEnd = hideOnEnd;

        if(mt != null)
        {
            // Stopping first makes Play restart from the beginning even if the movie is already
            // running.
            mt.Stop();
            mt.Play();

            if(onStartCallback != null)
            {
                onStartCallback();
            }
        }
        else
        {
            Debug.LogWarning("[MovieTexture] MovieTexture Reference is Null! call Video End callback!");
            DoFinalize();
            return;
        }

        wasPlaying = true;
    }

    void Update()
    {
        if(stopped == true) return;
        if(mt.isPlaying == true)
        {
            timer += Time.deltaTime;
            // Pauses one second before the end. For a 10 second movie this happens once timer
            // reaches 9, and the paused texture then reports not playing, which triggers
            // DoFinalize.
            if(timer >= mt.duration - 1f)
            {
                mt.Pause();
            }
        }

        // wasPlaying and finished make this run once per Play call.
        if(mt.isPlaying == false && wasPlaying == true && finished == false)
        {
            DoFinalize();
        }
    }

    public void Stop()
    {
        if(mt != null)
        {
            mt.Stop();
            // Only set when there is a texture; Update then returns early, so no finish callback
            // fires.
            stopped = true;
        }
    }

    public void SetVisible(bool visible)
    {
        transform.GetComponent<Renderer>().enabled = visible;
    }

    private void DoFinalize()
    {
        finished = true;
        wasPlaying = false;
        // Hides the renderer only when Play asked for it, then clears the request so a later play
        // does not inherit it.
        if(hideOnEnd)
        {
            SetVisible(!hideOnEnd);
        }
        hideOnEnd = false;

        if(onFinishCallback != null)
        {
            onFinishCallback();
        }        
    }
}
