/*
 * Builds one AI player's per-turn picture of the game: its empire and neighbouring stars, economy,
 * per-star hostile firepower estimates, defense points and victory-condition analyses, plus static
 * helpers that score colony structures from a weight table loaded from YAML. Run is the per-turn
 * entry point and fills state in a fixed order, so that later steps read what earlier ones wrote:
 * engage statuses and the economy first, then empire sets, enemy settlements, engageable
 * civilizations, heuristics, victory analyses, defense locations, per-star memory and star
 * centrality. Distance, planet-rating and firepower queries read those results between turns.
 * DeSerializeGlobalMapping fills the static table that GetStructureRating reads, so it has to run
 * before any structure is rated.
 */
using UnityEngine;
using System.Collections.Generic;
using System.Linq;
using System;
using Diagnostics = System.Diagnostics;

using Backend;
using Backend.Core;
using Backend.Galaxy;
using Backend.Settlements;
using Backend.Civilizations;
using Backend.Fleets;
using Backend.AI;




using QiHe.Yaml.Grammar;
using Backend.Diplomacy;

namespace AI {
/// <summary>
/// Run rebuilds the instance state every turn. The static members are shared by every instance, and
/// so by every AI player.
/// </summary>
[GameData]
public class Awareness
{
    /// <summary>
    /// Thresholds used by IsBabyStage (life points) and IsEarlyStage (production from structures).
    /// </summary>
    const int EARLY_STAGE_MINIMUM_LIFE_POINTS = 2;
    const int EARLY_STAGE_MINIMUM_PRODUCTION_POINTS = 2;
    /// <summary>
    /// Static weight table keyed by the string constants below and filled only by
    /// DeSerializeGlobalMapping. GetStructureRating indexes it directly and overwrites each entry's
    /// current value, so a key missing from the loaded data makes that call throw
    /// KeyNotFoundException.
    /// </summary>
    public static Dictionary<string, WeightedColonyProduction> WeightedColonyProduction;
    /// <summary>
    /// These keys have to match the "key" values in the loaded weightedColonyProduction sequence,
    /// because GetStructureRating looks each one up by exact string.
    /// </summary>
    public const string BUYOUT_COST = "buyout_cost";
    public const string SHIP_BUILDING_SPEED = "ship_building_speed";
    public const string DEFENSE_GROUND = "defense_ground";
    public const string DEFENSE_ORBITAL = "defense_orbital";
    public const string SHIELD = "shields";
    public const string BC_PER_POP = "BC_per_pop";
    public const string BC_FLAT = "BC_flat";
    public const string MORALE_FLAT = "morale_flat";
    public const string POLLUTION_ABS = "pollution_absortion";
    public const string FOOD_FLAT = "food_flat";
    public const string FOOD_PER_CELL = "food_per_cell";
    public const string POPULATION_GROWTH = "population_growth";
    public const string PRODUCTION_FLAT = "production_flat";
    public const string PRODUCTION_PER_CELL = "production_per_cell";
    public const string RESEARCH_FLAT = "research_flat";
    public const string RESEARCH_PER_POP = "research_per_pop";
    public const string SECURITY = "security";
    public const string TERRAFORMING = "terraforming";
    /// <summary>
    /// Number of turns over which an unseen star's remembered firepower drifts from the last seen
    /// value toward the expected value in CalcMemoryDecay. RefreshMemory also saturates a star's
    /// weight over the same span.
    /// </summary>
    [NonSerialized] const float MEMORY_DECAY_TIME = 40f;
    /// <summary>
    /// ShouldEngage needs at least this simulated win chance, or ENGAGE_CHANCES_LOW_RISK when low
    /// risk is asked. VARIABILITY is also reused as the smoothing step for Army.value, as the floor
    /// added to personality traits in the profile getters, and as the lower-bound fraction in
    /// EvaluateColonies.
    /// </summary>
    public const float ENGAGE_CHANCES_BASE = 0.55f;
    public const float ENGAGE_CHANCES_VARIABILITY = 0.1f;
    public static float ENGAGE_CHANCES_UPPERBOUND = 0.9f;
    [NonSerialized] public const float ENGAGE_CHANCES_LOW_RISK = 0.7f;
    [NonSerialized] public const float ENGAGE_CHANCES_DEFENSE = 0.20f;
    /// <summary>
    /// A colony counts as mature in CalculateColonyMature only when its population is above this
    /// share of its maximum.
    /// </summary>
    const float POP_MATURITY_THRESHOLD = 0.8f;

    /// <summary>
    /// Each heuristic is given a fresh value in Run. Army alone keeps a raw value and a smoothed
    /// value.
    /// </summary>
    public Heuristic Army;
    public Heuristic Exploration;
    public Heuristic Colonies;
    public Heuristic Economy;
    public Heuristic Morale;
    public AIPlayer player;
    /// <summary>
    /// empire holds every star with at least one of our colonies. empireNeighbours holds the stars
    /// adjacent to the empire but not in it. UpdateEmpire rebuilds both each turn.
    /// </summary>
    public HashSet<Star> empire = new HashSet<Star>();
    public HashSet<Star> empireNeighbours = new HashSet<Star>();
    public List<Star> LEGACYomniscientHostileSystems = new List<Star>();
    public List<Star> neutralSystems = new List<Star>();
    /// <summary>
    /// Rebuilt by UpdateEngageableCivs. RefreshMemory refreshes per-star memory only for the
    /// civilizations in this set.
    /// </summary>
    public HashSet<Civilization> engageableCivs = new HashSet<Civilization>();
    /// <summary>
    /// Counted once in Initialize. They are the denominators of the exploration ratio and the
    /// target of IsEverythingExplored.
    /// </summary>
    public int totalPlanets;
    public int totalStars;
    /// <summary>
    /// Set in Run. balance is income plus upkeep exactly as CalculateTotalUpkeep returns it, while
    /// EnoughCreditsForTurns subtracts the absolute upkeep instead.
    /// </summary>
    public float upkeep;
    public float income;
    public float balance;
    public Universe universe;
    public List<Settlement> enemySettlements;
    public List<Fleet> DELETED_enemyFleets;
    /// <summary>
    /// Non-deleted colonies in descending order of production points, rebuilt each Run.
    /// </summary>
    public List<Colony> coloniesByProduction = new List<Colony>();
    public ResearchScore researchScore = new ResearchScore();
    [NonSerialized]
    Dictionary<Star, int> cacheDistanceToEmpire = new Dictionary<Star, int>();
    /// <summary>
    /// Set by RefreshLocations through GetMostProtectedColony.
    /// </summary>
    public Colony mostProtectedColony;
    /// <summary>
    /// Copied from GetWarFrontsCount each Run.
    /// </summary>
    public int warFronts;
    public float requiredDefenses;
    public float stableBalance;
    /// <summary>
    /// Set by RefreshLocations through GetSafestColony.
    /// </summary>
    public Colony safestColony;
    /// <summary>
    /// Chosen by AcquireDefaultDefensePoints, or by AcquireDefensePointsForDefensiveWar during a
    /// defensive war with a weak fleet.
    /// </summary>
    public Star primaryDefensePoint;
    public Star secondaryDefensePoint;
    public MajorCivilization lastVote;

    /// <summary>
    /// One analysis per victory type that is currently active. EvaluateVictoryCondition creates,
    /// refreshes or removes each entry.
    /// </summary>
    public Dictionary<Universe.VictoryType, VictoryConditionAnalysis> victoryConditions = new Dictionary<Universe.VictoryType, VictoryConditionAnalysis>();

    /// <summary>
    /// The empire plus at most one neighbouring star that holds an accepted or assistance-awaiting
    /// colonization target. Defense points are chosen from this set.
    /// </summary>
    public HashSet<Star> extendedEmpire = new HashSet<Star>();
    [NonSerialized]
    public Star selectedSystemForExtendedEmpire;

    /// <summary>
    /// Keeps the last non-null selection after the current one changes.
    /// </summary>
    public Star lastSelectedSystemForExtendedEmpire;
    /// <summary>
    /// The primary defense point from before the latest refresh. It is reused when no star shows
    /// hostile firepower.
    /// </summary>
    public Star lastPrimaryDefensePoint;

    /// <summary>
    /// Per-star centrality: how often a star lies on paths toward the main colony, scaled so the
    /// busiest star is 1. It is never cleared, so the counts keep accumulating across
    /// CalculateStarCentrality calls and are rescaled each time. GetStarRating uses it as a
    /// multiplier.
    /// </summary>
    private Dictionary<Star, float> starOcurrences = new Dictionary<Star, float>();

    public int lastVoteTurn = -1;

    /// <summary>
    /// Leaves player, universe and the heuristics null, because Initialize is not called here.
    /// </summary>
    public Awareness()
    {

    }

    /// <summary>
    /// Initialize reads player.civilization.universe, so player has to be set before it runs.
    /// </summary>
    public Awareness(AIPlayer player)
    {
        this.player = player;
        Initialize();
    }

    /// <summary>
    /// Creates the five heuristics, starts every research score at the 0.5 midpoint, and counts the
    /// universe's stars and non-null planets once.
    /// </summary>
    void Initialize()
    {
        universe = player.civilization.universe;
        Army = new Heuristic(HeuristicType.Army);
        Exploration = new Heuristic(HeuristicType.Exploration);
        Colonies = new Heuristic(HeuristicType.Colonies);
        Economy = new Heuristic(HeuristicType.Economy);
        Morale = new Heuristic(HeuristicType.Morale);
        totalStars = universe.Stars.Count;
        totalPlanets = 0;
        researchScore = new ResearchScore(); //Ensure score its not null at turn 0.
        researchScore.military = 0.5f;
        researchScore.research = 0.5f;
        researchScore.social = 0.5f;
        researchScore.economy = 0.5f;
        // Planet slots can be null, so only real planets are counted. Each counted planet then
        // matches one entry that GetKnownPlanets can report.
        foreach (Star s in universe.Stars)
            foreach (Planet p in s.GetPlanets())
                if (p != null)
                    totalPlanets++;
    }

    /// <summary>
    /// Counts the star separation between the home stars of both civilizations' main colonies. It
    /// returns -1 when either side has no main colony.
    /// </summary>
    public int GetEmpireSeparationLevels(MajorCivilization other)
    {
        var myColony = player.civilization.GetMainColony();
        var otherColony = other.GetMainColony();
        if (myColony != null && otherColony != null)
            return player.GetStarSeparationLevels(myColony.ColonizedPlanet.homeStar, otherColony.ColonizedPlanet.homeStar, player.civilization, false);
        return -1;
    }

    /// <summary>
    /// Projects credits over n turns as credits + income·n − |upkeep·n|. For example, 50 credits,
    /// income 10, upkeep −15 and n = 5 give 50 + 50 − 75 = 25, so the result is true. With n = 0 it
    /// only checks that credits are positive.
    /// </summary>
    public bool EnoughCreditsForTurns(int numberOfTurns)
    {
        float credits = player.civilization.billionCredits;
        float n = numberOfTurns;
        return credits + (income * n) - Math.Abs(upkeep * n) > 0;
    }

    /// <summary>
    /// Turns until the treasury runs out at the current deficit, capped at 100. A zero or positive
    /// balance returns 0. For example, 200 credits at a balance of −4 gives 50 turns.
    /// </summary>
    public float GetSustainability()
    {
        if (balance >= 0)
            return 0;
        float n = player.civilization.billionCredits / -balance;
        if (n > 100f)
            return 100f;
        return n;
    }

    /// <summary>
    /// Clamps s into [from, to] and maps it to 0..1. For example, 55 on 10..100 gives 0.5. Equal
    /// bounds return 1, and reversed bounds throw.
    /// </summary>
    public static float NormalizedValue(float s, float from, float to)
    {
        if (from == to)
            return 1f;
        if (from > to)
            throw new InvalidOperationException("invalid parameters");
        s = Mathf.Clamp(s, from, to);
        return (s - from) / (to - from);
    }

