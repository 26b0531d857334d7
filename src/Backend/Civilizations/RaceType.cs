/*
 * Holds one playable race's static definition and the custom races derived from it.
 * DeSerializeMappingEntry receives one YAML mapping entry per call and fills the matching fields.
 * Along the way it parses numbers, packs the RGB colour, divides personality traits by ten, and
 * builds twelve planet-generation roulettes. For custom races, AddRaceType clones a stereotype
 * race through the copying constructor, swaps in the custom perks and emperor name, and registers
 * the result in the shared hashTable; ClearCustomRaces takes every isCustom entry back out. Perk
 * queries treat a perk at level 1 as switching on its subperks, and
 * GetNaturalGravityProductionMultiplier maps a gravity tolerance and a planet gravity to a
 * production multiplier.
 */
using Backend.Galaxy;
using Backend.Civilizations;
using Backend.Research;
using Backend.Fleets;
using Backend.Settlements;
 
using System.Collections.Generic;
using System.Linq;

namespace Backend.Civilizations {
	/// <summary>
	/// One instance exists per race key. Lookups by key go through the inherited Get and hashTable,
	/// which built-in and custom races share.
	/// </summary>
	[GameStaticData]
	public class RaceType : SerializedData<RaceType> {

		/// <summary>
		/// String keys for the built-in races. Several end in a plural form (race_humans,
		/// race_psilons, race_silicoids), so copy them exactly rather than retyping.
		/// </summary>
		public const string RACE_TERRAN = "race_terran";
		public const string RACE_ALKARI = "race_alkari";
		public const string RACE_HUMAN = "race_humans";
		public const string RACE_KLACKON = "race_klackon";
		public const string RACE_PSILON = "race_psilons";
		public const string RACE_BULRATHI = "race_bulrathi";
		public const string RACE_MRRSHAN = "race_mrrshan";
		public const string RACE_SAKKRA = "race_sakkra";
		public const string RACE_DARLOK = "race_darlok";
		public const string RACE_MEKLAR = "race_meklar";
		public const string RACE_SILICOID = "race_silicoids";
		public const string RACE_GNOLAM = "race_gnolam";
		public const string RACE_ELERIAN = "race_elerians";
		public const string RACE_TRILARIAN = "race_trilarians";

		public string name;
		public string shortDescription;
		public string nameAbbreviation;
		public string filename;
		public string description;
		public string audio;
		public string audioAdvisor;
		public int iconIndexInUI;
		public string thumbnail;
		public string thumbnailBig;
		public string logo;
		public string logoBig;
		public string cityLight;
		/// <summary>
		/// Packed as 0xRRGGBB while colorR, colorG and colorB are read. For example, R=255, G=128,
		/// B=0 gives 16711680 + 32768 + 0 = 16744448 (0xFF8000).
		/// </summary>
		public uint color;
		public uint colorR;
		public uint colorG;
		public uint colorB;
		public string homeSystem;
		/// <summary>
		/// Starts as string.Empty rather than null, so it stays usable as text when the data omits
		/// the key. The same goes for the other string.Empty fields here.
		/// </summary>
		public string empireName = string.Empty;
		public string emperorTitle = string.Empty;
		/// <summary>
		/// Read from a YAML sequence. A custom race replaces it with a one-element array holding
		/// the player-chosen name.
		/// </summary>
		public string[] emperorNames;
		public string firstContactText = string.Empty;
		public string type = string.Empty;
		/// <summary>
		/// Stays true unless the data sets isAvailable explicitly, and bool.Parse then must see
		/// "true" or "false".
		/// </summary>
		public bool isAvailable = true;
		public string focus;
		public string government;
		public string government_advanced;
		/// <summary>
		/// Each entry has its trait values already divided by ten by the deserializer, and its
		/// chance left unscaled.
		/// </summary>
		public List<MajorCivilization.Personality> personalities = new List<MajorCivilization.Personality>();
		/// <summary>
		/// Keyed by the other race's key string. Building it with Dictionary.Add means a race
		/// listed twice in the data throws.
		/// </summary>
		public Dictionary<string, RacialBias> racialBiases = new Dictionary<string, RacialBias>();
		/// <summary>
		/// Keeps 51 unless engageChancesBase appears in the data.
		/// </summary>
		public int engageChancesBase = 51;
		public int engageChancesVariation;
		/// <summary>
		/// Loaded from the rewardChances YAML key. It is a different thing from the scalar
		/// rewardChance field below.
		/// </summary>
		public List<RewardChance> rewards = new List<RewardChance>();
		public string defaultFleetIcon;
		public float initialCredits;
		public int rewardChance;

		/// <summary>
		/// All twelve roulettes stay null until their YAML key is read. Their getters then return
		/// null for a race whose data leaves a key out.
		/// </summary>
		private ChanceRoulette homeworldBiomeChances;
		private ChanceRoulette homeworldSizeChances;
		private ChanceRoulette homeworldRichnessChances;

		private ChanceRoulette secondaryPlanetBiomeChances;
		private ChanceRoulette secondaryPlanetSizeChances;
		private ChanceRoulette secondaryPlanetRichnessChances;

		private ChanceRoulette earlyGamePlanetBiomeChances;
		private ChanceRoulette earlyGamePlanetSizeChances;
		private ChanceRoulette earlyGamePlanetRichnessChances;

		private ChanceRoulette tutorialPlanetBiomeChances;
		private ChanceRoulette tutorialPlanetSizeChances;
		private ChanceRoulette tutorialPlanetRichnessChances;

		/// <summary>
		/// Read-only access to the roulettes. Only DeSerializeMappingEntry and the copying
		/// constructor assign them.
		/// </summary>
		public ChanceRoulette HomeworldBiomeChances {
			get {
				return homeworldBiomeChances;
			}
		}

		public ChanceRoulette HomeworldSizeChances {
			get {
				return homeworldSizeChances;
			}
		}

		public ChanceRoulette HomeworldRichnessChances {
			get {
				return homeworldRichnessChances;
			}
		}

		public ChanceRoulette SecondaryPlanetBiomeChances {
			get {
				return secondaryPlanetBiomeChances;
			}
		}

		public ChanceRoulette SecondaryPlanetSizeChances {
			get {
				return secondaryPlanetSizeChances;
			}
		}

		public ChanceRoulette SecondaryPlanetRichnessChances {
			get {
				return secondaryPlanetRichnessChances;
			}
		}

		public ChanceRoulette TutorialPlanetBiomeChances {
			get {
				return tutorialPlanetBiomeChances;
			}
		}

