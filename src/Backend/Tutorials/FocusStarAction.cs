/*
 * Tutorial action that, when executed, dispatches a go-to message through the universe targeting
 * the navigation node whose ID was stored at construction.
 */
using System;

namespace Backend.Tutorials
{
    public class FocusStarAction : TriggerableActionBase
    {
        public int starID;
        public Backend.Core.Universe localUniverse;

        public FocusStarAction()
        {
        }

        public FocusStarAction(Backend.Core.Universe universe, Object starID)
        {
            // Parses the ID from the argument's string form, so non-numeric text throws a
            // FormatException.
            this.starID = int.Parse(starID.ToString());
            this.localUniverse = universe;
        }

        public override void Execute()
        {
            this.localUniverse.DispatchMessage(new MessageGoToObject(MessageGoToObject.ObjectType.NavigationNode, this.starID));
        }
    }
}
