/*
 * Spreads emperor objects evenly along a path of guide nodes. Adding or removing an emperor
 * changes its parent and scale, then RedistributeEmperors places each emperor at an even fraction
 * of the node path through GetPosition. It also turns each emperor horizontally toward the world's
 * vertical axis and lowers it by a fixed offset. OnVotingStarted rescales every emperor and sets
 * one height for all, and Clear destroys them.
 */
#region

using UnityEngine;

using System.Collections.Generic;

#endregion

public class EmperorDistributor : MonoBehaviour {
    #region Variables & Properties
    private List<GameObject> emperors = new List<GameObject>();

    private float tribuneLength;

    public GameObject[] tribuneGuide;
    
    public float votingVerticalOffset;

    public float emperorScale = 1.0f;

    public float emperorVerticalOffset = -5.5f;

    public float votingScale = 1.0f;
    
    #endregion

    #region Methods
    public void AddEmperors(GameObject[] newEmperors) {
        foreach (GameObject e in newEmperors) {
            e.transform.parent = transform;
            e.transform.localScale = new Vector3(emperorScale, emperorScale, emperorScale);
        }
        emperors.AddRange(newEmperors);
        RedistributeEmperors();
    }

    public void AddEmperor(GameObject newEmperor) {
        newEmperor.transform.parent = transform;
        newEmperor.transform.localScale = Vector3.one * emperorScale;
        emperors.Add(newEmperor);
        RedistributeEmperors();
    }

    public void RemoveEmperor(GameObject removalEmperor) {
        // Moved to this object's parent rather than detached, so the emperor leaves the layout but
        // stays in the hierarchy.
        removalEmperor.transform.parent = transform.parent;
        emperors.Remove(removalEmperor);
        RedistributeEmperors();
    }

    public void RedistributeEmperors() {
        for (int i = 0; i < emperors.Count; i++) {
            if (emperors[i].transform.parent != transform) {
                emperors[i].transform.parent = transform;
                emperors[i].transform.localScale = Vector3.one * emperorScale;
            }
            // Redistribute
            if (emperors.Count == 1) {
                // A single emperor sits in the middle. With 5 nodes it gets 2.0, which is the
                // third node.
                emperors[i].transform.position = GetPosition((tribuneGuide.Length - 1) / 2.0f);
            } else {
                // Spreads emperors from the first node to the last. With 5 nodes and 3 emperors, i
                // = 0, 1, 2 gives 0, 2 and 4.
                emperors[i].transform.position = GetPosition(i * (tribuneGuide.Length - 1.0f) / (emperors.Count - 1.0f));
            }

            //Rotate to face forward (AKA: the center of world space)

            emperors[i].transform.LookAt(new Vector3(0, emperors[i].transform.position.y, 0));
            if (emperors[i].GetComponentInChildren<HologramCharPosOffset>() != null) {
                emperors[i].GetComponentInChildren<HologramCharPosOffset>().UpdateMeshPosition();
            }

            // Position is reset from the guide above on every call, so the offset is applied once
            // and does not build up.
            emperors[i].transform.position += new Vector3(0f, emperorVerticalOffset, 0f);
        }
    }

    public Vector3 GetPosition(float length) {
        // The length is a fractional node index from 0 to nodes - 1, so 1.25 lies a quarter of the
        // way from node 1 to node 2. Out-of-range values return the origin.
        if (length < 0f || length > tribuneGuide.Length - 1) {
            Debug.LogError("Requested position is out of bounds");
            return Vector3.zero;
        }
        Vector3 prevNodePosition = tribuneGuide[(int)Mathf.Floor(length)].transform.position;
        // At a whole number Floor and Ceil pick the same node, so the result is that node exactly.
        Vector3 nextNodePosition = tribuneGuide[(int)Mathf.Ceil(length)].transform.position;

        return Vector3.Lerp(prevNodePosition, nextNodePosition, length - Mathf.Floor(length));
    }
    #endregion

    void Start() {
        tribuneLength = 0;

        // Two nodes are the minimum for a path, and with fewer the length stays 0.
        if (tribuneGuide.Length < 2) {
            Debug.LogError("Insufficient nodes to interpolate positions");
            return;
        }

        for (int i = 1; i < tribuneGuide.Length; i++) {
            tribuneLength += (tribuneGuide[i].transform.position - tribuneGuide[i - 1].transform.position).magnitude;
        }
    }

    public void OnVotingStarted() {
        for (int i = emperors.Count - 1; i >= 0; i--) {
            emperors[i].transform.localScale = new Vector3(votingScale, votingScale, votingScale);
            // Sets votingVerticalOffset as an absolute world Y, replacing the height set during
            // placement.
            emperors[i].transform.position = new Vector3(emperors[i].transform.position.x, votingVerticalOffset,
                emperors[i].transform.position.z);
        }
    }

    internal void Clear() {
        for (int i = emperors.Count - 1 ; i >= 0; i--) {
            // Unity destroys the objects at the end of the frame, while the list is emptied at
            // once.
            Destroy(emperors[i]);
        }
        emperors.Clear();
    }
}