		public ChanceRoulette TutorialPlanetSizeChances {
			get {
				return tutorialPlanetSizeChances;
			}
		}

		public ChanceRoulette TutorialPlanetRichnessChances {
			get {
				return tutorialPlanetRichnessChances;
			}
		}

		public ChanceRoulette EarlyGamePlanetBiomeChances {
			get {
				return earlyGamePlanetBiomeChances;
			}
		}

		public ChanceRoulette EarlyGamePlanetSizeChances {
			get {
				return earlyGamePlanetSizeChances;
			}
		}

		public ChanceRoulette EarlyGamePlanetRichnessChances {
			get {
				return earlyGamePlanetRichnessChances;
			}
		}

		/// <summary>
		/// These defaults apply unless moralBase or moralBlockadedBonus appear in the data.
		/// </summary>
		public float moralBase = 0.7f;
		public float moralBlockadedBonus = -0.1f;
		/// <summary>
		/// Maps each perk to its level. A level of exactly 1 also turns on the perk's subperks in
		/// GetAllRacialPerks and GetRacialPerkValue.
		/// </summary>
		private Dictionary<RacialPerk, int> racialPerks = new Dictionary<RacialPerk, int>();
		/// <summary>
		/// GetStereotype falls back to key when this is null or empty.
		/// </summary>
		public string stereotype = string.Empty; // For custom races links to the base race type key
		public bool isCustom;
		/// <summary>
		/// Both lists are replaced wholesale, not appended to, when their YAML keys are read.
		/// </summary>
		public List<ShipBlueprintTemplate> availableBlueprintTemplates = new List<ShipBlueprintTemplate> ();
		public List<TechApplication> preferredTechApps = new List<TechApplication> ();
		public string classType;
		
		public string neutralDemonymKey = string.Empty;
		public string femaleSingularDemonymKey = string.Empty;
		public string maleSingularDemonymKey = string.Empty;
		public string femalePluralDemonymKey = string.Empty;
		public string malePluralDemonymKey = string.Empty;

		/// <summary>
		/// Leaves every field at its initialiser value.
		/// </summary>
		public RaceType(){
		}

		/// <summary>
		/// Clones the stereotype by copying every instance field that reflection reports for the
		/// type. The copy is shallow: lists, dictionaries and roulettes end up as the same objects
		/// the stereotype holds. Only racialPerks is given a fresh dictionary below.
		/// </summary>
		public RaceType(string fromStereorypeRaceKey, string myCustomKey) {
			RaceType stereotypeRace = RaceType.Get(fromStereorypeRaceKey);
			foreach (var fieldInfo in stereotypeRace.GetType().GetFields(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)) {
				// The null check is a guard; GetFields returns no null entries.
				if (fieldInfo != null) {
					fieldInfo.SetValue(this, fieldInfo.GetValue(stereotypeRace));
				}
			}

			// These assignments must come after the copy loop, or the loop would overwrite them
			// with the stereotype's key, stereotype, perks and isCustom values.
			stereotype = fromStereorypeRaceKey;
			key = myCustomKey;
			// A fresh dictionary keeps perks added by AddRaceType from being written into the
			// stereotype race's own perk table.
			racialPerks = new Dictionary<RacialPerk, int>();
			isCustom = true;
		}

		/// <summary>
		/// Registers a custom race under its own key and replaces any race already stored there.
		/// The new race starts as a copy of its stereotype, then gets the custom perk levels and a
		/// single emperor name.
		/// </summary>
		public static void AddRaceType(CustomRace customRaceType) {

			// The old entry is removed first so the Add at the end doesn't meet a key that already
			// exists.
			if (hashTable.ContainsKey(customRaceType.key)) {
				hashTable.Remove(customRaceType.key);
			}
			RaceType raceType = new RaceType(customRaceType.stereotypeKey, customRaceType.key);
			// Each perk is looked up by its key. Its level is then read back through perk.key, so
			// the two must match for the lookup to find the value.
			foreach (string perkKey in customRaceType.perks.Keys) {
				RacialPerk perk = RacialPerk.Get(perkKey);
				raceType.racialPerks[perk] = customRaceType.perks[perk.key];
			}
			// Replaces the stereotype's name list with just the custom name.
			raceType.emperorNames = new string[] { customRaceType.emperorName };
			hashTable.Add(customRaceType.key, raceType);
		}

		/// <summary>
		/// Removes every race marked isCustom and leaves built-in races in place. Keys are
		/// collected in a first pass and removed in a second, because removing from hashTable while
		/// enumerating its Values would break the enumeration.
		/// </summary>
		public static void ClearCustomRaces() {
			var removeInCustomCars = new List<string>();
			foreach (var car in RaceType.hashTable.Values) {
				if (car.isCustom) {
					removeInCustomCars.Add(car.key);
				}
			}
			foreach (string customRaceTypeKeyRemove in removeInCustomCars) {
				hashTable.Remove(customRaceTypeKeyRemove);
			}
		}

		/// <summary>
		/// Resolves the localisation key stored in name on every read, so it follows the current
		/// language.
		/// </summary>
		public string Name {
			get {
				return Localization.Get().GetText(name);
			}
		}

		/// <summary>
		/// Returns a new dictionary built from racialPerks. Any perk at level 1 also adds its
		/// subperks with their own levels, and later writes overwrite earlier ones. For example,
		/// {A:1, C:3} with A.subperks {B:2} gives {A:1, B:2, C:3}; with A at level 2 the result is
		/// just {A:2, C:3}.
		/// </summary>
		public Dictionary<RacialPerk, int> GetAllRacialPerks() {
			Dictionary<RacialPerk, int> p = new Dictionary<RacialPerk, int>();

			foreach (RacialPerk rp in racialPerks.Keys) {
				p[rp] = racialPerks[rp];
				if (racialPerks[rp] == 1) {
					foreach (var key in rp.subperks.Keys) {
						p[key] = rp.subperks[key];
					}
				}
			}

			return p;
		}

		/// <summary>
		/// Returns the live dictionary rather than a copy, so a caller that changes it changes this
		/// race.
		/// </summary>
		public Dictionary<RacialPerk, int> GetBaseRacialPerks() {
			return racialPerks;
		}

