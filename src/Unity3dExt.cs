/*
 * Extension helpers for Unity transforms, raycast hits, rects and lists. The transform helpers
 * reset a local pose or set a layer down a whole hierarchy. The InstantiateChild overloads all
 * funnel into the GameObject version, which spawns at the parent's world pose unless given one and
 * then parents the copy. Both shuffles run the same in-place Fisher–Yates swap and differ only in
 * their random source.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using Backend;

public static class Unity3dExt
{
    public static void ResetPRS(this Transform self)
    {
        self.SetPRS();
    }

    /// <summary>
    /// Each omitted argument falls back to identity, so ResetPRS yields zero position, identity
    /// rotation and unit scale.
    /// </summary>
    public static void SetPRS(this Transform self, Vector3? pos = null, Quaternion? rot = null, Vector3? scale = null)
    {
        if (!pos.HasValue) pos = Vector3.zero;
        if (!rot.HasValue) rot = Quaternion.identity;
        if (!scale.HasValue) scale = Vector3.one;
        self.localPosition = pos.Value;
        self.localRotation = rot.Value;
        self.localScale = scale.Value;
    }

    public static void ChangeLayersRecursively(this Transform self, string layerName)
    {
        self.gameObject.layer = LayerMask.NameToLayer(layerName);
        foreach (Transform child in self)
        {
            child.ChangeLayersRecursively(layerName);
        }
    }

    /// <summary>
    /// A hit counts only when its point is not the world origin, so a default RaycastHit reads as
    /// no hit.
    /// </summary>
    public static bool IsHit(this RaycastHit self)
    {
        return self.point != Vector3.zero;
    }

    public static T InstantiateChild<T>(this MonoBehaviour self, T prefab, Vector3? position = null, Quaternion? rotation = null) where T : MonoBehaviour
    {
        return self.InstantiateChild(prefab.gameObject, position, rotation).GetComponent<T>();
    }

    public static T InstantiateChild<T>(this MonoBehaviour self, GameObject prefab, Vector3? position = null, Quaternion? rotation = null) where T : MonoBehaviour
    {
        return self.InstantiateChild(prefab, position, rotation).GetComponent<T>();
    }

    public static GameObject InstantiateChild(this MonoBehaviour self, GameObject prefab, Vector3? position = null, Quaternion? rotation = null)
    {
        // The pose is applied in world space before parenting, and the copy keeps that world pose
        // once parented.
        if (!position.HasValue) position = self.transform.position;
        if (!rotation.HasValue) rotation = self.transform.rotation;
        GameObject go = (GameObject)GameObject.Instantiate(prefab, position.Value, rotation.Value);
        go.transform.parent = self.transform;
        return go;
    }

    public static bool Contains(this Rect self, Rect rect)
    {
        // True when both the min and max corners lie inside; allowInverse also accepts rects with
        // negative width or height.
        return self.Contains(new Vector2(rect.xMin, rect.yMin), true) && self.Contains(new Vector2(rect.xMax, rect.yMax), true);
    }

    /// <summary>
    /// Example for [a, b, c]: n becomes 2 and a random k in 0..2 swaps into slot 2, then n becomes
    /// 1 and k in 0..1 swaps into slot 1. Lists of 0 or 1 items are left unchanged, and a given
    /// seed repeats the same order for the same count.
    /// </summary>
    public static void Shuffle<T>(this IList<T> list, int? seed = null) {
        System.Random rng = !seed.HasValue ? new System.Random() : new System.Random(seed.Value);
        int n = list.Count;
        while (n > 1) {
            n--;
            int k = rng.Next(n + 1);
            T value = list[k];
            list[k] = list[n];
            list[n] = value;
        }
    }

    /// <summary>
    /// Same swap, but the draws come from the passed GameRandom, which advances its state.
    /// </summary>
    public static void ShuffleWithGameRandom<T>(this IList<T> list, GameRandom gameRandom) {
        int n = list.Count;
        while (n > 1) {
            n--;
            int k = gameRandom.Next(n + 1);
            T value = list[k];
            list[k] = list[n];
            list[n] = value;
        }
    }
}
