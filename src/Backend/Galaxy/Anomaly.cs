/*
 * Places and manages collectible space anomalies, using static rules read by
 * DeSerializeGlobalMapping to decide when they appear, how many appear and what kind.
 * OnGalaxyGeneration or OnTurn first triggers SpawnInitialAnomalies near each major civilization's
 * home star, and later calls to OnTurn spawn batches per configured interval. Both paths find a
 * free spot with GenerateAnomalyLocation and build the object with CreateSpaceAnomaly. A new
 * anomaly links itself both ways to the warp nodes of nearby stars, joining the navigation graph,
 * and ConsumeReward hands its treasure to the first visitor and removes those links. The spawn
 * state (remaining count, last spawn turn, next interval index) lives on the Universe.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Backend.Civilizations;
using Backend.Core;
using Backend.Fleets;
using GameCore.Utils;
using QiHe.Yaml.Grammar;
using UnityEngine;

namespace Backend.Galaxy
{
    [GameData]
    public class Anomaly : CelestialBody {
        /// <summary>
        /// Treasure kinds; GetAnomalyType maps the config's type strings onto them.
        /// </summary>
        public enum AnomalyTypeEnum {
            CREDITS,
            TECH,
            SHIP_BLUEPRINT
        };
        /// <summary>
        /// Ship keys passed to CollectTreasure. The list is set from the interval data at creation
        /// and is the same list instance as that interval's.
        /// </summary>
        public List<string> shipAvailability = new List<string>();

        /// <summary>
        /// Turn on which the first anomalies appear. A value of 0 means they are placed during
        /// galaxy generation.
        /// </summary>
        public static int turnOfFirstAnomalySpawn;
        public static int anomaliesOverStarsPercentage;
        /// <summary>
        /// Percentage of live major civilizations used for the first OnTurn batch, applied while no
        /// spawn has happened yet.
        /// </summary>
        public static int initialAnomaliesOverPlayersPercentage;

		public AnomalyTypeEnum anomalyType;
		/// <summary>
		/// Reward size, drawn between the chosen treasure config's min and max.
		/// </summary>
		public int amount;

        /// <summary>
        /// Set by ConsumeReward so that a reward is handed out only once.
        /// </summary>
        public bool consumed;

        /// <summary>
        /// Credit amount drawn from the "credits" config for every anomaly, whatever treasure type
        /// was picked, and passed to CollectTreasure.
        /// </summary>
        public int defaultCredits;

        /// <summary>
        /// Checksum description shared by all anomalies and built lazily by GetChecksumObject.
        /// </summary>
        private static CheckSum checksum;

        /// <summary>
        /// Settings for one treasure type: chance is its weight against the roll in
        /// CreateSpaceAnomaly, and min and max bound the drawn amount.
        /// </summary>
        public struct AnomalyConfig {
            public int chance, min, max;
        }

        /// <summary>
        /// Settings for one spawn wave. The interval is the number of turns since the last spawn,
        /// and the percentage is applied to the count of live major civilizations.
        /// </summary>
        public struct AnomalyInterval {
            public int interval;
            public int anomaliesOverPlayersPercentage;
            public List<string> shipAvailability;
            public Dictionary<string, AnomalyConfig> anomalyTypeChances;
        }

        /// <summary>
        /// Used for the initial spawns and whenever nextInterval runs past anomalyIntervals.
        /// Intervals with missing keys copy their values from it.
        /// </summary>
        public static AnomalyInterval defaultInterval;
        public static List<AnomalyInterval> anomalyIntervals = new List<AnomalyInterval>();

		public Anomaly() {
		}

		public Anomaly(Universe localUniverse) : base(localUniverse) {
		}

        public static void OnTurn(Universe localUniverse)
        {
            // On the configured turn the initial per-civilization anomalies are placed. After that
            // turn, spawning continues only while the universe still has anomalies left to place.
            if (Anomaly.turnOfFirstAnomalySpawn == localUniverse.turn)
            {
                SpawnInitialAnomalies(localUniverse);
            }
            else if (Anomaly.turnOfFirstAnomalySpawn < localUniverse.turn && localUniverse.anomaliesCount > 0)
            {
                AnomalyInterval currentAnomalyData;
                // A lastAnomalySpawn of -1 means nothing has spawned yet. In that case, and once
                // every configured interval has been used, the default interval applies.
                if (localUniverse.lastAnomalySpawn == -1 || localUniverse.nextInterval >= anomalyIntervals.Count)
                {
                    currentAnomalyData = defaultInterval;
                }
                else
                {
                    currentAnomalyData = anomalyIntervals[localUniverse.nextInterval];
                }

                // A wave fires at once if nothing has spawned yet; otherwise it fires exactly when
                // the interval's turn count has passed since the last spawn. For example, a last
                // spawn on turn 20 with interval 5 fires on turn 25 only.
                if (localUniverse.lastAnomalySpawn == -1 || currentAnomalyData.interval == localUniverse.turn - localUniverse.lastAnomalySpawn)
                {
                    float percentage = (localUniverse.lastAnomalySpawn == -1 ? initialAnomaliesOverPlayersPercentage : currentAnomalyData.anomaliesOverPlayersPercentage) * 0.01f;
                    // Example: 6 live major civilizations at 30 percent give ceil(1.8) = 2
                    // anomalies, capped by the remaining anomaliesCount.
                    int anomaliesToSpawn = Math.Min((int)Math.Ceiling(localUniverse.LiveMajorCivs.Count * percentage), localUniverse.anomaliesCount);

                    List<Anomaly> spawnedAnomalies = new List<Anomaly>(anomaliesToSpawn);

                    for (int i = 0; i < anomaliesToSpawn; i++)
                    {
                        // Each anomaly gets its own generator, seeded from the initial seed, the
                        // remaining count and its index.
                        GameRandom random = new GameRandom(localUniverse.initialSeed * localUniverse.anomaliesCount + i);
                        Vec3 anomalyPosition = GenerateAnomalyLocation(localUniverse, random.Next());
                        // Vec3.zero marks a failed search. The anomaly is skipped and is not
                        // deducted from the remaining count.
                        if (anomalyPosition == Vec3.zero) continue;

                        spawnedAnomalies.Add(CreateSpaceAnomaly(localUniverse, anomalyPosition, currentAnomalyData, random.Next()));
                    }

                    // Only anomalies actually created reduce the budget. The interval index
                    // advances even when the default interval was used.
                    localUniverse.anomaliesCount -= spawnedAnomalies.Count;
                    localUniverse.lastAnomalySpawn = localUniverse.turn;
                    localUniverse.nextInterval++;
                }
            }
        }

		/// <summary>
		/// Anomalies never block a civilization.
		/// </summary>
		public override bool CanBlock(Civilization civ, bool bIgnoreFleets = false) {
			return false;
		}

        /// <summary>
        /// Names the anomaly after the first connected node that belongs to a star. Once the
        /// connections are cleared on consumption it falls back to plain "Anomaly", which also
        /// changes GetChecksumName.
        /// </summary>
        public override string ToString() {
            foreach (NavigationNode node in this.connections) {
                if (node.GetStar() != null) return "Anomaly [" + node.GetStar().ToStringShort() + "]";
            }
            return "Anomaly";
        }

        public override string ToStringShort() {
            return ToString();
        }

        /// <summary>
        /// Unknown or null type strings, including "credits", yield CREDITS.
        /// </summary>
        public static AnomalyTypeEnum GetAnomalyType(string type) {
            switch (type) {
                case "tech":
                    return AnomalyTypeEnum.TECH;
                case "ship":
                    return AnomalyTypeEnum.SHIP_BLUEPRINT;
                default:
                    return AnomalyTypeEnum.CREDITS;
            }
        }

        /// <summary>
        /// Builds an anomaly at the given position from one interval's settings and registers it in
        /// universe.anomalies.
        /// </summary>
        public static Anomaly CreateSpaceAnomaly(Universe universe, Vec3 position, AnomalyInterval intervalData, int RNGSeed)
        {
            Anomaly anomaly = new Anomaly(universe);

            GameRandom random = new GameRandom(RNGSeed);
            // Weighted pick over anomalyTypeChances in the dictionary's enumeration order: each
            // entry whose chance is below the remaining roll subtracts its chance, and the first
            // entry that is not below it wins. Example: tech 30, ship 20, credits 50 with a roll
            // of 40; tech leaves 10, ship's 20 is not below 10, so SHIP_BLUEPRINT is chosen. If no
            // entry wins, treasureName stays null, the type becomes CREDITS and the config keeps
            // its default values.
            int val = random.Next(0, 100);
            AnomalyConfig currentConfig = new AnomalyConfig();
            string treasureName = null;
            foreach (var config in intervalData.anomalyTypeChances)
            {
                if (treasureName == null)
                {
                    if (config.Value.chance < val)
                    {
                        val -= config.Value.chance;
                    }
                    else
                    {
                        currentConfig = config.Value;
                        treasureName = config.Key;
                    }
                }

                // The "credits" entry always sets defaultCredits, even after another type was
                // chosen, and its extra draw shifts the later amount roll.
                if (config.Key == "credits")
                {
                    anomaly.defaultCredits = random.Next(config.Value.min, config.Value.max);
                }
            }

            anomaly.shipAvailability = intervalData.shipAvailability;

            anomaly.amount = random.Next(currentConfig.min, currentConfig.max);

            anomaly.position = position;
            anomaly.anomalyType = GetAnomalyType(treasureName);

            // Must follow setting the position, because CreateConnections measures distances from
            // it.
            anomaly.CreateConnections();

			universe.anomalies.Add(anomaly);

            return anomaly;
        }

        /// <summary>
        /// Links this anomaly both ways to every child node of each star closer than
        /// universe.AnomalyHop. Several stars may contribute, or none if all stars are farther
        /// away.
        /// </summary>
        public void CreateConnections() {
            Star[] starList = universe.stars.ToArray();
            foreach(Star s in starList) {
                if ((this.position - s.position).Length() < universe.AnomalyHop) {
                    foreach (NavigationNode warp in s.Childs) {
                        this.connections.Add(warp);
                        warp.connections.Add(this);
                    }
                }
            }
        }

        /// <summary>
        /// Removes the back-link from each connected node first, then empties this side, so no node
        /// keeps a reference to the anomaly.
        /// </summary>
        public void ClearConnections() {
            foreach (NavigationNode warp in this.connections) {
                warp.connections.Remove(this);
            }
            this.connections.Clear();
        }

        /// <summary>
        /// Only the first call has any effect, because consumed is set before any callback runs and
        /// a re-entry from a callback does nothing. The fleet notice, the civilization's treasure,
        /// its achievement and a visit message run in that order, and the anomaly is then unlinked
        /// from navigation.
        /// </summary>
        public void ConsumeReward(Civilization colonizer, Fleet fleet) 
        {
            if (!consumed) {
                consumed = true;
                fleet.OnAnomalyCollected(this);

                colonizer.CollectTreasure(fleet, this.anomalyType, shipAvailability, defaultCredits);

                colonizer.OnAchievementEvent(Achievements.AchievementEventType.DISCOVER_ANOMALY, 1);
                universe.DispatchMessage(new MessageOnAnomalyVisited(this.ID, fleet.ID));

                this.ClearConnections();
            }
        }

        /// <summary>
        /// Searches for a point near a star's warp node that is far enough from every star and
        /// every other anomaly and is not visible. Returns Vec3.zero if no such point is found.
        /// </summary>
        public static Vec3 GenerateAnomalyLocation(Universe universe, int RNGSeed, Star neigbourStar = null) {
            GameRandom random = new GameRandom(RNGSeed);

            Star[] starList = universe.Stars.ToArray();

            List<NavigationNode> nodes = new List<NavigationNode>();
			for (int i = 0; i < starList.Length; i++) {
				nodes.AddRange (starList [i].Childs);
			}

            // The minimum keeps an anomaly outside a solar system plus a warp-gate margin. The
            // maximum scanner range sets both the outer offset and the required spacing between
            // anomalies.
            float minimalDistance = SolarSystemGenerator.GetSolarSystemRadius() + 2 * SolarSystemGenerator.WARPGATE_ORBIT_RADIUS_OFFSET;
            float maximalDistance = universe.GetMaximumScannerRange();

            // maxAttempts counts down from 100 to -1000, so up to 1100 candidate points are
            // judged. After 100 failures a neighbour-star search widens to neighbouring stars, and
            // the pass that reaches -1000 returns Vec3.zero whatever its result.
            int maxAttempts = 100;
            bool retry = true;
            while (retry) {
                retry = false;

                NavigationNode parent = null;

                // Without a neighbour star, any warp node in the galaxy can serve as the anchor.
                if (neigbourStar == null) {
                    parent = nodes[random.Next(nodes.Count)];
                } else if (maxAttempts <= 0) {
                    List<NavigationNode> neighboursPoints = new List<NavigationNode>();
                    neighboursPoints.AddRange(neigbourStar.Childs);

                    foreach (Star neighbour in neigbourStar.GetNeighbouringStars()) {
                        neighboursPoints.AddRange(neighbour.Childs);
                    }

                    parent = neighboursPoints[random.Next(neighboursPoints.Count)];
                } else {
					parent = neigbourStar.Childs.ToArray() [random.Next (neigbourStar.Childs.Count ())];
                }



                // The point lies in the xy-plane at a random angle, at a distance between the two
                // limits from the anchor node. For example, limits 10 and 30 with NextDouble
                // returning 0.5 give a distance of 20.
                float distance = minimalDistance + (float)random.NextDouble() * (maximalDistance - minimalDistance);
                float angle = (float)(random.NextDouble() * Math.PI * 2);
                Vec3 pos = parent.position + new Vec3((float)Math.Sin(angle), (float)Math.Cos(angle), 0) * distance;

                // Keeps the point within AnomalyHop of the anchor's root, the same limit
                // CreateConnections uses when linking stars.
                if ((pos - parent.Root.position).Length() > universe.AnomalyHop)
                {
                    retry = true;
                }

                for (int i = 0; i < starList.Length; i++) {
                    if ((pos - starList[i].position).Length() < minimalDistance) {
                        retry = true;
                        break;
                    }
                }

                // Both placed anomalies and the universe's recorded anomaly locations count as
                // taken spots.
                for (int i = 0; i < universe.anomalies.Count; i++) {
                    if ((pos - universe.anomalies[i].position).Length() < maximalDistance) {
                        retry = true;
                        break;
                    }
                }

                for (int i = 0; i < universe.anomalyLocations.Count; i++) {
                    if ((pos - universe.anomalyLocations[i]).Length() < maximalDistance) {
                        retry = true;
                        break;
                    }
                }

                // Visible points are rejected.
                if (universe.IsPositionVisible(pos)) {
                    retry = true;
                }

                if (retry && maxAttempts > -1000) {
                    maxAttempts--;
                } else {
                    if (maxAttempts <= -1000) {
                        return Vec3.zero;
                    }

                    return pos;
                }
            }

            Debug.LogWarning("Unable to find valid position, returning default vector");
            return new Vec3();
        }

        /// <summary>
        /// Built once for the whole type and then reused; it combines the position and the anomaly
        /// type.
        /// </summary>
        public CheckSum GetChecksumObject() {
            if (checksum == null) {
                checksum = new CheckSum();
                checksum.AddMethod(this, "CS_Position");
                checksum.AddMethod(this, "CS_AnomalyType");
            }
            return checksum;
        }

        public int CS_Position() {
            return this.Position.GetChecksum();
        }

        /// <summary>
        /// Uses the enum ordinal as the checksum, so reordering AnomalyTypeEnum changes the value.
        /// </summary>
        public int CS_AnomalyType() {
            return (int)this.anomalyType;
        }

        public override List<IChecksum> GetSubChecksums() {
            return base.GetSubChecksums();
        }

        public override string GetChecksumName()
        {
            return string.Format("Anomaly:{0}", ToString());
        }



        /// <summary>
        /// Reads the global anomaly settings from a YAML mapping, handling keys in mapping order.
        /// The default_* keys must therefore come before anomaly_intervals, or intervals copy
        /// defaults that are not yet set. Unknown keys are ignored, and numbers go through
        /// int.Parse.
        /// </summary>
        public static void DeSerializeGlobalMapping(Mapping source)
        {
            if (source == null)
            {
                Debug.LogError("Unable to deserialize null mapping");
                return;
            }

            foreach (MappingEntry entry in source.Entries)
            {
                switch (((Scalar)entry.Key).Text)
                {
                    case "turn_of_first_anomaly_spawn":
                        turnOfFirstAnomalySpawn = int.Parse(entry.Value.ToString());
                        break;
                    case "anomalies_over_stars_percentage":
                        anomaliesOverStarsPercentage = int.Parse(entry.Value.ToString());
                        break;
                    case "initial_anomalies_over_players_percentage":
                        initialAnomaliesOverPlayersPercentage = int.Parse(entry.Value.ToString());
                        break;
                    case "default_anomaly_interval":
                        defaultInterval.interval = int.Parse(entry.Value.ToString());
                        break;
                    case "default_anomalies_over_players_percentage":
                        defaultInterval.anomaliesOverPlayersPercentage = int.Parse(entry.Value.ToString());
                        break;
                    case "default_treasure_type_chances":
                        // Each listed config starts at min 1, max 1, chance 0 and overrides only
                        // the keys present. Its type string becomes the dictionary key.
                        defaultInterval.anomalyTypeChances = new Dictionary<string, AnomalyConfig>();
                        foreach (Mapping config in ((Sequence)entry.Value).Entries)
                        {
                            string configType = null;
                            AnomalyConfig parsedConfig = new AnomalyConfig();
                            parsedConfig.min = 1;
                            parsedConfig.max = 1;
                            parsedConfig.chance = 0;

                            MappingEntry typeEntry = config.Entries.FirstOrDefault(e => e.Key.ToString() == "type");
                            if (typeEntry != null && typeEntry.Value != null)
                            {
                                configType = typeEntry.Value.ToString();
                            }

                            MappingEntry minEntry = config.Entries.FirstOrDefault(e => e.Key.ToString() == "min");
                            if (minEntry != null && minEntry.Value != null)
                            {
                                parsedConfig.min = int.Parse(minEntry.Value.ToString());
                            }

                            MappingEntry maxEntry = config.Entries.FirstOrDefault(e => e.Key.ToString() == "max");
                            if (maxEntry != null && maxEntry.Value != null)
                            {
                                parsedConfig.max = int.Parse(maxEntry.Value.ToString());
                            }

                            MappingEntry chanceEntry = config.Entries.FirstOrDefault(e => e.Key.ToString() == "chance");
                            if (chanceEntry != null && chanceEntry.Value != null)
                            {
                                parsedConfig.chance = int.Parse(chanceEntry.Value.ToString());
                            }

                            defaultInterval.anomalyTypeChances.Add(configType, parsedConfig);
                        }
                        break;
                    case "default_ship_availability":
                        // Each entry is stored as its text.
                        defaultInterval.shipAvailability = ((Sequence)entry.Value).Entries.Select(e => e.ToString()).ToList();
                        break;
                    case "anomaly_intervals":
                        // Reloading replaces the interval list. The order here is the order OnTurn
                        // walks through via nextInterval.
                        anomalyIntervals.Clear();
                        foreach (Mapping interval in ((Sequence)entry.Value).Entries)
                        {
                            AnomalyInterval parsedInterval = new AnomalyInterval();

                            MappingEntry intervalEntry = interval.Entries.FirstOrDefault(e => e.Key.ToString() == "interval");
                            if (intervalEntry != null && intervalEntry.Value != null)
                            {
                                parsedInterval.interval = int.Parse(intervalEntry.Value.ToString());
                            }
                            else
                            {
                                parsedInterval.interval = defaultInterval.interval;
                            }

                            MappingEntry anomaliesPercentage = interval.Entries.FirstOrDefault(e => e.Key.ToString() == "anomalies_over_players_percentage");
                            if (anomaliesPercentage != null && anomaliesPercentage.Value != null)
                            {
                                parsedInterval.anomaliesOverPlayersPercentage = int.Parse(anomaliesPercentage.Value.ToString());
                            }
                            else
                            {
                                parsedInterval.anomaliesOverPlayersPercentage = defaultInterval.anomaliesOverPlayersPercentage;
                            }

                            MappingEntry anomalyShips = interval.Entries.FirstOrDefault(e => e.Key.ToString() == "ship_availability");
                            if (anomalyShips != null && anomalyShips.Value != null)
                            {
                                parsedInterval.shipAvailability = ((Sequence)anomalyShips.Value).Entries.Select(e => e.ToString()).ToList();
                            }
                            else
                            {
                                // Falls back to the very same list object as the default, not a
                                // copy.
                                parsedInterval.shipAvailability = defaultInterval.shipAvailability;
                            }


                            MappingEntry treasureChancesEntry = interval.Entries.FirstOrDefault(e => e.Key.ToString() == "treasure_chances");
                            parsedInterval.anomalyTypeChances = new Dictionary<string, AnomalyConfig>();
                            // Without treasure_chances the interval gets its own copy of the
                            // default dictionary. With it, entries lacking a type are dropped and
                            // the defaults are not merged in.
                            if (treasureChancesEntry != null)
                            {
                                foreach (Mapping config in ((Sequence)treasureChancesEntry.Value).Entries)
                                {
                                    string configType = null;
                                    AnomalyConfig parsedConfig = new AnomalyConfig();
                                    parsedConfig.min = 1;
                                    parsedConfig.max = 1;
                                    parsedConfig.chance = 0;

                                    MappingEntry typeEntry = config.Entries.FirstOrDefault(e => e.Key.ToString() == "type");
                                    if (typeEntry != null && typeEntry.Value != null)
                                    {
                                        configType = typeEntry.Value.ToString();
                                    }

                                    MappingEntry minEntry = config.Entries.FirstOrDefault(e => e.Key.ToString() == "min");
                                    if (minEntry != null && minEntry.Value != null)
                                    {
                                        parsedConfig.min = int.Parse(minEntry.Value.ToString());
                                    }

                                    MappingEntry maxEntry = config.Entries.FirstOrDefault(e => e.Key.ToString() == "max");
                                    if (maxEntry != null && maxEntry.Value != null)
                                    {
                                        parsedConfig.max = int.Parse(maxEntry.Value.ToString());
                                    }

                                    MappingEntry chanceEntry = config.Entries.FirstOrDefault(e => e.Key.ToString() == "chance");
                                    if (chanceEntry != null && chanceEntry.Value != null)
                                    {
                                        parsedConfig.chance = int.Parse(chanceEntry.Value.ToString());
                                    }

                                    if (configType != null)
                                    {
                                        parsedInterval.anomalyTypeChances.Add(configType, parsedConfig);
                                    }
                                }
                            }
                            else
                            {
                                foreach (var treasureData in defaultInterval.anomalyTypeChances)
                                {
                                    parsedInterval.anomalyTypeChances.Add(treasureData.Key, treasureData.Value);
                                }
                            }

                            anomalyIntervals.Add(parsedInterval);
                        }
                        break;
                }
            }
        }

        /// <summary>
        /// Runs at galaxy creation. With a first-spawn turn of 0, the initial anomalies exist
        /// before any turn is played.
        /// </summary>
        internal static void OnGalaxyGeneration(Universe localUniverse)
        {
            if (turnOfFirstAnomalySpawn == 0)
            {
                SpawnInitialAnomalies(localUniverse);
            }
        }

        /// <summary>
        /// Tries to place one anomaly near each major civilization's home star, drawing seeds from
        /// the universe's shared generator. lastAnomalySpawn is set only if at least one anomaly is
        /// placed, and anomaliesCount and nextInterval are left unchanged.
        /// </summary>
        static void SpawnInitialAnomalies(Universe localUniverse)
        {
            MajorCivilization[] majorCivs = localUniverse.MajorCivilizations.ToArray();
            var random = localUniverse.GetRandom();
            for (int i = 0; i < majorCivs.Length; i++)
            {
                // Passing the home star restricts the anchor to that star's warp nodes, widened to
                // neighbouring stars after 100 failed tries.
                Vec3 pos = GenerateAnomalyLocation(localUniverse, random.Next(), majorCivs[i].homeStar);
                if (pos == Vec3.zero) continue;

                CreateSpaceAnomaly(localUniverse, pos, defaultInterval, random.Next());
                localUniverse.lastAnomalySpawn = localUniverse.turn;
            }
        }
    }
}
