using UnityEngine;

/// <summary>
/// Spins its object by rotationSpeed (degrees per second on each local axis) while nobody holds
/// it; the planet drag control grabs and releases it.
/// </summary>
public class AutoRotate : MonoBehaviour
{
    public Vector3 rotationSpeed;

    private bool isGrabbed = false;

    void Update()
    {
        if (!isGrabbed)
            transform.Rotate(rotationSpeed * Time.deltaTime);
    }

    public void OnPlanetGrabbed()
    {
        isGrabbed = true;
    }

    public void OnPlanetReleased()
    {
        isGrabbed = false;
    }

    public bool IsPlanetGrabbed()
    {
        return isGrabbed;
    }
}
