/*
 * Holds a list of path spots, each a position tagged as deep space or in orbit with an optional
 * navigation node. AddPathNode appends to the list and ClearAll empties it. The list and the
 * lifecycle hooks are protected or virtual, so derived classes can read the list and override the
 * hooks.
 */
using UnityEngine;
using System.Collections.Generic;

public class TravelPathRenderer : MonoBehaviour
{
    public virtual void Awake()
    {
    }

    public virtual void Start()
    {
    }

    public virtual void Update()
    {
    }

    public void SetupPath(List<Backend.Galaxy.NavigationNode> travelPath)
    {
    }

    public void SetupPath(Vector3 source, Vector3 dest)
    {
    }

    public void AddPathNode(Vector3 position, SpotType type, Backend.Galaxy.NavigationNode navNode = null)
    {
        SpotNode spot = new SpotNode();
        spot.pos = position;
        spot.type = type;
        spot.navNode = navNode;
        spots.Add(spot);
    }

    public void ClearAll()
    {
        spots.Clear();
    }

    public enum SpotType { InDeepSpace, InOrbit }

    /// <summary>
    /// SpotNode is a struct, so an element read from the list is a copy, and editing it leaves the
    /// stored entry unchanged.
    /// </summary>
    protected struct SpotNode
    {
        public Vector3 pos;
        public SpotType type;
        public Backend.Galaxy.NavigationNode navNode;
    }



    protected List<SpotNode> spots = new List<SpotNode>();
}
