/*
 * Defines random event templates loaded from YAML mappings, together with static global tuning
 * values shared by all events. DeSerializeMappingEntry fills each template's fields and attribute
 * table, while DeSerializeGlobalMapping fills the static cooldown and chance settings. The three
 * RequirementsMet overloads chain from universe to civilization to colony, each combining
 * attribute-driven thresholds with key-specific checks. Create builds the concrete event by
 * reflection from typeName. Outside the server, every created event also appends a summary line to
 * the static pastEvents list.
 */
using Backend.Core;
using Backend.Galaxy;
using QiHe.Yaml.Grammar;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Backend.RandomEvents
{
    [GameStaticData]
    public class RandomEvent : SerializedData<RandomEvent>
    {
        /// <summary>
        /// Template keys. SUPERNOVA, SCIENCE, POPULATION, MINERAL_FIND and MINERAL_LOSE are
        /// compared against the inherited key below to choose special handling.
        /// </summary>
        public const string PLAGUE = "randomevent_plague";
        public const string SCIENCE = "randomevent_science";
        public const string SUPERNOVA = "randomevent_supernova";
        public const string VIRUS = "randomevent_computer_virus";
        public const string MINERAL_FIND = "randomevent_mineral_find";
        public const string MINERAL_LOSE = "randomevent_mineral_lose";
        public const string POPULATION = "randomevent_population";
        public const string DONATION = "randomevent_credits";
        public const string EARTHQUAKE_MINOR = "randomevent_earthquake_minor";
        public const string EARTHQUAKE_MAJOR = "randomevent_earthquake_major";
        public const string INDUSTRIAL_ACCIDENT = "randomevent_industrial_accident";
        public const string SHIPWRECK = "randomevent_shipwreck";

        // Globals
        private const string FROM_TURN = "fromTurn";
        /// <summary>
        /// OVERLAPPING_ALLOWED is an attribute name. FROM_TURN serves both as a global mapping key
        /// and as a per-template attribute.
        /// </summary>
        private const string OVERLAPPING_ALLOWED = "overlappingAllowed";
        /// <summary>
        /// Static values shared by every template and filled by DeSerializeGlobalMapping; a key
        /// absent from that mapping leaves its field unchanged.
        /// </summary>
        public static int cooldown;
        public static int notificationCooldown;
        public static int fromTurn;
        public static int initialChance;
        public static int chancePerTurn;
        public static int positiveEventChance;

        // Event specific
        private const string MINIMUM_FLEETS_NEEDED = "minimumFleetsNeeded";
        /// <summary>
        /// Attribute names that the civilization and colony overloads of RequirementsMet look up in
        /// attributes.
        /// </summary>
        private const string POPULATION_PERCENTAGE = "populationPercentage";
        private const string MINIMUM_BUILDINGS_NEEDED = "minimumBuildingsNeeded";
        private const string MINIMUM_POPULATION_NEEDED = "minimumPopulationNeeded";
        public const string DISPOSITION_CHANGE = "dispositionChange";

        public string title;
        public string description;
        public string endDescription;
        public string endFailDescription;
        public string progressPopUpTitle;
        public string progressPopUpDescription;
        public string notificationDescription;
        public int duration;
        /// <summary>
        /// Set from the YAML target text through ParseTarget.
        /// </summary>
        public TargetType target;
        [Flags]
        public enum TargetType
        {
            Colony = 0,
            Civilization = 1
        }
        public string typeName;
        public bool isPositive;

        /// <summary>
        /// Name/value strings from the attributes sequence. The RequirementsMet overloads parse the
        /// values on demand, so a malformed number only fails when its check runs.
        /// </summary>
        public Dictionary<string, string> attributes = new Dictionary<string, string>();
        /// <summary>
        /// Stays 10 when the template has no chance entry.
        /// </summary>
        public int chance = 10;

        public string gnnEvent = string.Empty;
        public string gnnEventEnd = string.Empty;
        public string gnnEventProgress = string.Empty;
        public string gnnEventSuccess = string.Empty;
        public string gnnEventFailure = string.Empty;
        /// <summary>
        /// Defaults to random and is filled from the YAML key gnnEventType, not gnnEventTypeName.
        /// </summary>
        public string gnnEventTypeName = "random";



        public RandomEvent()
        {
        }

        /// <summary>
        /// Parses the target name into a TargetType Enum
        /// </summary>
        /// <returns>TargetType Enum</returns>
        public TargetType ParseTarget(string targetName)
        {
            // Case-insensitive through ToLower; colony yields Colony, and any other text,
            // civilization included, yields Civilization.
            switch (targetName.ToLower())
            {
                case "colony":
                    return TargetType.Colony;
                case "civilization":
                    return TargetType.Civilization;
                default:
                    return TargetType.Civilization;
            }
        }

        /// <summary>
        /// Generates a specific Random Event
        /// </summary>
        public RandomEventBase Create(Universe localUniverse, int randomChance, int occurrenceChance, Civilizations.Civilization civ, Settlements.Colony colony = null)
        {
            // Resolves typeName by reflection. It must name a type that Type.GetType can find,
            // that derives from RandomEventBase, and that has a constructor matching the argument
            // array built below.
            Type t = Type.GetType(this.typeName);
            object[] param = new object[] { localUniverse, this, civ, colony };
            // A supernova type is constructed with the home star of the colony's planet instead of
            // a civilization and colony, so colony must be non-null for that key.
            if (key == RandomEvent.SUPERNOVA)
            {
                param = new object[] { localUniverse, this, colony.ColonizedPlanet.homeStar };
            }
            var newEvent = Activator.CreateInstance(t, param) as RandomEventBase;
            // Both rolls are stored after construction, so the event's constructor cannot see
            // them.
            newEvent.ocurrenceChance = occurrenceChance;
            newEvent.randomChance = randomChance;

            // Only non-server instances record history. The line shows the upcoming turn (turn +
            // 1), then the target star for a supernova or the target civilization otherwise, then
            // the event type name, the colony planet name or an empty string, and finally the two
            // chances.
            if (!localUniverse.IsServer)
            {
                if (key == RandomEvent.SUPERNOVA)
                {
                    pastEvents.Add(StringEnrichment.Format("Turn {0}: {1} - {2} - {3} - {4} - {5}", localUniverse.turn + 1, newEvent.targetStar.Name, newEvent.GetType().Name, newEvent.targetColony == null ? string.Empty : newEvent.targetColony.ColonizedPlanet.Name, newEvent.randomChance, newEvent.ocurrenceChance));

                }
                else
                {
                    pastEvents.Add(StringEnrichment.Format("Turn {0}: {1} - {2} - {3} - {4} - {5}", localUniverse.turn + 1, newEvent.targetCiv.Name, newEvent.GetType().Name, newEvent.targetColony == null ? string.Empty : newEvent.targetColony.ColonizedPlanet.Name, newEvent.randomChance, newEvent.ocurrenceChance));
                }
            }
            return newEvent;

        }
        /// <summary>
        /// Creates a List of RandomEvents (All possible related events)
        /// </summary>
        /// <returns>List of Random Events</returns>
        public static List<RandomEvent> GetAllEvents()
        {
            // Returns a new list of every loaded template; an empty table yields an empty list
            // rather than null.
            if (RandomEvent.hashTable.Keys.Count > 0)
            {
                return RandomEvent.hashTable.Select(e => e.Value).ToList();
            }
            else
            {
                return new List<RandomEvent>();
            }
        }

        /// <summary>
        /// Deserialize Entry Matching
        /// </summary>
        public override void DeSerializeMappingEntry(MappingEntry entry)
        {

            // Keys match the scalar text case-sensitively and unknown keys are ignored. int.Parse
            // and bool.Parse throw on malformed values.
            switch (((Scalar)entry.Key).Text)
            {
                case "title":
                    title = entry.Value.ToString();
                    break;
                case "description":
                    description = entry.Value.ToString();
                    break;
                case "endDescription":
                    endDescription = entry.Value.ToString();
                    break;
                case "endFailDescription":
                    endFailDescription = entry.Value.ToString();
                    break;
                case "progressPopUpTitle":
                    progressPopUpTitle = entry.Value.ToString();
                    break;
                case "progressPopUpDescription":
                    progressPopUpDescription = entry.Value.ToString();
                    break;
                case "notificationDescription":
                    notificationDescription = entry.Value.ToString();
                    break;
                case "isPositive":
                    isPositive = bool.Parse(entry.Value.ToString());
                    break;
                case "duration":
                    duration = int.Parse(entry.Value.ToString());
                    break;
                case "target":
                    target = ParseTarget(entry.Value.ToString());
                    break;
                case "typeName":
                    typeName = entry.Value.ToString();
                    break;
                case "gnnEvent":
                    gnnEvent = entry.Value.ToString();
                    break;
                case "gnnEventEnd":
                    gnnEventEnd = entry.Value.ToString();
                    break;
                case "gnnEventProgress":
                    gnnEventProgress = entry.Value.ToString();
                    break;
                case "gnnEventSuccess":
                    gnnEventSuccess = entry.Value.ToString();
                    break;
                case "gnnEventFailure":
                    gnnEventFailure = entry.Value.ToString();
                    break;
                case "attributes":
                    // Clearing first means a repeated attributes entry replaces the table instead
                    // of merging into it.
                    attributes.Clear();
                    foreach (Mapping map in ((Sequence)entry.Value).Entries)
                    {
                        string attName = string.Empty;
                        string attValue = string.Empty;

                        // Each sequence item must be a mapping, and a missing name or value
                        // becomes an empty string. Dictionary.Add throws if two items give the
                        // same name, including two unnamed items.
                        MappingEntry name = map.Entries.FirstOrDefault((MappingEntry e) => e.Key.ToString() == "name");
                        if (name != null && name.Value != null)
                        {
                            attName = name.Value.ToString();
                        }
                        MappingEntry value = map.Entries.FirstOrDefault((MappingEntry e) => e.Key.ToString() == "value");
                        if (value != null && value.Value != null)
                        {
                            attValue = value.Value.ToString();
                        }
                        attributes.Add(attName, attValue);
                    }
                    break;
                case "chance":
                    chance = int.Parse(entry.Value.ToString());
                    break;
                case "gnnEventType":
                    gnnEventTypeName = entry.Value.ToString();
                    break;
            }
        }

        /// <summary>
        /// Deserializes Global Mapping
        /// </summary>
        public static void DeSerializeGlobalMapping(Mapping source)
        {
            // Null input is logged and ignored, so every global keeps its previous value.
            if (source == null)
            {
                UnityEngine.Debug.LogError($"Unable to deserialize null mapping");
                return;
            }

            foreach (MappingEntry entry in source.Entries)
            {
                // Unrecognised keys are skipped. Each recognised value goes through int.Parse,
                // which throws on non-integer text.
                switch (((Scalar)entry.Key).Text)
                {
                    case "cooldown":
                        cooldown = int.Parse(entry.Value.ToString());
                        break;
                    case "notificationCooldown":
                        notificationCooldown = int.Parse(entry.Value.ToString());
                        break;
                    case FROM_TURN:
                        fromTurn = int.Parse(entry.Value.ToString());
                        break;
                    case "initialChance":
                        initialChance = int.Parse(entry.Value.ToString());
                        break;
                    case "chancePerTurn":
                        chancePerTurn = int.Parse(entry.Value.ToString());
                        break;
                    case "positiveEventChance":
                        positiveEventChance = int.Parse(entry.Value.ToString());
                        break;
                }
            }
        }

        /// <summary>
        /// Shared by all templates; it grows by one entry for each event created on a non-server
        /// instance, and nothing in this class trims it.
        /// </summary>
        public static List<string> pastEvents = new List<string>();

        public bool RequirementsMet(Universe universe)
        {
            // Starts false and ORs in each major civilization's result, so with no major
            // civilizations the result is false whatever the later checks say.
            bool requirementsMet = false;

            // Check if at least one civ meets the requirements
            foreach (Civilizations.MajorCivilization civ in universe.MajorCivilizations)
            {
                requirementsMet |= RequirementsMet(civ);
            }

            // Check if enough turns has passed
            if (attributes.ContainsKey(FROM_TURN))
            {
                // Example: fromTurn 20 at universe.turn 18 compares 20 <= 19 and blocks the event;
                // at turn 19 it passes.
                requirementsMet &= int.Parse(attributes[FROM_TURN]) <= (universe.turn + 1);
            }

            // Check if the event can overlap with others of the same nature
            if (attributes.ContainsKey(OVERLAPPING_ALLOWED))
            {
                // When overlappingAllowed parses as false, any active event whose template has the
                // same key blocks this one. Boolean.Parse throws on text that is not a boolean.
                requirementsMet &= Boolean.Parse(attributes[OVERLAPPING_ALLOWED]) || !universe.activeRandomEvents.Any(e => e.templateEvent.key == this.key);
            }

            if (key == RandomEvent.SUPERNOVA)
            {
                // Supernova and the three keys below are all gated by the same
                // supernovaNextTurnAvailable turn.
                requirementsMet &= universe.supernovaNextTurnAvailable <= (universe.turn + 1);

            }

            if (key == "randomevent_hyperspace_flux")
            {
                requirementsMet &= universe.supernovaNextTurnAvailable <= (universe.turn + 1);

            }

            if (key == "randomevent_time_anomaly")
            {
                requirementsMet &= universe.supernovaNextTurnAvailable <= (universe.turn + 1);

            }

            if (key == "randomevent_comet")
            {
                requirementsMet &= universe.supernovaNextTurnAvailable <= (universe.turn + 1);

            }

            return requirementsMet;
        }

        public bool RequirementsMet(Civilizations.Civilization civilization)
        {
            // Starts false and ORs over the colonies, so a civilization with no colonies never
            // qualifies. The fleet, relationship and science checks can only narrow that result.
            bool requirementsMet = false;

            // Check if at least one colony meets the requirements
            foreach (Settlements.Colony colony in civilization.Colonies)
            {
                requirementsMet |= RequirementsMet(colony);
            }

            // Check if enough fleets are in the civilization
            if (attributes.ContainsKey(MINIMUM_FLEETS_NEEDED))
            {
                requirementsMet &= civilization.fleets.Count >= int.Parse(attributes[MINIMUM_FLEETS_NEEDED]);
            }

            // Check if the civilization has enought relationships
            if (attributes.ContainsKey("minimumRelationshipNeeded"))
            {
                // Counts only known major civilizations that are still alive.
                requirementsMet &= civilization.GetKnownMajorCivilizationsAliveOnly().Count >= int.Parse(attributes["minimumRelationshipNeeded"]);
            }

            if (key == RandomEvent.SCIENCE)
            {
                // The science event needs an active research project that is not a future tech.
                requirementsMet &= (civilization.research.CurrentResearch != null) && !civilization.research.CurrentResearch.isFutureTech;
            }

            return requirementsMet;

        }

        public bool RequirementsMet(Settlements.Colony colony)
        {
            // Starts true, so a template with no colony conditions accepts every colony.
            bool requirementsMet = true;

            // Check if the colony still has room to grow
            if (key == RandomEvent.POPULATION)
            {
                requirementsMet &= colony.Population < colony.MaxPopulation;
            }

            // Check if the colony has enough population relative to its maximum
            if (attributes.ContainsKey(POPULATION_PERCENTAGE))
            {
                // Example: populationPercentage 0.5 with MaxPopulation 12 requires a Population of
                // at least 6.
                requirementsMet &= colony.Population >= (colony.MaxPopulation * Utils.ParseFloat(attributes[POPULATION_PERCENTAGE]));
            }

            // Check if the colony has enough Buildings
            if (attributes.ContainsKey(MINIMUM_BUILDINGS_NEEDED))
            {
                requirementsMet &= colony.GetStructures().Count >= int.Parse(attributes[MINIMUM_BUILDINGS_NEEDED]);
            }

            // Check if the colony has enough Population
            if (attributes.ContainsKey(MINIMUM_POPULATION_NEEDED))
            {
                // The attribute must be integer text because it goes through int.Parse.
                requirementsMet &= colony.Population >= int.Parse(attributes[MINIMUM_POPULATION_NEEDED]);
            }

            if (key == RandomEvent.MINERAL_FIND)
            {
                // Mineral find skips planets already at the ultra-rich level, and mineral loss
                // skips ultra-poor ones; both read the colony's placement as a Planet.
                requirementsMet &= (colony.Placement as Planet).MineralRichness.key != "planetmineralrichness_ultra_rich";
            }

            if (key == RandomEvent.MINERAL_LOSE)
            {
                requirementsMet &= (colony.Placement as Planet).MineralRichness.key != "planetmineralrichness_ultra_poor";
            }

            return requirementsMet;
        }

        
    }
}
