/*
 * Wraps a backend ship for display. Hull integrity, leader and passenger race are captured once at
 * construction, while ID, blueprint, status and movement checks read the live ship each time. Name
 * and GetIcon add the passenger race only for blueprints that can transport civilians. The copy
 * constructor copies the captured hull and leader but re-reads the passenger race from the ship.
 */
using UnityEngine;
using Backend.Civilizations;
using Backend.Fleets;
using Backend.Leaders;
using System;

public class ShipInfo
{
  private Backend.Fleets.Ship reference;
  private float hullIntegrity;
  private Backend.Civilizations.RaceType passengerRace;
  private Leader assignedLeader;

  public ShipInfo(Backend.Fleets.Ship ship)
  {
    this.reference = ship;
    this.hullIntegrity = ship.hullIntegrity;
    this.assignedLeader = ship.GetAssignedLeader();
    // Without a passenger, passengerRace stays null, and Name and GetIcon then skip the race
    // suffix.
    if (ship.Passenger == null)
      return;
    this.passengerRace = ship.Passenger.Race;
  }

  public ShipInfo(ShipInfo info)
  {
    this.reference = info.reference;
    this.hullIntegrity = info.HullIntegrity;
    this.assignedLeader = info.assignedLeader;
    // The race comes from the shared ship, not from info, so it reflects the ship's current
    // passenger.
    if (this.reference.Passenger == null)
      return;
    this.passengerRace = this.reference.Passenger.Race;
  }

  public int ID
  {
    get
    {
      return this.reference.ID;
    }
  }

  public float HullIntegrity
  {
    get
    {
      return this.hullIntegrity;
    }
  }

  public Backend.Fleets.ShipBlueprint Blueprint
  {
    get
    {
      return this.reference.blueprint;
    }
  }

  public Backend.Fleets.Ship Reference
  {
    get
    {
      return this.reference;
    }
  }

  public FleetStatus Status
  {
    get
    {
      return this.reference.GetStatus();
    }
  }

  public bool HasMovementsLeft()
  {
    return !this.reference.CheckStatus(FleetStatus.AlreadyMoved);
  }

  public bool CheckStatus(FleetStatus statusToCheck)
  {
    return this.reference.CheckStatus(statusToCheck);
  }

  public bool HasLeader()
  {
    return this.assignedLeader != null;
  }

  public Leader Leader
  {
    get
    {
      return this.assignedLeader;
    }
  }

  public Backend.Civilizations.RaceType Passenger
  {
    get
    {
      return this.passengerRace;
    }
  }

  public string Name
  {
    get
    {
      string name = this.reference.blueprint.GetName();
      // Appends localized text formatted with the race name, only when both conditions hold.
      if (this.reference.blueprint.CanTransportCivilians() && this.passengerRace != null)
        name += string.Format(Localization.Get().GetText("SHIPICON_FREIGHTER_RACE_APPEND"), this.passengerRace.Name);
      return name;
    }
  }

  public string GetIcon()
  {
    string icon = this.reference.blueprint.GetIcon(this.reference.owner.race.filename, "holographic");
    // Returns the plain icon, built from the owner's race file and the holographic style, unless
    // there is a passenger race and the blueprint carries civilians.
    if (!(this.passengerRace != null) || !this.reference.blueprint.CanTransportCivilians())
      return icon;
    string str = this.passengerRace != null ? this.passengerRace.filename.ToLower() : this.reference.owner.race.filename.ToLower();
    // Inserts an underscore and the lower-cased race filename before the first dot. For example,
    // "ship.png" with race file "Foo" becomes "ship_foo.png".
    return icon.Insert(icon.IndexOf("."), "_" + str);
  }
}
