/*
 * Defines the production actions a colony can issue: buying the current item, cancelling a queued
 * item, and queueing ships, race-specific ships, structures and projects. Each constructor checks
 * the colony and item, then stores only an identifier for the item. Ships are stored by blueprint
 * ID, and structures and projects by definition key. Each GetTelemetryClientEvent resolves those
 * identifiers through the Universe, but only for colonies owned by the local player. It then fills
 * a telemetry event with game ID, race, AI flag, turn and planet name, plus details of the item.
 */
using Backend.Civilizations;
using Backend.Core;
using Backend.Fleets;
using Backend.Galaxy;
using System;
using UnityEngine;

namespace Backend.Settlements {
  [GameData]
  public class BuyProduction : GameAction {
    public BuyProduction() {
    }

    /// <summary>
    /// Refuses to build the action for an empty queue and names the planet in the message. Unlike
    /// CancelProduction, this constructor leaves the immediate flag unset.
    /// </summary>
    public BuyProduction(Colony targetColony) : base(ActionType.BuyProduction, targetColony.ID) {
      if (targetColony.GetProductionQueueItems().Count < 1) {
        throw new InvalidOperationException(StringEnrichment.Format(
          "Attempting to buy production on {0} which has no active production!", targetColony.ColonizedPlanet.Name));
      }  
    }

    public override Telemetry.TelemetryEvent GetTelemetryClientEvent(Universe universe) {
      Colony targetcol = universe.GetObject(targetID) as Colony;
      // Returns null when there is no local player (ID of 0 or below) or when another civilization
      // owns the colony.
      if (universe.GetLocalPlayerID() <= 0 || targetcol.Owner.ID != universe.GetLocalCivID()) {
        return null;
      }
      Telemetry.TelemetryEvent ev = Telemetry.CreateTelemetryEvent("BuyProduction");
      if (ev == null) {
        return null;
      }
      Civilization civ = targetcol.Owner;
      ev.Add("game_id", Client.Get().GetGameID());
      string raceKey = civ.race.key;
      // Custom races report their stereotype key instead of their own key.
      if (civ.race.isCustom) {
        raceKey = civ.race.stereotype;
      }
      ev.Add("player_race_key", raceKey);
      ev.Add("is_custom_race", civ.race.isCustom);
      ev.Add("is_artificial_intelligence", civ.IsAIControlled());
      ev.Add("turn_number", universe.turn);
      ev.Add("planet_name", targetcol.Placement.Name);
      // These stay "none" when the current item is not a structure, project or ship blueprint.
      string buildableitemkey = "none";
      string buildableitemtype = "none";
      string buildableitemname = "none";
      // Structures and projects are tested as alternatives. The ship test is a separate if, so
      // when it matches it writes all three fields last.
      if (targetcol.CurrentProductionItem.Buildable is ColonyStructureType) {
        buildableitemtype = "structure";
        buildableitemkey = ((ColonyStructureType)targetcol.CurrentProductionItem.Buildable).key;
        buildableitemname = ((ColonyStructureType)targetcol.CurrentProductionItem.Buildable).GetName();
      } else if (targetcol.CurrentProductionItem.Buildable is ColonyProject) {
        buildableitemtype = "project";
        buildableitemkey = ((ColonyProject)targetcol.CurrentProductionItem.Buildable).key;
        buildableitemname = ((ColonyProject)targetcol.CurrentProductionItem.Buildable).GetName();
      }
      if (targetcol.CurrentProductionItem.Buildable is ShipBlueprint) {
        buildableitemtype = "ship";
        // Ships report their hull key rather than a blueprint key, so two blueprints on the same
        // hull share one buildable_key.
        buildableitemkey = ((ShipBlueprint)targetcol.CurrentProductionItem.Buildable).hull.key;
        buildableitemname = ((ShipBlueprint)targetcol.CurrentProductionItem.Buildable).GetName();
      }
      ev.Add("buildable_type", buildableitemtype);
      ev.Add("buildable_key", buildableitemkey);
      ev.Add("buildable_name", buildableitemname);
      return ev;
    }
  }