    /// <summary>
    /// Places our army value between the weakest and strongest major civilization and maps it to
    /// −1..1. For example, min 20, max 100 and ours 60 give 0.5, then 0. When all values are equal,
    /// NormalizedValue yields 1, so the result is 1.
    /// </summary>
    public float EvaluateArmy()
    {
        float min = float.MaxValue, max = -1f, me = 0;
        foreach (var civ in universe.civilizations)
        {
            if (!civ.IsMajorCivilization()) continue;
            if (player.civilization.ID == civ.ID)
                me = civ.armyValue;
            if (civ.armyValue < min)
                min = civ.armyValue;
            if (civ.armyValue > max)
                max = civ.armyValue;
        }
        return Mathf.Lerp(-1f, 1f, NormalizedValue(me, min, max));
    }

    /// <summary>
    /// Fraction of stars and planets known, stretched to −1..1. For example, 30 known out of 120
    /// gives 0.25, then −0.5.
    /// </summary>
    public float EvaluateExploration()
    {
        int total = totalPlanets + totalStars;
        int current = player.civilization.GetKnownPlanets().Count() + player.civilization.KnownStarsCount;
        float result = (float)current / total;
        return result * 2f - 1f;
    }

    /// <summary>
    /// Produces a score in −1..1. A balance at or below zero maps sustainability from 10..100 onto
    /// −1..0. A zero balance has sustainability 0, which clamps to 10 and gives −1. A positive
    /// balance scores 0 under 100 credits and 1 over 1000; between those, the balance itself is
    /// normalized over 0..100.
    /// </summary>
    public float EvaluateEconomy()
    {
        if (balance <= 0)
        {
            // pass sustainability values from 10 to 100 to get a -1 to 0 normalized value
            float sustainability = GetSustainability();
            return NormalizedValue(sustainability, 10f, 100f) - 1f;
        }
        else if (player.civilization.billionCredits < 100)
        {
            return 0f;
        }
        else if (player.civilization.billionCredits > 1000)
        {
            return 1f;
        }
        return NormalizedValue(balance, 0f, 100f);
    }

    /// <summary>
    /// Averages colony morale, scales it by 100 and normalizes over 0..100. The result is the
    /// average morale clamped to 0..1.
    /// </summary>
    public float EvaluateMorale()
    {
        float sum = 0f;
        foreach (Colony c in player.civilization.colonies)
            sum += c.Morale;
        sum = sum / player.civilization.colonies.Count * 100f;
        return NormalizedValue(sum, 0f, 100f);
    }

    public bool AreHostilesInStar(Star star)
    {
        return AreHostileColoniesInStar(star) || AreHostileFleetsInStar(star);
    }

