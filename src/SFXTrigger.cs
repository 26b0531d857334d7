/*
 * Plays a list of keyed sound effects, each at its own delay after Run is called, measuring time
 * in Update. Each effect fires once per run. The audio sources returned by AudioManager are
 * collected so that Reset can stop any still playing. Run and Stop both reset the timer and
 * trigger flags first, so calling Run again restarts the sequence from zero.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class SFXTrigger : MonoBehaviour
{
    private float elapsedTime;
    private List<SFX> sfxList = new List<SFX>();
    private List<AudioSourceConfig> audioSourceList = new List<AudioSourceConfig>();
    private bool run;

    public SFX[] sfxGroup;

    [System.Serializable]
    public class SFX
    {
        public string SFX_Key = string.Empty;
        public float delay;
        [HideInInspector] public bool trigged;
    }

    private void Awake()
    {
        // ToList copies references to the same SFX objects, so the trigged flags set later also
        // show on the sfxGroup entries.
        sfxList = sfxGroup.ToList();
    }

    private void OnDestroy()
    {
        this.Reset();
    }

    private void Start()
    {
        this.Reset();
    }

    private void Reset()
    {
        this.StopSFX();
        this.elapsedTime = 0.0f;
        sfxList.ForEach(m => m.trigged = false);
    }

    public void Run()
    {
        this.Reset();
        this.run = true;
    }

    public void Stop()
    {
        this.Reset();
        this.run = false;
    }

    private void Update()
    {
        if (!this.run) return;

        this.elapsedTime += Time.deltaTime;

        this.RunSFXDelayTimer();
    }

    private void RunSFXDelayTimer()
    {
        // Only the first ready, untriggered entry plays in each frame, so two effects that share
        // the same delay start in two consecutive Updates.
        var sfx = sfxList.FirstOrDefault(m => this.elapsedTime >= m.delay && m.trigged == false);

        if (sfx != null)
        {
            sfx.trigged = true;
            this.PlaySFX(sfx);
        }
    }

    private void PlaySFX(SFX sfx)
    {
        var audioSource = AudioManager.Ref.Play(sfx.SFX_Key);

        // A null result isn't tracked, so StopSFX never has to handle it.
        if (audioSource != null) this.audioSourceList.Add(audioSource);
    }

    private void StopSFX()
    {
        foreach (var audioSource in this.audioSourceList)
        {
            if (audioSource != null && audioSource.Source != null && audioSource.Source.isPlaying)
            {
                audioSource.Stop();
            }
        }

        this.audioSourceList.Clear();
    }
}
