/*
 * Scales a set of particle systems by the object's z scale times ScaleFactor. Start randomises
 * ScaleFactor, records each system's original start size, start speed and renderer max particle
 * size, then scales once; Update rescales every frame while RealTimeScale is set, so the effects
 * follow scale changes. inheritParentScale chooses the world or the local z scale.
 */
using UnityEngine;

public class ParticleScaler : MonoBehaviour {

	public ParticleSystem[] ParticleFX;
	private float[] Sizes;
	private float[] Speeds;
	private float[] RenderSizes;


    //Behavior Parameters
    public bool RealTimeLimit = false;
    public bool RealTimeScale = true;
    public float ScaleFactor = 1.0f;
	public float RandomVariation = 0.0f;

    public bool inheritParentScale = true;

	// Use this for initialization
	void Start () 
	{

         // RandomVariation is treated as a fraction of ScaleFactor: with ScaleFactor 2 and
         // RandomVariation 0.1, ScaleFactor ends between 1.8 and 2.2.
         RandomVariation = RandomVariation*ScaleFactor;

         ScaleFactor += Random.Range(-RandomVariation, RandomVariation);

		int i = 0;
		Sizes = new float[ParticleFX.Length];
		Speeds =  new float[ParticleFX.Length];
		RenderSizes =  new float[ParticleFX.Length];

		foreach(ParticleSystem ps in ParticleFX)
        {
        if (ps == null)
            continue;
		 // Originals are kept so each rescale multiplies from the starting values rather than
		 // compounding on already scaled ones.
		 Sizes[i] = ps.startSize;
	     Speeds[i] = ps.startSpeed;
		  RenderSizes[i] = ps.gameObject.GetComponent<ParticleSystemRenderer>().maxParticleSize;
		  i++;
        
        }
        ScaleSystems();
	}
	
	// Update is called once per frame
	void Update () 
	{

                float Scale = 1;

                if (RealTimeScale)
                {
                    if (RealTimeLimit)
                    {
                        if (Scale >= 0.0f)
                        {
                            Scale -= 1.0f*Time.deltaTime;
                            ScaleSystems();
                        }

                    }
                    else
                    {
                        ScaleSystems();

                    }
                }
               

	}

   
     void ScaleSystems()
    {

        int i = 0;

        foreach (ParticleSystem ps in ParticleFX)
        {
            if (ps == null)
                continue;

            if (inheritParentScale)
            {
                // An original size of 1 with a world z scale of 3 and ScaleFactor 2 gives a start
                // size of 6.
                ps.startSize = Sizes[i] * (transform.lossyScale.z * ScaleFactor);
                ps.startSpeed = Speeds[i] * (transform.lossyScale.z * ScaleFactor);
                ps.gameObject.GetComponent<ParticleSystemRenderer>().maxParticleSize = RenderSizes[i] * (transform.lossyScale.z * ScaleFactor);
            }
            else
            {
                ps.startSize = Sizes[i] * (transform.localScale.z * ScaleFactor);
                ps.startSpeed = Speeds[i] * (transform.localScale.z * ScaleFactor);
                ps.gameObject.GetComponent<ParticleSystemRenderer>().maxParticleSize = RenderSizes[i] * (transform.localScale.z * ScaleFactor);
            }
  
            i++;
        }

    }




}
