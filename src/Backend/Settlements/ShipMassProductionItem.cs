/*
 * A buildable for a batch of packSize ships of one blueprint, optionally with a passenger race.
 * Production, maintenance, support and upkeep are the blueprint's per-ship values times packSize.
 * Other queries pass straight through to the blueprint. GetIdentifierAsString writes the blueprint
 * identifier, an optional race key and "_x" followed by the count, and the static parsers read
 * such a key back. Equality and hashing look only at the blueprint.
 */
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;
using Backend.Fleets;
using Backend.Settlements;
using Backend.Core;
using Backend.Civilizations;

namespace Backend.Settlements
{
	/// <summary>Bulked ShipBlueprint</summary>
	[GameData]
	public class ShipMassProductionItem : IBuildable, System.IEquatable<ShipMassProductionItem>
	{
		public static int PACK_SIZE = 5;
		ShipBlueprint baseBlueprint;
		int packSize;
		RaceType race;

		public ShipBlueprint Blueprint 
		{
			get { return baseBlueprint; }
		}

		public ShipMassProductionItem() { }

		public ShipMassProductionItem (ShipBlueprint baseBlueprint, int packSize, RaceType passengerRace = null)
		{
			this.baseBlueprint = baseBlueprint;
			this.packSize = packSize;
			this.race = passengerRace;
		}

		/// <summary>
		/// Rebuilds an item from an identifier key. For example, "12_race_a_x5" gives blueprint 12,
		/// race key "race_a" and a pack of 5. An empty race key leaves race null.
		/// </summary>
		public ShipMassProductionItem (Universe universe, string fullItemKey)
		{
			baseBlueprint = universe.GetObject (GetBlueprintID (fullItemKey)) as ShipBlueprint;
			packSize = GetBulkCount (fullItemKey);
			string raceKey = GetRaceKey (fullItemKey);
			race = raceKey!=string.Empty? SerializedData<RaceType>.Get(raceKey) : null;
		}

		/// <summary>
		/// Takes the text before the first underscore as the ID, so "12_x5" gives 12. With no
		/// underscore, the whole key is parsed.
		/// </summary>
		public static int GetBlueprintID(string buildableKey)
		{
			if (buildableKey.Contains("_")) 
			{
				return int.Parse(buildableKey.Remove(buildableKey.IndexOf("_")));
			}
			return int.Parse(buildableKey);
		}

		/// <summary>
		/// Cuts from the first "race" to the last underscore. For "12_race_a_x5" that is "race_a",
		/// and the trailing "_x" part supplies that final underscore.
		/// </summary>
		public static string GetRaceKey(string buildableKey)
		{
			if (buildableKey.Contains("_race")) 
			{
				string temp = buildableKey.Substring (buildableKey.IndexOf ("race"));
				return temp.Remove(temp.LastIndexOf("_"));
			}
			return string.Empty;
		}

		/// <summary>
		/// Parses the digits after the last "_x", so "12_x5" gives 5. A key without "_x" counts as
		/// a single ship.
		/// </summary>
		public static int GetBulkCount(string buildableKey)
		{
			if (buildableKey.Contains("_x")) 
			{
				return int.Parse (buildableKey.Substring (buildableKey.LastIndexOf ("_x") + 2));
			}
			return 1;
		}

		#region IBuildable

		public string GetName ()
		{
			return baseBlueprint.GetName() + " x" + packSize; 
		}

		public int GetPackSize ()
		{
			return packSize;
		}

		public RaceType GetPassengerRace ()
		{
			return this.race;
		}

		public string GetDescription ()
		{
			return baseBlueprint.GetDescription();
		}

		/// <summary>
		/// Costs scale linearly; a per-ship maintenance of 2 in a pack of 5 gives 10.
		/// </summary>
		public float GetMaintenanceCost ()
		{
			return baseBlueprint.GetMaintenanceCost() * packSize;
		}

		public float GetFleetSupportCost ()
		{
			return baseBlueprint.GetSupportCost() * packSize;
		}

		/// <summary>
		/// The colony sets the buyout price for the whole item.
		/// </summary>
		public float GetBuyoutCost(Colony colony)
		{
			return colony.GetBuyingPrice (this);
		}

		/// <summary>
		/// Batches give no scrap value.
		/// </summary>
		public float GetScrapValue (Colony colony)
		{
			return 0;
		}

		public string GetTypeAsString ()
		{
	        return baseBlueprint.GetTypeAsString ();
		}

		public string GetIdentifierAsString ()
		{
			// The race segment is left out when race is null, which gives for example "12_x5".
			return "" + baseBlueprint.GetIdentifierAsString () + ((race!=null)?"_"+race.key:string.Empty) + "_x" + packSize;
		}

		public string GetIcon (string ownerName, string type)
		{
			if (this.race != null) {
				string icon = baseBlueprint.GetIcon (ownerName, type);
				string raceFilename = race.filename.ToLower ();
				// Puts the lowercased race filename before the first dot, so "ship.png" with race
				// filename "A" becomes "ship_a.png".
				return icon.Insert (icon.IndexOf ("."), "_" + raceFilename);
			} else {
				return baseBlueprint.GetIcon (ownerName, type);
			}
		}

		public float GetProductionCost (Universe universe)
		{
			return baseBlueprint.GetProductionCost(universe) * packSize;
		}
	
		public float GetUpkeepValue ()
		{
			return baseBlueprint.GetUpkeepValue() * packSize;
		}

		public int GetStructureType (int index = 0)
		{
			return baseBlueprint.GetStructureType(index);
		}

		public bool GetWorkingStatus ()
		{
			return baseBlueprint.GetWorkingStatus();
		}

		public bool CanBuy ()
		{
			return baseBlueprint.CanBuy();
		}
		public List<string> GetStats()
		{
			return baseBlueprint.GetStats ();
		}

		public List<string> GetStats(bool positives)
		{	
			return baseBlueprint.GetStats (positives);
		}

		#endregion

		/// <summary>
		/// Two items with the same blueprint are equal even if their pack size or race differs.
		/// </summary>
		public bool Equals(ShipMassProductionItem other)
		{
			return this.Blueprint.Equals(other.Blueprint);
		}

		public override bool Equals (object other)
		{
			if (other == null) return false;
			ShipMassProductionItem item = other as ShipMassProductionItem;
			if (item == null) return false;

			return this.Equals (item);
		}

		/// <summary>
		/// Items that share a blueprint get the same hash, namely its ID.
		/// </summary>
		public override int GetHashCode ()
		{
			return this.baseBlueprint.ID;
		}
	}
}
