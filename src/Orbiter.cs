using UnityEngine;

/// <summary>
/// Circles its target around the world up axis at speed degrees per second. A target may orbit
/// something else in turn.
/// </summary>
public class Orbiter : MonoBehaviour
{
    public Transform target;
    public float speed;

    void Update()
    {
        if (target != null)
            transform.RotateAround(target.position, Vector3.up, speed * Time.deltaTime);
    }

    /// <summary>
    /// The end of the chain of targets, such as the star that a moon's planet circles.
    /// </summary>
    public Transform GetFinalTarget()
    {
        Transform final = target;
        Orbiter next = final != null ? final.GetComponent<Orbiter>() : null;
        while (next != null && next.target != null && next != this)
        {
            final = next.target;
            next = final.GetComponent<Orbiter>();
        }
        return final;
    }
}