    /// <summary>
    /// Planet slots can be null and are skipped. One hostile colony is enough to return true.
    /// </summary>
    public bool AreHostileColoniesInStar(Star star)
    {
        foreach (var planet in star.GetPlanets())
        {
            if (planet != null && planet.HasHostileColonyTo(player.civilization))
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Checks every fleet in the star, wherever it is placed within the system.
    /// </summary>
    public bool AreHostileFleetsInStar(Star star)
    {
        var fleets = star.GetAllFleets();
        foreach (var fleet in fleets)
        {
            if (fleet.owner.IsHostileTo(player.civilization))
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Finds the empire star with the smallest separation to the target, skipping unreachable stars
    /// (negative separation). It then returns the placement of our best-guarded colony there. The
    /// result is null when no empire star is reachable or that star has no colony of ours.
    /// </summary>
    public NavigationNode GetClosestLocationInEmpireTo(NavigationNode target)
    {
        int bestDistance = int.MaxValue;
        Star bestStar = null;
        foreach (Star s in empire)
        {
            int dist = player.GetStarSeparationLevels(s, target.GetStar(), player.civilization, true);
            if (dist < 0) continue;
            if (dist < bestDistance)
            {
                bestDistance = dist;
                bestStar = s;
            }
        }
        if (bestStar == null)
            return null;
        Colony colony = GetMostHeavilyGuardedColonyInSystem(bestStar);
        if (colony == null)
            return null;
        return colony.Placement;
    }

    /// <summary>
    /// This is the only place the distance memo is emptied.
    /// </summary>
    public void ClearDistanceToEmpireCache()
    {
        cacheDistanceToEmpire.Clear();
    }

    /// <summary>
    /// Returns the smallest separation from any empire star to the node's star, or −1 when none
    /// reaches it. The −1 is memoized as well.
    /// </summary>
    public int MinDistanceToOurEmpire(NavigationNode node, bool bAvailableConnections = true)
    {
        Star target = node.GetStar();
        if (cacheDistanceToEmpire.ContainsKey(target))
            return cacheDistanceToEmpire[target];
        int result;
        int min = int.MaxValue;
        foreach (Star s in empire)
        {
            int dist = player.GetStarSeparationLevels(s, target, player.civilization, bAvailableConnections);
            if (dist < 0) continue;
            if (dist < min)
                min = dist;
        }
        if (min == int.MaxValue)
            result = -1;
        else
            result = min;
        // The ContainsKey check at the top ensures that this Add never meets a duplicate key.
        cacheDistanceToEmpire.Add(target, result);
        return result;
    }

    /// <summary>
    /// Measures from the other civilization's colonized stars, with a null civilization and the
    /// connection flag off. The result is not memoized, and −1 means no star reaches the target.
    /// </summary>
    public int MinDistanceToEmpire(MajorCivilization civ, NavigationNode targetNode)
    {
        Star target = targetNode.GetStar();
        int min = int.MaxValue;
        foreach (Star s in civ.GetColonizedStars())
        {
            int dist = player.GetStarSeparationLevels(s, target, null, false);
            if (dist < 0) continue;
            if (dist < min)
                min = dist;
        }
        if (min == int.MaxValue)
            return -1;
        return min;
    }

    /// <summary>
    /// Writes the separation into each destination's distance field as a side effect. Unreachable
    /// destinations are skipped, and so are untravelable ones when asked. A tie in distance goes to
    /// the higher priority. The result is null when the fleet is not orbiting anything.
    /// </summary>
    public TravelDestination GetClosestDestination(Fleet source, List<TravelDestination> destinations, bool bCheckCanTravel)
    {
        if (source.orbiting == null)
            return null;
        TravelDestination best = null;
        foreach (TravelDestination dest in destinations)
        {
            dest.distance = player.GetStarSeparationFromNodes(source.orbiting, dest.target, player.civilization, true);
            if (dest.distance < 0) continue;
            if (bCheckCanTravel && !source.AI_CanTravelTo(dest.target)) continue;
            if (best == null || dest.distance < best.distance || (dest.distance == best.distance && dest.priority > best.priority))
                best = dest;
        }
        return best;
    }

    /// <summary>
    /// Pairs each ship list with its nearest destination, then keeps only the closest list per
    /// target. For example, if lists A (distance 3) and B (distance 5) both pick target X, only A
    /// is returned and B gets no destination. On equal distance, the first pair seen is kept.
    /// </summary>
    public List<TravelPair> GetTravelPairs(List<ShipList> ships, List<TravelDestination> destinations, bool bCheckCanTravel)
    {
        List<TravelPair> pairs = new List<TravelPair>();
        foreach (ShipList list in ships)
        {
            TravelDestination closest = GetClosestDestination(list.GetFleet(), destinations, bCheckCanTravel);
            if (closest != null)
                pairs.Add(new TravelPair(list, closest.target, closest.distance));
        }
        Dictionary<NavigationNode, TravelPair> byTarget = new Dictionary<NavigationNode, TravelPair>();
        foreach (TravelPair pair in pairs)
        {
            if (!byTarget.ContainsKey(pair.target))
                byTarget.Add(pair.target, pair);
            else if (pair.distance < byTarget[pair.target].distance)
                byTarget[pair.target] = pair;
        }
        return byTarget.Values.ToList();
    }

    /// <summary>
    /// Returns the top-rated entry of GetPlanetsToColonize, or null when nothing qualifies.
    /// </summary>
    public KnownPlanetData GetBestPlanetToColonize(Fleet srcFleet, int maxETA = 0)
    {
        List<PlanetEntry> planets = GetPlanetsToColonize(srcFleet, maxETA);
        if (planets.Count > 0)
            return planets[0].kpd;
        return null;
    }

    /// <summary>
    /// Keeps known planets that are explored and colonizable, and drops those a non-settlement pact
    /// would cover once any settlement warning exists. With a fleet given, it also drops nodes the
    /// fleet cannot reach and nodes beyond maxETA (0 disables the ETA cap). Entries are sorted by
    /// GetPlanetRating in descending order.
    /// </summary>
    public List<PlanetEntry> GetPlanetsToColonize(Fleet srcFleet = null, int maxETA = 0)
    {
        List<PlanetEntry> result = new List<PlanetEntry>();
        foreach (var kpd in player.civilization.GetKnownPlanets())
        {
            if (kpd == null) continue;
            if (!kpd.IsExplored()) continue;
            if (!kpd.IsColonizable(player.civilization)) continue;
            // The player civilization is treated as a MajorCivilization here.
            MajorCivilization self = player.civilization as MajorCivilization;
            if (self.CheckIfPlanetWouldBeUnderNonSettlementPact(kpd.PlanetBase) && self.diplomacy.HasSettlementWarningFromAny()) continue;
            if (srcFleet != null)
            {
                if (!srcFleet.AI_CanTravelTo(kpd.NavNode)) continue;
                if (maxETA > 0 && srcFleet.GetETAToNode(kpd.PlanetBase) > maxETA) continue;
            }
            PlanetEntry entry = new PlanetEntry();
            entry.kpd = kpd;
            entry.rating = GetPlanetRating(kpd.PlanetBase, true);
            result.Add(entry);
        }
        return result.OrderByDescending(m => m.rating).ToList();
    }

    /// <summary>
    /// Estimates hostile firepower at a node. First, when the node is visible, it takes the
    /// strongest visible Orion fleet at this exact node, or any visible monster fleet when the node
    /// is a planet. Then it either takes the maximum with remembered per-star values or adds live
    /// nearby fleets. For example, a visible monster at 30 plus hostile fleets of 10 and 15 within
    /// one turn give 30 + 25 = 55.
    /// </summary>
    public float GetPredictedHostileFirepower(NavigationNode node, bool bUseMemory = false)
    {
        if (node == null)
            return 0f;
        float result = 0f;
        bool isPlanet = node is Planet;
        bool visibility = player.civilization.IsOmniscient() || node.IsInScannerRange(player.civilization);
        Star star = node.GetStar();
        if (visibility && star != null)
        {
            List<Fleet> fleets = star.GetOrbitingFleets(null, true, player.civilization);
            foreach (Fleet fleet in fleets)
            {
                bool isMonster = fleet.owner is OrionCivilization || fleet.owner is MonsterCivilization;
                if (!isMonster)
                    continue;
                if (fleet.owner is OrionCivilization)
                    if (fleet.orbiting != node)
                        continue;
                if (fleet.owner is MonsterCivilization)
                    if (!isPlanet)
                        continue;
                result = Mathf.Max(result, FleetCombatHelper.GetFleetMilitaryFirepower(fleet));
            }
        }

        // This flag is simply whether the node is a planet. Remembered monster firepower is
        // consulted only for planets, and only when the star is not currently visible, since
        // visible monsters were already counted above.
        bool hasVisibility = isPlanet;
        if (bUseMemory)
        {
            foreach (Civilization other in universe.civilizations)
            {
                bool isMonster = other is MonsterCivilization || other is OrionCivilization;
                if (isMonster)
                {
                    if (visibility)
                        continue;
                    if (!hasVisibility) // check if we can remember monsters.
                        continue;
                }
                // Memory is taken as a maximum across civilizations, not a sum. It covers any
                // civilization that is hostile, can be engaged by the AI, or is the user.
                if (other.IsHostileTo(player.civilization) || other.AICanEngage(player.civilization) || other.IsUser())
                    result = Mathf.Max(result, GetMemoryFP(node, other));
            }
        }
        else
        {
            // Without memory, it sums non-monster fleets that can reach the node within zero or
            // one turns.
            List<Fleet> fleets = node.GetAllFleetsInETARange(x => x >= 0 && x <= 1);
            foreach (Fleet fleet in fleets)
            {
                bool isMonster = fleet.owner is MonsterCivilization || fleet.owner is OrionCivilization;
                if (isMonster)
                    continue;
                if (fleet.owner.IsHostileTo(player.civilization) || fleet.owner.AICanEngage(player.civilization) || fleet.owner.IsUser())
                    result += FleetCombatHelper.GetFleetMilitaryFirepower(fleet);
            }
        }
        return result;
    }

    /// <summary>
    /// Estimates danger along a fleet's path. It sums hostile fleets that can reach the starting
    /// node during the turns the path stays in the first system. It then takes the maximum with the
    /// memory-based prediction of every later node. A path of fewer than two nodes just uses the
    /// current orbit.
    /// </summary>
    public float GetPathHostileFirepower(Fleet traveler, NavigationNode destination)
    {
        var path = traveler.FindPath(destination);
        if (path.Count < 2)
            return GetPredictedHostileFirepower(traveler.orbiting);
        int turnsInSystem = 0;
        Star firstSystem = path[0].GetStar();
        int startPoint = 1;
        if (firstSystem != null)
        {
            // When the path never leaves the first system, setting startPoint to the path length
            // makes the later loop do nothing. Otherwise startPoint is the first node outside the
            // system. For example, nodes in A, A, A, B give two turns in system and startPoint 3.
            startPoint = path.Count; // if all path is within the same system, just break in a similar way as if the path led out of the system
            for (int i = 1; i < path.Count; ++i)
            {
                if (path[i].GetStar() != firstSystem)
                {
                    startPoint = i;
                    break;
                }
                ++turnsInSystem;
            }
        }
        
        float result = 0f;

        // let's consider some hostile fleets may come out of the first system in a path.
        if (turnsInSystem > 0)
        {
            List<Fleet> fleets = path[0].GetAllFleetsInETARange(x => x >= 0 && x <= turnsInSystem);
            foreach (Fleet fleet in fleets)
            {
                if (fleet.owner.IsHostileTo(player.civilization) || fleet.owner.AICanEngage(player.civilization) || fleet.owner.IsUser()) 
                {
                    // Monster and Orion fleets count here only when the first step lands on a
                    // planet, matching the planet-only rule in GetPredictedHostileFirepower.
                    if ((fleet.owner is MonsterCivilization || fleet.owner is OrionCivilization) && !(path[1] is Planet)) // path[1] because we ignore first node off the bat.
                        continue;
                    result += FleetCombatHelper.GetFleetMilitaryFirepower(fleet);
                }
            }
        }

        // Each later node contributes through Max, so the strongest single node sets the value
        // rather than a running total.
        for (int i = startPoint; i < path.Count; ++i)
            result = Mathf.Max(result, GetPredictedHostileFirepower(path[i], true));
        return result;
    }

    /// <summary>
    /// Uses the fleet's predicted position, so a fleet already ordered into our space counts as
    /// inside.
    /// </summary>
    public bool IsFleetInOurSystems(Fleet f)
    {
        return IsOurSystem(f.PredictedPosition.GetStar());
    }

    public bool IsOurSystem(Star s)
    {
        return empire.Contains(s);
    }

    /// <summary>
    /// Only major civilizations count. Statuses toward minor or monster civilizations are ignored.
    /// </summary>
    public bool HasEngageStatusDefensive()
    {
        foreach (var kvp in player.blackboard.engageStatus)
        {
            if (kvp.Key is MajorCivilization && kvp.Value == EngageStatus.DefensiveWar) return true;
        }
        return false;
    }

    /// <summary>
    /// Same test as above, but for an outright War status.
    /// </summary>
    public bool HasEngageStatusWar()
    {
        foreach (var kvp in player.blackboard.engageStatus)
        {
            if (kvp.Key is MajorCivilization && kvp.Value == EngageStatus.War) return true;
        }
        return false;
    }

    /// <summary>
    /// True only for our own star whose every neighbour is also ours.
    /// </summary>
    bool IsSystemProtected(Star s)
    {
        if (!IsOurSystem(s)) return false;
        foreach (var n in s.GetNeighbouringStars())
        {
            if (!IsOurSystem(n)) return false;
        }
        return true;
    }

    /// <summary>
    /// Classifies a star against the empire sets from UpdateEmpire. A star that is in neither set
    /// is Distant.
    /// </summary>
    public SystemDistance GetSystemDistance(Star s)
    {
        if (empire.Contains(s))
            return SystemDistance.InsideEmpire;
        if (empireNeighbours.Contains(s))
            return SystemDistance.Neighbour;
        return SystemDistance.Distant;
    }

    /// <summary>
    /// For a star we have claimed, the strongest warpgate defense counts. Otherwise the weakest
    /// gate defense counts, which is 0 if any gate lacks our settlement.
    /// </summary>
    private float GetOrbitalFirepowerFromWarpgates(Star s)
    {
        if (s.ClaimedBy(player.civilization))
        {
            return s.GetMaxOrbitalFPFromWarpgates(player.civilization);
        }
        else
        {
            return GetMinOrbitalFirepowerFromWarpgates(s);
        }
    }

    /// <summary>
    /// Gates without our settlement still count in the divisor as zero. For example, gates rated 40
    /// and none average to 20. A star without gates gives 0.
    /// </summary>
    private float GetAverageOrbitalFirepowerFromWarpgates(Star s)
    {
        float sum = 0;
        float count = 0;
        foreach (Warpgate warpgate in s.GetWarpgates())
        {
            Settlement settlement = warpgate.GetSettlementFrom(player.civilization);
            if (settlement != null)
                sum += settlement.GetOrbitalDefenseRating();
            ++count;
        }
        if (count > 0)
            return sum / count;
        return 0;
    }

    /// <summary>
    /// Any gate without our settlement, or with a non-positive rating, makes the whole star 0. A
    /// star without gates also gives 0.
    /// </summary>
    private float GetMinOrbitalFirepowerFromWarpgates(Star s)
    {
        float min = float.MaxValue;
        foreach (Warpgate warpgate in s.GetWarpgates())
        {
            Settlement settlement = warpgate.GetSettlementFrom(player.civilization);
            if (settlement == null)
                return 0;
            float v = settlement.GetOrbitalDefenseRating();
            if (v <= 0)
                return 0;
            if (v < min)
                min = v;
        }
        if (min == float.MaxValue)
            return 0f;
        return min;
    }

    /// <summary>
    /// Unlike the warpgate version, planets without our settlement are skipped, but any of our
    /// settlements with a non-positive rating still forces 0. With no settlements at all, the
    /// result is 0.
    /// </summary>
    public float GetMinColonyOrbitalDefenseInSystem(Star s)
    {
        float min = float.MaxValue;
        foreach (Planet p in s.GetPlanets())
        {
            if (p == null)
                continue;
            Settlement settlement = p.GetSettlementFrom(player.civilization);
            if (settlement == null)
                continue;
            float v = settlement.GetOrbitalDefenseRating();
            if (v <= 0)
                return 0;
            if (v < min)
                min = v;
        }
        if (min == float.MaxValue)
            return 0f;
        return min;
    }

    /// <summary>
    /// Blockades only civilizations with an engage status. A truce blocks it while we are not
    /// hostile to them. Beyond that, only War, DefensiveWar and PirateWar allow it, and any other
    /// status falls through to false.
    /// </summary>
    public bool ShouldApplyBlockade(Civilization target)
    {
        if (!player.blackboard.engageStatus.ContainsKey(target))
            return false;
        if (!player.civilization.IsHostileTo(target) && player.civilization.HasRelationshipWith(target) && player.civilization.GetRelationshipWith(target).HasTruce())
            return false;
        switch (player.blackboard.engageStatus[target])
        {
            case EngageStatus.DoNotEngage:
                return false;
            case EngageStatus.ColdWar:
                return false;
            case EngageStatus.War:
                return true;
            case EngageStatus.DefensiveWar:
                return true;
            case EngageStatus.PirateWar:
                return true;
        }
        return false;
    }

    /// <summary>
    /// Compares the simulated combat win chance with 0.55, or with 0.7 when low risk is asked.
    /// </summary>
    public bool ShouldEngage(float attackerPoints, float defenderPoints, bool bLowRisk = false)
    {
        SimulatedCombatResult combatResult = FleetCombatHelper.GetSimulatedCombatResult(attackerPoints, defenderPoints);
        float chances = combatResult.chances;

        float fightThresholdAdjustment = bLowRisk ? ENGAGE_CHANCES_LOW_RISK : ENGAGE_CHANCES_BASE;
        return chances >= fightThresholdAdjustment;
    }

    /// <summary>
    /// Same simulation, with the lower bar of 0.3 used for defensive decisions.
    /// </summary>
    public bool ShouldEngageDefensiveness(float attackerPoints, float defenderPoints)
    {
        SimulatedCombatResult combatResult = FleetCombatHelper.GetSimulatedCombatResult(attackerPoints, defenderPoints);
        float chances = combatResult.chances;
        return chances >= 0.3f;
    }

    /// <summary>
    /// Any hostile fleet anywhere in the colony's star counts as an attack, even one that is not at
    /// the colony's planet.
    /// </summary>
    public bool IsColonyUnderAttack(Colony c)
    {
        List<Fleet> fleets = c.ColonizedPlanet.GetStar().GetAllFleets();
        foreach (Fleet f in fleets)
        {
            if (f.owner.IsHostileTo(player.civilization))
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Like GetFleetsCloserTo, but first drops fleets whose firepower is under the required value.
    /// Ordering by ETA and then ID keeps equal-ETA results in a fixed order between turns.
    /// </summary>
    public List<Fleet> GetFleetsCloserToWithFirePower(NavigationNode destination, bool bUseKnownData, float firepower)
    {
        List<FleetDist> l = new List<FleetDist>();
        foreach (Fleet f in player.civilization.fleets)
        {
            if (f.IsDeleted())
                continue;

            if (FleetCombatHelper.GetFleetMilitaryFirepower(f, true) < firepower)
            {
                continue;
            }

            NavigationNode node = f.PredictedPosition;
            if (node == null) continue;
            int dist = f.AI_GetPredictedETAToNode(destination, bUseKnownData);
            if (dist < 0) continue;
            l.Add(new FleetDist(f, dist));
        }
        return l.OrderBy(m => m.dist).ThenBy(m => m.f.ID).Select(m => m.f).ToList();
    }

    /// <summary>
    /// Lists our live fleets with a known position by predicted ETA to the destination. A negative
    /// ETA means unreachable, and such fleets are dropped.
    /// </summary>
    public List<Fleet> GetFleetsCloserTo(NavigationNode destination, bool bUseKnownData = false)
    {
        List<FleetDist> l = new List<FleetDist>();
        foreach (Fleet f in player.civilization.fleets)
        {
            if (f.IsDeleted()) continue;
            NavigationNode node = f.PredictedPosition;
            if (node == null) continue;
            int dist = f.AI_GetPredictedETAToNode(destination, bUseKnownData);
            if (dist < 0) continue;
            l.Add(new FleetDist(f, dist));
        }
        return l.OrderBy(m => m.dist).ThenBy(m => m.f.ID).Select(m => m.f).ToList();
    }

    /// <summary>
    /// Picks the non-obsolete colonizing blueprint whose hull adds the most colonization
    /// structures. On a tie the first one wins. Because the record starts at −1, a blueprint adding
    /// none can still be chosen.
    /// </summary>
    public ShipBlueprint GetColonyShipBlueprint()
    {
        ShipBlueprint best = null;
        float recordValue = -1f;
        foreach (var blueprint in player.civilization.knownBlueprints.Where(s => s.CanColonize()))
        {
            if (blueprint.IsObsolete()) continue;
            if (recordValue < blueprint.hull.colonizationStructuresToAdd.Count())
            {
                recordValue = blueprint.hull.colonizationStructuresToAdd.Count();
                best = blueprint;
            }
        }
        return best;
    }

    /// <summary>
    /// Rates a planet for colonization as population × food multiplier × industry × resources ×
    /// sharing factor × ETA factor × star rating. Asteroid fields, gas giants and relics rate 0. So
    /// does any planet when no colony of ours is reachable or no colony-ship blueprint exists.
    /// </summary>
    public float GetPlanetRating(Planet p, bool considerSharedSystem = true)
    {
        if (p.IsAsteroidField() || p.IsGasGiant() || p.IsAntaranRelic())
            return 0f;
        // The closest empire location is a colony placement. The cast yields null when that
        // placement is not a planet, which rates the target 0.
        var attractor = GetClosestLocationInEmpireTo(p) as Planet;
        if (attractor == null)
            return 0f;
        var ship = GetColonyShipBlueprint();
        if (ship == null)
            return 0f;
        float eta = 1f;
        // A planet already colonized by us keeps an ETA of 1. Otherwise the ETA is the colony
        // ship's travel time along a plotted path from the nearest colony.
        if (p.Colony == null || p.Colony.Owner != player.civilization)
            eta = Fleet.GetETAatTravelSpeed(player.civilization, player.civilization.universe.PlotPath(attractor, p, player.civilization, false, false, true), ship.GetTravelSpeed());
        // A negative ETA means no path, so the planet rates 0. A zero ETA is raised to 1 so the
        // power below stays finite.
        if (eta < 0f)
            return 0f;
        if (eta == 0f)
            eta = 1f;
        
        float resources = p.GetResourceRating();
        float multiplier = 1f;
        // Only races whose food consumption perk is below 1 get the food bonus, as 1 plus the
        // planet's food points.
        if ((float)player.civilization.GetRacialPerkValue("perk_food_consumption_modifier") < 1f)
            multiplier = 1f + ProductionGrid.GetTotalProductionPoints(p, ProductionSquare.SquareType.Food, player.civilization);
        float production = ProductionGrid.GetTotalProductionPoints(p, ProductionSquare.SquareType.Industry, player.civilization);
        float pop = p.EstimateMaxPopulation(player.civilization);
        float shared = 1f;
        // When another major civilization already has presence in the star, the rating shrinks by
        // the personality's respectful trait. For example, respectful 0.7 leaves 0.3.
        if (considerSharedSystem && p.GetStar().GetMajorCivilizations(player.civilization).Count(m => m != player.civilization) > 0)
            shared = 1f - (player.civilization as MajorCivilization).personality.respectful;
        // The ETA factor is eta^−(2·cohesivity). For example, eta 4 with cohesivity 0.5 gives 4^−1
        // = 0.25, so distant planets fall off faster for more cohesive personalities.
        float etaroot = 1f / Mathf.Pow(eta, ((player.civilization as MajorCivilization).personality.cohesivity * 2f));
        float raw = pop * multiplier * production * resources * shared * etaroot;
        float starRating = GetStarRating(p.GetStar());
        Client.UCPDebugLog("Awareness :: GetPlanetRating() :: " + player.civilization.Name + " :: " + p.Name + " :: " + (raw * starRating).ToString() + " :: " + eta.ToString() + " :: " + attractor.Name, "GetPlanetRating");
        return raw * starRating;
    }

    /// <summary>
    /// Values a colony as the square root of its planet rating, plus its population, plus the
    /// production cost of its structures, each scaled by a diplomacy evaluation constant.
    /// </summary>
    public float GetColonyRating(Colony colony)
    {
        float planet = Mathf.Sqrt(GetPlanetRating(colony.ColonizedPlanet)) * T_DiplomacyMajorCiv.EVALUATION_DEMAND_COLONY_PLANET_RATING;
        float pop = colony.Population * T_DiplomacyMajorCiv.EVALUATION_DEMAND_COLONY_POPULATION_UNIT;
        float structs = colony.GetStructures().Sum(m => m.GetProductionCost(colony.universe)) * T_DiplomacyMajorCiv.EVALUATION_DEMAND_COLONY_STRUCTURE_COST;
        return planet + pop + structs;
    }

    /// <summary>
    /// Plots a path from each star's first planet to the main colony and counts every distinct star
    /// on it. A star's first sighting is stored as 0 and each later one adds 1. All values are then
    /// divided by the largest, so a star counted 0, 1, 2 against a maximum of 4 ends at 0.5. It
    /// needs the pathfinder, and leaves the map untouched when the pathfinder is unavailable.
    /// </summary>
    public void CalculateStarCentrality()
    {
        if (!universe.IsPathfinderAvailable())
            return;
        Planet mainColony = player.civilization.GetMainColony().ColonizedPlanet;
        Star mainStar = mainColony.GetStar();
        foreach (var target in universe.Stars)
        {
            if (target == mainStar) continue;
            Planet pSrc = target.GetPlanets().FirstOrDefault();
            if (pSrc == null) continue;
            List<NavigationNode> path = universe.PlotPath(pSrc, mainColony, player.civilization, true, true);
            var stars = path.Select(m => m.GetStar()).Distinct().ToList();
            foreach (var s in stars)
            {
                if (starOcurrences.ContainsKey(s))
                    starOcurrences[s]++;
                else
                    starOcurrences[s] = 0;
            }
        }
        // DefaultIfEmpty keeps Max from throwing when no star was recorded.
        float max = starOcurrences.Values.DefaultIfEmpty(1).Max();
        foreach (var s in starOcurrences.Keys.ToList())
        {
            starOcurrences[s] /= max;
        }
    }

    private bool IsAntaranRelicSystem(Star star)
    {
        return player.civilization.GetKnownPlanets().Any(m => m.HomeStar == star && m.PlanetBase.IsAntaranRelic());
    }

    /// <summary>
    /// Starts from centrality when the star has an entry, and from 1 otherwise. It multiplies by 10
    /// for a known relic system without our colonies (100 when aiming for the Antaran victory), and
    /// by 10 again when an allied independent civilization is present. For example, 0.5 × 100 × 10
    /// = 500.
    /// </summary>
    public float GetStarRating(Star star)
    {
        float mul = 1f;
        if (starOcurrences.ContainsKey(star))
            mul *= starOcurrences[star];
        if (star.GetColonies(player.civilization).Count() == 0 && IsAntaranRelicSystem(star))
        {
            if (player.blackboard.TargetVictoryCondition == Universe.VictoryType.Antarans)
                mul *= 100f;
            else
                mul *= 10f;
        }
        float friendly = 1f;
        if (player.blackboard.TargetIndependentCivilizationAllies.Any(c => star.GetCivilizations().Any(m => m is IndependentCivilization && m == c)))
            friendly = 10f;
        return mul * friendly;
    }

    /// <summary>
    /// Collects hostile settlements from two sources: known colonies on known planets, and known
    /// settlements on known nodes. The Contains check stops a settlement from being added by both
    /// passes.
    /// </summary>
    void UpdateEnemySettlements()
    {
        enemySettlements = new List<Settlement>();
        foreach (var kpd in player.civilization.GetKnownPlanets())
        {
            if (kpd == null) continue;
            if (kpd.knownColony == null) continue;
            if (!kpd.knownColony.IsValid()) continue;
            if (!player.civilization.IsHostileTo(kpd.knownColony.owner)) continue;
            enemySettlements.Add(kpd.knownColony.ColonyBase);
        }
        foreach (var knd in player.civilization.GetKnownNodes())
        {
            KnownSettlementData kSettlement = knd.KnownSettlement;
            if (kSettlement == null) continue;
            Settlement settlement = kSettlement.settlementBase;
            if (settlement.IsDeleted()) continue;
            if (!player.civilization.IsHostileTo(settlement.Owner)) continue;
            if (enemySettlements.Contains(settlement)) continue;
            enemySettlements.Add(settlement);
        }
    }

    /// <summary>
    /// A civilization is engageable when its current engage status has an entry in the engage
    /// profile and that entry has actions.
    /// </summary>
    void UpdateEngageableCivs()
    {
        var blackboard = player.blackboard;
        engageableCivs.Clear();
        foreach (var kvp in blackboard.engageStatus)
        {
            EngageStatus es = kvp.Value;
            if (!player.engageProfile.ContainsKey(es)) continue;
            if (!player.engageProfile[es].HasActions()) continue;
            engageableCivs.Add(kvp.Key);
        }
    }

	/// <summary>
	/// Collects engageable owners of visible foreign fleets orbiting the node, plus the owner of a
	/// known settlement there. The set removes repeats.
	/// </summary>
	public HashSet<Civilization> GetEngageablePresence(NavigationNode node)
	{
		HashSet<Civilization> result = new HashSet<Civilization>();
        foreach (var fleet in node.OrbitingFleets)
        {
            if (fleet.IsDeleted()) continue;
            if (fleet.owner == player.civilization) continue;
            if (!fleet.IsVisibleTo(player.civilization))
                continue;
            if (!engageableCivs.Contains(fleet.owner))
                continue;
            result.Add(fleet.owner);
        }
        var node2 = player.civilization.GetKnownNode(node.ID);
        if (node2 != null && node2.KnownSettlement != null && engageableCivs.Contains(node2.KnownSettlement.Owner))
            result.Add(node2.KnownSettlement.Owner);
        return result;
	}

    /// <summary>
    /// Uses only our known data for the node. It returns 0 when the node is unknown, or when its
    /// known settlement is missing or belongs to another civilization.
    /// </summary>
    public float GetOrbitalDefenseRatingFromCiv(NavigationNode node, Civilization civ)
    {
        var knd = player.civilization.GetKnownNode(node.ID);
        if (knd == null) return 0;
        var ksd = knd.KnownSettlement;
        if (ksd == null || ksd.owner != civ) return 0;
        return ksd.GetOrbitalDefenseRating();
    }

    /// <summary>
    /// Reads the dynamic value stored for the target's index in our per-star AI data. A null target
    /// gives 0.
    /// </summary>
    public float GetDynamicFP(Star star, Civilization target)
    {
        if (target == null)
            return 0;
        return star.aiStar.ByCiv(player.civilization).dynamicFP[target.index];
    }

    /// <summary>
    /// Adds the star's dynamic value for the civilization to its strongest known settlement defense
    /// among the star's child nodes.
    /// </summary>
    public float GetMaxPotentialFPInStar(Star star, Civilization civ)
    {
        float max = 0f;
        foreach (var child in star.Childs)
        {
            max = Math.Max(max, GetOrbitalDefenseRatingFromCiv(child, civ));
        }
        return GetDynamicFP(star, civ) + max;
    }

    /// <summary>
    /// Each profile is a research score scaled by 0.1 plus one personality trait. For example,
    /// military 0.5 with militarist 0.4 gives 0.5 × 0.5 = 0.25. The 0.1 floor keeps a zero trait
    /// from zeroing the profile.
    /// </summary>
    public float GetMilitaryProfile()
    {
        return researchScore.military * (ENGAGE_CHANCES_VARIABILITY + (player.civilization as MajorCivilization).personality.militarist);
    }

    public float GetEconomyProfile()
    {
        return researchScore.economy * (ENGAGE_CHANCES_VARIABILITY + (player.civilization as MajorCivilization).personality.industrialist);
    }

    public float GetSocialProfile()
    {
        return researchScore.social * (ENGAGE_CHANCES_VARIABILITY + (player.civilization as MajorCivilization).personality.ecologist);
    }

    public float GetResearchProfile()
    {
        return researchScore.research * (ENGAGE_CHANCES_VARIABILITY + (player.civilization as MajorCivilization).personality.technologist);
    }

    /// <summary>
    /// Gathers our live ships able to colonize, skipping deleted fleets and deleted ships.
    /// </summary>
    public List<Ship> GetColonyShips()
    {
        var res = new List<Ship>();
        foreach (var fleet in player.civilization.fleets)
        {
            if (fleet.IsDeleted()) continue;
            foreach (Ship ship in fleet.Ships)
            {
                if (ship.IsDeleted()) continue;
                if (!ship.blueprint.CanColonize()) continue;
                res.Add(ship);
            }
        }
        return res;
    }

    /// <summary>
    /// Same walk as GetColonyShips, keeping ships that can carry civilians.
    /// </summary>
    public List<Ship> GetCivilShips()
    {
        var res = new List<Ship>();
        foreach (var fleet in player.civilization.fleets)
        {
            if (fleet.IsDeleted()) continue;
            foreach (Ship ship in fleet.Ships)
            {
                if (ship.IsDeleted()) continue;
                if (!ship.blueprint.CanTransportCivilians()) continue;
                res.Add(ship);
            }
        }
        return res;
    }

    /// <summary>
    /// Total invade-capable ships across our live fleets.
    /// </summary>
    public int GetInvasionShipsCount()
    {
        int res = 0;
        foreach (var fleet in player.civilization.fleets)
        {
            if (fleet.IsDeleted()) continue;
            res += fleet.GetInvadeCapableShipCount();
        }
        return res;
    }

    /// <summary>
    /// Plans one invasion ship per four marines, with at least one. For example, 10 marines give
    /// ceil(2.5) = 3, and 0 marines give 1.
    /// </summary>
    public int EstimateRequiredInvasionShips(Colony colony)
    {
        return (int)Math.Ceiling((Mathf.Max(1f, colony.MarinesCount / 4f)));
    }

    /// <summary>
    /// Considers only the single fleet with the most invade-capable ships (the first on a tie). It
    /// returns that fleet's predicted ETA if it meets the estimate, and −1 otherwise or for a null
    /// colony.
    /// </summary>
    public int ETAForInvasion(Colony colony)
    {
        if (colony == null) return -1;
        Fleet bestFleet = null;
        int best = 0;
        foreach (var fleet in player.civilization.fleets)
        {
            if (fleet.IsDeleted()) continue;
            int i = fleet.GetInvadeCapableShipCount();
            if (i > best)
            {
                bestFleet = fleet;
                best = i;
            }
        }
        if (bestFleet != null && best >= EstimateRequiredInvasionShips(colony))
            return bestFleet.GetPredictedETAToNode(colony.Placement);
        return -1;
    }

    /// <summary>
    /// Omniscience shows every system. Otherwise one child node within the civilization's scanner
    /// range is enough.
    /// </summary>
    bool IsSystemVisible(Star s, Civilization c)
    {
        if (player.civilization.IsOmniscient())
            return true;
        foreach (NavigationNode node in s.Childs)
        {
            if (node.IsInScannerRange(c))
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Strongest orbital defense among the target civilization's settlements in the star.
    /// </summary>
    float GetMaxStaticFP(Star s, Civilization targetCiv)
    {
        float result = 0f;
        foreach (NavigationNode node in s.Childs)
        {
            Settlement settlement = node.GetSettlementFrom(targetCiv);
            if (settlement == null)
                continue;
            result = Mathf.Max(result, settlement.GetOrbitalDefenseRating());
        }
        return result;
    }

    /// <summary>
    /// True when any colony in the star belongs to a pirate civilization.
    /// </summary>
    bool IsPirateSystem(Star s)
    {
        return s.GetColonies().Where(c => c.Owner is PirateCivilization).Any();
    }

    /// <summary>
    /// Base value of the first pirate colony in the star, or 0 without one.
    /// </summary>
    float GetPirateBaseFP(Star s)
    {
        Colony colony = s.GetColonies().Where(c => c.Owner is PirateCivilization).FirstOrDefault();
        if (colony != null)
            return (colony.Owner as PirateCivilization).GetCurrentBaseFP(colony.ColonizedPlanet);
        return 0;
    }

    /// <summary>
    /// Sums the live fleet firepower the target civilization has in the star. For pirates, the base
    /// value acts as a floor.
    /// </summary>
    float GetMemoryDynamicF(Star s, Civilization targetCiv)
    {
        float result = 0f;
        foreach (Fleet fleet in s.GetAllFleets())
        {
            if (fleet.IsDeleted())
                continue;
            if (fleet.owner != targetCiv)
                continue;
            result += FleetCombatHelper.GetFleetMilitaryFirepower(fleet);

        }
        if (targetCiv is PirateCivilization)
            result = Mathf.Max(result, GetPirateBaseFP(s));
        return result;
    }

    /// <summary>
    /// Unlike Mathf.Lerp, this does not clamp s to 0..1.
    /// </summary>
    float Lerp(float from, float to, float s)
    {
        return ((to - from) * s) + from;
    }

    /// <summary>
    /// A star never seen (seenTurn −1) returns the expected value. Otherwise the age, capped at 40,
    /// is turned into (age/40)^4 and used to lerp from the seen value toward the expected one. For
    /// example, seen 100, expected 20 and age 20 give 0.0625, so 100 − 80 × 0.0625 = 95. At age 40
    /// and above the result is just the expected value.
    /// </summary>
    float CalcMemoryDecay(float seen, float expected, int lastTurn)
    {
        if (lastTurn < 0)
            return expected;
        float currentTurn = Math.Min(MEMORY_DECAY_TIME, universe.turn - lastTurn);
        float pct = Math.Max(0, (float)currentTurn / MEMORY_DECAY_TIME);
        float exp = Mathf.Pow(pct, 4);
        return Lerp(seen, expected, exp);
    }

    // targetCiv CAN'T be null
    public float GetMemoryFP(NavigationNode node, Civilization targetCiv)
    {
        // Returns the refreshed result plus the static defense stored for the node's star. It
        // returns 0 for a dead civilization, a node without a star, or a star whose memory entry
        // RefreshMemory has not created yet.
        if (!targetCiv.IsAlive)
            return 0f;
        Star star = node.GetStar();
        if (star == null)
            return 0f;
        MemoryFP m = star.aiStar.ByCiv(player.civilization).memoryFP[targetCiv.index];
        if (m == null) 
            return 0f;

        return m.result + m.staticFP;
    }

    /// <summary>
    /// Sums the strongest static defense of each star in the given set.
    /// </summary>
    float GetTotalStaticFP(HashSet<Star> enemyEmpire, Civilization targetCiv)
    {
        float result = 0f;
        foreach (Star s in enemyEmpire)
        {
            result += GetMaxStaticFP(s, targetCiv);
        }
        return result;
    }

    void SortColoniesToMigrate()
    {
    }

    /// <summary>
    /// Updates what this AI believes the target civilization fields in every star. A dead
    /// civilization is reset everywhere. Monster and pirate memories hold the last sighting
    /// wherever the star is unseen. For other civilizations, the fleet rating is spread over their
    /// colonized stars as the expected value, and unseen stars are then rescaled so the remembered
    /// total matches what has not been seen.
    /// </summary>
    void RefreshMemory(Civilization targetCiv)
    {
        Civilization me = player.civilization;
        
        if (!targetCiv.IsAlive)
        {
            foreach (Star star in universe.Stars)
            {
                MemoryFP m = star.aiStar.ByCiv(me).memoryFP[targetCiv.index];
                m.Reset();
            }
            return;
        }
        // Monster-like civilizations are never expected anywhere and get no redistribution. Unseen
        // stars simply keep the last seen value.
        bool isMonster = targetCiv is OrionCivilization || targetCiv is MonsterCivilization || targetCiv is PirateCivilization;
        if (isMonster)
        {
            foreach (Star star in universe.Stars)
            {
                MemoryFP m = star.aiStar.ByCiv(me).memoryFP[targetCiv.index];
                if (m == null)
                {
                    m = new MemoryFP();
                    star.aiStar.ByCiv(me).memoryFP[targetCiv.index] = m;
                }
                m.visible = IsSystemVisible(star, me);
                m.expected = 0; // monsters are not expected anywhere
                if (m.visible)
                {
                    float current = GetMemoryDynamicF(star, targetCiv);
                    m.result = current;
                    m.seen = current;
                    m.seenTurn = universe.turn;
                    m.staticFP = GetMaxStaticFP(star, targetCiv);
                    continue;
                }
                m.result = m.seen;
            }
            return;
        }

        // The enemy empire is every star holding one of the target's colonies. Expected firepower
        // is spread only over these stars.
        HashSet<Star> enemyEmpire = new HashSet<Star>();
        foreach (Colony c in targetCiv.colonies)
        {
            enemyEmpire.Add(c.ColonizedPlanet.GetStar());
        }
        // The floor of 1 keeps perSector and the later weight division finite when the fleet
        // rating is 0.
        float remaining = Mathf.Max(1f, targetCiv.GetFleetMilitaryRating());
        float totalEndurancePoints = remaining;
        float perSector = 0f;
        // With no colonies there is nowhere to spread the rating, so the memory is left as it was.
        if (enemyEmpire.Count == 0)
            return;
        perSector = totalEndurancePoints / enemyEmpire.Count;
        foreach (Star star in universe.Stars)
        {
            MemoryFP m = star.aiStar.ByCiv(me).memoryFP[targetCiv.index];
            if (m == null)
            {
                m = new MemoryFP();
                star.aiStar.ByCiv(me).memoryFP[targetCiv.index] = m;
            }
            if (enemyEmpire.Contains(star))
                m.expected = perSector;
            else
                m.expected = 0f;
            m.visible = IsSystemVisible(star, me);
            if (m.visible)
            {
                float current = GetMemoryDynamicF(star, targetCiv);
                // What is seen in visible stars is taken out of the total still unaccounted for.
                // For example, a rating of 100 with 30 seen leaves 70.
                remaining -= current;
                m.result = current;
                m.seen = current;
                m.seenTurn = universe.turn;
                m.staticFP = GetMaxStaticFP(star, targetCiv);
                continue;
            }
            m.result = CalcMemoryDecay(m.seen, m.expected, m.seenTurn);
        }

        float invisible = 0f;
        float invisibleWeight = 0f;
        foreach (Star star in universe.Stars)
        {
            MemoryFP m = star.aiStar.ByCiv(me).memoryFP[targetCiv.index];
            // A never-seen star gets full weight. Otherwise the weight grows with age up to 1 at
            // 40 turns. It is then scaled by the star's share of the expected total, so stars
            // outside the enemy empire weigh 0.
            if (m.seenTurn < 0)
                m.weight = 1f;
            else
                m.weight = Math.Min(MEMORY_DECAY_TIME, universe.turn - m.seenTurn) / MEMORY_DECAY_TIME;
            m.weight *= m.expected / totalEndurancePoints;
            if (m.visible)
                continue;
            invisible += m.result;
            invisibleWeight += m.weight;
        }
        float dt = 0f;
        // Converts the remainder into a ratio over the unseen total, and gives dt as the sum of
        // result × (ratio − 1), which equals the remainder minus the unseen total. For example,
        // unseen 50 with remainder 70 gives a ratio of 1.4 and dt = 20. When nothing unseen
        // carries a value, dt stays 0 and weightN keeps its previous values.
        if (invisible > 0)
        {
            remaining /= invisible;
            foreach (Star star in universe.Stars)
            {
                MemoryFP m = star.aiStar.ByCiv(me).memoryFP[targetCiv.index];
                float ow = invisibleWeight > 0f ? m.weight / invisibleWeight : 0f;
                m.weightN = ow;
                if (m.visible)
                    continue;
                dt += (m.result * remaining) - m.result;
            }
        }
        // Spreads dt over unseen stars by normalized weight. In the example, the single unseen
        // star goes from 50 to 70, so seen plus unseen returns to 100. Negative results are
        // clamped to 0.
        foreach (Star star in universe.Stars)
        {
            MemoryFP m = star.aiStar.ByCiv(me).memoryFP[targetCiv.index];
            if (!m.visible)
                m.result += dt * m.weightN;
            m.result = Mathf.Max(0f, m.result);
        }
    }

    /// <summary>
    /// Only civilizations in engageableCivs are refreshed, so UpdateEngageableCivs has to run
    /// first, as it does in Run.
    /// </summary>
    public void RefreshMemory()
    {
        foreach (var civ in engageableCivs)
        {
            RefreshMemory(civ);
        }
    }
    
    /// <summary>
    /// Scores a victory path as its current score × a personality weight × 1.5 if we lead (1.25 if
    /// runner-up) × 1.25 if it is the blackboard target. For example, Military with militarist 0.5
    /// gives a weight of 10, so a score of 2 as leader and target gives 37.5. Under three colonies
    /// the result is always 0.
    /// </summary>
    public float GetVictoryConditionScore(VictoryConditionAnalysis victory)
    {
        if (player.civilization.Colonies.Count() < 3)
            return 0f;
        MajorCivilization self = player.civilization as MajorCivilization;
        float weight = 1f;
        if (victory.type == Universe.VictoryType.Diplomatic)
            weight = 10f * self.personality.diplomat;
        if (victory.type == Universe.VictoryType.Economic)
            weight = 10f * self.personality.industrialist;
        if (victory.type == Universe.VictoryType.Military)
            weight = 20f * self.personality.militarist;
        if (victory.type == Universe.VictoryType.Scientific)
            weight = 10f * self.personality.technologist;
        if (victory.type == Universe.VictoryType.Antarans)
            weight = 10f * self.personality.militarist;
        float multiplied = victory.GetCurrentScore(self, this);
        float candidateMultiplier = 1f;
        if (victory.candidate == self)
            candidateMultiplier = 1.5f;
        else if (victory.runnerUp == self)
            candidateMultiplier = 1.25f;
        float blackboardMultiplier = 1f;
        if (victory.type == player.blackboard.TargetVictoryCondition)
            blackboardMultiplier = 1.25f;
        return multiplied * candidateMultiplier * blackboardMultiplier * weight;
    }

    /// <summary>
    /// First empire star that is an Antaran portal, or null.
    /// </summary>
    public NavigationNode GetAntaransPortal()
    {
        return empire.Where(m => m.IsAntaranPortal()).FirstOrDefault();
    }

    public bool IsAntaransPortalReady()
    {
        return GetAntaransPortal() != null;
    }

    /// <summary>
    /// True only while aiming for the Antaran victory, holding a portal star, and the Antaran
    /// civilization is not defeated.
    /// </summary>
    public bool ReadyToEngageAntarans()
    {
        return player.blackboard.TargetVictoryCondition == Universe.VictoryType.Antarans && IsAntaransPortalReady() && !universe.GetAntaranCivilization().IsDefeated();
    }
	
    /// <summary>
    /// Per-turn refresh, timed for debug logging. Every civilization first gets an engage status
    /// (None when missing), so later lookups into engageStatus find a key. The economy fields are
    /// set before EvaluateEconomy, the empire sets before locations, and engageable civilizations
    /// before memory.
    /// </summary>
    public void Run()
    {
        var dt = Client.UCPStartTimer();
        foreach (Civilization c in universe.civilizations)
        {
            if (!player.blackboard.engageStatus.ContainsKey(c))
                player.blackboard.engageStatus[c] = EngageStatus.None;
        }
        warFronts = player.civilization.GetWarFrontsCount();
        income = player.civilization.CalculateTotalIncome();
        upkeep = player.civilization.CalculateTotalUpkeep();
        // Income and upkeep are added as returned, with no sign change.
        balance = income + upkeep;
        stableBalance = CalculateStableBalance();
        UpdateEmpire();
        UpdateNeutralSystems();
        UpdateEnemySettlements();
        UpdateEngageableCivs();
        coloniesByProduction = player.civilization.colonies.Where(m => !m.IsDeleted()).OrderByDescending(m => m.GetProductionPoints()).ToList();
        Army.valueRaw = EvaluateArmy();
        Exploration.value = EvaluateExploration();
        Colonies.value = EvaluateColonies();
        Economy.value = EvaluateEconomy();
        Morale.value = EvaluateMorale();
        SortColoniesToMigrate();
        // Army.value drops at once to a lower raw value but climbs only 10% of the gap per turn.
        // For example, value 0.2 with raw 0.6 becomes 0.24.
        if (Army.valueRaw < Army.value)
            Army.value = Army.valueRaw;
        else
            Army.value += (Army.valueRaw - Army.value) * ENGAGE_CHANCES_VARIABILITY;
        EvaluateVictoryConditions();
        RefreshLocations();
        RefreshMemory();
        // The heatmap is built only when the universe has spatial data.
        if (universe.spatialData != null)
        {
            universe.spatialData.BuildHeatmap(player.civilization);
        }
        CalculateStarCentrality();
        Client.UCPEndTimer(dt, "Awareness::Run()::" + player.civilization.Name, "BasicTimings");
    }




    /// <summary>
    /// Rebuilds the empire from colony home stars, and the neighbours from stars adjacent for our
    /// civilization minus the empire itself. The extended empire then adds the first accepted or
    /// assistance-awaiting colonization target that lies in a neighbouring star.
    /// </summary>
    void UpdateEmpire()
    {
        empire.Clear();
        for (int i = 0; i < player.civilization.colonies.Count; ++i)
        {
            empire.Add(player.civilization.colonies[i].ColonizedPlanet.homeStar);
        }

        empireNeighbours.Clear();
        foreach (var star in empire)
			foreach (var neighbour in star.GetNeighbouringStars(player.civilization))
				empireNeighbours.Add(neighbour);

        foreach (var star in empire)
        {
            empireNeighbours.Remove(star);
        }
        extendedEmpire = new HashSet<Star>(empire);
        Star closestStarFromEmpire = player.blackboard.PlanetsToColonize.Where(m => (m.status == PlanetEntry.PlanetEntryStatus.ACCEPTED || m.status == PlanetEntry.PlanetEntryStatus.AWAITING_ASSISTANCE) && empireNeighbours.Contains(m.kpd.PlanetBase.GetStar())).Select(m => m.kpd.PlanetBase.GetStar()).FirstOrDefault();
        if (closestStarFromEmpire != null)
            extendedEmpire.Add(closestStarFromEmpire);
        // Records the previous non-null choice before this turn's choice (possibly null) replaces
        // it.
        if (selectedSystemForExtendedEmpire != null && lastSelectedSystemForExtendedEmpire != selectedSystemForExtendedEmpire)
            lastSelectedSystemForExtendedEmpire = selectedSystemForExtendedEmpire;
        selectedSystemForExtendedEmpire = closestStarFromEmpire;
    }

    /// <summary>
    /// A star is neutral when any of its presence flags overlaps our neutrals bitmask.
    /// </summary>
    void UpdateNeutralSystems()
    {
        neutralSystems.Clear();
        int neutralsMask = player.civilization.GetNeutralsMask();
        for (int i = 0, l = universe.stars.Count; i < l; ++i)
        {
            Star star = universe.stars[i];
            if ((star.presence.flags & neutralsMask) == 0)
                continue;
            neutralSystems.Add(star);
        }
    }

    /// <summary>
    /// Sums colony income, development income and total upkeep, leaving out any other part of
    /// CalculateTotalIncome.
    /// </summary>
    public float CalculateStableBalance()
    {
        return player.civilization.CalculateIncomeFromOurColonies() + player.civilization.CalculateIncomeFromDevelopments() + player.civilization.CalculateTotalUpkeep();
    }

    /// <summary>
    /// Picks our colony in the star with the highest orbital defense rating. Starting from
    /// float.MinValue lets a colony rated 0 still be chosen. The result is null when the star has
    /// none of our colonies.
    /// </summary>
    public Colony GetMostHeavilyGuardedColonyInSystem(Star s)
    {
        float bestGuardedValue = float.MinValue;
        Colony bestGuardedColony = null;
        foreach (var p in s.GetPlanets())
        {
            if (p == null)
                continue;
            if (p.HasColony(player.civilization))
            {
                float guardedValue = p.Colony.GetOrbitalDefenseRating();
                if (guardedValue > bestGuardedValue)
                {
                    bestGuardedValue = guardedValue;
                    bestGuardedColony = p.Colony;
                }
            }
        }
        return bestGuardedColony;
    }


    /// <summary>
    /// Looks in the main colony's star, or the civilization's home star when there is no main
    /// colony. It falls back to the main colony itself, which may be null.
    /// </summary>
    Colony GetMostProtectedColony()
    {
        Star mainStar = player.civilization.homeStar;

        var mainColony = player.civilization.GetMainColony();
        if (mainColony != null)
        {
            mainStar = mainColony.Placement.GetStar();
        }
        var bestGuardedColony = GetMostHeavilyGuardedColonyInSystem(mainStar);

        if (bestGuardedColony != null)
            return bestGuardedColony;

        return mainColony;
    }

    /// <summary>
    /// Across the empire, colonies in stars we have claimed come first. Among them, the highest
    /// orbital defense minus the star's other dynamic value wins.
    /// </summary>
    Colony GetSafestColony()
    {
        var best = empire.SelectMany(m => m.GetColonies(player.civilization)).OrderByDescending(m => m.Placement.GetStar().ClaimedBy(player.civilization)).ThenByDescending(m => m.GetOrbitalDefenseRating() - m.Placement.GetStar().aiStar.ByCiv(player.civilization).otherDynamicFP).FirstOrDefault();
        return best;
    }
    
    /// <summary>
    /// Adds production, population and research of every colony of ours in the star.
    /// </summary>
    public float GetSystemRating(Star s)
    {
        float result = 0f;
        foreach (var p in s.GetPlanets())
        {
            var c = p.GetColony(player.civilization);
            if (c == null) continue;
            result += c.GetProductionPoints() + c.Population + c.GetResearchPoints();
        }
        return result;
    }

    /// <summary>
    /// Scales the star's other dynamic value against the civilization's maximum into 0..5,
    /// truncating. For example, 30 of 100 gives 1.5, which becomes 1. A star without AI data gives
    /// 0.
    /// </summary>
    public int CalculateQuantizedThreat0to5(Star s)
    {
        if (s == null || s.aiStar == null) return 0;
        AIStarCivInfo aiInfo = s.aiStar.ByCiv(player.civilization);
        if (aiInfo == null) return 0;
        float result = aiInfo.otherDynamicFP;
        int quantized = (int)((result / player.civilization.otherDynamicMax) * 5f);
        return Mathf.Clamp(quantized, 0, 5);
    }

    /// <summary>
    /// A null star or a star outside the empire is not inner. Otherwise every neighbour must be in
    /// the empire.
    /// </summary>
    public bool IsInnerSystem(Star s)
    {
        if (s == null || !empire.Contains(s))
            return false;
        foreach (var n in s.GetNeighbouringStars())
        {
            if (!empire.Contains(n))
                return false;
        }
        return true;
    }

    /// <summary>
    /// Makes the extended-empire star with the highest hostile dynamic value the primary point, and
    /// the next-highest star that is not inner the secondary one. Secondary is recomputed only when
    /// a primary was found. Without any hostile value, primary falls back to the previous primary
    /// if it is still ours, else to the main colony's star.
    /// </summary>
    void AcquireDefaultDefensePoints()
    {
        if (primaryDefensePoint != null)
            lastPrimaryDefensePoint = primaryDefensePoint;
        int playerIndex = player.civilization.index;

        float bestHostileDynamicFP = 0f;
        primaryDefensePoint = null;
        foreach (var key in extendedEmpire)
        {
            AIStarCivInfo val = key.aiStar.ByCiv(playerIndex);
            float value = val.hostilesDynamicFP;
            if (value > bestHostileDynamicFP)
            {
                bestHostileDynamicFP = value;
                primaryDefensePoint = key;
            }
        }
        if (primaryDefensePoint != null)
        {
            bestHostileDynamicFP = 0f;
            secondaryDefensePoint = null;
            foreach (var key in extendedEmpire)
            {
                if (key == primaryDefensePoint)
                    continue;
                if (IsInnerSystem(key))
                    continue;
                AIStarCivInfo val = key.aiStar.ByCiv(playerIndex);
                float value = val.hostilesDynamicFP;
                if (value > bestHostileDynamicFP)
                {
                    bestHostileDynamicFP = value;
                    secondaryDefensePoint = key;
                }
            }
        }
        if (primaryDefensePoint == null)
        {
            if (lastPrimaryDefensePoint != null && empire.Contains(lastPrimaryDefensePoint))
            {
                primaryDefensePoint = lastPrimaryDefensePoint;
            }
            else
            {
                var rcol = player.civilization.GetMainColony();
                if (rcol != null)
                    primaryDefensePoint = rcol.Placement.GetStar();
            }
        }
    }

    /// <summary>
    /// Starts with the main colony's star as primary. A star with higher threat, or equal threat
    /// and a shorter distance from the main star, takes over, and the old primary becomes
    /// secondary. For example, A (threat 2, distance 3) then B (threat 4, distance 1) leave B
    /// primary and A secondary.
    /// </summary>
    void AcquireDefensePointsForDefensiveWar()
    {
        int playerIndex = player.civilization.index;
        int bestThreat = 0;
        int bestDistance = int.MaxValue;
        var mainColony = player.civilization.GetMainColony();
        Star mainStar = null;
        if (mainColony != null)
        {
            mainStar = mainColony.Placement.GetStar();
            primaryDefensePoint = mainStar;
        }
        secondaryDefensePoint = primaryDefensePoint;

        foreach (var key in extendedEmpire)
        {
            int dist = 0;
            if (mainStar != null)
                dist = Mathf.Max(0, player.GetStarSeparationLevels(mainStar, key));
            int value = CalculateQuantizedThreat0to5(key);
            // bestDistance starts at int.MaxValue, so the first star at threat 0 already replaces
            // the main star.
            if (value > bestThreat || (value == bestThreat && dist >= 0 && dist < bestDistance))
            {
                bestThreat = value;
                secondaryDefensePoint = primaryDefensePoint;
                primaryDefensePoint = key;
                bestDistance = dist;
            }
        }
        if (primaryDefensePoint == null)
        {
            secondaryDefensePoint = null;
            Client.LogWarning("[AI][" + player.civilization.Name + "] cannot establish defense points.");
            return;
        }
        // The same star cannot hold both roles.
        if (primaryDefensePoint == secondaryDefensePoint)
            secondaryDefensePoint = null;

        // When no distinct secondary emerged and the empire spans more than one star, this pass
        // picks the highest-threat star, preferring the farthest from the primary on a tie.
        if (secondaryDefensePoint == null && empire.Count > 1)
        {
            bestThreat = 0;
            int bestDist = 0;
            foreach (var key in extendedEmpire)
            {
                if (key == primaryDefensePoint)
                    continue;
                AIStarCivInfo val = key.aiStar.ByCiv(playerIndex);
                if (val == null)
                    continue;              
                int distance = Mathf.Max(0, player.GetStarSeparationLevels(primaryDefensePoint, key));
                int threat = CalculateQuantizedThreat0to5(key);
                if (threat > bestThreat || (threat == bestThreat && distance > bestDist))
                {
                    bestDist = distance;
                    bestThreat = threat;
                    secondaryDefensePoint = key;
                }
            }
        }
    }

    /// <summary>
    /// Unlike HasEngageStatusDefensive, any civilization's status counts here, not only a major
    /// civilization's.
    /// </summary>
    public bool HasDefensiveWar()
    {
        foreach (var es in player.blackboard.engageStatus.Values)
            if (es == EngageStatus.DefensiveWar)
                return true;
        return false;
    }

    /// <summary>
    /// Always sets the default defense points first. It switches to the defensive-war choice only
    /// during a defensive war, when our fleet rating is below the primary point's hostile value
    /// scaled by defensiveness. For example, hostile 200 at defensiveness 0.5 needs 100, so a
    /// rating of 80 switches.
    /// </summary>
    private void RefreshLocations()
    {
        mostProtectedColony = GetMostProtectedColony();
        safestColony = GetSafestColony();
        bool hasDefensiveWar = HasDefensiveWar();

        AcquireDefaultDefensePoints();
        float targetPrimaryHPF_defensive = Mathf.Clamp01((player.civilization as MajorCivilization).personality.defensiveness);
        float hpfPrimary = primaryDefensePoint.aiStar.ByCiv(player.civilization).hostilesDynamicFP * targetPrimaryHPF_defensive;
        float rating = player.civilization.GetFleetMilitaryRating();
        if (rating < hpfPrimary && hasDefensiveWar)
        {
            AcquireDefensePointsForDefensiveWar();
        }
    }

    /// <summary>
    /// An active victory type gets its analysis created or refreshed. An inactive one has its
    /// analysis removed.
    /// </summary>
    void EvaluateVictoryCondition(Universe.VictoryType type)
    {
        if (universe.IsVictoryConditionActive(type))
        {
            if (!victoryConditions.ContainsKey(type))
                victoryConditions[type] = new VictoryConditionAnalysis(this, type, universe.LiveMajorCivs);
            else
                victoryConditions[type].Refresh(this, universe.LiveMajorCivs);
        }
        else
        {
            if (victoryConditions.ContainsKey(type))
                victoryConditions.Remove(type);
        }
    }

    /// <summary>
    /// With one or no living major civilizations there is no one to compare against, so every
    /// analysis is dropped.
    /// </summary>
    public void EvaluateVictoryConditions()
    {
        if (universe.LiveMajorCivs.Count() <= 1)
        {
            victoryConditions.Clear();
            return;
        }

        EvaluateVictoryCondition(Universe.VictoryType.Scientific);
        EvaluateVictoryCondition(Universe.VictoryType.Diplomatic);
        EvaluateVictoryCondition(Universe.VictoryType.Economic);
        EvaluateVictoryCondition(Universe.VictoryType.Military);
        EvaluateVictoryCondition(Universe.VictoryType.Antarans);
    }

    /// <summary>
    /// True only when the known star and planet counts equal the totals counted in Initialize.
    /// </summary>
    public bool IsEverythingExplored()
    {
        int total = totalPlanets + totalStars;
        int current = player.civilization.GetKnownPlanets().Count() + player.civilization.KnownStarsCount;
        return current == total;
    }

    /// <summary>
    /// Population as a share of maximum population, clamped to 0..1.
    /// </summary>
    float GetColonyDevelopment(Colony c)
    {
        return Mathf.Clamp01((float)c.Population / c.MaxPopulation);
    }

    /// <summary>
    /// Sums colony development and maps it piecewise. With n colonies, 0.1n..0.5n maps to −1..0 and
    /// 0.5n..n maps to 0..1; anything at n or above scores 1. For example, 4 colonies with a sum of
    /// 1.2 give (1.2 − 0.4) / 1.6 = 0.5, then −0.5. With no colonies, every bound is 0 and the
    /// result is 1.
    /// </summary>
    public float EvaluateColonies()
    {
        float _value = 0f;
        foreach (var colony in player.civilization.colonies)
        {
            _value += GetColonyDevelopment(colony);
        }
        float colonyCount = player.civilization.colonies.Count;
        float min = colonyCount * ENGAGE_CHANCES_VARIABILITY;
        float e = colonyCount * 0.5f;
        float max = colonyCount;
        if (_value < e)
            return Mathf.Lerp(-1f, 0f, NormalizedValue(_value, min, e));
        if (_value < max)
            return Mathf.Lerp(0, 1f, NormalizedValue(_value, e, max));
        return 1f;
    }

    /// <summary>
    /// A baby colony has fewer people than half its food squares (integer half, so 5 squares give
    /// 2) and under 2 life points from structures and lithovore population.
    /// </summary>
    public static bool IsBabyStage(Colony c)
    {
        int foodSquares = c.ColonizedPlanet.productionGrid.squareListContainer[ProductionSquare.SquareType.Food].Count;
        return c.Population < foodSquares / 2 && c.GetLifeFromStructures() + c.GetLithovorePopulationLifePoints() < EARLY_STAGE_MINIMUM_LIFE_POINTS;
    }

    /// <summary>
    /// Early stage means under 2 production from structures, or population still below the number
    /// of food squares.
    /// </summary>
    public static bool IsEarlyStage(Colony c)
    {
        int foodSquares = c.ColonizedPlanet.productionGrid.squareListContainer[ProductionSquare.SquareType.Food].Count;
        return c.GetProductionFromStructures() < EARLY_STAGE_MINIMUM_PRODUCTION_POINTS || c.Population < foodSquares;
    }

    /// <summary>
    /// Mature when at least one of production, research or life has no pending boosting structure,
    /// and population exceeds 80% of maximum. The floor of 1 keeps the division finite.
    /// </summary>
    public static bool CalculateColonyMature(Colony c)
    {
        float maxPop = Math.Max(1, c.MaxPopulation);
        float popRatio = c.Population / maxPop;
        return (IsProductionMature(c) || IsResearchMature(c) || IsLifeMature(c)) && popRatio > POP_MATURITY_THRESHOLD;
    }

    /// <summary>
    /// Reads the colony's stored flag rather than recomputing CalculateColonyMature.
    /// </summary>
    public static bool IsColonyMature(Colony c)
    {
        return c.isMatureStage;
    }

    /// <summary>
    /// Production is mature when no available structure would raise any production figure.
    /// </summary>
    public static bool IsProductionMature(Colony c)
    {
        var pending = c.GetAvailableStructures(true).Where(s => s.baseProductionBonus > 0f || s.productionTileBonus > 0 || s.totalProductionMultiplierBonus > 0f || s.workerProductionBonus > 0f).ToList();
        return pending.Count == 0;
    }

    /// <summary>
    /// Research is mature when no available structure would raise any research figure.
    /// </summary>
    public static bool IsResearchMature(Colony c)
    {
        var pending = c.GetAvailableStructures(true).Where(s => s.baseResearchBonus > 0f || s.researchTileBonus > 0 || s.workerResearchBonus > 0f || s.totalResearchMultiplierBonus > 0f).ToList();
        return pending.Count == 0;
    }

    /// <summary>
    /// Life is mature when no available structure would raise food, growth, life support or maximum
    /// population.
    /// </summary>
    public static bool IsLifeMature(Colony c)
    {
        var pending = c.GetAvailableStructures(true).Where(s => s.baseLifeSupportBonus > 0f || s.totalFoodMultiplierBonus > 0f || s.populationGrowthMultiplierBonus > 0f || s.foodTileBonus > 0 || s.maxPopulationBonus > 0f).ToList();
        return pending.Count == 0;
    }

    /// <summary>
    /// Rates a structure for a colony. The colony's stage picks each weight's early, developed or
    /// mature factor. Every nonzero structure stat contributes its weight and increments perkCount,
    /// and the needs-weighted sum is averaged over perkCount. The average is then divided by
    /// production ETA × cost. For example, production needs 0.5 with flat weight 6 and per-cell
    /// weight 4 give 5 / 2 = 2.5, and an ETA of 5 at cost 100 gives 0.005.
    /// </summary>
    public static float GetStructureRating(ColonyStructureType cst, StructureScore needs, Colony c, float productionPoints)
    {
        bool isEarlyStage = IsEarlyStage(c);
        bool isMatureStatage = IsColonyMature(c);
        // The stage factors are written into the shared static entries, so each call overwrites
        // the current values left by the previous one.
        foreach (var wcp in WeightedColonyProduction.Values)
        {
            if(isEarlyStage)
            {
                wcp.current = wcp.base_score * wcp.early;
            }
            else if (!isMatureStatage)
            {
                wcp.current = wcp.base_score * wcp.developed;
            }
            else
            {
                wcp.current = wcp.base_score * wcp.mature;
            }
        }
        int perkCount = 0; //This is required to make sure the rating is the average of THE PERKS and does not care about perks that dont affect this colony state.
        float creditIncomeBonus = CalculateBenefit(cst.creditIncomeBonus, WeightedColonyProduction[Awareness.BC_FLAT].current, ref perkCount);
        float incomeMultiplierBonus = CalculateBenefit(cst.incomeMultiplierBonus, WeightedColonyProduction[Awareness.BC_FLAT].current, ref perkCount);
        incomeMultiplierBonus += CalculateBenefit(cst.totalEmpireMultiplierBonus, WeightedColonyProduction[Awareness.BC_FLAT].current, ref perkCount);
        float workerIncomeBonus = CalculateBenefit(cst.workerIncomeBonus, WeightedColonyProduction[Awareness.BC_PER_POP].current, ref perkCount);
        float shipCostModifier = CalculateBenefit(cst.shipCostModifier, WeightedColonyProduction[Awareness.SHIP_BUILDING_SPEED].current, ref perkCount);
        float buyoutCostModifier = CalculateBenefit(cst.buyoutCostModifier, WeightedColonyProduction[Awareness.BUYOUT_COST].current, ref perkCount);
        float moraleMultiplierBonus = CalculateBenefit(cst.moraleMultiplierBonus, WeightedColonyProduction[Awareness.MORALE_FLAT].current, ref perkCount);
        float pollutionMultiplierBonus = CalculateBenefit(cst.pollutionMultiplierReduction + cst.pollutionCleaningRate, WeightedColonyProduction[Awareness.POLLUTION_ABS].current, ref perkCount);
        float baseLifeSupportBonus = CalculateBenefit(cst.baseLifeSupportBonus, WeightedColonyProduction[Awareness.FOOD_FLAT].current, ref perkCount);
        float totalFoodMultiplierBonus = CalculateBenefit(cst.totalFoodMultiplierBonus, WeightedColonyProduction[Awareness.FOOD_FLAT].current, ref perkCount);
        float foodCellBonus = CalculateBenefit(cst.foodTileBonus + cst.maxPopulationBonus, WeightedColonyProduction[Awareness.FOOD_PER_CELL].current, ref perkCount);
        float baseProductionBonus = CalculateBenefit(cst.baseProductionBonus, WeightedColonyProduction[Awareness.PRODUCTION_FLAT].current, ref perkCount);
        float productionCellBonus = CalculateBenefit(cst.productionTileBonus + cst.workerProductionBonus, WeightedColonyProduction[Awareness.PRODUCTION_PER_CELL].current, ref perkCount);
        float totalProductionMultiplierBonus = CalculateBenefit(cst.totalProductionMultiplierBonus, WeightedColonyProduction[Awareness.PRODUCTION_FLAT].current, ref perkCount);
        float baseResearchBonus = CalculateBenefit(cst.baseResearchBonus, WeightedColonyProduction[Awareness.RESEARCH_FLAT].current, ref perkCount);
        float researchCellBonus = CalculateBenefit(cst.researchTileBonus + cst.workerResearchBonus, WeightedColonyProduction[Awareness.RESEARCH_PER_POP].current, ref perkCount);
        float totalResearchMultiplierBonus = CalculateBenefit(cst.totalResearchMultiplierBonus, WeightedColonyProduction[Awareness.RESEARCH_FLAT].current, ref perkCount);
        float securityBonus = CalculateBenefit(cst.securityBonus, WeightedColonyProduction[Awareness.SECURITY].current, ref perkCount);
        securityBonus += CalculateBenefit(cst.systemSecurityBonus, WeightedColonyProduction[Awareness.SECURITY].current, ref perkCount);
        float fleetSupport = CalculateBenefit(cst.fleetSupportBonus, WeightedColonyProduction[Awareness.DEFENSE_ORBITAL].current, ref perkCount);
        // Ground defense counts as a single present-or-absent stat.
        float defenseGroundValue = CalculateBenefit((cst.CanDefend() || cst.allowGroundDefense) ? 1 : 0, WeightedColonyProduction[Awareness.DEFENSE_GROUND].current, ref perkCount);
        // Shields count when the structure adds planet defense or is one of three named shield
        // structures.
        float shieldValue = CalculateBenefit((cst.planetDefense > 0 || cst.key.Equals("structure_planetary_radiation_shield") == true || cst.key.Equals("structure_planetary_flux_shield") == true || cst.key.Equals("structure_planetary_barrier_shield") == true) ? 1 : 0, WeightedColonyProduction[Awareness.SHIELD].current, ref perkCount);

        // This structure also earns value from the colony's unassimilated-citizen cost and
        // multi-race penalty, so it rates higher where those are present.
        if (cst.key.Equals("structure_alien_management_center"))
        {
            workerIncomeBonus += CalculateBenefit(c.GetUnAssimilatedCitizenCost(), WeightedColonyProduction[Awareness.BC_PER_POP].current, ref perkCount);
            moraleMultiplierBonus += CalculateBenefit(c.GetMultiRacePenatly(), WeightedColonyProduction[Awareness.MORALE_FLAT].current, ref perkCount);
        }

        // The maximum population bonus is credited a second time here, under the terraforming
        // weight, as production value.
        baseProductionBonus += CalculateBenefit(cst.maxPopulationBonus, WeightedColonyProduction[Awareness.TERRAFORMING].current, ref perkCount);

        // The growth bonus counts only while the colony still has a positive growth ETA.
        if (c.GetPopulationGrowthETA() > 0)
            baseProductionBonus += CalculateBenefit(cst.populationGrowthMultiplierBonus, WeightedColonyProduction[Awareness.POPULATION_GROWTH].current, ref perkCount);

        float result = 0f;
        result += needs.economy * creditIncomeBonus;
        result += needs.economy * incomeMultiplierBonus;
        result += needs.economy * workerIncomeBonus;
        result += needs.economy * buyoutCostModifier;
        result += needs.morale * moraleMultiplierBonus;
        result += needs.pollution * pollutionMultiplierBonus;
        result += needs.food * baseLifeSupportBonus;
        result += needs.food * totalFoodMultiplierBonus;
        result += needs.food * foodCellBonus;
        result += needs.production * baseProductionBonus;
        result += needs.production * productionCellBonus;
        result += needs.production * totalProductionMultiplierBonus;
        result += needs.research * baseResearchBonus;
        result += needs.research * researchCellBonus;
        result += needs.research * totalResearchMultiplierBonus;
        result += needs.fleetSupport * fleetSupport;
        result += needs.fleetSupport * shipCostModifier;
        result += needs.security * securityBonus;
        result += needs.defense * defenseGroundValue;
        result += needs.defense * shieldValue;
        if (result > 0f) 
            result /= perkCount;//If there's any correlation between the result and needs do this, otherwise not.
        // The ETA uses the given production points. Substituting the global ETA limit for a zero
        // ETA pushes instant builds down the ranking.
        int productionETA = c.GetProductionETA(cst, productionPoints);
        if (productionETA == 0)
        {//let cheap structures be developed last
            productionETA = ProductionManager.GlobalETALimit;
        }

        if (productionPoints <= 0)
        {
            //When the base colony has no production, it could build practically anything although it's generally
            //going to waste its time with long construction queues. The AI should probably focus on the obvious and
            //needed as opposed to superfluous and time-wasting things. Could possible be done by creating a baseline
            //system of value for structures, but with a lot of variability between them.
            productionETA = c.GetProductionETAWhenProdIsNull(cst);
        }

        // Dividing by ETA × cost favours structures that are quick and cheap for the value they
        // bring.
        result /= productionETA * c.GetProductionCost(cst);
        return result;
    }

    /// <summary>
    /// Only whether a stat is nonzero matters, not its size or sign. For example, a ship cost
    /// modifier of −0.1 scores the same as one of +0.5. Each hit also raises perkCount for
    /// averaging.
    /// </summary>
    static float CalculateBenefit(float category, float designedValueForCurrentColony, ref int perkCount)
    {
        if (category != 0)
        {
            perkCount = perkCount + 1;
            return designedValueForCurrentColony;
        }
        return 0;
    }

    /// <summary>
    /// Returns our fleets that can currently receive a move order. The fleet count is read once
    /// before the loop.
    /// </summary>
    public List<Fleet> GetReadyToMoveFleets()
    {
        List<Fleet> result = new List<Fleet>();
        for (int i = player.civilization.fleets.Count, j = 0; j < i; j++)
        {
            Fleet f = player.civilization.fleets[j];
            if (!f.CanReceiveMoveAction())
                continue;
            result.Add(f);
        }
        return result;
    }

    /// <summary>
    /// Only colonies of major civilizations qualify. A colony in a local-war invade star always
    /// qualifies. Otherwise its owner must be a target enemy and its planet suitable for a colony.
    /// </summary>
    public bool ShouldInvade(Colony c)
    {
        if (c.Owner == null || !c.Owner.IsMajorCivilization())
            return false;
        if (player.blackboard.TargetLocalWarInvade.Contains(c.ColonizedPlanet.GetStar()))
            return true;
        if (!player.blackboard.TargetEnemies.Contains(c.Owner as MajorCivilization))
            return false;
        return (c.ColonizedPlanet.IsSuitableForColony());
    }

    /// <summary>
    /// A null colony is never a target. Otherwise it must be in the blackboard's invade targets.
    /// </summary>
    public bool IsInvadeTarget(Colony c)
    {
        if (c == null)
            return false;
        return player.blackboard.InvadeTargets.Contains(c);
    }

    /// <summary>
    /// True only when the fleet orbits a planet that holds our colony.
    /// </summary>
    public bool IsFleetInAColonyOfOurOwn(Fleet fleet)
    {
        if (fleet.orbiting == null)
            return false;
        if (!(fleet.orbiting is Planet))
            return false;
        Planet p = fleet.orbiting as Planet;
        if (!p.HasColony(player.civilization))
            return false;
        return true;
    }

    /// <summary>
    /// Requires a live fleet in orbit that can attack and has military ships.
    /// </summary>
    public bool FleetCanAttack(Fleet f)
    {
        return (f != null && !f.IsDeleted() && f.orbiting != null && f.CanAttack() && f.HasMilitaryShips());
    }

    /// <summary>
    /// Replaces the whole static weight table from the "weightedColonyProduction" sequence, and
    /// logs and ignores any other field. Each item's base_score, early, developed and mature are
    /// parsed as integers and default to 0 when missing. int.Parse throws on non-integer text, and
    /// Add throws on a repeated key.
    /// </summary>
    public static void DeSerializeGlobalMapping(Mapping source)
    {
        if (source == null)
        {
            Client.LogError("Unable to deserialize null mapping");
            return;
        }
        foreach (MappingEntry entry in source.Entries)
        {
            string field = ((Scalar)entry.Key).Text;
            switch (field)
            {
                case "weightedColonyProduction":
                    WeightedColonyProduction = new Dictionary<string, WeightedColonyProduction>();
                    foreach (Mapping item in ((Sequence)entry.Value).Entries)
                    {
                        // Finds an item field by its key text, and returns null when the field or
                        // its value is missing.
                        Func<string, string> valueOf = name =>
                        {
                            MappingEntry found = item.Entries.FirstOrDefault(e => e.Key.ToString() == name);
                            if (found == null || found.Value == null)
                                return null;
                            return found.Value.ToString();
                        };
                        WeightedColonyProduction production = new WeightedColonyProduction();
                        production.base_score = 0;
                        production.early = 0;
                        production.developed = 0;
                        production.mature = 0;
                        string key = valueOf("key");
                        string value = valueOf("base_score");
                        if (value != null)
                            production.base_score = int.Parse(value);
                        value = valueOf("early");
                        if (value != null)
                            production.early = int.Parse(value);
                        value = valueOf("developed");
                        if (value != null)
                            production.developed = int.Parse(value);
                        value = valueOf("mature");
                        if (value != null)
                            production.mature = int.Parse(value);
                        WeightedColonyProduction.Add(key, production);
                    }
                    break;
                default:
                    Client.LogError("Unknown field " + field);
                    break;
            }
        }
    }
}
}
