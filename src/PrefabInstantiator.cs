/*
 * Instantiates the prefab once, in the callback chosen by instantiateOn, parents the copy under
 * this object, then removes this component; if the prefab resolves to nothing, no copy is made but
 * the component is still removed.
 */
using UnityEngine;

public class PrefabInstantiator : MonoBehaviour 
{


    public PrefabResource prefab;

    public enum InstantiateOn
    {
        Awake,
        Start,
        Update,
        LateUpdate,
    }

    public InstantiateOn instantiateOn = InstantiateOn.Awake;

    private bool instantiated = false;

    public virtual void Awake()
    {
        if (!instantiated && instantiateOn == InstantiateOn.Awake)
        {
            Execute();
        }
    }

    public virtual void Start()
    {
        if (!instantiated && instantiateOn == InstantiateOn.Start)
        {
            Execute();
        }
    }

    public virtual void Update()
    {
        if (!instantiated && instantiateOn == InstantiateOn.Update)
        {
            Execute();
        }
    }

    public virtual void LateUpdate()
    {
        if (!instantiated && instantiateOn == InstantiateOn.LateUpdate)
        {
            Execute();
        }
    }

    private void Execute()
    {
        // The flag is set first so no further callback reruns Execute before the deferred Destroy
        // takes effect.
        instantiated = true;
        if (prefab.Get())
        {
            // The copy is created at the world origin and then parented, which keeps its world
            // position at the origin.
            GameObject instance = (GameObject)GameObject.Instantiate(prefab.Get(), Vector3.zero, Quaternion.identity);
            instance.transform.parent = transform;
        }
        Destroy(this);
    }
}
