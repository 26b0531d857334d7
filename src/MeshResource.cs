/*
 * Typed Resource for meshes: GetResourceType gives Mesh for the lookup, and Get returns the cached
 * object cast to Mesh.
 */
using System;
using UnityEngine;

[Serializable]
public class MeshResource : Resource
{
    public MeshResource()
    {
    }

    public MeshResource(string path)
        : base(path)
    {
    }

    public Mesh Get()
    {
        return (Mesh)GetResource();
    }

    public override Type GetResourceType()
    {
        return typeof(Mesh);
    }
}
