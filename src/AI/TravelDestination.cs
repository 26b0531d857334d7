using System;
using AI.v2;
using Backend;
using Backend.ThemeEditor;
using Backend.Analysis;
using Backend.Scenario;
using Backend.Fleets;
using Backend.Galaxy;
using Backend.Settlements;
using Backend.Diplomacy;
using Backend.Combat;
using Game;
using Game.Map;
using UnityEngine;
using AI;
using Facade;
using m = Backend.Fleets.Action;
using p = Backend.Fleets.TravelPlan;

namespace AI
{
    //=================================================================================

    public class TravelDestination
    {
        public NavigationNode target;
        public int priority;
        public int distance;

        /// <summary>
        /// Priority defaults to zero, so a destination added without one ranks with the lowest
        /// explicit priority.
        /// </summary>
        public TravelDestination(NavigationNode target, int priority = 0)
        {
            this.target = target;
            this.priority = priority;
            // Distance starts at int.MaxValue, which reads as not yet measured. Any real distance
            // compares smaller, so an unmeasured destination never wins a nearest-first
            // comparison.
            this.distance = int.MaxValue;
        }
    }

    //=================================================================================
}
