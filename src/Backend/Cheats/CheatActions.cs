using Backend.Cheats;
using Backend.Core;

// Cheat action(s)
namespace Backend.Cheats
{
    /// <summary>
    /// Base type for debug actions, so they travel through the same GameAction path as normal
    /// actions, including the readiness check and immediate or broadcast handling in SendToHost.
    /// </summary>
    [GameData]
    public class CheatAction : GameAction
    {
    }

    [GameData]
    public class CheatActionDemolish : CheatAction
    {
    }

    [GameData]
    public class CheatCredits : CheatAction
    {
    }

    [GameData]
    public class CheatIndependentTrust : CheatAction
    {
    }

    [GameData]
    public class CheatResearch : CheatAction
    {
    }

    [GameData]
    public class CheatTriggerCouncil : CheatAction
    {
    }

    [GameData]
    public class CheatTriggerRevolt : CheatAction
    {
    }

    [GameData]
    public class CheatVisitAll : CheatAction
    {
    }

    [GameData]
    public class CheatProduction : CheatAction
    {
    }

    [GameData]
    public class CheatLife : CheatAction
    {
    }

    [GameData]
    public class ControlPlayer : CheatAction
    {
    }

    [GameData]
    public class ForceRandomEvent : CheatAction
    {
    }

    [GameData]
    public class IncreasePopulation : CheatAction
    {
    }

    [GameData]
    public class SpawnProject : CheatAction
    {
    }

    [GameData]
    public class SpawnShip : CheatAction
    {
    }

    [GameData]
    public class SpawnStructure : CheatAction
    {
    }
}

namespace Backend.Civilizations
{
    [GameData]
    public class ActionCouncilStartElection : GameAction
    {
        /// <summary>
        /// The parameterless constructor is kept for serialization; gameplay code should use the
        /// councilID overload.
        /// </summary>
        public ActionCouncilStartElection()
        {
        }

        /// <summary>
        /// Binds the action type to CouncilStartElection and passes the council ID to the base
        /// action.
        /// </summary>
        public ActionCouncilStartElection(int councilID)
            : base(ActionType.CouncilStartElection, councilID)
        {
        }
    }
}
