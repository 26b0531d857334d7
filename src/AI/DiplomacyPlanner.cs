/*
 * Keeps one diplomacy task per rival major civilization, creating it on first request and refusing
 * requests about the AI player's own civilization.
 */
using UnityEngine;
using System.Linq;
using Backend;
using Backend.Civilizations;
using Backend.Core;

namespace AI
{
    [GameDataAttribute]
    public class DiplomacyPlanner : Planner
    {
        public DiplomacyPlanner() { }
        public DiplomacyPlanner(AIPlayer player) : base(player, "Diplomacy") { }

        public T_DiplomacyMajorCiv GetDiplomacyMajorCivTask(MajorCivilization civ)
        {
            // SingleOrDefault throws if two tasks share this rival's ID, so at most one such task
            // may exist per civilization.
            T_DiplomacyMajorCiv task = tasks.Where(m => m is T_DiplomacyMajorCiv && (m as T_DiplomacyMajorCiv).rivalCiv.ID == civ.ID).SingleOrDefault() as T_DiplomacyMajorCiv;

            if (task == null)
            {
                if (player.civilization != civ)
                    task = AddTask(new T_DiplomacyMajorCiv(civ)) as T_DiplomacyMajorCiv;
                else
                {
                    // Returns null after logging, so callers must check the result.
                    Client.LogError("GetDiplomacyMajorCivTask being called with civ==player.civilization!!! - ABORTING");
                    return null;
                }
            }

            return task;
        }
    }
}
