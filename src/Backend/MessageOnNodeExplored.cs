/*
 * Node-detection message for an exploration. The explorer is optional, and relevance is limited to
 * the local civilization as in its base.
 */
namespace Backend
{
    using Backend.Civilizations;
    using Backend.Core;
    using Backend.Galaxy;

    public class MessageOnNodeExplored : MessageOnNodeDetection
    {
        public MessageOnNodeExplored(Civilization detector, NavigationNode node, IPositionScanner explorer = null) : base(detector, node, explorer)
        {
        }

        public override bool IsClientRelevant()
        {
            return this.detector.ID == Client.GetLocalCivilizationID();
        }
    }
}
