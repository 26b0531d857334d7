/*
 * Notification messages describing changes to settlements, colonies and star traffic, each built
 * at the moment of the change. Most derive from MessageOnSettlementChanged, whose constructors
 * take the affected node or body plus a cause: a fleet list, a civilization, a random event or
 * nothing. The subclasses add snapshot fields read during construction, such as the new owner, the
 * current blockader or a copy of known planet data. Several subclasses throw when the placement's
 * settlement is not a Colony. The traffic messages carry only integer IDs and a name string.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Backend;
using Backend.Civilizations;
using Backend.Core;
using Backend.Fleets;
using Backend.Galaxy;
using Backend.RandomEvents;
using Backend.Settlements;

namespace Backend
{
public class MessageOnSettlementOwnerChanged : MessageOnSettlementChanged
{
    /// <summary>
    /// Read from SettlementChanged.Owner after the base constructor has run, so it records the
    /// owner as it stands when the message is built.
    /// </summary>
    private Backend.Civilizations.Civilization newOwner;
    private Settlement.LostReason reason;

    /// <summary>
    /// Used when fleets caused the change; the overload below takes one civilization instead.
    /// </summary>
    public MessageOnSettlementOwnerChanged(NavigationNode placement, Settlement.LostReason reason, List<Fleet> invaders)
        : base(placement, invaders)
    {
        newOwner = SettlementChanged.Owner;
        this.reason = reason;
    }

    public MessageOnSettlementOwnerChanged(NavigationNode placement, Settlement.LostReason reason, Backend.Civilizations.Civilization changedBy)
        : base(placement, changedBy)
    {
        newOwner = SettlementChanged.Owner;
        this.reason = reason;
    }


    public Backend.Civilizations.Civilization NewOwner
    {
        get { return newOwner; }
    }

    public Settlement.LostReason LostReason
    {
        get { return reason; }
    }
} 

public class MessageOnColonyBlockaded : MessageOnSettlementChanged
{
    /// <summary>
    /// Copied from the colony's blockader field at construction; null means there was no blockader
    /// then, which IsNowBlockaded reports as false.
    /// </summary>
    public Backend.Civilizations.Civilization currentBlockader;
    public MessageOnColonyBlockaded(NavigationNode placement, Backend.Civilizations.Civilization changedBy)
        : base(placement, changedBy)
    {
        // These checks run only after the base constructor has finished, and a missing settlement
        // and a non-Colony settlement both throw InvalidOperationException.
        if (placement.GetSettlement() == null)
        {
            throw new InvalidOperationException("This planet has no settlement: " + placement.Name);
        }
        else
        {
            if (!(placement.GetSettlement() is Colony))
            {
                throw new InvalidOperationException("This planet has no settlement: " + placement.Name);
            }
            else
            {
                Colony col = placement.GetSettlement() as Colony;
                currentBlockader = col.blockader;
            }
        }
    }

    public bool IsNowBlockaded()
    {
        return (currentBlockader != null);
    }

} // MessageOnColonyBlockaded



/// <summary>
/// Records which structure was removed and why; the four constructors differ only in the cause
/// passed to the base: destroying fleets, a civilization, a random event, or none.
/// </summary>
public class MessageOnStructureDestroyed : MessageOnSettlementChanged
{
    public ColonyStructureType structure;
    public Settlement.LostReason reason;
    
    public MessageOnStructureDestroyed(CelestialBody place, ColonyStructureType structure, Settlement.LostReason reason, List<Fleet> destroyers)
        : base(place, destroyers)
    {
        this.structure = structure;
        this.reason = reason;
    }

    public MessageOnStructureDestroyed(CelestialBody place, ColonyStructureType structure, Settlement.LostReason reason, Backend.Civilizations.Civilization remover)
        : base(place, remover)
    {
        this.structure = structure;
        this.reason = reason;
    }
    
    public MessageOnStructureDestroyed(CelestialBody place, ColonyStructureType structure, Settlement.LostReason reason, RandomEvents.RandomEventBase randomEvent)
        :base(place, randomEvent)
    {
        this.structure = structure;
        this.reason = reason;
    }

    public MessageOnStructureDestroyed(CelestialBody place, ColonyStructureType structure, Settlement.LostReason reason)
        : base(place)
    {
        this.structure = structure;
        this.reason = reason;
    }

} // MessageOnStructureDestroyed:MessageOnSettlementChanged

public class MessageOnColonyProductionQueueChanged : MessageOnSettlementChanged
{
    public MessageOnColonyProductionQueueChanged(NavigationNode placement, Backend.Civilizations.Civilization changedBy)
        : base(placement, changedBy)
    {
        // Only colonies can report production queue changes; any other placement throws once the
        // base constructor has run.
        if (placement.GetSettlement() == null)
        {
            throw new InvalidOperationException("This planet has no settlement: " + placement.Name);
        }
        else
        {
            if (!(placement.GetSettlement() is Colony))
            {
                throw new InvalidOperationException("This planet has no settlement: " + placement.Name);
            }
        }
    }

} // MessageOnColonyProductionQueueChanged

public class MessageOnColonyEventState : MessageOnSettlementChanged
{
    public MessageOnColonyEventState(NavigationNode placement, Backend.RandomEvents.RandomEventBase newEvent)
        : base(placement, newEvent)
    {
        // The is test also fails for a null settlement, so this one check rejects both a missing
        // settlement and a non-Colony one.
        if (!(placement.GetSettlement() is Colony))
        {
            throw new InvalidOperationException("This planet has no settlement: "+placement.Name);
        }
    }
}
} // namespace Backend

public class MessageColonyRevoltStatus : MessageOnSettlementChanged
{

    public MessageColonyRevoltStatus.Reason reason;
    /// <summary>
    /// Holds the result of planetKD.DeepCopy rather than planetKD itself, so later edits to the
    /// caller's instance do not reach this field.
    /// </summary>
    public KnownPlanetData dataSample;
    /// <summary>
    /// The base receives the planet through planetKD.PlanetBase; reason is Unknown when the caller
    /// passes none.
    /// </summary>
    public MessageColonyRevoltStatus(KnownPlanetData planetKD, Backend.Civilizations.Civilization changedBy, Reason reason = Reason.Unknown)
        : base(planetKD.PlanetBase,changedBy)
    {
        this.reason = reason;
        this.dataSample = planetKD.DeepCopy() as KnownPlanetData;
    }

    public enum Reason
    {
        Unknown,
        RevoltStarted,
        RevoltEnded,
        ColonyInvaded,
		ColonyDestroyed
    }
}


/// <summary>
/// Stores only the star's and the civilization's IDs rather than the objects; -1 is the field
/// default until the constructor assigns them.
/// </summary>
public class MessageRemoveTraffic : Message
{
    public int starID = -1;
    public int civID = -1;
    public MessageRemoveTraffic(Star affectedStar, Civilization civ) : base("RemoveTraffic")
    {
        this.starID = affectedStar.ID;
        this.civID = civ.ID;
    }
}

/// <summary>
/// Same pattern as MessageRemoveTraffic but without a civilization, so it holds only the star ID.
/// </summary>
public class MessageRefreshTraffic : Message
{
    public int starID = -1;
    public MessageRefreshTraffic(Star affectedStar) : base("RefreshTraffic")
    {
        this.starID = affectedStar.ID;
    }
}
