/*
 * Cycles three channel weights over a loopduration period, each a sine shifted by a third of a
 * cycle, and sends them to _ChannelFactor scaled so they sum to 1.
 */
using UnityEngine;

public class VolumetricExplosion : MonoBehaviour {

    public float loopduration = 1.0f;
	// Use this for initialization
	void Start () {
	
	}
	
	// Update is called once per frame
	void Update () 
    {


        float chro = Mathf.Sin((Time.time / loopduration) * 2 * Mathf.PI) * 0.5f + 0.25f;
        float chro2 = Mathf.Sin(((Time.time / loopduration) + 0.3333333333333333f) * 2 * Mathf.PI) * 0.5f + 0.25f;
        float chro3 = Mathf.Sin(((Time.time / loopduration) + 0.6666666666666667f) * 2 * Mathf.PI) * 0.5f + 0.25f;

        // Three sines a third of a cycle apart sum to zero, so the raw sum is about 0.75 and the
        // factor about 4/3.
        float normalizefactor = 1.0f / (chro + chro2 + chro3);

        chro *= normalizefactor;
        chro2 *= normalizefactor;
        chro3 *= normalizefactor;



        GetComponent<Renderer>().material.SetVector("_ChannelFactor", new Vector4(chro, chro2, chro3, 0.0f));
	
	}
}
