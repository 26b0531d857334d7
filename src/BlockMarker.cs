/*
 * Shows or hides a marker above a navigation node. Set(Enabled) spawns the marker prefab as a
 * child, scaled by the node's NavNodeVisual.ScaleFactor, and has its OrbitTrailCreator draw a ring
 * from the node to the marker. Set(Disabled) destroys both. The marker and ring renderers are
 * tracked separately, so each can be destroyed on its own.
 */
using UnityEngine;

[RequireComponent(typeof(NavNodeVisual))]
public class BlockMarker : MonoBehaviour
{
    public enum State
    {
        Disabled,
        Enabled
    }

    public GameObject blockMarkerPrefab;

    GameObject markerGO = null;
    MeshRenderer markerRenderer = null;
    MeshRenderer ringRenderer = null;

    public float guardAdditionalScale = 1.0f;

    public void CreateMarkerGO()
    {
        // Repeated calls do nothing while a marker exists, so Enabled can be set again without
        // stacking copies.
        if (markerGO == null)
        {

            float fScaleFactor = this.GetComponent<NavNodeVisual>().ScaleFactor;

           
            //Create Marker
            markerGO = GameObject.Instantiate(blockMarkerPrefab);
            markerGO.transform.parent = this.transform;
            // The offset along world z grows with node size: a ScaleFactor of 2 puts the marker
            // 2.44 units toward negative z.
            markerGO.transform.position = this.transform.position + new Vector3(0, 0, -1.22f * fScaleFactor);

            markerGO.transform.localScale = Vector3.one * fScaleFactor * guardAdditionalScale;
            
            markerRenderer = markerGO.GetComponent<MeshRenderer>();



            //Create RING
            OrbitTrailCreator orbit = markerGO.GetComponent<OrbitTrailCreator>();
            orbit.GenerateOrbitTrail(this.transform.position, markerGO.transform.position);

            Vector3 orbitT = markerGO.transform.localRotation.eulerAngles;
            // Turns the ring about the y axis by the marker's own local y rotation, so the two
            // stay aligned.
            orbit.goOrbit.transform.Rotate(Vector3.up, orbitT.y);
        
            ringRenderer = orbit.goOrbit.GetComponent<MeshRenderer>();

            DistanceBlendingMesh blend  = orbit.goOrbit.GetComponent<DistanceBlendingMesh>();
            blend.autodisableMesh = false;
            blend.innerBlend = 0.25f;

        }
    }

    public void DestroyMarkerGO()
    {
        if (markerGO != null)
        {
            Destroy(markerGO);
            markerGO = null;
            markerRenderer = null;
        }

        if (ringRenderer != null)
        {
            
            if (ringRenderer.gameObject != null)
            {
                Destroy(ringRenderer.gameObject);
                ringRenderer = null;
            }
        }
    }


    public void Set(State state)
    {
        switch (state)
        {
            case State.Disabled:
                DestroyMarkerGO();
                break;
            case State.Enabled:
                CreateMarkerGO();
                break;
        }
    }
}
