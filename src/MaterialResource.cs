/*
 * Typed Resource for materials: GetResourceType gives Material for the lookup, and Get returns the
 * cached object cast to Material.
 */
using System;
using UnityEngine;

[Serializable]
[GameData]
public class MaterialResource : Resource
{
    public MaterialResource()
    {
    }

    public MaterialResource(string path)
        : base(path)
    {
    }

    public Material Get()
    {
        return (Material)GetResource();
    }

    public override Type GetResourceType()
    {
        return typeof(Material);
    }
}