		/// <summary>
		/// First searches the level-1 perks for one whose subperks contain the requested perk, and
		/// uses the first hit in enumeration order. Failing that, it uses the perk's own stored
		/// level. With neither, it falls back to level 0. The result is whatever GetLevelValue
		/// returns for that level, as an untyped object.
		/// </summary>
		internal object GetRacialPerkValue(string perkKey) {
			RacialPerk r = RacialPerk.Get(perkKey);
			foreach (RacialPerk rp in racialPerks.Keys) {
				if (racialPerks[rp] == 1 && rp.subperks.ContainsKey(r)) {
					return r.GetLevelValue(rp.subperks[r]);
				}
			}
			if (racialPerks.ContainsKey(r)) {
				return r.GetLevelValue(racialPerks[r]);
			}
			else {
				return r.GetLevelValue(0);
			}
		}

		/// <summary>
		/// Ignores this race's perks and always returns the perk's level-0 value, the same as the
		/// static GetRacialPerkDefaultValue.
		/// </summary>
		internal object GetDefaultRacialPerkValue(string perkKey) {
			RacialPerk r = RacialPerk.Get(perkKey);
			return r.GetLevelValue(0);
		}

		public static object GetRacialPerkDefaultValue(string perkKey) {
			RacialPerk r = RacialPerk.Get(perkKey);
			return r.GetLevelValue(0);
		}


		/// <summary>
		/// The tolerance arrives as a string and is compared with the enum's ToString names ("Low",
		/// "Normal", "High"), so the comparison is exact and case-sensitive. A planet whose gravity
		/// matches the tolerance, or any unrecognised tolerance string, falls through to
		/// GRAVITY_TOLERANT_MULTIPLIER_BONUS. For example, tolerance "Normal" on a High planet
		/// returns the MAX constant, and on a Low planet the MIN constant.
		/// </summary>
		public float GetNaturalGravityProductionMultiplier(GravityTable.GravityLevels gravityLevel, string gravityTolerance) {
			// For a Low-tolerant race, a Normal planet gives the MIN constant and a High planet
			// gives the MAX constant.
			if (gravityTolerance == GravityTable.GravityLevels.Low.ToString()) {
				if (gravityLevel == GravityTable.GravityLevels.Normal) {
					return Colony.GRAVITY_NOT_TOLERANT_MULTIPLIER_BONUS_MIN;
				}
				else if(gravityLevel == GravityTable.GravityLevels.High) {
					return Colony.GRAVITY_NOT_TOLERANT_MULTIPLIER_BONUS_MAX;
				}
			}
			else if (gravityTolerance == GravityTable.GravityLevels.Normal.ToString()) {
				if (gravityLevel == GravityTable.GravityLevels.Low) {
					return Colony.GRAVITY_NOT_TOLERANT_MULTIPLIER_BONUS_MIN;
				}
				else if (gravityLevel == GravityTable.GravityLevels.High) {
					return Colony.GRAVITY_NOT_TOLERANT_MULTIPLIER_BONUS_MAX;
				}
			}
			else if (gravityTolerance == GravityTable.GravityLevels.High.ToString()) {
				// For a High-tolerant race, the result also depends on the
				// GRAVITY_TOLERANT_HIGH_EXPANDED flag.
				if (gravityLevel == GravityTable.GravityLevels.Low) {
					// When the flag is set, each step down is treated one band better. Low gives
					// MIN instead of MAX, and Normal gives the tolerant bonus instead of MIN.
					if (Colony.GRAVITY_TOLERANT_HIGH_EXPANDED) {
						return Colony.GRAVITY_NOT_TOLERANT_MULTIPLIER_BONUS_MIN;
					}
					return Colony.GRAVITY_NOT_TOLERANT_MULTIPLIER_BONUS_MAX;
				}
				else if (gravityLevel == GravityTable.GravityLevels.Normal) {
					if (Colony.GRAVITY_TOLERANT_HIGH_EXPANDED) {
						return Colony.GRAVITY_TOLERANT_MULTIPLIER_BONUS;
					}
					return Colony.GRAVITY_NOT_TOLERANT_MULTIPLIER_BONUS_MIN;
				}
			}
			// Reached by every combination not returned above.
			return Colony.GRAVITY_TOLERANT_MULTIPLIER_BONUS;
		}		

		#region Localization

		/// <summary>
		/// Always five keys in the fixed order neutral, female singular, male singular, female
		/// plural, male plural. GetLocalizatedDemonyms uses the same order, so indices line up
		/// between the two lists.
		/// </summary>
		public List<string> GetDemonymsKeys() {
			return new List<string> { neutralDemonymKey, femaleSingularDemonymKey, maleSingularDemonymKey, femalePluralDemonymKey, malePluralDemonymKey };
		}

		/// <summary>
		/// A null language means the current localisation language is used.
		/// </summary>
		public List<string> GetLocalizatedDemonyms(Language language = null) {
			if (language == null) {
				language = Localization.Get().GetCurrentLanguage();
			}
			return new List<string> { language.GetText(neutralDemonymKey), language.GetText(femaleSingularDemonymKey), language.GetText(maleSingularDemonymKey), language.GetText(femalePluralDemonymKey), language.GetText(malePluralDemonymKey) };
		}

		#endregion


		/// <summary>
		/// Built-in races return their own key. Custom races return the key of the race they were
		/// copied from.
		/// </summary>
		public string GetStereotype() {
			return stereotype != null && stereotype.Length > 0 ? stereotype : key;
		}


		/// <summary>
		/// One possible reward entry. When the data omits min or max they become 1, and an
		/// unrecognised reward string leaves the zero value CREDITS.
		/// </summary>
		[GameData]
		public struct RewardChance {
			public float chance;
			public RewardTypeEnum reward;
			public int min;
			public int max;
		}
		/// <summary>
		/// The data strings "credits", "tech", "population" and "ship" map onto these values in
		/// that order.
		/// </summary>
		public enum RewardTypeEnum { CREDITS, TECH, POPULATION, SHIP_BLUEPRINT }

