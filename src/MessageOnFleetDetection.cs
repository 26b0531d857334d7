/*
 * Reports that a civilization detected a fleet, recording the fleet's visible field, the detecting
 * civilization's ID and whether the fleet was moving. The fleet ID becomes a target, as does the
 * interactor's ID when one is given. Every client treats the message as relevant.
 */
using Backend.Fleets;
using Backend.Core;
using Backend.Galaxy;
using Backend.Civilizations;

public class MessageOnFleetDetection : MessageOnFleetChanged {
    public BitField detectStatus;
    public int civID;
    public bool isFleetMoving;


    public MessageOnFleetDetection(Backend.Fleets.Fleet focusedFleet, int detectedByCivID, IPositionScanner interactor = null, bool isFleetMoving = false) : base(focusedFleet) {

        detectStatus = focusedFleet.visible;
        civID = detectedByCivID;
        this.isFleetMoving = isFleetMoving;
        targets.Add(FocusedFleetID);

        if (interactor != null) {
            targets.Add((interactor as ObjectBase).ID);
        }
    }

    public override bool IsClientRelevant() {
        return true;
    }

    public override string ToString() {
        return base.ToString() + " Detection by " + FocusedFleet.universe.GetObject<Civilization>(civID);
    }
}
