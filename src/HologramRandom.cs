/*
 * Makes a hologram jitter: about framesSec times a second it picks a random local position within
 * HolPosVar of the start and a random _TextureFactor within RandomIntensity of the starting value.
 * Without Smooth these apply at once; with Smooth, Update eases the position toward the target and
 * nudges the material value from its last sampled value each frame.
 */
using UnityEngine;


public class HologramRandom : MonoBehaviour {

    float Timer = 0;
    public bool Smooth = false;

    Vector3 StartPos = Vector3.zero;

    Vector3 ActualPos = Vector3.zero;


    public float HolPosVar = 0.04f;
    public int framesSec = 30;

    public float RandomIntensity = 0.2f;

    float StartIntensity = 1.0f;
    float ActualIntensity = 1.0f;

    public float SmoothSpeed = 1.0f;




	// Use this for initialization
	void Start () 
    {

        StartPos = transform.localPosition;
        StartIntensity = GetComponent<MeshRenderer>().material.GetFloat("_TextureFactor");
        ActualIntensity = GetComponent<MeshRenderer>().material.GetFloat("_TextureFactor");
	
	}
	
	// Update is called once per frame
	void Update () 
    {

        // Timer counts up to one interval; with framesSec 30 that is about 0.033 seconds, after
        // which UpdateHologram picks new targets and resets Timer.
        if (Timer <= 1.0f / framesSec) Timer += 1.0f * Time.deltaTime;
        else UpdateHologram();
        


        if (Smooth)
        {
            // The factor is deltaTime divided by framesSec times SmoothSpeed; at 60 fps with
            // defaults that is 0.0167 / 30, about 0.00056 per frame.
            transform.localPosition = Vector3.Lerp(transform.localPosition, ActualPos, Time.deltaTime / framesSec * SmoothSpeed);

            GetComponent<MeshRenderer>().material.SetFloat("_TextureFactor",
                Mathf.Lerp(ActualIntensity, StartIntensity + Random.Range(-RandomIntensity, RandomIntensity),
                Time.deltaTime / framesSec * SmoothSpeed));
        }
	}

    void UpdateHologram()
    {
        ActualPos = StartPos + new Vector3(
                Random.Range(-HolPosVar, HolPosVar), Random.Range(-HolPosVar, HolPosVar), Random.Range(-HolPosVar, HolPosVar)
                );

        ActualIntensity = GetComponent<MeshRenderer>().material.GetFloat("_TextureFactor");

        if (!Smooth)
        {
            transform.localPosition = ActualPos;
            GetComponent<MeshRenderer>().material.SetFloat("_TextureFactor", StartIntensity+Random.Range(-RandomIntensity, RandomIntensity));
        }

        Timer = 0f;
    }
}
