/*
 * A tutorial action whose Execute sends a go-to message for a navigation node with the stored ID
 * through the universe.
 */
using Backend.Galaxy;

namespace Backend.Tutorials
{
    public class FocusAnomalyAction : TriggerableActionBase
    {
        public int anomalyID;
        public Core.Universe localUniverse;

        public FocusAnomalyAction() { }

        public FocusAnomalyAction(Core.Universe universe, object anomalyID)
        {
            // The ID can arrive as any object and is parsed from its text, so int.Parse throws for
            // non-integer text.
            this.anomalyID = int.Parse(anomalyID.ToString());
            this.localUniverse = universe;
        }

        public override void Execute()
        {
            localUniverse.DispatchMessage(new MessageGoToObject(MessageGoToObject.ObjectType.NavigationNode, anomalyID));
        }
    }
}
