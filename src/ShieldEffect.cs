/*
 * Shows a shield hit for a limited time. ProjectHitEffect stores the hit angles with z replaced by
 * a duration. Update counts z down, feeds the vector to _Angles and hides the renderer once z runs
 * out.
 */
using UnityEngine;

public class ShieldEffect : MonoBehaviour 
{
	Vector3 shaderAngle = Vector3.zero;
	// Use this for initialization
	void Start () 
	{
	
	}
	
	// Update is called once per frame
	void Update () 
	{
    	GetComponent<Renderer>().enabled = shaderAngle.z > 0.0f;
		shaderAngle.z -= Time.deltaTime;
		if(shaderAngle.z < 0.0f)
		{
            GetComponent<Renderer>().enabled = false;
			return;
		}
		GetComponent<Renderer>().material.SetVector("_Angles", shaderAngle);
	}

	public void ProjectHitEffect(Vector3 angle, float time)
	{
	    shaderAngle = angle;
		shaderAngle.z = time;
	}
}
