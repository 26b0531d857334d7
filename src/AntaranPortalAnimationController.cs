/*
 * Plays a portal's opening or closing particle effects and reports the end of the animation
 * through a stored callback. A play call starts the chosen particle systems, resets the timer and
 * switches a two-state machine to PLAY. Each frame, Update advances the timer and checks whether
 * the animation has ended. The end is either the moment a trigger particle system stops playing
 * or, when there is no trigger, a fallback time limit; the machine then returns to STOP and runs
 * the callback.
 */
using System;
using System.Linq;
using UnityEngine;

public class AntaranPortalAnimationController : MonoBehaviour
{
    private enum STATE
    {
        STOP,
        PLAY
    }

    private const float maxTime = 10f;

    private STATE currentState;

    private float elapsedTime;

    private float secureTimeEnd = 4f;

    private Action onAnimationEndCallback;

    public ParticleSystem particleSystemTriggerEnd;

    [SerializeField]
    private ParticleSystem[] openAnimationParticleSystems;

    [SerializeField]
    private ParticleSystem[] closeAnimationParticleSystems;

    private GameObject enterParticles;

    private GameObject idleParticles;

    private void Awake()
    {
        // Only an object with this exact name gets a trigger by searching its open-animation
        // systems for the named effect.
        if (particleSystemTriggerEnd == null && base.gameObject.name == "Antarans_portal_A")
        {
            // The serialized arrays are filled from the object's data before Awake; an unset one
            // is empty, so the lookup finds nothing.
            particleSystemTriggerEnd = openAnimationParticleSystems.FirstOrDefault((ParticleSystem m) => m.gameObject.name == "Wave_distort_start");
        }
        // Without a trigger, time alone decides the end, so the fallback limit drops from 4 to 2
        // seconds.
        if (particleSystemTriggerEnd == null)
        {
            secureTimeEnd = 2f;
        }
        elapsedTime = 0f;
        currentState = STATE.STOP;
    }

    private void Update()
    {
        FSM();
    }

    private void FSM()
    {
        switch (currentState)
        {
            case STATE.STOP:
                break;
            case STATE.PLAY:
                elapsedTime += Time.deltaTime;
                if (CheckAnimationEnd())
                {
                    elapsedTime = 0f;
                    currentState = STATE.STOP;
                    if (onAnimationEndCallback != null)
                    {
                        // Reset the timer and stop before the callback, so a callback that starts
                        // a new animation is not cut short.
                        onAnimationEndCallback();
                    }
                }
                break;
        }
    }

    private bool CheckAnimationEnd()
    {
        if (particleSystemTriggerEnd != null)
        {
            // A trigger overrides the timer: the end comes when it stops playing, however long
            // that takes, and secureTimeEnd is not consulted.
            return !particleSystemTriggerEnd.isPlaying;
        }
        return elapsedTime >= secureTimeEnd;
    }

    public void PlayOpenAnimation(Action actionOnEndAnimation = null)
    {
        // A null argument keeps the callback stored earlier, so that callback runs again when this
        // animation ends.
        if (actionOnEndAnimation != null)
        {
            onAnimationEndCallback = actionOnEndAnimation;
        }
        elapsedTime = 0f;
        currentState = STATE.PLAY;
        if (openAnimationParticleSystems != null)
        {
            for (int i = 0; i < openAnimationParticleSystems.Length; i++)
            {
                openAnimationParticleSystems[i].Play();
            }
        }
    }

    public void PlayCloseAnimation(Action actionOnEndAnimation = null)
    {
        if (actionOnEndAnimation != null)
        {
            onAnimationEndCallback = actionOnEndAnimation;
        }
        elapsedTime = 0f;
        currentState = STATE.PLAY;
        if (closeAnimationParticleSystems != null)
        {
            for (int i = 0; i < closeAnimationParticleSystems.Length; i++)
            {
                closeAnimationParticleSystems[i].Play();
            }
        }
    }

    private void OnEnable()
    {
    }

    private void OnDisable()
    {
    }

    public void SetForcedAnimationEndTime(float time)
    {
        // Values outside the range (0, 10] seconds are ignored; for example, 12 leaves the current
        // limit unchanged. The limit only matters when there is no trigger system.
        if (time > 0f && time <= maxTime)
        {
            secureTimeEnd = time;
        }
    }
}
