/*
 * A grid cell that keeps two object lists and two point-defence target lists, two entries in each
 * array. It also keeps allLists, which gathers all four so callers can loop over every list in the
 * cell at once. The lists are marked NonSerialized, and the constructor is what fills them.
 */
using System;
using System.Collections.Generic;

using GameCore.Utils;
namespace Backend.Tactical
{
    [GameData()]
    public class TacticalCell
    {
        [NonSerialized()]
        public List<TacticalObject>[] objects;
        [NonSerialized()]
        public List<TacticalObject>[] pdTargeteable;
        [NonSerialized()]
        public List<TacticalObject>[] allLists;
        public TacticalCell()
        {
            objects = new List<TacticalObject>[2];
            pdTargeteable = new List<TacticalObject>[2];
            // Initialice objects
            for (int i = 0; i < objects.Length; i++)
            {
                objects[i] = new List<TacticalObject>();
            }
            for (int i = 0; i < pdTargeteable.Length; i++)
            {
                pdTargeteable[i] = new List<TacticalObject>();
            }
            // Instance list of all lists in this cell, for iterarion methods
            allLists = new List<TacticalObject>[objects.Length + pdTargeteable.Length];
            for (int i = 0; i < objects.Length; i++)
            {
                allLists[i] = objects[i];
            }
            for (int i = 0; i < pdTargeteable.Length; i++)
            {
                allLists[i + objects.Length] = pdTargeteable[i];
            }


        }
    }

}
