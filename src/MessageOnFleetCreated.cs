/*
 * Announces a new fleet together with the reason it appeared, taking a snapshot of its orbited
 * node and visibility at creation; the orbited node's ID becomes a target when present.
 */
using Backend.Fleets;
using Backend.Galaxy;
using Backend.Core;

public class MessageOnFleetCreated : MessageOnFleetChanged
{
    public enum Reason
    {
        ByReload,
        ByPlanetProduction,
        ByFleetSplitting,
        ByTacticalRetreat,
        ByTacticalDebug,
    }

    /// <summary>
    /// The constructor overwrites this default with its argument.
    /// </summary>
    public Reason reason = Reason.ByReload;
    public NavigationNode orbiting;
    public BitField visibility;
    public MessageOnFleetCreated(Fleet fleet, Reason reason) : base( fleet) 
    {
        this.reason = reason;

        this.orbiting = fleet.orbiting;
        this.visibility = fleet.visible;

        if ( fleet.orbiting != null)
            this.targets.Add( fleet.orbiting.ID );
    }

    public override string ToString()
    {
        // Appends the reason name to the base text.
        return base.ToString() + " " + this.reason.ToString();
    }

    public override bool IsClientRelevant()
    { return true; }
}
