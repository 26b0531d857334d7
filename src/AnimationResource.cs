/*
 * Typed Resource for animation assets: GetResourceType supplies the type used when the base class
 * looks the asset up, and Get returns the cached object cast to Animation.
 */
using System;
using UnityEngine;

[Serializable]
[GameData]
public class AnimationResource : Resource
{

    public AnimationResource()
    {
    }

    public AnimationResource(string path)
        : base(path)
    {
    }

    public UnityEngine.Animation Get()
    {
        return (UnityEngine.Animation)GetResource();
    }

    public override Type GetResourceType()
    {
        return typeof(Animation);
    }
}
