/*
 * Serializable handle to an asset by id: setting ID stores it and looks the object up through
 * AssetManager with GetResourceType, and GetResource returns the cached reference, looking it up
 * again first when dirty is set.
 */
using System;
using UnityEngine;


[Serializable]
[GameData]
public class Resource
{
    [SerializeField]
    public bool dirty = false;
    [SerializeField]
    public string id = string.Empty;
    [SerializeField]
    public UnityEngine.Object reference = null;

    public Resource()
    {
    }

    public Resource(string path)
    {
        // Going through ID here means a subclass's GetResourceType override is already used during
        // construction.
        ID = path;
    }

    public virtual string ID
    {
        get
        {
            return id;
        }
        set
        {
            id = value;
            reference = AssetManager.Get().Resource(GetResourceType(), ID, true) as UnityEngine.Object;
            dirty = false;
        }
    }

    /// <summary>
    /// Reports only whether an id is set, not whether the lookup found anything.
    /// </summary>
    public bool HasReference()
    {
        return id != null && id.Length > 0;
    }

    public virtual UnityEngine.Object GetResource()
    {
        if (dirty)
        {
            reference = AssetManager.Get().Resource(GetResourceType(), ID, true) as UnityEngine.Object; ;
            dirty = false;
        }
        return reference;
    }

    public virtual Type GetResourceType()
    {
        return typeof(UnityEngine.Object);
    }
}
