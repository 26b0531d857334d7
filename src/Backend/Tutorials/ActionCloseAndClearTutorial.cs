/*
 * A game action of type CloseAndClearTutorial raised for a civilization; the owner constructor
 * marks it immediate, while the parameterless one leaves immediate at its default.
 */
using Backend.Core;

namespace Backend.Tutorials
{
    [GameData]
    public class ActionCloseAndClearTutorial : GameAction
    {
        public ActionCloseAndClearTutorial()
        {
        }

        public ActionCloseAndClearTutorial(int civOwnerID) : base(ActionType.CloseAndClearTutorial, civOwnerID)
        {
            immediate = true;
        }
    }
}
