/*
 * Queues a refresh of a planet, naming which parts to refresh through combinable flags and,
 * optionally, the visiting fleet. The planet ID and a positive visitor ID become targets. Client
 * relevance depends on the civilization given or, failing that, on the visitor's owner.
 */
using Backend.Civilizations;
using Backend.Core;
using Backend.Fleets;
using Backend.Galaxy;
using System;
using System.Runtime.InteropServices;

public class MessageRefreshPlanet : MessageQueueable
{
    public Civilization relevantCivilization;
    public RefreshType refreshType;
    public int visiterID = -1;
    public int planetID = -1;

    public MessageRefreshPlanet(int planetID, Civilization relevantCivilization, [Optional, DefaultParameterValue(RefreshType.All)] RefreshType refreshType, int visiterID = -1) : base(false)
    {
        this.relevantCivilization = relevantCivilization;
        this.planetID = planetID;
        this.refreshType = refreshType;
        base.targets.Add(planetID);
        // Only positive IDs are stored and targeted, so passing 0 leaves visiterID at -1.
        if (visiterID > 0)
        {
            this.visiterID = visiterID;
            base.targets.Add(this.visiterID);
        }
    }

    public override string ToString()
    {
        Planet planet = null;
        Fleet fleet = null;
        planet = Client.GetUniverse().GetObject(this.planetID) as Planet;
        fleet = Client.GetUniverse().GetObject(this.visiterID) as Fleet;
        return (base.ToString() + " " + (planet != null ? planet.Name : "PlanetID: " + this.planetID) + " Type:" + this.refreshType + " " + (fleet != null ? ("VisiterID: " + fleet.ID) : string.Empty));
    }

    /// <summary>
    /// When a civilization is given, it alone decides. Otherwise, a positive visitor counts only if
    /// it resolves to a fleet owned by the local civilization. With neither, every client is
    /// relevant.
    /// </summary>
    public override bool IsClientRelevant()
    {
        if (this.relevantCivilization != null)
        {
            return (this.relevantCivilization.universe.GetLocalPlayerCivilizationID() == this.relevantCivilization.ID);
        }
        if (this.visiterID > 0)
        {
            Fleet fleet = Client.GetUniverse().GetObject(this.visiterID) as Fleet;
            return ((fleet != null) && (fleet.owner.ID == Client.GetLocalCivilizationID()));
        }
        return true;
    }

    [Flags]
    public enum RefreshType
    {
        ProductionItem = 1,
        ProductionValues = 2,
        ProductionGrid = 4,
        PlanetStructures = 8,
        ColonyFocus = 0x10,
        /// <summary>
        /// All is 7, the union of ProductionItem, ProductionValues and ProductionGrid (1, 2 and 4).
        /// </summary>
        All = 7
    }
}
