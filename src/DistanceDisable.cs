/*
 * Switches a list of GameObjects on or off in LateUpdate from the game camera's distance and,
 * optionally, whether this position passes the screenBounds visibility test. The list is filled by
 * AddGameObject and, on the first LateUpdate, with this transform's direct children. With
 * disableOnFar true, the objects stay active when near and on screen, and false inverts that.
 * Within ignoreIfCloserThan the objects always take the near state.
 */
using UnityEngine;
using System.Collections.Generic;

public class DistanceDisable : MonoBehaviour
{
    public const float mooNativeGalaxyDistance = 800f; // Z = 800
    public bool mooUseNativeDistance = false;

    public bool useRealDistance = false;
    public float ignoreIfCloserThan = 0f;
    public float camDist = 0f;
    public bool disableOnFar = true;
    public float disableDistance = 100f;
    public bool includeChilds = true;

    public bool boundsDisable = true; // whether to disable the meshes outside of the camera bounds
    public Rect screenBounds = new Rect(-0.25f, -0.25f, 1.25f, 1.25f);
    bool curState = true;
    List<GameObject> gos = new List<GameObject>();
    bool grabObjects = true;

    public virtual void Start()
    {
        if (mooUseNativeDistance)
        {
            StageGalaxyView stage = GameStage.Ref.GetStage<StageGalaxyView>();
            // Scales the threshold by the view's zoom range; with maxZoom 1600, a distance of 100
            // becomes 200.
            disableDistance *= stage.galaxyCameraController.maxZoom / mooNativeGalaxyDistance;
        }
    }

    public void AddGameObject(GameObject go)
    {
        gos.Add(go);
    }

    public virtual void LateUpdate()
    {
        if (grabObjects)
        {
            // Direct children are collected only once; children added later are not picked up.
            foreach (Transform t in transform)
                gos.Add(t.gameObject);
            grabObjects = false;
        }

        if (useRealDistance)
        {
            camDist = Vector3.Distance(GameStage.Ref.gameCamera.transform.position, transform.position);
        }
        else
        {
            camDist = Utils.GetGameCamera().transform.position.y - transform.position.y;
        }

        // get whether we are in bounds
        bool state = disableOnFar;
        // If we are beyond the ignore distance, check if i'm in range and on screen
        if (camDist > ignoreIfCloserThan && (camDist > disableDistance || (boundsDisable && !Utils.IsVisibleOnCamera(transform.position, screenBounds))))
            state = !disableOnFar;


        // curState starts true, so nothing is touched until the computed state first comes out
        // false.
        if (curState != state) SetState(state);
    }


    public void SetState(bool state)
    {
        // Walks backward so that removing a destroyed entry does not skip the next one.
        for (int i = gos.Count; --i >= 0; )
        {
            var go = gos[i];
            if (go == null)
            {
                gos.RemoveAt(i);
                continue;
            }
            go.SetActive(state);
        }
        curState = state;
    }
}
