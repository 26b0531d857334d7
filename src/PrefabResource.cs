/*
 * Resource subclass for prefabs: it reports GameObject as its resource type, and Get casts the
 * loaded resource to GameObject.
 */
using UnityEngine;

[System.Serializable]
[GameData]
public class PrefabResource : Resource
{
  public PrefabResource()
  {
  }

  public PrefabResource(string path) : base(path)
  {
  }

  public GameObject Get()
  {
    return (GameObject) GetResource();
  }

  public override System.Type GetResourceType()
  {
    return typeof(GameObject);
  }
}
