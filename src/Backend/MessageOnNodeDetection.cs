/*
 * Reports that a civilization detected a navigation node. At construction it captures the
 * detector's known data for that node and, when a scanner is given, adds the scanner's ID to the
 * message targets. Only the local civilization's client treats the message as relevant.
 */
namespace Backend
{
    using Backend.Civilizations;
    using Backend.Core;
    using Backend.Galaxy;
    using System;

    public class MessageOnNodeDetection : MessageOnNodeChanged
    {
        public Civilization detector;
        public KnownNodeData lastKnownInfo;

        public MessageOnNodeDetection(Civilization detector, NavigationNode node, IPositionScanner scanner = null) : base(node)
        {
            if (detector == null)
            {
                throw new InvalidOperationException("Invalid parameter. detector can't be null on MessageOnNodeDetection.");
            }
            if (node == null)
            {
                throw new InvalidOperationException("Invalid parameter. node can't be null on MessageOnNodeDetection.");
            }
            // Null when the detector has no entry for the node, which leaves lastKnownInfo null.
            // Otherwise the field holds what DeepCopy returns.
            KnownNodeData data = detector.GetKnownNode(node);
            this.detector = detector;
            if (data != null)
            {
                this.lastKnownInfo = data.DeepCopy();
            }
            if (scanner != null)
            {
                base.targets.Add(scanner.GetID());
            }
        }

        public override bool IsClientRelevant()
        {
            return this.detector.ID == Client.GetLocalCivilizationID();
        }

        public override string ToString()
        {
            return (base.ToString() + " by " + this.detector.ToString());
        }
    }
}
