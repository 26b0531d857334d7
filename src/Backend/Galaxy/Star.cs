/*
 * Models one star system as a node in the galaxy navigation graph. It owns the system's planets,
 * which AddPlanet registers and SortPlanets orders, along with the star type and per-civilization
 * AI data, and it answers queries about colonies, fleets, exploration and interstellar links. Most
 * colony queries come in two forms: one reads live planet state, the other reads a given
 * civilization's known data, so answers can differ per observer. Neighbour queries start from the
 * star and its children that have interstellar connections, then follow them to the stars they
 * reach, filtered by warpgate availability and movement rules when a civilization is given.
 * DoSupernova and the Antaran portal handlers change the system's state in a fixed order and
 * dispatch messages around the change, while the checksum section adds position, type, fleet count
 * and each planet to state checksums.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using QiHe.Yaml.Grammar;
using UnityEngine;

using Backend.Core;
using Backend.Civilizations;
using Backend.Settlements;
using Backend.Research;
using Backend.Fleets;
using Backend.Achievements;
using Backend.AI;

/// <summary>
/// State of a star that can be represented on frontends
/// </summary>
namespace Backend.Galaxy
{
    /// <summary>
    /// A CelestialBody whose child navigation nodes hold its planets, warpgates, anomalies and
    /// other bodies; IChecksum lets it join state checksums through GetChecksumObject and
    /// GetSubChecksums.
    /// </summary>
    [GameData]
    public class Star : CelestialBody, IChecksum
    {
        /// <summary>
        /// Defaults to true; CanBeHomeWorld returns it unchanged.
        /// </summary>
        public bool canBeHomeworld = true;
        // yaml serializable stuff
        protected string name;
        //

        public static int ORBITS_PER_STAR = 5;
        /// <summary>
        /// Both limits are static, so they are shared by every star, and DeSerializeGlobalMapping
        /// can overwrite them; the initial values stay only when the mapping lacks the key.
        /// </summary>
        public static int MAX_BODIES_PER_ORBIT = 3;

        /// Backend stuff

        public StarType starType;
        public BitField presence;
        public BitField claimStatus;        
        public bool unableToClaim;

        /// <summary>
        /// AddPlanet appends here in call order; SortPlanets replaces this list with a new ordered
        /// list, so any reference to the old list goes stale.
        /// </summary>
        public List<Planet> planets = new List<Planet>();
        /// <summary>
        /// Cached largest orbitDistance; 0 means not yet computed, and GetBiggerOrbitRadius rescans
        /// the planets while it stays 0. AddPlanet raises it as planets arrive.
        /// </summary>
        public float biggerOrbitRadius;
        /// <summary>
        /// Highest orbitIndex seen by AddPlanet; it starts at 0 and is never lowered, even when
        /// planets are destroyed.
        /// </summary>
        public int farthestOrbit;
        public AIStar aiStar = new AIStar();

        public bool isOrionStar;
        /// <summary>
        /// Holds the type to restore: OnAntaranPortalOpened saves the current type here, and
        /// OnAntaranPortalClosed swaps it back.
        /// </summary>
        public StarType previousStarType;

        public Star()
        {

        }

        public Star( Universe universe )
            : base( universe )
        {
        }

        // Checksum stuff
        static CheckSum checksum;

        /// <summary>
        /// The stored value is a localization key; the getter translates it on every read, while
        /// GetNameKey and GetChecksumName use the raw key.
        /// </summary>
        public override string Name
        {
            get
            {
                Localization loc = Localization.Get();
                return loc.GetText(name);
            }
            set
            {
                name = value;
            }
        }

        public bool IsBlackHole ()
        {
            // A star without a type is not a black hole.
            return starType != null && starType.key == "star_black_hole";
        }

        public bool IsAntaranPortal()
        {
            return starType != null && starType.key == AntaranCivilization.ANTARAN_PORTAL_STAR_TYPE_KEY;
        }
        
        public bool IsStarInfoValid(int civIndex)
        {
            // Valid only when this civ's AI data was updated this turn or last. With turn 10,
            // lastTurnUpdated 9 gives 1 < 2 (valid), while 8 gives 2 (stale).
            return aiStar != null && aiStar.ByCiv(civIndex) != null && universe.turn - aiStar.ByCiv(civIndex).lastTurnUpdated < 2;
        }

        public override float GetRadius ()
        {
            // A fixed size for every star, whatever its type.
            return 0.028f;
        }

        public float GetBiggerOrbitRadius()
        {
            // A scan runs only while the cache is 0. With no planets, or only planets at distance
            // 0, the result stays 0 and the scan repeats on every call.
            if (biggerOrbitRadius == 0)
            {
                foreach (Planet planet in GetPlanets())
                    if (planet.orbitDistance > biggerOrbitRadius)
                        biggerOrbitRadius = planet.orbitDistance;
            }
            return biggerOrbitRadius;
        }

        public bool CanBeHomeWorld ()
        {
            return canBeHomeworld;
        }

        /// <summary>
        /// The order is fixed: the start message, then all fleets, then all settlements, then the
        /// planets, then forced detection, then the end message.
        /// </summary>
        public void DoSupernova()
        {
            universe.DispatchMessage(new MessageOnSupernovaStar(this, ended: false));

            // Sorts nearest first by squared distance, which keeps the same order as true distance
            // without a square root. The query is lazy, so each loop below re-enumerates Childs as
            // it is at that moment.
            IEnumerable<NavigationNode> planetsSortedByDistance = Childs.OrderBy<NavigationNode, float>((c) => (c.Position - Position).LengthSq());

            foreach (var node in planetsSortedByDistance)
            {
                // Fleets are destroyed before any settlement, so no fleet is left to react to a
                // lost colony.
                foreach (Fleet fleet in node.GetAllFleets())
                {
                    fleet.DestroyFleet(null, Fleet.DestroyReason.Supernova);
                }
            }

            foreach (var node in planetsSortedByDistance)
            {
                CelestialBody cb = node as CelestialBody;
                if (cb.Settlement != null)
                {
                    // The capital achievement is raised only when the colony is its owner's main
                    // colony, and it is raised before DestroySettlement runs.
                    if(cb.Settlement is Colony)
                    {
                        if(cb.Settlement.Owner.GetMainColony() == (cb.Settlement as Colony))
                        {
                            cb.Settlement.Owner.OnAchievementEvent(AchievementEventType.CAPITAL_BLOWN_BY_SUPERNOVA, 1);
                        }
                    }
                    cb.DestroySettlement(Settlement.LostReason.Supernova);
                }
            }

            // Planets are destroyed only after their settlements have been removed above.
            foreach (Planet planet in GetPlanets())
            {
                planet.DestroyPlanet(); 
            }

            foreach (NavigationNode node in planetsSortedByDistance)
            {
                // Every civilization in the universe is forced to detect each child node, not only
                // the civilizations that had a presence here.
                foreach (Civilization civilization in universe.Civilizations)
                {
                    civilization.ForceNodeDetection(node);
                }
            }

            // The message with ended true is dispatched last, after all destruction; the one with
            // false goes out first.
            universe.DispatchMessage(new MessageOnSupernovaStar(this, ended: true));
        }

        /// <summary>
        /// Registers the planet as a child navigation node, updates the cached radius and farthest
        /// orbit, and appends it unsorted. It does not consult IsOrbitUsed. Example: orbits 2 then
        /// 0 give farthestOrbit 2 and list order [2, 0] until SortPlanets runs.
        /// </summary>
        public void AddPlanet(Planet planet, int orbitIndex, float orbitDistance)
        {
            AddChildNavNode(planet);

            if (biggerOrbitRadius < orbitDistance)
                biggerOrbitRadius = orbitDistance;            

            // Hook it to the planets
            farthestOrbit = Math.Max(orbitIndex, farthestOrbit);
            planets.Add(planet);
        }

        public bool IsOrbitUsed(int orbitIndex)
        {
            // A linear scan over the planets' orbitIndex values.
            for (int planetIndex = 0; planetIndex < planets.Count; ++planetIndex)
            {
                if (planets[planetIndex].orbitIndex == orbitIndex)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Orders planets by index.
        /// </summary>
        public void SortPlanets()
        {
            // LINQ orderby is stable, so planets that share an orbitIndex keep their insertion
            // order. Example: orbits [3, 1, 1] become [1, 1, 3].
            planets = (from p in planets orderby p.orbitIndex select p).ToList();
            int index = 0;

            // planetIndex becomes the position in the sorted list, not the orbit number; in the
            // example above it is 0, 1, 2.
            for (int planetIndex = 0; planetIndex < planets.Count; ++planetIndex)
            {
                planets[planetIndex].planetIndex = index;
                ++index;
            }
        }

        /// <summary>
        /// Only planets are explored; warpgates and other children are not.
        /// </summary>
        public void DeepScan(IPositionScanner scanner, Civilization byCiv)
        {
            foreach (Planet planet in planets)
            {
                planet.Explore(scanner, byCiv);
            }
        }

        /// <summary>
        /// The star itself must be explored first, then every child except anomalies. A star with
        /// no children counts as fully explored once it has been explored itself.
        /// </summary>
        public bool IsFullyExplored(Civilization by)
        {
            if (!WasExploredBy(by))
            {
                return false;
            }

            foreach (NavigationNode child in Childs)
            {
                if (child is Anomaly)
                {
                    continue;
                }
                else if (!child.WasExploredBy(by))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// A planet counts only if it really has an owned colony and toCiv's knowledge of it
        /// records a settlement. The hostility test uses the known owner, which can differ from the
        /// live one.
        /// </summary>
        public bool HasKnownHostileColonies (Civilization toCiv)
        {
            foreach (Planet planet in GetPlanets())
            {
                if (planet == null || planet.Colony == null || planet.Colony.Owner == null)
                    continue;
                
                KnownNodeData knownNode = toCiv.GetKnownNode(planet.ID);

                if (knownNode == null || knownNode.KnownSettlement == null)
                {
                    continue;
                }

                if (knownNode.KnownSettlement.owner.IsHostileTo(toCiv))
                    return true;
            }

            return false;
        }

        public List<Planet> GetPlanetsWithPirateColonies ()
        {
            List<Planet> returnedPlanets = new List<Planet>();

            foreach (Planet planet in GetPlanets())
            {
                if (planet == null)
                    continue;

                if (planet.Colony != null && planet.Colony.Owner is PirateCivilization)
                    returnedPlanets.Add(planet);
            }

            return returnedPlanets;
        }

        /// <summary>
        /// Counts colonies even when they have no owner, unlike GetColonies, which drops them.
        /// </summary>
        public int CountColonies ()
        {
            int numberColonies = 0;

            foreach (Planet planet in GetPlanets())
            {
                if (planet == null)
                    continue;

                if (planet.Colony != null)
                    numberColonies++;
            }

            return numberColonies;
        }

        public int CountColonies(Civilization civ)
        {
            int numberColonies = 0;

            foreach (Planet planet in GetPlanets())
            {
                if (planet == null)
                    continue;
               
		        if(planet.Colony != null && planet.Colony.Owner == civ)        
                    numberColonies++;
            }

            return numberColonies;
        }

        /// <summary>
        /// Counts from forCiv's knowledge: a colony of civ that forCiv does not know about is not
        /// counted.
        /// </summary>
        public int CountColonies(Civilization civ, Civilization forCiv)
        {
            int numberColonies = 0;

            foreach (Planet planet in GetPlanets())
            {
                if (planet == null)
                    continue;
                KnownPlanetData knownPlanet = forCiv.GetKnownPlanetData(planet);
                if (knownPlanet != null && knownPlanet.ColonyData != null && knownPlanet.ColonyData.Owner == civ)
                    numberColonies++;
            }

            return numberColonies;
        }


        /// <summary>
        /// Returns the live list, not a copy.
        /// </summary>
        public List<Planet> GetPlanets()
        {
            return planets;
        }

        public int OldestColony (Civilization civ)
        {
            // Min over an empty sequence throws, so civ needs at least one owned colony here;
            // GetDominantCivilization only passes civs taken from existing colonies. The lowest
            // TurnOfFoundation is the oldest colony.
            return GetColonies().Where(m => m.Owner.Equals(civ)).Min(m => m.TurnOfFoundation);
        }

        public int OldestColony (Civilization civ, Civilization forCiv)
        {
            // Same rule as the live overload, but it uses the foundation turns forCiv knows about.
            return GetColoniesFromKnownData(forCiv).Where(m => m.Owner.Equals(civ)).Min(m => m.ColonyBase.TurnOfFoundation);
        }

        public bool HasAnyCivilizationAtWarWith(Civilization target)
        {
            foreach (Civilization civilization in GetCivilizations())
            {
                // The target is skipped, and a war only counts between civs that have a
                // relationship.
                if (civilization.ID == target.ID)
                    continue;

                if (civilization.HasRelationshipWith(target))
                {
                    if (civilization.diplomacy.AtWarWith(target))
                        return true;
                }
            }

            return false;
        }

        public IEnumerable<Civilization> GetCivilizations()
        {
            // Owners of live, owned colonies, without duplicates, in the order their planets
            // appear.
            return GetColonies().Select(m => m.Owner).Distinct();
        }

        public List<Civilization> GetCivilizations(Civilization forCiv)
        {
            List<Civilization> civs = new List<Civilization>();
            foreach (Planet planet in GetPlanets())
            {
                KnownPlanetData knownPlanet = forCiv.GetKnownPlanetData(planet);
                if (knownPlanet != null && knownPlanet.ColonyData != null)
                {
                    // Minor owners are dropped here already, so the GetMajorCivilizations(forCiv)
                    // filter that runs on top of this changes nothing. Civs keep the order in
                    // which their first known colony is found.
                    if (!knownPlanet.ColonyData.Owner.IsMajorCivilization())
                    {
                        continue;
                    }
                    else
                    {
                        if (!civs.Contains(knownPlanet.ColonyData.Owner))
                        {
                            civs.Add(knownPlanet.ColonyData.Owner);
                        }
                    }
                }
            }

            return civs;
        }

        public IEnumerable<Civilization> GetMajorCivilizations ()
        {
            return GetCivilizations().Where(m => m.IsMajorCivilization());
        }

        public IEnumerable<Civilization> GetMajorCivilizations(Civilization forCiv)
        {
            return GetCivilizations(forCiv).Where(m => m.IsMajorCivilization());
        }

        /// <summary>
        /// Picks the major civ with the most colonies here; a tie goes to the one with the
        /// earliest-founded colony. Example: A has colonies from turns 5 and 9, B has two from
        /// turns 3 and 12, so B wins. Returns null when there is no major civ.
        /// </summary>
        public Civilization GetDominantCivilization()
        {
            var allMajorCivs = GetMajorCivilizations();

            if (allMajorCivs.Count() == 0)
            {
                return null;
            }

            if (allMajorCivs.Count() == 1)
            {
                return allMajorCivs.Single();
            }

            // The ordering is lazy and is evaluated by Count() and then again by First(), so
            // colony counts and oldest turns are computed more than once.
            var dominantCivs = allMajorCivs.OrderByDescending(m => CountColonies(m)).ThenBy(m => OldestColony(m));

            if (dominantCivs.Count() == 0)
            {
                return null;
            }

            return dominantCivs.First();
        }

        /// <summary>
        /// Same choice as the live overload, but it uses only colonies and foundation turns known
        /// to forCiv.
        /// </summary>
        public Civilization GetDominantCivilization(Civilization forCiv)
        {
            var allMajorCivs = GetMajorCivilizations(forCiv);

            if (allMajorCivs.Count() == 0)
            {
                return null;
            }

            if (allMajorCivs.Count() == 1)
            {
                return allMajorCivs.Single();
            }

            var dominantCivs = allMajorCivs.OrderByDescending(m => CountColonies(m, forCiv)).ThenBy(m => OldestColony(m, forCiv));

            if (dominantCivs.Count() == 0)
            {
                return null;
            }

            return dominantCivs.First();
        }

        public IEnumerable<Colony> GetColonies()
        {
            // Yields colonies in planet order and skips colonies without an owner.
            return GetPlanets().Where(m => m.Colony != null && m.Colony.Owner != null).Select(m => m.Colony);
        }

        public IEnumerable<KnownColonyData> GetColoniesFromKnownData (Civilization forCiv)
        {
            // Built eagerly into a list, so later changes to the planets do not affect the result.
            List<KnownColonyData> retVal = new List<KnownColonyData>();
            foreach (Planet planet in GetPlanets())
            {
                if (planet == null)
                    continue;
                
                KnownPlanetData knownPlanet = forCiv.GetKnownPlanetData(planet);
                if (knownPlanet != null && knownPlanet.ColonyData != null && knownPlanet.ColonyData.Owner != null)
                    retVal.Add(knownPlanet.ColonyData);
            }

            return retVal;
        }

        public override string ToString ()
        {
            return StringEnrichment.Format("{0} ({1})", Name, starType.LocalizedName);
        }

        public override void Cleanup ()
        {
            base.Cleanup();
        }

        public bool HasAnyFleet()
        {
            // Only orbiting fleets count; fleets in transit are not included.
            return OrbitingFleetsCount > 0;
        }

        /// <summary>
        /// Returns the first non-deleted fleet owned by that civ among all fleets here, or null.
        /// </summary>
        public Fleet HasAnyFleet(Civilization belongingTo)
        {
            List<Fleet> fleets = GetAllFleets();
            foreach (Fleet fleet in fleets)
            {
                if (fleet.owner.ID == belongingTo.ID && !fleet.IsDeleted())
                    return fleet;
            }

            return null;
        }

        public Fleet HasAnyStationaryFleet(Civilization belongingTo)
        {
            // The early exit uses the orbiting count; in-transit fleets are then rejected
            // explicitly.
            if (!HasAnyFleet())
                return null;

            foreach (Fleet fleet in OrbitingFleets)
            {
                if (fleet.owner.ID == belongingTo.ID && !fleet.IsDeleted() && !fleet.InTransit())
                    return fleet;
            }

            return null;
        }

        /// <summary>
        /// Uses the civ-specific IsColonizable check, while the parameterless GetColonizablePlanets
        /// uses IsSuitableForColony.
        /// </summary>
        public List<Planet> GetColonizablePlanets (Civilization civ)
        {
            return GetPlanets().Where(m => m != null && m.IsColonizable(civ)).ToList();
        }

        public IEnumerable<Colony> GetColonies(Civilization owner)
        {
            return GetColonies().Where(m => m.Owner.ID == owner.ID);
        }

        public List<NodeDevelopment> GetDevelopments(Civilization owner)
        {
            // Keeps children whose settlement from owner is a NodeDevelopment; GetSettlementFrom
            // runs up to three times per child.
            return Childs.Where(c => c.GetSettlementFrom(owner) != null && c.GetSettlementFrom(owner) is NodeDevelopment)
                    .Select(n => n.GetSettlementFrom(owner)).Cast<NodeDevelopment>().ToList();
        }

        /// <summary>
        /// Register the newWarpgate as a child of this star
        /// </summary>
        /// <param name="newWarpgate"></param>
        public void AddWarpgate(Warpgate newWarpgate)
        {
            AddChild(newWarpgate);
        }

        /// <summary>
        /// A lazy iterator: it yields direct star connections first, then stars reached through
        /// each child, skipping any child result already in returnedStars.
        /// </summary>
        public override IEnumerable<Star> GetInterstellarConnections ()
        {
            HashSet<Star> returnedStars = new HashSet<Star>();

            foreach (NavigationNode node in connections)
            {
                if (node is Star)
                {
                    returnedStars.Add(node as Star);
                    yield return node as Star;
                }
            }

            foreach (NavigationNode child in Childs)
            {
                foreach (Star relatedStar in child.GetInterstellarConnections())
                {
                    if (!returnedStars.Contains(relatedStar))
                    {
                        returnedStars.Add(relatedStar);
                        yield return relatedStar;
                    }
                }
            }
        }

        public IEnumerable<Star> GetNaturalInterstellarConnections()
        {
            // Warpgate connections count only when that gate is a child of this star; gates
            // elsewhere are excluded. Only the stars are yielded: a black hole is also connected
            // to its own child nodes.
            foreach (Star m in connections.Where(n => !(n is Warpgate) || Childs.Any(c => c == n)).OfType<Star>())
            {
                yield return m;
            }
        }

        /// <summary>
        /// The given star is appended after the neighbours without a duplicate check.
        /// </summary>
        public IEnumerable<Star> GetNeighbouringStarsAddingStar (Star star, Civilization civ = null)
        {
            foreach (Star neighbour in GetNeighbouringStars(civ))
            {
                yield return neighbour;
            }

            yield return star;
        }

        /// <summary>
        /// With civ null, every star reached by a connected node is yielded. With a civ, gates
        /// unavailable to it are skipped and each target must pass CanMoveAcross. Duplicates are
        /// not removed, so a star reachable both directly and through a gate appears twice.
        /// </summary>
        public IEnumerable<Star> GetNeighbouringStars (Civilization civ = null)
        {
            foreach (NavigationNode connectedNode in GetNodesConnectedToOtherStars())
            {
                if (civ != null && connectedNode is Warpgate && !(connectedNode as Warpgate).IsAvailableTo(civ))
                {
                    continue;
                }
                foreach (Star maybeNeighbour in connectedNode.GetInterstellarConnections())
                {
                    if (civ == null || connectedNode.CanMoveAcross(null, maybeNeighbour, civ))
                    {
                        yield return maybeNeighbour;
                    }
                }
            }
        }

        /// <summary>
        /// The star itself comes first when it has links, followed by each child that has links.
        /// </summary>
        public IEnumerable<NavigationNode> GetNodesConnectedToOtherStars()
        {
            if (HasInterstellarConnections())
            {
                yield return this;
            }

            foreach (NavigationNode connectedNode in Childs)
            {
                if (connectedNode.HasInterstellarConnections())
                {
                    yield return connectedNode;
                }
            }
        }

        public bool HaveColonies(Civilization civ)
        {
            foreach (Planet planet in GetPlanets())
            {
                if (planet != null && planet.HasColony(civ))
                {
                    return true;
                }
            }

            return false;
        }

        public bool HasHostileFleets(Civilization toCiv)
        {
            // The count is read once before the loop; deleted fleets are skipped.
            List<Fleet> fleets = GetAllFleets();
            for (int numFleets = fleets.Count, fleetIndex = 0; fleetIndex < numFleets; ++fleetIndex)
            {
                Fleet fleet = fleets[fleetIndex];
                if (fleet.IsDeleted())
                    continue;

                if (fleet.owner.IsHostileTo(toCiv))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Sums firepower over this civ's non-deleted fleets here; the result is 0 when it has
        /// none.
        /// </summary>
        public float GetFleetMilitaryFirepowerByCiv(Civilization ownerCiv)
        {
            List<Fleet> fleets = GetAllFleets();
            int numFleets, fleetIndex;
            float firepower = 0f;

            for (numFleets = fleets.Count, fleetIndex = 0; fleetIndex < numFleets; fleetIndex++)
            {
                Fleet fleet = fleets[fleetIndex];
                if (!fleet.IsDeleted() && fleet.owner.ID == ownerCiv.ID)
                {
                    firepower += FleetCombatHelper.GetFleetMilitaryFirepower(fleet, true);
                }
            }

            return firepower;
        }


        public bool HasVisibleHostileFleets(Civilization toCiv)
        {
            List<Fleet> fleets = GetAllFleets();
            for (int numFleets = fleets.Count, fleetIndex = 0; fleetIndex < numFleets; ++fleetIndex)
            {
                Fleet fleet = fleets[fleetIndex];
                if (fleet.IsDeleted())
                    continue;

                // The visibility bit is indexed by toCiv.index; fleets it cannot see are ignored
                // even if they are hostile.
                if (!fleet.visible.Get(toCiv.index))
                    continue;

                if (fleet.owner.IsHostileTo(toCiv))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Returns the first child gate whose connected stars include star by ID, or null.
        /// </summary>
        public Warpgate GetWarpgateTo(Star star)
        {
            foreach (Warpgate wg in GetWarpgates())
            {
                foreach (Star s in wg.GetConnectedStars())
                {
                    if (s != null && s.ID == star.ID)
                    {
                        return wg;
                    }
                }
            }
            return null;
        }

        public IEnumerable<Warpgate> GetWarpgates()
        {
            return Childs.Where(planet => planet != null && planet is Warpgate).Select(planet => planet as Warpgate);
        }

        public override bool ClaimedBy (Civilization c)
        {
            // Claim status comes from the civilization's claimedStars set, not from claimStatus on
            // this star.
            return c.claimedStars.Contains(this);
        }

        /// <summary>
        /// True if any planet has an orbiting fleet owned by a monster civilization.
        /// </summary>
        public bool IsMonsterSystem ()
        {
            foreach (Planet planet in GetPlanets())
            {
                if (planet == null)
                    continue;

                List<Fleet> fleets = planet.GetOrbitingFleets();
                if (fleets.Where(m => m.owner is MonsterCivilization).Any())
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Returns null for the whole system when monsters are present. Otherwise it skips planets
        /// guarded by hostile military ships or rejected by ShouldGoToNode (which is given
        /// skipList), and returns the first planet, in list order, that c has not explored and f
        /// can reach.
        /// </summary>
        public Planet GetUnexploredPlanetForAutoExplore(Fleet f, Civilization c, HashSet<NavigationNode> skipList = null)
        {
            if (IsMonsterSystem ())
            {
                return null;
            }

            foreach (Planet planet in GetPlanets())
            {
                if (planet == null)
                    continue;

                List<Fleet> hostileFleets = planet.GetOrbitingHostileFleets(c);
                bool hasMilitaryShips = false;

                foreach (Fleet fleet in hostileFleets)
                {
                    if (fleet.HasMilitaryShips())
                    {
                        hasMilitaryShips = true;
                        break;
                    }
                }

                if (hasMilitaryShips)
                {
                    continue;
                }

                if (!f.ShouldGoToNode(planet, skipList))
                {
                    continue;
                }

                if (!planet.WasExploredBy (c) && f.CanTravelTo (planet))
                {
                    return planet;
                }
            }

            return null;
        }

        /// <summary>
        /// Only system renames are handled here; every other action type goes to the base class.
        /// </summary>
        public override void RunAction(GameAction a)
        {
            switch (a.actionType)
            {
                case ActionType.RenameSystem:
                    RunActionRenameSystem((a as ActionRenameSystem).newName);
                    break;

                default:
                    base.RunAction(a);
                    break;
            }
        }

        private void RunActionRenameSystem(string newName)
        {
            // The setter stores the text as the name key, so the getter later passes the new name
            // through the localization lookup.
            Name = newName;

            universe.DispatchMessage(new MessageOnStarRenamed(this));
        }

        #region Checksum methods

        /// <summary>
        /// These three values are the parts registered in GetChecksumObject.
        /// </summary>
        public int CS_StarPosition()
        {
            return Position.GetChecksum();
        }

        public int CS_StarType()
        {
            return starType.dataID;
        }

        public int CS_FleetsCount()
        {
            return OrbitingFleetsCount + TransitFleetsCount;
        }

        public CheckSum GetChecksumObject()
        {
            // The CheckSum is static, built on the first call and then returned for every star;
            // the registered names must match the CS_ methods above.
            if (checksum == null)
            {
                checksum = new CheckSum();
                checksum.AddMethod(this, "CS_StarPosition");
                checksum.AddMethod(this, "CS_StarType");
                checksum.AddMethod(this, "CS_FleetsCount");
            }
            return checksum;
        }

        public override List<IChecksum> GetSubChecksums()
        {
            // Planets are added after the base sub-checksums; null entries are skipped.
            List<IChecksum> retVal = base.GetSubChecksums();
            foreach (Planet planet in GetPlanets())
            {
                if (planet != null)
                    retVal.Add(planet);
            }
            return retVal;
        }

        public override string GetChecksumName()
        {
            // Uses the raw name key rather than the localized Name.
            return StringEnrichment.Format("Star:{0}", this.name);
        }

        #endregion

        #region deserialization

        /// <summary>
        /// Deserializes global star constants
        /// </summary>
        public static void DeSerializeGlobalMapping(Mapping source)
        {
            // With a null mapping it logs an error and leaves both limits unchanged.
            if (source == null)
            {
                Debug.LogError("Unable to deserialize null mapping");
                return;
            }

            foreach (MappingEntry kMap in source.Entries)
            {
                // Unknown keys are ignored; int.Parse throws if a value is not integer text.
                switch (((Scalar)kMap.Key).Text)
                {
                    case "ORBITS_PER_STAR":
                        ORBITS_PER_STAR = int.Parse(((Scalar)kMap.Value).Text);
                        break;
                    case "MAX_BODIES_PER_ORBIT":
                        MAX_BODIES_PER_ORBIT = int.Parse(((Scalar)kMap.Value).Text);
                        break;
                }
            }
        }

        #endregion

        public bool HasColonizablePlanet()
        {
            // Same test as the parameterless GetColonizablePlanets, without a civilization.
            return planets.Where(p => p.IsSuitableForColony()).Count() > 0;
        }

        public Planet[] GetColonizablePlanets()
        {
            return planets.Where(p => p.IsSuitableForColony()).ToArray();
        }

        /// <summary>
        /// Every child warpgate and every connected star must have been discovered by civ.
        /// </summary>
        public bool HasAllConnectionsDiscoveredBy(Civilization civ)
        {
            foreach (NavigationNode node in Childs)
            {
                if (node is Warpgate && !node.WasDiscovered(civ))
                {
                    return false;
                }
            }

            foreach (Star s in GetInterstellarConnections())
            {
                if (s != null && !s.WasDiscovered(civ))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// The highest orbital defense among civ-owned settlements on child gates; 0 when there are
        /// none.
        /// </summary>
        public float GetMaxOrbitalFPFromWarpgates (Civilization fromCiv)
        {
            float orbitalDefense = 0;
            float maxOrbitalDefense = 0;

            foreach (Warpgate wg in GetWarpgates())
            {
                Settlement settlement = wg.GetSettlementFrom(fromCiv);
                orbitalDefense = settlement != null ? settlement.GetOrbitalDefenseRating() : 0;

                if (orbitalDefense > maxOrbitalDefense)
                    maxOrbitalDefense = orbitalDefense;
            }
            return maxOrbitalDefense;
        }

        /// <summary>
        /// The same maximum, taken over the planets only.
        /// </summary>
        public float GetMaxOrbitalFPFromPlanets (Civilization fromCiv)
        {
            float orbitalDefense = 0;
            float maxOrbitalDefense = 0;

            foreach (Planet planet in GetPlanets())
            {
                Settlement settlement = planet.GetSettlementFrom(fromCiv);
                orbitalDefense = settlement != null ? settlement.GetOrbitalDefenseRating() : 0;

                if (orbitalDefense > maxOrbitalDefense)
                    maxOrbitalDefense = orbitalDefense;
            }
            return maxOrbitalDefense;
        }

        /// <summary>
        /// Covers every child node. Example: a planet rated 4 and a gate rated 7 give 7; with no
        /// settlements the result is 0.
        /// </summary>
        public float GetMaxOrbitalFP (Civilization fromCiv)
        {
            float orbitalDefense = 0;

            foreach (NavigationNode node in Childs)
            {
                Settlement settlement = node.GetSettlementFrom(fromCiv);
                orbitalDefense = Mathf.Max(orbitalDefense, (settlement != null ? settlement.GetOrbitalDefenseRating() : 0));
            }

            return orbitalDefense;
        }

        public string GetNameKey()
        {
            return name;
        }

        public void OnAntaranPortalOpened(Civilization openerCivilization)
        {
            // Links each child and the star in both directions, so the star gains direct
            // connections to its children.
            foreach (NavigationNode node in Childs)
            {
                connections.Add(node);
                node.connections.Add(this);
            }
            previousStarType = starType;
            starType = AntaranCivilization.GetPortalStarType();

            // Visual messages are sent only when this is not the server; the camera moves only
            // when the local player's civilization sees this star.
            if (!universe.IsServer)
            {
                bool locPlayerCivVisible = Visibility.Get(Client.GetLocalPlayerCivilization().index);

                if (locPlayerCivVisible)
                    universe.DispatchMessage(new MessageCameraFocuser(this, new List<int>() { ID }));

                universe.DispatchMessage(new MessageOnAntaranPortalOpened(openerCivilization, this, Visibility));
            }
        }

        public void OnAntaranPortalClosed(Civilization closerCivilization)
        {
            // Works on a copy, so the loop is unaffected if Teleport changes OrbitingFleets.
            List<Fleet> orbitingFleets = new List<Fleet>(OrbitingFleets);

            // Orbiting fleets move to the first child warpgate; with no warpgate they stay where
            // they are.
            Warpgate randomWarpgate = GetWarpgates().FirstOrDefault();
            NavigationNode node = randomWarpgate;
            if (randomWarpgate != null && node != null)
            {
                foreach (Fleet fleet in orbitingFleets)
                    fleet.Teleport(randomWarpgate, node);
            }

            // Removes the two-way links added by OnAntaranPortalOpened.
            foreach (NavigationNode child in Childs)
            {
                connections.Remove(child);
                child.connections.Remove(this);
            }
            // Swaps the types, so previousStarType now holds the portal type.
            StarType temp = starType;
            starType = previousStarType;
            previousStarType = temp;
            if (!universe.IsServer)
            {
                universe.DispatchMessage(new MessageOnAntaranPortalClosed(closerCivilization, this));
            }
        }

        public StarType GetPreviousStarType()
        {
            return previousStarType;
        }
    }
}
