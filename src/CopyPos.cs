/*
 * Makes this object follow CopyTransform's position, and its rotation when CopyRotation is set.
 * The copy runs in Update or in LateUpdate depending on UseLateUpdate, so only one of the two does
 * the work each frame, and nothing is copied while CopyTransform is unset.
 */
using UnityEngine;

public class CopyPos : MonoBehaviour
{

    public Transform CopyTransform;
    public bool CopyRotation;
    public bool UseLateUpdate;
    // Use this for initialization
    void Start()
    {

    }

    // Update is called once per frame
    void Update()
    {
        if (!UseLateUpdate)
        {
            if (CopyTransform)
            {
                transform.position = CopyTransform.position;
            }
            if (CopyRotation && CopyTransform)
            {
                transform.rotation = CopyTransform.rotation;
            }
        }
    }
    void LateUpdate()
    {
        if (UseLateUpdate)
        {
            if (CopyTransform)
            {
                transform.position = CopyTransform.position;
            }
            if (CopyRotation && CopyTransform)
            {
                transform.rotation = CopyTransform.rotation;
            }
        }
    }
}
