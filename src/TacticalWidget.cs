/*
 * AutoDestroy object that can advance its particle system by real time while time is slowed.
 */
using UnityEngine;

public class TacticalWidget : AutoDestroy
{
    
    public bool simulateParticlesByTimeScale = false;
    
    //internal for this script
    ParticleSystem ps;
    
	void Start ()
	{
        ps = GetComponent<ParticleSystem>();
        if (ps == null)
        {
            simulateParticlesByTimeScale = false;
        }
    }
    
    public override void Update()
    {
        base.Update();
        
        if (simulateParticlesByTimeScale && Time.timeScale < 0.9)
        {
            // Below time scale 0.9 it adds the missing time: a 0.02 s real frame at scale 0.5 adds
            // 0.01 s.
            ps.Simulate(Time.unscaledDeltaTime - Time.deltaTime, true, false);
        }
    }
    
    
    
	void LateUpdate ()
	{
        
	}
}
