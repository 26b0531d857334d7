/*
 * Records a civilization's request to build or upgrade a ship blueprint, holding the edited
 * blueprint data and which of the two modes applies. The telemetry method builds a client event
 * only when a local player exists and the action targets the local civilization, and it picks the
 * event name from the mode. Two CreateModuleMap overloads flatten the existing blueprint and the
 * edited data into key-to-count maps, so the event can report the modules before and after the
 * edit side by side.
 */
using System;
using System.Collections.Generic;
using Backend.Core;
using Backend.Fleets;

namespace Backend.Civilizations
{
	[GameData]
	public class ActionBlueprintEditor : GameAction
	{
		public enum EditorAction
		{
			Build,
			Upgrade
		}

		public ShipBlueprintData blueprintData;
		/// <summary>
		/// Selects the telemetry event name and decides whether an existing blueprint is looked up
		/// for the "original" fields.
		/// </summary>
		public ActionBlueprintEditor.EditorAction editorAction;

		public ActionBlueprintEditor()
		{
		}

		/// <summary>
		/// The civilization's ID becomes the action's targetID through the base constructor, and
		/// the telemetry method later compares it with the local civilization.
		/// </summary>
		public ActionBlueprintEditor(Civilization civ, ShipBlueprintData blueprintData, ActionBlueprintEditor.EditorAction editorAction)
			: base(ActionType.BlueprintEditor, civ.ID)
		{
			bool civIsNull = civ == null;
			if (civIsNull)
			{
				throw new NullReferenceException("The civilization argument cannot be null");
			}
			this.blueprintData = blueprintData;
			this.editorAction = editorAction;
		}

		public override Telemetry.TelemetryEvent GetTelemetryClientEvent(Universe universe)
		{
			// A non-positive local player ID, or an action aimed at another civilization, yields
			// no event (null) rather than an exception.
			bool skipReport = universe.GetLocalPlayerID() <= 0 || targetID != universe.GetLocalCivID();
			Telemetry.TelemetryEvent result;
			if (skipReport)
			{
				result = null;
			}
			else
			{
				string eventname = "CreateShipBlueprint";
				Telemetry.TelemetryEvent telemetryEvent;

				if (editorAction == ActionBlueprintEditor.EditorAction.Upgrade)
				{
					eventname = "EditShipBlueprint";
				}
				telemetryEvent = Telemetry.CreateTelemetryEvent(eventname);
				// A null event from CreateTelemetryEvent is passed on as null, before any
				// civilization or blueprint lookup happens.
				bool eventMissing = telemetryEvent == null;
				if (eventMissing)
				{
					result = null;
				}
				else
				{
					Civilization civilizationByID = universe.GetCivilizationByID(targetID);
					telemetryEvent.Add("game_id", Client.Get().GetGameID());
					// Custom races report their stereotype in player_race_key instead of their own
					// key, while is_custom_race tells the two apart.
					string value = civilizationByID.race.key;
					if (civilizationByID.race.isCustom)
					{
						value = civilizationByID.race.stereotype;
					}
					telemetryEvent.Add("player_race_key", value);
					telemetryEvent.Add("is_custom_race", civilizationByID.race.isCustom);
					telemetryEvent.Add("is_artificial_intelligence", civilizationByID.IsAIControlled());
					telemetryEvent.Add("turn_number", universe.turn);
					telemetryEvent.Add("blueprint_name", blueprintData.name);
					telemetryEvent.Add("hull_key", blueprintData.hullKey);
					telemetryEvent.Add("model", blueprintData.model);
					telemetryEvent.Add("model_idx", blueprintData.modelIdx);
					telemetryEvent.Add("decal_idx", blueprintData.decalIdx);
					telemetryEvent.Add("profile", blueprintData.profile.ToString());
					// For an upgrade, blueprintData.id names the blueprint being replaced, which
					// is fetched from the universe for its name and modules. A build reports
					// "none" and an empty map, so both event kinds carry the same fields.
					if (editorAction == ActionBlueprintEditor.EditorAction.Upgrade)
					{
						ShipBlueprint shipBlueprint = universe.GetObject(blueprintData.id) as ShipBlueprint;
						telemetryEvent.Add("original_ship_blueprint_name", shipBlueprint.GetName());
						telemetryEvent.Add("original_ship_blueprint_modules", this.CreateModuleMap(shipBlueprint));
					}
					else
					{
						telemetryEvent.Add("original_ship_blueprint_name", "none");
						telemetryEvent.Add("original_ship_blueprint_modules", new Dictionary<string, int>());
					}
					telemetryEvent.Add("new_ship_blueprint_modules", this.CreateModuleMap(this.blueprintData));
					result = telemetryEvent;
				}
			}
			return result;
		}

