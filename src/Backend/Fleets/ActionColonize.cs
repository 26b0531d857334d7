/*
 * Records a request for one colony ship to colonize a planet, storing only the planet, ship and
 * fleet IDs, and builds a telemetry event about that colonization for the local player. The
 * constructor checks the object references, copies their IDs and then rejects any ID that is not
 * positive. GetTelemetryClientEvent resolves those IDs back through the universe to read the
 * owning civilization, the planet's traits and its distance from the fleet's origin star.
 */
using System;
using Backend.Galaxy;

namespace Backend.Fleets
{
	[GameData]
	public class ActionColonize : Core.GameAction
    {
		public int planetToColonizeID; 
		public int colonyShipFleetID;
        public int colonyShipID;
        
        public ActionColonize()
        {
            
        }

        /// <summary>
        /// The planet ID goes to the base as the action's target and is also kept in
        /// planetToColonizeID. The fleet is taken from the ship itself, so the stored fleet ID is
        /// whichever fleet holds the ship when the action is created.
        /// </summary>
        public ActionColonize(Fleets.Ship ship, Galaxy.Planet toColonize) : base(Core.ActionType.Colonize, toColonize.ID)
        {
            if(ship == null)
            {
                throw new InvalidOperationException("The ColonyShip ref is not valid");
            }

            if(ship.GetFleet() == null)
            {
                throw new InvalidOperationException("The fleet ref is not valid");
            }

            if(toColonize == null)
            {
                throw new InvalidOperationException("The Planet ref is not valid");
            }
            
            this.planetToColonizeID = toColonize.ID;
            this.colonyShipID = ship.ID;
            this.colonyShipFleetID = ship.GetFleet().ID;

            // These checks run after the copy, so a non-null object whose ID is zero or less still
            // fails here.
            if (colonyShipFleetID <= 0)
            {
                throw new InvalidOperationException("The fleet id is not valid");
            }

            if (colonyShipID <= 0)
            {
                throw new InvalidOperationException("The ColonyShip id is not valid");
            }

            if (planetToColonizeID <= 0)
            {
                throw new InvalidOperationException("The Planet id is not valid");
            }
		}

        public override Telemetry.TelemetryEvent GetTelemetryClientEvent(Core.Universe universe) {
            // Events are built only when a local player exists and that player sent this action;
            // otherwise null is returned and nothing is reported.
            if (universe.GetLocalPlayerID() <= 0 || this.senderPlayerID != universe.GetLocalPlayerID()) {
                return null;
            }
            Telemetry.TelemetryEvent evt = Telemetry.CreateTelemetryEvent("PlanetColonize");
            if (evt == null) {
                return null;
            }
            Civilizations.Civilization civ = universe.GetObject<Fleets.Fleet>(colonyShipFleetID).owner;
            Galaxy.Planet planet = universe.GetObject<Galaxy.Planet>(this.planetToColonizeID);

            evt.Add("game_id", Core.Client.Get().GetGameID());
            // A custom race reports its stereotype in place of its own key, and is_custom_race
            // marks the difference.
            string key = civ.race.key;
            if (civ.race.isCustom) {
                key = civ.race.stereotype;
            }
            evt.Add("player_race_key", key);
            evt.Add("is_custom_race", civ.race.isCustom);
            evt.Add("is_artificial_intelligence", civ.IsAIControlled());
            evt.Add("turn_number", universe.turn);
            
            System.Collections.Generic.Dictionary<string, string> dict = new System.Collections.Generic.Dictionary<string, string>();
            dict.Add("planet", Localization.Get().GetText(planet.Name));
            dict.Add("homeStar", Localization.Get().GetText(planet.homeStar.Name));            
			// Distance is counted in star separation levels, from the star of the fleet's origin
			// to the planet's star.
			int level = universe.GetStarSeparationLevels(universe.GetObject<Fleets.Fleet>(colonyShipFleetID).origin.GetStar(), planet.GetStar(), null, false);
			dict.Add("star_distance", level.ToString());
            dict.Add("biome", planet.biome.name);
            dict.Add("class_type", planet.biome.classType);
            dict.Add("size", planet.Size.key);
            dict.Add("mineral_richness", planet.mineralRichness.key);
            dict.Add("gravity_level", planet.gravityLevel.ToString());
            float estimatedMaxPopulation = planet.EstimateMaxPopulation(civ);
            dict.Add("estimated_max_population", estimatedMaxPopulation.ToString());
            dict.Add("has_moon", planet.HasMoon().ToString());
            evt.Add("planet_stats", dict);

            System.Collections.Generic.Dictionary<string, string> dictResources = new System.Collections.Generic.Dictionary<string, string>();
            // Keys and Values of one dictionary enumerate in matching order, so index i in both
            // arrays belongs to the same resource.
            string[] key_array = System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Select(planet.planetaryResources.Keys, m => m.name));
            string[] value_array = System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Select(planet.planetaryResources.Values, m => m.ToString()));
            for (int i = 0; i < key_array.Length; i++) {
				dictResources["resource_key"] = key_array[i];
                dictResources["count"] = value_array[i];
            }
			// With no resources the loop added nothing, so these Add calls cannot hit an existing
			// key and the event still carries a placeholder pair.
			if (System.Linq.Enumerable.Count(key_array) <= 0) {
				dictResources.Add("resource_key", "none");
                dictResources.Add("count", "0");
            }
            evt.Add("planetary_resources", dictResources);

            return evt;
        }
    }
}
