/*
 * Loads a game-start preset from YAML mapping entries: the home fleet, starting techs, major and
 * minor starting structures, population, wealth, the pirate spawn turn and a module string. Each
 * list key clears its list before refilling, so a repeated key replaces the earlier contents.
 * Unknown keys are ignored, and missing keys keep the defaults, such as population 6 and wealth
 * 50.
 */
using System.Collections.Generic;
using Backend.Settlements;
using Backend.Fleets;
using Backend.Research;
using QiHe.Yaml.Grammar;

namespace Backend.MatchSetup
{
 	[GameStaticData]
	public class GameStartPoint : SerializedData<GameStartPoint>
	{
		public List<ShipBlueprintTemplate> homeWorldFleet = new List<ShipBlueprintTemplate>();

		public List<Technology> startingTechs = new List<Technology>();

		public List<ColonyStructureType> majorStartingStructures = new List<ColonyStructureType>();
		public List<ColonyStructureType> minorStartingStructures = new List<ColonyStructureType>();

		public int startingPopulation = 6;

		public int startingWealth = 50;

		public string name;

		public string description;

		public int piratesStartingShipsSpawnTurn;

		public string minorShipModules = "";

		public GameStartPoint ()
		{
		}

		public override void DeSerializeMappingEntry (MappingEntry entry)
		{
			switch ((entry.Key as Scalar).Text) {

			case "name":
				name = (entry.Value as Scalar).Text;
				break;
			case "description":
				description = (entry.Value as Scalar).Text;
				break;
			case "fleet":
				homeWorldFleet.Clear ();
				// Each sequence item must be a mapping. Only its entry values are used, each
				// looked up by name in the matching SerializedData registry, so an item "- ship:
				// X" adds template X and the key "ship" is ignored.
				List<DataItem> shipBlueprintEntries = (entry.Value as Sequence).Entries;
				foreach (Mapping item in shipBlueprintEntries) {
					foreach (MappingEntry subEntry in item.Entries) {
						homeWorldFleet.Add (SerializedData<ShipBlueprintTemplate>.Get (subEntry.Value.ToString ()));
					}
				}
				break;
			case "startingTechs":
				startingTechs.Clear ();
				foreach (Mapping item in (entry.Value as Sequence).Entries) {
					foreach (MappingEntry subEntry in item.Entries) {
						startingTechs.Add (SerializedData<Technology>.Get (subEntry.Value.ToString ()));
					}
				}
				break;
			case "majorStartingStructures":
				majorStartingStructures.Clear ();
				foreach (Mapping item in (entry.Value as Sequence).Entries) {
					foreach (MappingEntry subEntry in item.Entries) {
						majorStartingStructures.Add (SerializedData<ColonyStructureType>.Get (subEntry.Value.ToString ()));
					}
				}
				break;
			case "minorStartingStructures":
				minorStartingStructures.Clear ();
				foreach (Mapping item in (entry.Value as Sequence).Entries) {
					foreach (MappingEntry subEntry in item.Entries) {
						minorStartingStructures.Add (SerializedData<ColonyStructureType>.Get (subEntry.Value.ToString ()));
					}
				}
				break;
			case "startingPopulation":
				// int.Parse needs plain integer text; a value such as "6.5" throws a
				// FormatException.
				startingPopulation = int.Parse ((entry.Value as Scalar).Text);
				break;
			case "startingWealth":
				startingWealth = int.Parse ((entry.Value as Scalar).Text);
				break;
			case "piratesStartingShipsSpawnTurn":
				piratesStartingShipsSpawnTurn = int.Parse ((entry.Value as Scalar).Text);
				break;
			case "minorShipModules":
				minorShipModules = (entry.Value as Scalar).Text;
				break;
			}
		}// end of method DeSerializeMappingEntry ()
	}// end of class GameStartPoint
}// end of namespace
