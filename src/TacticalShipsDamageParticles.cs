/*
 * Shows DamageParticles while the material's _DamageInten value is at least 0.18 and hides them
 * below it, toggling only when that state changes. Start hides the particles and sets them to emit
 * 100 per second in world space.
 */
using UnityEngine;

public class TacticalShipsDamageParticles : MonoBehaviour {


    public GameObject DamageParticles;
    private float ActualDamage;
    private bool DamageActive;

    public string DamageParameter = "_DamageInten";


	// Use this for initialization
	void Start () 
    {

        DamageParticles.SetActive(false);

        // World simulation space leaves emitted particles behind as the object moves.
        DamageParticles.GetComponent<ParticleSystem>().simulationSpace = ParticleSystemSimulationSpace.World;
        DamageParticles.GetComponent<ParticleSystem>().emissionRate = 100;
	
	}
	
	// Update is called once per frame
	void Update () 
    {
        if (GetComponent<Renderer>().material.HasProperty("_DamageInten"))
        {
            ActualDamage = GetComponent<Renderer>().material.GetFloat("_DamageInten");

            if (ActualDamage >= 0.18f && !DamageActive)
            {
                DamageParticles.SetActive(true);
                DamageActive = true;
            }
            else if (ActualDamage < 0.18f && DamageActive)
            {
                DamageParticles.SetActive(false);
                DamageActive = false;
            }
        }	
	}


    
}
