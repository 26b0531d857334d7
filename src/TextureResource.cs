/*
 * Resource that returns a Texture2D by casting the object from GetResource.
 */
using UnityEngine;
using System;

[Serializable]
[GameData]
public class TextureResource : Resource
{
	public TextureResource() { }
	public TextureResource(string path) : base(path) { }

	public Texture2D Get() { return (Texture2D)GetResource(); }
	public override Type GetResourceType() { return typeof(Texture2D); }
}
