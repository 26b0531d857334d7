/*
 * Message with an empty name that carries a fleet and the ID of the body it orbits, read in the
 * constructor. The fleet must be orbiting something when the message is built.
 */
using UnityEngine;
using Backend.Fleets;

public class MessageOnFleetActionDestroyPlanet : Message
{
    public Fleet fleet;
    public int planetID = -1;

    public MessageOnFleetActionDestroyPlanet(Fleet fleet) : base(string.Empty)
    {
        this.fleet = fleet;
        this.planetID = fleet.orbiting.ID;
    }

    public Fleet GetFleet
    {
        get
        {
            return fleet;
        }
    }
}
