/*
 * Editor gizmo that draws the combined bounds of every renderer under this object, with a green
 * sphere and a red cube at the bounds centre.
 */
using UnityEngine;

public class FindCenter : MonoBehaviour {

	// Use this for initialization
	void Start () {
	
	}
	
	// Update is called once per frame
	void Update () {
	
	}

    void OnDrawGizmos()
    {

        Renderer[] rends = GetComponentsInChildren<Renderer>();

        if (rends.Length == 0)
            return;

        // Seeding from the first renderer's bounds instead of an empty Bounds keeps the world
        // origin out of the result.
        Bounds bigBounds = rends[0].bounds;

        foreach (Renderer rend in rends) 
        bigBounds.Encapsulate(rend.bounds);

        Vector3 Center = bigBounds.center;

        Gizmos.DrawWireCube(bigBounds.center, bigBounds.size);

        Gizmos.color = Color.green;

        Gizmos.DrawWireSphere(Center, 0.5f);

        Gizmos.color = Color.red;

        Gizmos.DrawWireCube(transform.position + (Center - transform.position), Vector3.one * 0.5f);

    }
}
