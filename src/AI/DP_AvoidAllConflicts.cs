/*
 * Declares a Plan subclass tagged as game data; it adds no fields or methods, so all its behaviour
 * is inherited.
 */
namespace AI
{
    using Backend;
    using Backend.AI;
    using Backend.Civilizations;
    using Backend.Diplomacy;
    using Backend.Fleets;
    using Backend.Settlements;
    using UnityEngine;

    [GameDataAttribute]
    public class DP_AvoidAllConflicts : Plan
    {
    }
}
