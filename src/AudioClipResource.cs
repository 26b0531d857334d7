/*
 * Typed Resource for audio: GetResourceType gives AudioClip for the lookup, and Get returns the
 * cached object cast to AudioClip.
 */
using UnityEngine;
using System;

[Serializable]
[GameData]
public class AudioClipResource : Resource
{

    public AudioClipResource()
    {
    }

    public AudioClipResource(string path)
        : base(path)
    {
    }

    public AudioClip Get()
    {
        return (AudioClip)GetResource();
    }

    public override Type GetResourceType()
    {
        return typeof(AudioClip);
    }
}