  [GameData]
  public class CancelProduction : GameAction {
    public int queueIndex; // zero-based production queue index to cancel

    public CancelProduction() {
    }

    public CancelProduction(Colony targetColony, int queueIndex) : base(ActionType.CancelProduction, targetColony.ID) {
      // Marked immediate, like the focus and cleanup actions. The Buy and Queue actions do not set
      // this flag.
      immediate = true;
      // The empty-queue check runs first, so an empty queue gets its own message rather than the
      // generic bounds error.
      if (targetColony.GetProductionQueueItems().Count == 0) {
        throw new InvalidOperationException(StringEnrichment.Format(
          "Attempting to cancel production in {0} which has no active production!", targetColony.ColonizedPlanet.Name));
      }
      // The valid range is 0 to Count - 1. With three queued items, indices 0, 1 and 2 pass, and 3
      // throws IndexOutOfRangeException.
      if (queueIndex < 0 || queueIndex >= targetColony.GetProductionQueueItems().Count) {
        throw new IndexOutOfRangeException(StringEnrichment.Format(
          "queueIndex parameter for CancelProduction is out of bounds: {0}", queueIndex.ToString()));
      }
      this.queueIndex = queueIndex; // set queue index to cancel
    }

    public override Telemetry.TelemetryEvent GetTelemetryClientEvent(Universe universe) {
      Colony targetcol = universe.GetObject(targetID) as Colony;
      if (universe.GetLocalPlayerID() <= 0 || targetcol.Owner.ID != universe.GetLocalCivID()) {
        return null;
      }
      Telemetry.TelemetryEvent ev = Telemetry.CreateTelemetryEvent("CancelProduction");
      if (ev == null) {
        return null;
      }
      Civilization civ = targetcol.Owner;
      ev.Add("game_id", Client.Get().GetGameID());
      string raceKey = civ.race.key;
      if (civ.race.isCustom) {
        raceKey = civ.race.stereotype;
      }
      ev.Add("player_race_key", raceKey);
      ev.Add("is_custom_race", civ.race.isCustom);
      ev.Add("is_artificial_intelligence", civ.IsAIControlled());
      ev.Add("turn_number", universe.turn);
      ev.Add("planet_name", targetcol.Placement.Name);
      string buildableitemkey = "none";
      string buildableitemtype = "none";
      string buildableitemname = "none";
      // Reads the item at the stored index in the colony's queue as it stands when the event is
      // built. The item is classified the same way as in BuyProduction.
      if (targetcol.GetProductionQueueItems()[queueIndex].Buildable is ColonyStructureType) {
        buildableitemtype = "structure";
        buildableitemkey = ((ColonyStructureType)targetcol.GetProductionQueueItems()[queueIndex].Buildable).key;
        buildableitemname = ((ColonyStructureType)targetcol.GetProductionQueueItems()[queueIndex].Buildable).GetName();
      } else if (targetcol.GetProductionQueueItems()[queueIndex].Buildable is ColonyProject) {
        buildableitemtype = "project";
        buildableitemkey = ((ColonyProject)targetcol.GetProductionQueueItems()[queueIndex].Buildable).key;
        buildableitemname = ((ColonyProject)targetcol.GetProductionQueueItems()[queueIndex].Buildable).GetName();
      }
      if (targetcol.GetProductionQueueItems()[queueIndex].Buildable is ShipBlueprint) {
        buildableitemtype = "ship";
        buildableitemkey = ((ShipBlueprint)targetcol.GetProductionQueueItems()[queueIndex].Buildable).hull.key;
        buildableitemname = ((ShipBlueprint)targetcol.GetProductionQueueItems()[queueIndex].Buildable).GetName();
      }
      ev.Add("buildable_type", buildableitemtype);
      ev.Add("buildable_key", buildableitemkey);
      ev.Add("buildable_name", buildableitemname);
      // Unlike BuyProduction's event, this one also records the queue position.
      ev.Add("queueIndex", queueIndex);
      return ev;
    }
  }
  
  [GameData]
  public class QueueRaceShip : GameAction {
    public int buildableItemID
      ; // the ship class to build
    public int queueIndex; // zero-based production queue index to jump queue to position 0 
    public string citizenRace; // the race of the citizen who will build the item

