/*
 * Counts down a lifetime each frame and destroys the game object when it runs out, or on disable
 * if destroyOnDisable is set. The destroyed flag keeps the callback and Destroy to a single run.
 */
using UnityEngine;

public class AutoDestroy : MonoBehaviour
{
    public bool autoDestroy = true;
    public float timeToLive = 3;
    public bool destroyOnDisable = false;
    public bool destroyed = false;
    System.Action callbackAction;
	
	public void SetCallback(System.Action action)
	{
		callbackAction = action;
	}
	
	public void OnDisable()
	{
		if (destroyOnDisable && !destroyed) DoAutoDestroy();
	}

    public virtual void Update()
    {
        if (!autoDestroy) return;
        
        float period = Time.unscaledDeltaTime;

        //no normal time
        if (Time.timeScale < 0.9)
        {
            // When time is slowed, only the unscaled time beyond the scaled time counts: at scale
            // 0.5, 0.02 s unscaled gives 0.01 s, and at scale 0 the full 0.02 s counts.
            period = Time.unscaledDeltaTime - Time.deltaTime;
        }

        timeToLive -= period;

        if (timeToLive <= 0 && !destroyed)
        {
            DoAutoDestroy();
        }
    }

    void DoAutoDestroy()
    {
        destroyed = true;

        if (callbackAction != null)
            callbackAction();

        Destroy(gameObject);
    }
}
