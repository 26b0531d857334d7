using UnityEngine;

/// <summary>
/// City light masks of a planet model; level3 is the mask of a fully developed colony.
/// </summary>
public class PlanetLights : MonoBehaviour
{
    public Texture level3;
}