    public QueueRaceShip() {
    }

    /// <summary>
    /// Unlike QueueShip, this action also records which race's citizens build the ship, kept as the
    /// race's key string.
    /// </summary>
    public QueueRaceShip(Colony targetColony, ShipBlueprint newItem, RaceType race) : base(ActionType.QueueRaceShip, targetColony.ID) {
      if (newItem == null) {
        throw new NullReferenceException("newItem parameter for QueueStructure cannot be null");
      }
      // IDs of 0 or below are rejected for both the colony and the blueprint.
      if (targetColony.ID <= 0 || newItem.ID <= 0) {
        throw new InvalidOperationException("target ids are not valid");
      }
      buildableItemID = newItem.ID;
      // Only the race key is stored, not the RaceType object.
      citizenRace = race.key;
    }

    public override Telemetry.TelemetryEvent GetTelemetryClientEvent(Universe universe) {
      Colony targetcol = universe.GetObject(targetID) as Colony;
      if (universe.GetLocalPlayerID() <= 0 || targetcol.Owner.ID != universe.GetLocalCivID()) {
        return null;
      }
      Telemetry.TelemetryEvent ev = Telemetry.CreateTelemetryEvent("QueueRaceShip");
      Civilization civ = targetcol.Owner;
      if (ev == null) {
        return null;
      }
      // Resolves the stored blueprint ID back to a ShipBlueprint so the event can report its name
      // and hull key.
      ShipBlueprint targetItem = universe.GetObject(buildableItemID) as ShipBlueprint;
      ev.Add("game_id", Client.Get().GetGameID());
      string raceKey = civ.race.key;
      if (civ.race.isCustom) {
        raceKey = civ.race.stereotype;
      }
      ev.Add("player_race_key", raceKey);
      ev.Add("is_custom_race", civ.race.isCustom);
      ev.Add("is_artificial_intelligence", civ.IsAIControlled());
      ev.Add("turn_number", universe.turn);
      ev.Add("planet_name", targetcol.Placement.Name);
      ev.Add("ship_name", targetItem.GetName());
      ev.Add("ship_hull_key", targetItem.hull.key);
      return ev;
    }
  }

  [GameData]
  public class QueueShip : GameAction {
    public int buildableItemID; // the ship class to build
    public  int queueIndex; // zero-based production queue index to jump queue to position 0 
    public QueueShip() {
    }

    public QueueShip(Colony targetColony, ShipBlueprint newItem) : base(ActionType.QueueShip, targetColony.ID) {
      if (newItem == null) {
        throw new NullReferenceException("newItem parameter for QueueStructure cannot be null");
      }
      if (targetColony.ID <= 0 || newItem.ID <= 0) {
        throw new InvalidOperationException("target ids are not valid");
      }
      // Only the blueprint ID is stored; this action has no race field.
      buildableItemID = newItem.ID;      
    }

    public override Telemetry.TelemetryEvent GetTelemetryClientEvent(Universe universe) {
      Colony targetcol = universe.GetObject(targetID) as Colony;
      if (universe.GetLocalPlayerID() <= 0 || targetcol.Owner.ID != universe.GetLocalCivID()) {
        return null;
      }
      Telemetry.TelemetryEvent ev = Telemetry.CreateTelemetryEvent("QueueShip");
      if (ev == null) {
        return null;
      }
      Civilization civ = targetcol.Owner;
      // Resolves the stored ID back to the blueprint for the name and hull fields.
      ShipBlueprint targetItem = universe.GetObject(buildableItemID) as ShipBlueprint;
      ev.Add("game_id", Client.Get().GetGameID());
      string raceKey = civ.race.key;
      if (civ.race.isCustom) {
        raceKey = civ.race.stereotype;
      }
      ev.Add("player_race_key", raceKey);
      ev.Add("is_custom_race", civ.race.isCustom);
      ev.Add("is_artificial_intelligence", civ.IsAIControlled());
      ev.Add("turn_number", universe.turn);
      ev.Add("planet_name", targetcol.Placement.Name);
      ev.Add("ship_name", targetItem.GetName());
      ev.Add("ship_hull_key", targetItem.hull.key);
      return ev;
    }
  }

