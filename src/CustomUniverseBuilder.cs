/*
 * A Unity component that calls RelocateStars whenever F5 is pressed in a frame. RelocateStars only
 * writes an error message to the log.
 */
using Backend.MatchSetup;
using UnityEngine;

public class CustomUniverseBuilder : MonoBehaviour
{
    public ConfigGame setup;

    public float galaxyScale = 1.0f;

    public CustomUniverseBuilder()
    {
    }

    public void Start()
    {
    }


    public void Update()
    {
        if (Input.GetKeyDown(KeyCode.F5))
        {
            RelocateStars();
        }
    }

    public void RelocateStars()
    {
        Debug.LogError("DEPRECATED");
    }
}
