/*
 * Holds a star type's generation data, filled from YAML by DeSerializeMappingEntry, which switches
 * on each entry's key text and writes the matching field. Weighted lists become ChanceRoulette
 * objects whose outcomes are strings. The orbits dictionary maps an orbit number to an
 * OrbitContentChances. Its RollContentType turns a rolled outcome string into an OrbitContentType.
 * GetRandomPlanetRichness rolls a richness string with the caller's GameRandom, and the localized
 * properties look up name and description as text keys.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Linq;


using System.Collections.Generic;
using QiHe.Yaml.Grammar;


namespace Backend.Galaxy {
	[GameStaticData ()]
	public class StarType : SerializedData<StarType> {
		public const string STAR_BLACK_HOLE = "star_black_hole";
		public const string STAR_YELLOW = "star_yellow";

		public string name;
		public string description;
		/// <summary>
		/// Built from the "richness_chances" list, with each mineral_richness value as an outcome.
		/// It stays null until that key is read, which GetRandomPlanetRichness checks.
		/// </summary>
		public ChanceRoulette planetRichnessChances;
		public string[] names;
		public string[] galaxyViewPrefabs;
		public string[] systemViewPrefabs;
		public ChanceRoulette occupationChances_DEPRECATED;
	    public ChanceRoulette orbitChances;
		public int nebulaeDensity;
		/// <summary>
		/// Keyed by the "orbit" value of each item in the "orbits" list. It starts as an empty
		/// dictionary, so lookups work before any YAML is read.
		/// </summary>
		public Dictionary<int, OrbitContentChances> orbits = new Dictionary<int, OrbitContentChances>();

        [GameData()]
        public struct OrbitContentChances
	    {
		    public ChanceRoulette contentTypeChances;
            public float multipleAsteroidChance;

		    /// <summary>
		    /// Builds its own GameRandom from RNGSeed rather than taking a shared one. With no
		    /// roulette, as in a default-constructed struct, the result is Empty.
		    /// </summary>
		    public OrbitContentType RollContentType(int RNGSeed)
		    {
                GameRandom gameRandom = new GameRandom(RNGSeed);

            if (contentTypeChances != null)
            {
                var rand = contentTypeChances.RollChance(gameRandom);

                // Outcome keys are the enum names written at parse time. For example,
                // {"Planet":0.5,"Asteroid":0.3} can only yield those two outcomes, and any string
                // without a case maps to Empty.
                switch (rand)
                {
                    case "Planet":
                        return OrbitContentType.Planet;
                    case "Asteroid":
                        return OrbitContentType.Asteroid;
                    case "GasGiant":
					    return OrbitContentType.GasGiant;
                    case "Empty":
                        return OrbitContentType.Empty;
                    default:
                        return OrbitContentType.Empty;
                }
			}

            return OrbitContentType.Empty;
		}

	    }

	    public enum OrbitContentType
	    {
		    Planet,
		    Asteroid,
            GasGiant,
			Empty
	    }

		public string LocalizedName { get { return Localization.Get().GetText(name); } }
		public string LocalizedDesc { get { return Localization.Get().GetText(description); } }

		/// <summary>
		/// Takes the caller's GameRandom, so the roll advances that shared generator. It returns
		/// null when no richness_chances were loaded.
		/// </summary>
		public string GetRandomPlanetRichness(GameRandom rng) {
			if (planetRichnessChances != null)
				return planetRichnessChances.RollChance(rng);
			else
				return null;
		}

		/// <summary>
		/// Keys with no case are ignored. The casts to Scalar, Sequence or Mapping throw when the
		/// YAML node has a different shape.
		/// </summary>
		public override void DeSerializeMappingEntry(MappingEntry entry)
		{
			switch (((Scalar)entry.Key).Text)
			{
				case "name":
					name = ((Scalar)entry.Value).Text;
					break;
				case "description":
					description = ((Scalar)entry.Value).Text;
					break;
				case "names":
					names = ((Sequence)entry.Value).Entries.Select((e) => e.ToString()).ToArray();
					break;
				case "nebulaeDensity":
					nebulaeDensity = Int32.Parse(((Scalar)entry.Value).Text);
					break;
				case "orbits":
                    // Clearing first means a repeated "orbits" key replaces the earlier orbit
                    // table instead of merging with it.
                    orbits.Clear();

                    foreach (Mapping data in ((Sequence)entry.Value).Entries)
                    {
                        // An item without "orbit" defaults to orbit 0. Int32.Parse throws on a
                        // value that is not an integer.
                        var orbitVal = 0;
                        var orbitChances = new OrbitContentChances();

                        var orbit = data.Entries.FirstOrDefault(e => e.Key.ToString() == "orbit");
                        if (orbit != null && orbit.Value != null)
                            orbitVal = Int32.Parse(orbit.Value.ToString());

                        var chance = data.Entries.FirstOrDefault(e => e.Key.ToString() == "planetChance");
                        // Only the chance keys present in the item become outcomes. They are named
                        // with the enum's ToString, so they match the cases in RollContentType.
                        var chances = new Dictionary<string, float>();
                        if (chance != null && chance.Value != null)
                            chances.Add(OrbitContentType.Planet.ToString(), Utils.ParseFloat(chance.Value.ToString()));

                        chance = data.Entries.FirstOrDefault(e => e.Key.ToString() == "asteroidFieldChance");
                        if (chance != null && chance.Value != null)
                            chances.Add(OrbitContentType.Asteroid.ToString(), Utils.ParseFloat(chance.Value.ToString()));

					    chance = data.Entries.FirstOrDefault(e => e.Key.ToString() == "gasGiantChance");
					    if (chance != null && chance.Value != null)
						    chances.Add(OrbitContentType.GasGiant.ToString(), Utils.ParseFloat(chance.Value.ToString()));

					    orbitChances.contentTypeChances = new ChanceRoulette(chances);

                        var multipleAsteroid = data.Entries.FirstOrDefault(e => e.Key.ToString() == "multipleObjectChance");
                        if (multipleAsteroid != null && multipleAsteroid.Value != null)
                            orbitChances.multipleAsteroidChance = Utils.ParseFloat(multipleAsteroid.Value.ToString());

					    // Dictionary.Add throws on a duplicate orbit number. This includes two
					    // items that both lack "orbit" and so both land on 0.
					    orbits.Add(orbitVal, orbitChances);
				    }
				    break;
				case "occupationChances":
					// A missing planetCount gives an empty-string key and a missing chance gives
					// 0. Two items with the same count make Add throw.
					var count = string.Empty;
					var chance2 = 0.0f;
					var occupationDictionary = new Dictionary<string, float>();
					foreach (Mapping data in ((Sequence)entry.Value).Entries) {
						count = string.Empty;
						chance2 = 0.0f;

						var jCount = data.Entries.FirstOrDefault(e => e.Key.ToString() == "planetCount");
						if (jCount != null && jCount.Value != null)
							count = jCount.Value.ToString();

						var jChance = data.Entries.FirstOrDefault(e => e.Key.ToString() == "chance");
						if (jChance != null && jChance.Value != null)
							chance2 = Utils.ParseFloat(jChance.Value.ToString());

						occupationDictionary.Add(count, chance2);
					}
					occupationChances_DEPRECATED = new ChanceRoulette(occupationDictionary);
					break;
				case "orbitChances":
					var orbitCount = string.Empty;
					var chance3 = 0.0f;
					var orbitDictionary = new Dictionary<string, float>();
					foreach (Mapping data in ((Sequence)entry.Value).Entries)
				    {
					    orbitCount = string.Empty;
					    chance3 = 0.0f;

					    var jCount = data.Entries.FirstOrDefault(e => e.Key.ToString() == "orbit");
					    if (jCount != null && jCount.Value != null)
						    orbitCount = jCount.Value.ToString();

					    var jChance = data.Entries.FirstOrDefault(e => e.Key.ToString() == "chance");
					    if (jChance != null && jChance.Value != null)
						    chance3 = Utils.ParseFloat(jChance.Value.ToString());

					    orbitDictionary.Add(orbitCount, chance3);
				    }

				    orbitChances = new ChanceRoulette(orbitDictionary);
				    break;
				case "richness_chances":
					var value = string.Empty;
					var chance4 = 0.0f;
					var richnessChanceDictionary = new Dictionary<string, float>();
					foreach (Mapping data in ((Sequence)entry.Value).Entries) {
						value = string.Empty;
						chance4 = 0.0f;

						var jValue = data.Entries.FirstOrDefault(e => e.Key.ToString() == "mineral_richness");
						if (jValue != null && jValue.Value != null)
							value = jValue.Value.ToString();

						var jChance = data.Entries.FirstOrDefault(e => e.Key.ToString() == "chance");
						if (jChance != null && jChance.Value != null)
							chance4 = Utils.ParseFloat(jChance.Value.ToString());

						richnessChanceDictionary.Add(value, chance4);
					}
					planetRichnessChances = new ChanceRoulette(richnessChanceDictionary);
					break;
				case "galaxy_view_prefabs":
					galaxyViewPrefabs = ((Sequence)entry.Value).Entries.Select((e) => e.ToString()).ToArray();
					break;
				case "system_view_prefabs":
					systemViewPrefabs = ((Sequence)entry.Value).Entries.Select((e) => e.ToString()).ToArray();
					break;
			}
        }
	}
}
