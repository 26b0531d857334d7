/*
 * Animates a face on a tiled material: Counter grows by Speed per second, and each time it passes
 * 1 the column index steps forward and wraps, while the row is 0 below speechValue and 1 once
 * Volume reaches it.
 */
using UnityEngine;


public class MeklarScreen : MonoBehaviour {

    int ActualFaceTexture;
    public int TilesX = 1;
    public int TilesY = 1;
    public float Speed = 1.0f;
    public Texture2D[] FaceTextures;
    public Texture2D[] FaceTexturesSpeaking;
    float Counter;

    public float Volume;
    public float speechValue = 0.1f;

	// Use this for initialization
	void Start () 
    {
        // Tile counts are read from the material, replacing the inspector values.
        TilesX = GetComponent<SkinnedMeshRenderer>().material.GetInt("_UVChunksX");
        TilesY = GetComponent<SkinnedMeshRenderer>().material.GetInt("_UVChunksY");
	}
	
	// Update is called once per frame
	void Update () 
    {
         if (Counter <= 1.0f) Counter += 1.0f * Time.deltaTime * Speed;
         else
         {
             Counter = 0.0f;

             // With TilesX 4 the column runs 0, 1, 2, 3, then back to 0.
             if (ActualFaceTexture < TilesX-1) ActualFaceTexture += 1;
             else ActualFaceTexture = 0;

             GetComponent<SkinnedMeshRenderer>().material.SetInt("_AnimatedUVX", ActualFaceTexture);

             if (Volume < speechValue) GetComponent<SkinnedMeshRenderer>().material.SetInt("_AnimatedUVY", 0);
             else GetComponent<SkinnedMeshRenderer>().material.SetInt("_AnimatedUVY", 1);
         }
	}


    public  void SetAudioClipSampleAverage(float currentAverage)
    {
        Volume = currentAverage;
    }

}
