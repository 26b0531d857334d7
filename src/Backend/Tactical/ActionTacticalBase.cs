/*
 * Abstract base for tactical game actions. Its typed constructor passes the action type and 0 to
 * GameAction.
 */
using Backend.Core;
using Backend.Civilizations;

namespace Backend.Tactical
{
    [GameData]
    public abstract class ActionTacticalBase : GameAction
    {
        public ActionTacticalBase()
        {
        }

        public ActionTacticalBase(ActionType actionType) : base(actionType, 0)
        {
        }
    }
}
