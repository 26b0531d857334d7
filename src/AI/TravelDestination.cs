/*
 * Holds a navigation target with a priority that defaults to 0 and a distance preset to
 * int.MaxValue, so any real distance compares smaller until one is assigned.
 */
using System;
using Backend;
using Backend.Fleets;
using Backend.Galaxy;
using Backend.Settlements;
using Backend.Diplomacy;
using UnityEngine;
using AI;

namespace AI
{
    //=================================================================================

    public class TravelDestination
    {
        public NavigationNode target;
        public int priority;
        public int distance;

        public TravelDestination(NavigationNode target, int priority = 0)
        {
            this.target = target;
            this.priority = priority;
            this.distance = int.MaxValue;
        }
    }

    //=================================================================================
}