		/// <summary>
		/// Counts modules of an existing blueprint. Armor, computer, engine and shield each add 1
		/// when present, each special adds 1 per occurrence, and each weapon slot adds its own
		/// count. For example, two specials keyed "s" plus weapon slots "w" x2 and "w" x3 give {s:
		/// 2, w: 5}. The four fixed slots use Dictionary.Add, which throws if two of them share a
		/// key.
		/// </summary>
		private Dictionary<string, int> CreateModuleMap(ShipBlueprint blueprint)
		{
			Dictionary<string, int> dictionary = new Dictionary<string, int>();
			bool armor = blueprint.armor != null;
			if (armor)
			{
				dictionary.Add(blueprint.armor.key, 1);
			}
			bool computer = blueprint.computer != null;
			if (computer)
			{
				dictionary.Add(blueprint.computer.key, 1);
			}
			bool engine = blueprint.engine != null;
			if (engine)
			{
				dictionary.Add(blueprint.engine.key, 1);
			}
			bool shield = blueprint.shield != null;
			if (shield)
			{
				dictionary.Add(blueprint.shield.key, 1);
			}
			// Specials and weapons accumulate into keys that may already exist, so a module used
			// in several places sums into one entry.
			for (int i = 0; i < blueprint.specials.Count; i++)
			{
				bool specialCounted = dictionary.ContainsKey(blueprint.specials[i].key);
				if (specialCounted)
				{
					int specials = dictionary[blueprint.specials[i].key];
					dictionary[blueprint.specials[i].key] = specials + 1;
				}
				else
				{
					dictionary.Add(blueprint.specials[i].key, 1);
				}
			}
			for (int j = 0; j < blueprint.weapons.Count; j++)
			{
				bool weaponCounted = dictionary.ContainsKey(blueprint.weapons[j].module.key);
				if (weaponCounted)
				{
					dictionary[blueprint.weapons[j].module.key] += blueprint.weapons[j].count;
				}
				else
				{
					dictionary.Add(blueprint.weapons[j].module.key, blueprint.weapons[j].count);
				}
			}
			return dictionary;
		}

		/// <summary>
		/// Counts modules of the edited data in the same key-to-count shape. Each entry of modules
		/// adds 1, and each weapon slot adds its count. For example, modules [a, a, b] and one
		/// weapon slot "w" x4 give {a: 2, b: 1, w: 4}. The pointD and bombP slots are not read
		/// here.
		/// </summary>
		private Dictionary<string, int> CreateModuleMap(ShipBlueprintData blueprint)
		{
			Dictionary<string, int> dictionary = new Dictionary<string, int>();
			for (int i = 0; i < blueprint.modules.Count; i++)
			{
				bool moduleCounted = dictionary.ContainsKey(blueprint.modules[i].key);
				if (moduleCounted)
				{
					int moduleCount = dictionary[blueprint.modules[i].key];
					dictionary[blueprint.modules[i].key] = moduleCount + 1;
				}
				else
				{
					dictionary.Add(blueprint.modules[i].key, 1);
				}
			}
			for (int j = 0; j < blueprint.weapons.Count; j++)
			{
				bool weaponCounted = dictionary.ContainsKey(blueprint.weapons[j].module.key);
				if (weaponCounted)
				{
					dictionary[blueprint.weapons[j].module.key] += blueprint.weapons[j].count;
				}
				else
				{
					dictionary.Add(blueprint.weapons[j].module.key, blueprint.weapons[j].count);
				}
			}
			return dictionary;
		}
	}
}
