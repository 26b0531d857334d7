/*
 * Caches one copy of a material per source material and group, so renderers asking with the same
 * pair share it.
 */
using System.Collections.Generic;
using UnityEngine;

public static class MaterialProvider
{
    public static Dictionary<int, Material> materials = new Dictionary<int, Material>();

    static MaterialProvider()
    {
    }

    public static void AssignGroupMaterial(this Renderer r, object groupID)
    {
        r.sharedMaterial = GetMaterial(r.sharedMaterial, groupID);
    }

    public static Material GetMaterial(Material material, object groupID)
    {
        Material tmpMaterial = null;
        // Equal group strings hash equal, so repeat calls with the same material reuse the copy.
        int key = material.GetHashCode()*397 ^ groupID.GetHashCode();
        if(materials.TryGetValue(key, out tmpMaterial) == false)
        {
            tmpMaterial = new Material(material);
            materials.Add(key, tmpMaterial);
        }
        return tmpMaterial;
    }
}
