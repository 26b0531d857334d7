/*
 * Node-detection message for a discovery. It requires an explorer argument, which the base adds to
 * the targets, and only the local civilization treats it as relevant.
 */
namespace Backend
{
    using Backend.Civilizations;
    using Backend.Core;
    using Backend.Galaxy;

    public class MessageOnNodeDiscovered : MessageOnNodeDetection
    {
        public MessageOnNodeDiscovered(Civilization detector, NavigationNode node, IPositionScanner explorer) : base(detector, node, explorer)
        {
        }

        public override bool IsClientRelevant()
        {
            return this.detector.ID == Client.GetLocalCivilizationID();
        }
    }
}
