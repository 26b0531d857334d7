/*
 * Groups an array of GameObjects; Serializable lets Unity serialize it when used as a field.
 */
using UnityEngine;

[System.Serializable]
public class RandomPrefab
{
    public GameObject[] objs;
}
