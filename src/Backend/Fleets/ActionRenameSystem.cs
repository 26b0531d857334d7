/*
 * Carries a player's new name for a star system, with the star's ID handed to the base GameAction
 * as the target.
 */
using Backend.Civilizations;
using Backend.Core;
using Backend.Galaxy;

namespace Backend.Fleets
{
    [GameData]
    public class ActionRenameSystem : GameAction
    {
        public string newName;

        public ActionRenameSystem()
        {

        }
        
        public ActionRenameSystem(string newName, int starID) : base( ActionType.RenameSystem, starID )
        {
            this.newName = newName;
        }
    }
}