		/// <summary>
		/// Called once per YAML mapping entry. It switches on the key text, and keys with no case
		/// are silently ignored. Scalar values are cast and parsed directly, so a value of the
		/// wrong YAML shape or malformed numeric text throws. List-valued keys clear or replace
		/// their field, so a repeated key replaces earlier data rather than merging with it.
		/// </summary>
		public override void DeSerializeMappingEntry(QiHe.Yaml.Grammar.MappingEntry entry) {

			switch (((QiHe.Yaml.Grammar.Scalar)entry.Key).Text) {

				case "name":
					name = ((QiHe.Yaml.Grammar.Scalar)entry.Value).Text;
					break;

				case "empireName":
					empireName = ((QiHe.Yaml.Grammar.Scalar)entry.Value).Text;
					break;

				case "neutralDemonymKey":
					neutralDemonymKey = ((QiHe.Yaml.Grammar.Scalar)entry.Value).Text;
					break;

				case "femaleSingularDemonymKey":
					femaleSingularDemonymKey = ((QiHe.Yaml.Grammar.Scalar)entry.Value).Text;
					break;

				case "maleSingularDemonymKey":
					maleSingularDemonymKey = ((QiHe.Yaml.Grammar.Scalar)entry.Value).Text;
					break;

				case "femalePluralDemonymKey":
					femalePluralDemonymKey = ((QiHe.Yaml.Grammar.Scalar)entry.Value).Text;
					break;

				case "malePluralDemonymKey":
					malePluralDemonymKey = ((QiHe.Yaml.Grammar.Scalar)entry.Value).Text;
					break;

				case "nameAbbreviation":
					nameAbbreviation = ((QiHe.Yaml.Grammar.Scalar)entry.Value).Text;
					break;

				case "shortDescription":
					shortDescription = ((QiHe.Yaml.Grammar.Scalar)entry.Value).Text;
					break;

				case "filename":
					filename = ((QiHe.Yaml.Grammar.Scalar)entry.Value).Text;
					break;

				case "description":
					description = ((QiHe.Yaml.Grammar.Scalar)entry.Value).Text;
					break;

				case "audio":
					audio = ((QiHe.Yaml.Grammar.Scalar)entry.Value).Text;
					break;

				case "audioAdvisor":
					audioAdvisor = ((QiHe.Yaml.Grammar.Scalar)entry.Value).Text;
					break;

				case "iconIndexInUI":
					// int.Parse needs plain integer text; a value such as "3.0" throws.
					iconIndexInUI = int.Parse(((QiHe.Yaml.Grammar.Scalar)entry.Value).Text);
					break;

				case "thumbnail":
					thumbnail = ((QiHe.Yaml.Grammar.Scalar)entry.Value).Text;
					break;

				case "thumbnailBig":
					thumbnailBig = ((QiHe.Yaml.Grammar.Scalar)entry.Value).Text;
					break;

				case "logo":
					logo = ((QiHe.Yaml.Grammar.Scalar)entry.Value).Text;
					break;

				case "logoBig":
					logoBig = ((QiHe.Yaml.Grammar.Scalar)entry.Value).Text;
					break;

				case "cityLight":
					cityLight = ((QiHe.Yaml.Grammar.Scalar)entry.Value).Text;
					break;

				// colorR resets color to 0 before adding its bits. It must therefore precede
				// colorG and colorB in the data, or their bits are wiped.
				case "colorR":
					colorR = uint.Parse(((QiHe.Yaml.Grammar.Scalar)entry.Value).Text);
					this.color = 0;
					this.color |= colorR << 16;
					break;

				case "colorG":
					colorG = uint.Parse(((QiHe.Yaml.Grammar.Scalar)entry.Value).Text);
					// The bitwise OR assumes each component is at most 255. Larger values spill
					// into the neighbouring channel's bits.
					this.color |= colorG << 8;
					break;

				case "colorB":
					colorB = uint.Parse(((QiHe.Yaml.Grammar.Scalar)entry.Value).Text);
					this.color |= colorB;
					break;

				case "focus":
					focus = ((QiHe.Yaml.Grammar.Scalar)entry.Value).Text;
					break;

				case "class":
					classType = ((QiHe.Yaml.Grammar.Scalar)entry.Value).Text;
					break;

				case "government":
					government = ((QiHe.Yaml.Grammar.Scalar)entry.Value).Text;
					break;

				case "government_advanced":
					government_advanced = ((QiHe.Yaml.Grammar.Scalar)entry.Value).Text;
					break;

				case "homeSystem":
					homeSystem = ((QiHe.Yaml.Grammar.Scalar)entry.Value).Text;
					break;

				case "emperorTitle":
					emperorTitle = ((QiHe.Yaml.Grammar.Scalar)entry.Value).Text;
					break;

				case "firstContactText":
					firstContactText = ((QiHe.Yaml.Grammar.Scalar)entry.Value).Text;
					break;

				case "emperorNames":
					List<QiHe.Yaml.Grammar.DataItem> emperorNamesList = ((QiHe.Yaml.Grammar.Sequence)entry.Value).Entries;
					// Each sequence item is turned into a name through its ToString.
					emperorNames = emperorNamesList.Select(e => e.ToString()).ToArray();
					break;

				case "type":
					type = ((QiHe.Yaml.Grammar.Scalar)entry.Value).Text;
					break;

				case "defaultFleetIcon":
					defaultFleetIcon = ((QiHe.Yaml.Grammar.Scalar)entry.Value).Text;
					break;

				case "isAvailable":
					isAvailable = bool.Parse(((QiHe.Yaml.Grammar.Scalar)entry.Value).Text);
					break;

				case "engageChancesBase":
					engageChancesBase = int.Parse(((QiHe.Yaml.Grammar.Scalar)entry.Value).Text);
					break;

				case "engageChancesVariation":
					engageChancesVariation = int.Parse(((QiHe.Yaml.Grammar.Scalar)entry.Value).Text);
					break;

				case "racialPerks":
					List<QiHe.Yaml.Grammar.DataItem> perks = ((QiHe.Yaml.Grammar.Sequence)entry.Value).Entries;
					// Clearing first makes a repeated racialPerks key replace the earlier perk
					// set.
					racialPerks.Clear();
					foreach (QiHe.Yaml.Grammar.Mapping m in perks) {
						RacialPerk perk = null;
						int level = 0;

						// Sub-keys are found by name inside each mapping. A missing level leaves
						// 0, and an entry with no racialPerk key is skipped.
						QiHe.Yaml.Grammar.MappingEntry perkEntry = m.Entries.FirstOrDefault(e => e.Key.ToString() == "racialPerk");
						if (perkEntry != null && perkEntry.Value != null) {
							perk = RacialPerk.Get(perkEntry.Value.ToString());
						}

						QiHe.Yaml.Grammar.MappingEntry levelEntry = m.Entries.FirstOrDefault(e => e.Key.ToString() == "level");
						if (levelEntry != null && levelEntry.Value != null) {
							level = int.Parse(levelEntry.Value.ToString());
						}
						if(perk != null) {
							racialPerks[perk] = level;
						}
					}
					break;

				case "personalities":
					List<QiHe.Yaml.Grammar.DataItem> personalitiesList = ((QiHe.Yaml.Grammar.Sequence)entry.Value).Entries;
					// Clearing first makes a repeated personalities key replace the earlier list.
					personalities.Clear();

					foreach (QiHe.Yaml.Grammar.Mapping m in personalitiesList) {

						// Every personality mapping needs a personality key, because
						// nameEntry.Value is used without a null check.
						QiHe.Yaml.Grammar.MappingEntry nameEntry = m.Entries.FirstOrDefault(e => e.Key.ToString() == "personality");
						MajorCivilization.Personality personality = new MajorCivilization.Personality();
						personality.name = nameEntry.Value.ToString();

						// Loops over all entries, including the personality name itself, which
						// matches no case and is skipped.
						foreach (QiHe.Yaml.Grammar.MappingEntry propertyEntry in m.Entries) {
							switch (((QiHe.Yaml.Grammar.Scalar)propertyEntry.Key).Text) {
								case "chance":
									// chance is stored as written and is the only value here not
									// divided by ten.
									personality.chance = Utils.ParseFloat(((QiHe.Yaml.Grammar.Scalar)propertyEntry.Value).Text);
									break;

								case "territoriality":
									// Trait values are divided by ten, so a trait written as 7 is
									// stored as 0.7 and one written as 10 as 1.0.
									personality.territoriality = Utils.ParseFloat(((QiHe.Yaml.Grammar.Scalar)propertyEntry.Value).Text) / 10f;
									break;

								case "honorable":
									personality.honorable = Utils.ParseFloat(((QiHe.Yaml.Grammar.Scalar)propertyEntry.Value).Text) / 10f;
									break;

								case "irascible":
									personality.irascible = Utils.ParseFloat(((QiHe.Yaml.Grammar.Scalar)propertyEntry.Value).Text) / 10f;
									break;

								case "pacifist":
									personality.pacifist = Utils.ParseFloat(((QiHe.Yaml.Grammar.Scalar)propertyEntry.Value).Text) / 10f;
									break;

								case "respectful":
									personality.respectful = Utils.ParseFloat(((QiHe.Yaml.Grammar.Scalar)propertyEntry.Value).Text) / 10f;
									break;

								case "expansionist":
									personality.expansionist = Utils.ParseFloat(((QiHe.Yaml.Grammar.Scalar)propertyEntry.Value).Text) / 10f;
									break;

								case "opportunist":
									personality.opportunist = Utils.ParseFloat(((QiHe.Yaml.Grammar.Scalar)propertyEntry.Value).Text) / 10f;
									break;

								case "defensiveness":
									personality.defensiveness = Utils.ParseFloat(((QiHe.Yaml.Grammar.Scalar)propertyEntry.Value).Text) / 10f;
									break;

								case "cohesivity":
									personality.cohesivity = Utils.ParseFloat(((QiHe.Yaml.Grammar.Scalar)propertyEntry.Value).Text) / 10f;
									break;

								case "growthInclination":
									// These two fields still receive their values, scaled the same
									// way as the other traits.
									personality.DEPRECATED_growthInclination = Utils.ParseFloat(((QiHe.Yaml.Grammar.Scalar)propertyEntry.Value).Text) / 10f;
									break;

								case "productivityInclination":
									personality.DEPRECATED_productivityInclination = Utils.ParseFloat(((QiHe.Yaml.Grammar.Scalar)propertyEntry.Value).Text) / 10f;
									break;

								case "heavyArmy":
									// The scaling by ten applies in the same way to every
									// remaining trait down to tradeInclination.
									personality.heavyArmy = Utils.ParseFloat(((QiHe.Yaml.Grammar.Scalar)propertyEntry.Value).Text) / 10f;
									break;

								case "espionageAggressiveness":
									personality.espionageAggressiveness = Utils.ParseFloat(((QiHe.Yaml.Grammar.Scalar)propertyEntry.Value).Text) / 10f;
									break;

								case "militarist":
									personality.militarist = Utils.ParseFloat(((QiHe.Yaml.Grammar.Scalar)propertyEntry.Value).Text) / 10f;
									break;

								case "ecologist":
									personality.ecologist = Utils.ParseFloat(((QiHe.Yaml.Grammar.Scalar)propertyEntry.Value).Text) / 10f;
									break;

								case "industrialist":
									personality.industrialist = Utils.ParseFloat(((QiHe.Yaml.Grammar.Scalar)propertyEntry.Value).Text) / 10f;
									break;

								case "technologist":
									personality.technologist = Utils.ParseFloat(((QiHe.Yaml.Grammar.Scalar)propertyEntry.Value).Text) / 10f;
									break;

								case "diplomat":
									personality.diplomat = Utils.ParseFloat(((QiHe.Yaml.Grammar.Scalar)propertyEntry.Value).Text) / 10f;
									break;

								case "boldness":
									personality.boldness = Utils.ParseFloat(((QiHe.Yaml.Grammar.Scalar)propertyEntry.Value).Text) / 10f;
									break;

								case "resentful":
									personality.resentful = Utils.ParseFloat(((QiHe.Yaml.Grammar.Scalar)propertyEntry.Value).Text) / 10f;
									break;

								case "grateful":
									personality.grateful = Utils.ParseFloat(((QiHe.Yaml.Grammar.Scalar)propertyEntry.Value).Text) / 10f;
									break;

								case "stellarConverterInclination":
									personality.stellarConverterInclination = Utils.ParseFloat(((QiHe.Yaml.Grammar.Scalar)propertyEntry.Value).Text) / 10f;
									break;

								case "bioBombInclination":
									personality.bioBombInclination = Utils.ParseFloat(((QiHe.Yaml.Grammar.Scalar)propertyEntry.Value).Text) / 10f;
									break;

								case "invasionInclination":
									personality.invasionInclination = Utils.ParseFloat(((QiHe.Yaml.Grammar.Scalar)propertyEntry.Value).Text) / 10f;
									break;

								case "retreatInclination":
									personality.retreatInclination = Utils.ParseFloat(((QiHe.Yaml.Grammar.Scalar)propertyEntry.Value).Text) / 10f;
									break;

								case "tradeInclination":
									personality.tradeInclination = Utils.ParseFloat(((QiHe.Yaml.Grammar.Scalar)propertyEntry.Value).Text) / 10f;
									break;
							}
						}

						personalities.Add(personality);
					}
					break;

				case "racialBiases":
					List<QiHe.Yaml.Grammar.DataItem> biasesList = ((QiHe.Yaml.Grammar.Sequence)entry.Value).Entries;
					// Clearing first makes a repeated racialBiases key replace the earlier set.
					racialBiases.Clear();

					foreach (QiHe.Yaml.Grammar.Mapping m in biasesList) {

						// A bias entry is kept only when both race and bias are present; otherwise
						// it is dropped without error.
						QiHe.Yaml.Grammar.MappingEntry concernedRaceEntry = m.Entries.FirstOrDefault(e => e.Key.ToString() == "race");
						QiHe.Yaml.Grammar.MappingEntry biasEntry = m.Entries.FirstOrDefault(e => e.Key.ToString() == "bias");

						if (concernedRaceEntry != null && biasEntry != null) {
							string concernedRace = concernedRaceEntry.Value.ToString();
							string bias = biasEntry.Value.ToString();
							// RacialBias.Get turns the bias key into the shared bias object.
							racialBiases.Add(concernedRace, RacialBias.Get(bias));
						}
					}
					break;

				case "rewardChances":
					// Clearing first makes a repeated rewardChances key replace the earlier list.
					rewards.Clear();
					List<QiHe.Yaml.Grammar.DataItem> rewardsList = ((QiHe.Yaml.Grammar.Sequence)entry.Value).Entries;

					foreach (QiHe.Yaml.Grammar.Mapping m in rewardsList) {
						RewardChance reward = new RewardChance();

						QiHe.Yaml.Grammar.MappingEntry chanceEntry = m.Entries.FirstOrDefault(e => e.Key.ToString() == "chance");
						if (chanceEntry != null && chanceEntry.Value != null) {
							reward.chance = Utils.ParseFloat(chanceEntry.Value.ToString());
						}

						QiHe.Yaml.Grammar.MappingEntry rewardEntry = m.Entries.FirstOrDefault(e => e.Key.ToString() == "reward");
						if (rewardEntry != null && rewardEntry.Value != null) {
							// A reward string outside the four known ones leaves reward at its
							// default, CREDITS.
							switch (rewardEntry.Value.ToString()) {
								case "credits":
									reward.reward = RewardTypeEnum.CREDITS;
									break;
								case "tech":
									reward.reward = RewardTypeEnum.TECH;
									break;
								case "population":
									reward.reward = RewardTypeEnum.POPULATION;
									break;
								case "ship":
									reward.reward = RewardTypeEnum.SHIP_BLUEPRINT;
									break;
							}
						}

						// min and max each default to 1, so an entry giving only chance and reward
						// yields exactly one unit.
						QiHe.Yaml.Grammar.MappingEntry minEntry = m.Entries.FirstOrDefault(e => e.Key.ToString() == "min");
						if (minEntry != null && minEntry.Value != null) {
							reward.min = int.Parse(minEntry.Value.ToString());
						}
						else {
							reward.min = 1;
						}

						QiHe.Yaml.Grammar.MappingEntry maxEntry = m.Entries.FirstOrDefault(e => e.Key.ToString() == "max");
						if (maxEntry != null && maxEntry.Value != null) {
							reward.max = int.Parse(maxEntry.Value.ToString());
						}
						else {
							reward.max = 1;
						}

						rewards.Add(reward);
					}
					break;

				case "initialCredits":
					initialCredits = Utils.ParseFloat(((QiHe.Yaml.Grammar.Scalar)entry.Value).Text);
					break;

				// This scalar is separate from the rewards list filled from rewardChances.
				case "rewardChance":
					rewardChance = int.Parse(((QiHe.Yaml.Grammar.Scalar)entry.Value).Text);
					break;

				// The twelve roulette cases share one pattern. Each sequence item names an option
				// (biome, size or richness) and a chance, is collected into a string-to-float
				// dictionary, and the dictionary is wrapped in a new ChanceRoulette. A missing
				// option name becomes string.Empty and a missing chance becomes 0. A repeated
				// option name, including two entries that both lack a name, makes Dictionary.Add
				// throw.
				case "homeworldBiomeChances":
					Dictionary<string, float> championBiomeChances = new Dictionary<string, float>();
					List<QiHe.Yaml.Grammar.DataItem> hbcEntriesList = ((QiHe.Yaml.Grammar.Sequence)entry.Value).Entries;
					foreach (QiHe.Yaml.Grammar.Mapping m in hbcEntriesList) {
						string biome = string.Empty;
						float chance = 0;

						QiHe.Yaml.Grammar.MappingEntry biomeEntry = m.Entries.FirstOrDefault(e => e.Key.ToString() == "biome");
						if (biomeEntry != null && biomeEntry.Value != null) {
							biome = biomeEntry.Value.ToString();
						}

						QiHe.Yaml.Grammar.MappingEntry chanceEntry = m.Entries.FirstOrDefault(e => e.Key.ToString() == "chance");
						if (chanceEntry != null && chanceEntry.Value != null) {
							chance = Utils.ParseFloat(chanceEntry.Value.ToString());
						}
						championBiomeChances.Add(biome, chance);
					}
					homeworldBiomeChances = new ChanceRoulette(championBiomeChances);
					break;

				// Same pattern keyed by size. The roulette built here replaces any earlier
				// homeworld size roulette.
				case "homeworldSizeChances":
					Dictionary<string, float> championSizeChances = new Dictionary<string, float>();
					List<QiHe.Yaml.Grammar.DataItem> hsEntriesList = ((QiHe.Yaml.Grammar.Sequence)entry.Value).Entries;
					foreach (QiHe.Yaml.Grammar.Mapping m in hsEntriesList) {
						string size = string.Empty;
						float chance = 0;

						QiHe.Yaml.Grammar.MappingEntry sizeEntry = m.Entries.FirstOrDefault(e => e.Key.ToString() == "size");
						if (sizeEntry != null && sizeEntry.Value != null) {
							size = sizeEntry.Value.ToString();
						}

						QiHe.Yaml.Grammar.MappingEntry chanceEntry = m.Entries.FirstOrDefault(e => e.Key.ToString() == "chance");
						if (chanceEntry != null && chanceEntry.Value != null) {
							chance = Utils.ParseFloat(chanceEntry.Value.ToString());
						}
						championSizeChances.Add(size, chance);
					}
					homeworldSizeChances = new ChanceRoulette(championSizeChances);
					break;

				// Same pattern keyed by richness, for the homeworld.
				case "homeworldRichnessChances":
					Dictionary<string, float> championRichChances = new Dictionary<string, float>();
					List<QiHe.Yaml.Grammar.DataItem> hrEntriesList = ((QiHe.Yaml.Grammar.Sequence)entry.Value).Entries;
					foreach (QiHe.Yaml.Grammar.Mapping m in hrEntriesList) {
						string richness = string.Empty;
						float chance = 0;

						QiHe.Yaml.Grammar.MappingEntry richnessEntry = m.Entries.FirstOrDefault(e => e.Key.ToString() == "richness");
						if (richnessEntry != null && richnessEntry.Value != null) {
							richness = richnessEntry.Value.ToString();
						}

						QiHe.Yaml.Grammar.MappingEntry chanceEntry = m.Entries.FirstOrDefault(e => e.Key.ToString() == "chance");
						if (chanceEntry != null && chanceEntry.Value != null) {
							chance = Utils.ParseFloat(chanceEntry.Value.ToString());
						}
						championRichChances.Add(richness, chance);
					}
					homeworldRichnessChances = new ChanceRoulette(championRichChances);
					break;

				// Same pattern keyed by biome, for secondary planets.
				case "secondaryPlanetBiomeChances":
					Dictionary<string, float> secondaryBiomeChances = new Dictionary<string, float>();
					List<QiHe.Yaml.Grammar.DataItem> secBiomeEntriesList = ((QiHe.Yaml.Grammar.Sequence)entry.Value).Entries;
					foreach (QiHe.Yaml.Grammar.Mapping m in secBiomeEntriesList) {
						string biome = string.Empty;
						float chance = 0;

						QiHe.Yaml.Grammar.MappingEntry biomeEntry = m.Entries.FirstOrDefault(e => e.Key.ToString() == "biome");
						if (biomeEntry != null && biomeEntry.Value != null) {
							biome = biomeEntry.Value.ToString();
						}

						QiHe.Yaml.Grammar.MappingEntry chanceEntry = m.Entries.FirstOrDefault(e => e.Key.ToString() == "chance");
						if (chanceEntry != null && chanceEntry.Value != null) {
							chance = Utils.ParseFloat(chanceEntry.Value.ToString());
						}
						secondaryBiomeChances.Add(biome, chance);
					}
					secondaryPlanetBiomeChances = new ChanceRoulette(secondaryBiomeChances);
					break;

				// Same pattern keyed by size, for secondary planets.
				case "secondaryPlanetSizeChances":
					Dictionary<string, float> secondarySizeChances = new Dictionary<string, float>();
					List<QiHe.Yaml.Grammar.DataItem> secSizeEntriesList = ((QiHe.Yaml.Grammar.Sequence)entry.Value).Entries;
					foreach (QiHe.Yaml.Grammar.Mapping m in secSizeEntriesList) {
						string size = string.Empty;
						float chance = 0;

						QiHe.Yaml.Grammar.MappingEntry sizeEntry = m.Entries.FirstOrDefault(e => e.Key.ToString() == "size");
						if (sizeEntry != null && sizeEntry.Value != null) {
							size = sizeEntry.Value.ToString();
						}

						QiHe.Yaml.Grammar.MappingEntry chanceEntry = m.Entries.FirstOrDefault(e => e.Key.ToString() == "chance");
						if (chanceEntry != null && chanceEntry.Value != null) {
							chance = Utils.ParseFloat(chanceEntry.Value.ToString());
						}
						secondarySizeChances.Add(size, chance);
					}
					secondaryPlanetSizeChances = new ChanceRoulette(secondarySizeChances);
					break;

				// Same pattern keyed by richness, for secondary planets.
				case "secondaryPlanetRichnessChances":
					Dictionary<string, float> secondaryRichChances = new Dictionary<string, float>();
					List<QiHe.Yaml.Grammar.DataItem> secRichEntriesList = ((QiHe.Yaml.Grammar.Sequence)entry.Value).Entries;
					foreach (QiHe.Yaml.Grammar.Mapping m in secRichEntriesList) {
						string richness = string.Empty;
						float chance = 0;

						QiHe.Yaml.Grammar.MappingEntry richnessEntry = m.Entries.FirstOrDefault(e => e.Key.ToString() == "richness");
						if (richnessEntry != null && richnessEntry.Value != null) {
							richness = richnessEntry.Value.ToString();
						}

						QiHe.Yaml.Grammar.MappingEntry chanceEntry = m.Entries.FirstOrDefault(e => e.Key.ToString() == "chance");
						if (chanceEntry != null && chanceEntry.Value != null) {
							chance = Utils.ParseFloat(chanceEntry.Value.ToString());
						}
						secondaryRichChances.Add(richness, chance);
					}
					secondaryPlanetRichnessChances = new ChanceRoulette(secondaryRichChances);
					break;

				// Same pattern keyed by biome, for early-game planets.
				case "earlyGamePlanetBiomeChances":
					Dictionary<string, float> earlyGameBiomeChances = new Dictionary<string, float>();
					List<QiHe.Yaml.Grammar.DataItem> earlyGameBiomeEntriesList = ((QiHe.Yaml.Grammar.Sequence)entry.Value).Entries;
					foreach (QiHe.Yaml.Grammar.Mapping m in earlyGameBiomeEntriesList) {
						string biome = string.Empty;
						float chance = 0;

						QiHe.Yaml.Grammar.MappingEntry biomeEntry = m.Entries.FirstOrDefault(e => e.Key.ToString() == "biome");
						if (biomeEntry != null && biomeEntry.Value != null) {
							biome = biomeEntry.Value.ToString();
						}

						QiHe.Yaml.Grammar.MappingEntry chanceEntry = m.Entries.FirstOrDefault(e => e.Key.ToString() == "chance");
						if (chanceEntry != null && chanceEntry.Value != null) {
							chance = Utils.ParseFloat(chanceEntry.Value.ToString());
						}
						earlyGameBiomeChances.Add(biome, chance);
					}
					earlyGamePlanetBiomeChances = new ChanceRoulette(earlyGameBiomeChances);
					break;

				// Same pattern keyed by size, for early-game planets.
				case "earlyGamePlanetSizeChances":
					Dictionary<string, float> earlyGameSizeChances = new Dictionary<string, float>();
					List<QiHe.Yaml.Grammar.DataItem> earlyGameSizeEntriesList = ((QiHe.Yaml.Grammar.Sequence)entry.Value).Entries;
					foreach (QiHe.Yaml.Grammar.Mapping m in earlyGameSizeEntriesList) {
						string size = string.Empty;
						float chance = 0;

						QiHe.Yaml.Grammar.MappingEntry sizeEntry = m.Entries.FirstOrDefault(e => e.Key.ToString() == "size");
						if (sizeEntry != null && sizeEntry.Value != null) {
							size = sizeEntry.Value.ToString();
						}

						QiHe.Yaml.Grammar.MappingEntry chanceEntry = m.Entries.FirstOrDefault(e => e.Key.ToString() == "chance");
						if (chanceEntry != null && chanceEntry.Value != null) {
							chance = Utils.ParseFloat(chanceEntry.Value.ToString());
						}
						earlyGameSizeChances.Add(size, chance);
					}
					earlyGamePlanetSizeChances = new ChanceRoulette(earlyGameSizeChances);
					break;

				// Same pattern keyed by richness, for early-game planets.
				case "earlyGamePlanetRichnessChances":
					Dictionary<string, float> earlyGameRichChances = new Dictionary<string, float>();
					List<QiHe.Yaml.Grammar.DataItem> earlyGameRichEntriesList = ((QiHe.Yaml.Grammar.Sequence)entry.Value).Entries;
					foreach (QiHe.Yaml.Grammar.Mapping m in earlyGameRichEntriesList) {
						string richness = string.Empty;
						float chance = 0;

						QiHe.Yaml.Grammar.MappingEntry richnessEntry = m.Entries.FirstOrDefault(e => e.Key.ToString() == "richness");
						if (richnessEntry != null && richnessEntry.Value != null) {
							richness = richnessEntry.Value.ToString();
						}

						QiHe.Yaml.Grammar.MappingEntry chanceEntry = m.Entries.FirstOrDefault(e => e.Key.ToString() == "chance");
						if (chanceEntry != null && chanceEntry.Value != null) {
							chance = Utils.ParseFloat(chanceEntry.Value.ToString());
						}
						earlyGameRichChances.Add(richness, chance);
					}
					earlyGamePlanetRichnessChances = new ChanceRoulette(earlyGameRichChances);
					break;

				// Same pattern keyed by biome, for tutorial planets.
				case "tutorialPlanetBiomeChances":
					Dictionary<string, float> tutBiomeChances = new Dictionary<string, float>();
					List<QiHe.Yaml.Grammar.DataItem> tutBiomeEntriesList = ((QiHe.Yaml.Grammar.Sequence)entry.Value).Entries;
					foreach (QiHe.Yaml.Grammar.Mapping m in tutBiomeEntriesList) {
						string biome = string.Empty;
						float chance = 0;

						QiHe.Yaml.Grammar.MappingEntry biomeEntry = m.Entries.FirstOrDefault(e => e.Key.ToString() == "biome");
						if (biomeEntry != null && biomeEntry.Value != null) {
							biome = biomeEntry.Value.ToString();
						}

						QiHe.Yaml.Grammar.MappingEntry chanceEntry = m.Entries.FirstOrDefault(e => e.Key.ToString() == "chance");
						if (chanceEntry != null && chanceEntry.Value != null) {
							chance = Utils.ParseFloat(chanceEntry.Value.ToString());
						}
						tutBiomeChances.Add(biome, chance);
					}
					tutorialPlanetBiomeChances = new ChanceRoulette(tutBiomeChances);
					break;

				// Same pattern keyed by size, for tutorial planets.
				case "tutorialPlanetSizeChances":
					Dictionary<string, float> tutSizeChances = new Dictionary<string, float>();
					List<QiHe.Yaml.Grammar.DataItem> tutSizeEntriesList = ((QiHe.Yaml.Grammar.Sequence)entry.Value).Entries;
					foreach (QiHe.Yaml.Grammar.Mapping m in tutSizeEntriesList) {
						string size = string.Empty;
						float chance = 0;

						QiHe.Yaml.Grammar.MappingEntry sizeEntry = m.Entries.FirstOrDefault(e => e.Key.ToString() == "size");
						if (sizeEntry != null && sizeEntry.Value != null) {
							size = sizeEntry.Value.ToString();
						}

						QiHe.Yaml.Grammar.MappingEntry chanceEntry = m.Entries.FirstOrDefault(e => e.Key.ToString() == "chance");
						if (chanceEntry != null && chanceEntry.Value != null) {
							chance = Utils.ParseFloat(chanceEntry.Value.ToString());
						}
						tutSizeChances.Add(size, chance);
					}
					tutorialPlanetSizeChances = new ChanceRoulette(tutSizeChances);
					break;

				// Same pattern keyed by richness, for tutorial planets.
				case "tutorialPlanetRichnessChances":
					Dictionary<string, float> tutRichChances = new Dictionary<string, float>();
					List<QiHe.Yaml.Grammar.DataItem> tutRichEntriesList = ((QiHe.Yaml.Grammar.Sequence)entry.Value).Entries;
					foreach (QiHe.Yaml.Grammar.Mapping m in tutRichEntriesList) {
						string richness = string.Empty;
						float chance = 0;

						QiHe.Yaml.Grammar.MappingEntry richnessEntry = m.Entries.FirstOrDefault(e => e.Key.ToString() == "richness");
						if (richnessEntry != null && richnessEntry.Value != null) {
							richness = richnessEntry.Value.ToString();
						}

						QiHe.Yaml.Grammar.MappingEntry chanceEntry = m.Entries.FirstOrDefault(e => e.Key.ToString() == "chance");
						if (chanceEntry != null && chanceEntry.Value != null) {
							chance = Utils.ParseFloat(chanceEntry.Value.ToString());
						}
						tutRichChances.Add(richness, chance);
					}
					tutorialPlanetRichnessChances = new ChanceRoulette(tutRichChances);
					break;

				case "moralBase":
					// Utils.ParseFloat is used for float values here and throughout, rather than
					// float.Parse.
					moralBase = Utils.ParseFloat(((QiHe.Yaml.Grammar.Scalar)entry.Value).Text);
					break;

				case "moralBlockadedBonus":
					moralBlockadedBonus = Utils.ParseFloat(((QiHe.Yaml.Grammar.Scalar)entry.Value).Text);
					break;

				case "availableBlueprintTemplates":
					// Each item is a key looked up through
					// SerializedData<ShipBlueprintTemplate>.Get. The whole list is rebuilt from
					// the results, in the order the data lists them.
					availableBlueprintTemplates = ((QiHe.Yaml.Grammar.Sequence)entry.Value).Entries.Select(
						e => SerializedData<ShipBlueprintTemplate>.Get(e.ToString())).ToList();
					break;

				// The YAML key is preferredTechApplications, not the field name preferredTechApps.
				// Each item is looked up the same way as the blueprint templates above.
				case "preferredTechApplications":
					preferredTechApps = ((QiHe.Yaml.Grammar.Sequence)entry.Value).Entries.Select(
						e => SerializedData<TechApplication>.Get(e.ToString())).ToList();
					break;

			}
		}

	}
}