  [GameData]
  public class QueueStructure : GameAction {
    public string buildableItemKey; // the structure type to build
    public int queueIndex; // zero-based production queue index to jump queue to position 0 
    public QueueStructure() {
    }

    public QueueStructure(Colony targetColony, ColonyStructureType newItem) : base(ActionType.QueueStructure, targetColony.ID) {
      // The key must resolve to a registered ColonyStructureType through SerializedData, so a
      // structure whose key is not registered is rejected.
      if (targetColony.ID <= 0 || SerializedData<ColonyStructureType>.Get(newItem.key) == null) {
        throw new InvalidOperationException("target ids are not valid");
      }
      if (newItem == null) {
        throw new NullReferenceException("newItem parameter for QueueStructure cannot be null");
      }
      // Structures are identified by definition key rather than by object ID, matching the
      // SerializedData lookup above.
      buildableItemKey = newItem.key;      
    }

    public override Telemetry.TelemetryEvent GetTelemetryClientEvent(Universe universe) {
      Colony targetcol = universe.GetObject(targetID) as Colony;
      if (universe.GetLocalPlayerID() <= 0 || targetcol.Owner.ID != universe.GetLocalCivID()) {
        return null;
      }
      Telemetry.TelemetryEvent ev = Telemetry.CreateTelemetryEvent("QueueStructure");
      if (ev == null) {
        return null;
      }
      Civilization civ = targetcol.Owner;
      ev.Add("game_id", Client.Get().GetGameID());
      string raceKey = civ.race.key;
      if (civ.race.isCustom) {
        raceKey = civ.race.stereotype;
      }
      ev.Add("player_race_key", raceKey);
      ev.Add("is_custom_race", civ.race.isCustom);
      ev.Add("is_artificial_intelligence", civ.IsAIControlled());
      ev.Add("turn_number", universe.turn);
      ev.Add("planet_name", targetcol.Placement.Name);
      // The stored key is reported directly, with no lookup.
      ev.Add("structure_key", buildableItemKey);
      return ev;
    }
  }

  [GameData]
  public class QueueProject : GameAction {
    public string buildableItemKey; // the structure type to build
    public int queueIndex; // zero-based production queue index to jump queue to position 0 
    public QueueProject() {
    }

    public QueueProject(Colony targetColony, ColonyProject newItem) : base(ActionType.QueueProject, targetColony.ID) {
      // Same rule as QueueStructure: the key must resolve to a registered ColonyProject through
      // SerializedData.
      if (targetColony.ID <= 0 || SerializedData<ColonyProject>.Get(newItem.key) == null) {
        throw new InvalidOperationException("target ids are not valid");
      }
      if (newItem == null) {
        throw new NullReferenceException("newItem parameter for QueueStructure cannot be null");
      }
      buildableItemKey = newItem.key;      
    }

    public override Telemetry.TelemetryEvent GetTelemetryClientEvent(Universe universe) {
      Colony targetcol = universe.GetObject(targetID) as Colony;
      if (universe.GetLocalPlayerID() <= 0 || targetcol.Owner.ID != universe.GetLocalCivID()) {
        return null;
      }
      Telemetry.TelemetryEvent ev = Telemetry.CreateTelemetryEvent("QueueProject");
      if (ev == null) {
        return null;
      }
      Civilization civ = targetcol.Owner;
      ev.Add("game_id", Client.Get().GetGameID());
      string raceKey = civ.race.key;
      if (civ.race.isCustom) {
        raceKey = civ.race.stereotype;
      }
      ev.Add("player_race_key", raceKey);
      ev.Add("is_custom_race", civ.race.isCustom);
      ev.Add("is_artificial_intelligence", civ.IsAIControlled());
      ev.Add("turn_number", universe.turn);
      ev.Add("planet_name", targetcol.Placement.Name);
      // Reported under project_key, although the field reuses the structure-style name and
      // comment.
      ev.Add("project_key", buildableItemKey);
      return ev;
    }
  }
}
