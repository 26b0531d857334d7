/*
 * Defines the cheat commands as game actions, each a GameAction subclass marked with GameData,
 * plus one council action in another namespace. Classes with typed constructors bind a fixed
 * ActionType to a target ID: a civilization ID for credits, research and visit-all, a colony's ID
 * for production and life, a council ID for starting an election. Classes without constructors get
 * only the inherited parameterless one, so they start with GameAction's default fields.
 */
using Backend.Cheats;
using Backend.Core;

// Cheat action(s)
namespace Backend.Cheats
{
    [GameData]
    public class CheatAction : GameAction
    {
        public CheatAction()
        {
        }

        /// <summary>
        /// Passes the type and target straight to GameAction; each typed subclass calls this with
        /// its own fixed ActionType.
        /// </summary>
        public CheatAction(ActionType type, int targetID) : base(type, targetID)
        {
        }
    }

    [GameData]
    public class CheatActionDemolish : CheatAction
    {
    }

    [GameData]
    public class CheatCredits : CheatAction
    {
        public CheatCredits()
        {
        }

        /// <summary>
        /// The civilization ID becomes the action's target.
        /// </summary>
        public CheatCredits(int civID) : base(ActionType.CheatCredits, civID)
        {
        }
    }

    [GameData]
    public class CheatIndependentTrust : CheatAction
    {
    }

    [GameData]
    public class CheatResearch : CheatAction
    {
        public CheatResearch()
        {
        }

        public CheatResearch(int civID) : base(ActionType.CheatResearch, civID)
        {
        }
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
        public CheatVisitAll()
        {
        }

        public CheatVisitAll(int civID) : base(ActionType.CheatVisitAll, civID)
        {
        }
    }

    [GameData]
    public class CheatProduction : CheatAction
    {
        public CheatProduction()
        {
        }

        /// <summary>
        /// The colony must not be null, since its ID is read while building the base; only the ID
        /// is kept, not the colony.
        /// </summary>
        public CheatProduction(Backend.Settlements.Colony colony) : base(ActionType.CheatProduction, colony.ID)
        {
        }
    }

    [GameData]
    public class CheatLife : CheatAction
    {
        public CheatLife()
        {
        }

        /// <summary>
        /// Like CheatProduction, this stores only colony.ID as the target, so a null colony throws
        /// here.
        /// </summary>
        public CheatLife(Backend.Settlements.Colony colony) : base(ActionType.CheatLife, colony.ID)
        {
        }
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
        public ActionCouncilStartElection()
        {
        }

        /// <summary>
        /// Targets the council by ID with the CouncilStartElection type.
        /// </summary>
        public ActionCouncilStartElection(int councilID)
            : base(ActionType.CouncilStartElection, councilID)
        {
        }
    }
}
