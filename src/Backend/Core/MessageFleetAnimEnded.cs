using Backend.Civilizations;

namespace Backend.Core
{
    /// <summary>
    /// The visuals finished animating a fleet change.
    /// </summary>
    public class MessageFleetAnimEnded : Message
    {
        public MessageOnFleetChanged fleetChangedMsg;
        /// <summary>
        /// The fleet ended at a node of a star system, not in interstellar transit.
        /// </summary>
        public bool isStarSystemViewAnim;

        public MessageFleetAnimEnded(MessageOnFleetChanged fleetChangedMsg)
        {
            this.fleetChangedMsg = fleetChangedMsg;
            isStarSystemViewAnim = fleetChangedMsg.FocusedFleet != null && fleetChangedMsg.FocusedFleet.orbiting != null;
        }

        public Civilization GetOwnerCivilization()
        {
            return fleetChangedMsg.FocusedFleet.owner;
        }
    }
}
