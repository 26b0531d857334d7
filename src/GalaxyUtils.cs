/*
 * Static helpers for the galaxy view. They build split data per fleet, compute a fleet's effective
 * travel speed, choose which civilizations get orbit slots and in what order, and toggle in-range
 * and espionage markers on star, node and planet visuals. The marker helpers flip flags on visuals
 * passed in or looked up through StageGalaxyView. The system espionage helpers also dispatch a
 * MessageGalaxyIndicator to the universe for each planet they touch, so other listeners learn the
 * reticle state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Backend.Civilizations;
using Backend.Core;
using Backend.Fleets;
using Backend.Galaxy;
using Backend.Leaders;
using UnityEngine;

public class GalaxyUtils {
	/// <summary>
	/// Pairs each fleet with the split data computed from its ships, keeping input order.
	/// </summary>
	public static List<FrontendSplittingData> GetSplittingData(List<VisualFleet> fleets) {
		List<FrontendSplittingData> fsdList = new List<FrontendSplittingData>();
		foreach (VisualFleet f in fleets) {
			fsdList.Add(new FrontendSplittingData(f, Split.GetSplitDataList(f.Ships)));
		}
		return fsdList;
	}
	
	/// <summary>
	/// Slowest blueprint speed among the ships, raised by the leader travel-speed bonus read as a
	/// percentage; null or empty input gives 0.
	/// </summary>
	public static float GetMinTravelSpeed(List<ShipInfo> shipInfos) {
		if (shipInfos == null || shipInfos.Count < 1) {
			return 0;
		}
		
		float speed = shipInfos[0].Blueprint.GetTravelSpeed();
		
		foreach (ShipInfo shipInfo in shipInfos) {
			float si_travelSpeed = shipInfo.Blueprint.GetTravelSpeed();
			
			if (si_travelSpeed < speed) {
				speed = si_travelSpeed;
			}
		}
		
		float shipSpeedMultiplier = 1;
		// Example: a slowest speed of 3 and a bonus of 20 give 3 * 1.2 = 3.6.
		shipSpeedMultiplier += FleetHelper.GetLeaderBonus(shipInfos, LeaderBonus.TYPE_TRAVEL_SPEED, 0) / 100f;
		
		return speed * shipSpeedMultiplier;
	}
	
	/// <summary>
	/// any galaxy object that has an orbit in the galaxy - currently civs and monsters
	/// </summary>
	/// <returns>The fleet capable civilizations.</returns>
	/// <param name="u">Universe.</param>
	public static List<Civilization> GetFleetCapableCivilizations(Universe u) {
		List<Civilization> civs = new List<Civilization>();
		
		bool hasMonster = u.GetCivilizationByRaceKey(MonsterCivilization.RACE_KEY) != null;
		bool hasOrion = u.GetCivilizationByRaceKey(OrionCivilization.RACE_KEY) != null;
		
		// Keeps universe order; only independent civilizations are excluded here.
		foreach (Civilization civ in u.civilizations) {
			if (civ is IndependentCivilization) {continue;}
			civs.Add(civ);
		}
		
		if (hasOrion && hasMonster) { //remove orion's slot in 7 player games
			civs.Remove(u.GetCivilizationByRaceKey(OrionCivilization.RACE_KEY));
		}
		
		return civs;
	}
	
	/// <summary>
	/// Returns the civilization's position in the list sorted by civilization index, or 0 if it is
	/// absent.
	/// </summary>
	public static int GetFixedCivilizationOrbitIndex(Civilization civ, List<Civilization> fleetCapableCivs) {
		int fixedIndex = 0;
		
		// Sorts into a new list, so the caller's list keeps its order.
		fleetCapableCivs = fleetCapableCivs.OrderBy(m => m.index).ToList();
		
		if (civ.race.key == OrionCivilization.RACE_KEY) {
			Civilization monster = civ.universe.GetCivilizationByRaceKey(MonsterCivilization.RACE_KEY);
			
			if (monster != null) { //orion orbits in monster slot
				// Orion takes the monster's position; if the monster is not in the list this
				// returns -1.
				return fleetCapableCivs.IndexOf(monster);
			}
		}
		
		if (fleetCapableCivs.Contains(civ)) {
			fixedIndex = fleetCapableCivs.IndexOf(civ);
		}
		
		return fixedIndex;
	}
	
	public static void ShowReachableTargets(VisualFleet fleet, List<NavigationNode> targets) {
		// show in-range icons on nav nodes
		StageGalaxyView v = GameStage.Ref.GetStage<StageGalaxyView>();
		
		for (int i = 0; i < targets.Count; i++) {
			NavNodeVisual nav = null;
			NavigationNode node = targets[i];
            if (node == null) {
                continue;
            }
			// Nodes without a visual, or whose visual has no targeteable, are skipped silently.
			if (v.nodes.TryGetValue(node.ID, out nav)) {
				if (nav.targeteable != null) {
					nav.targeteable.showInRangeIcon = true;
				}
			}
		}
	}
	
	public static void HideReachableTargets(Dictionary<int, NavNodeVisual> nodeVisuals) {
		foreach (KeyValuePair<int, NavNodeVisual> kv in nodeVisuals) {
			NavNodeVisual nav = kv.Value;

            //If the fleet itself is somehow inside of a starsystem then the NavNodeVisual is actually the planet visual for the planet it's orbiting which doesn't have a targetable on it.
            //This can happen if we aren't synched correctly for some reason (lost connections etc.)
		    if (nav.targeteable == null)
		        continue;
		    
            nav.targeteable.showInRangeIcon = false;
        }
}
	
	/// <summary>
	/// Sets every star's flag: true when an eligible colony has that star as home, false otherwise,
	/// so stars marked by earlier calls are cleared too.
	/// </summary>
	public static void ShowGalaxyEspionageTargets (Dictionary<int, StarIcon> starVisuals, List<KnownColonyData> eligibleTargets) {
		foreach (var kv in starVisuals) {
			kv.Value.targeteable.showInRangeIcon = eligibleTargets.Find(colony => colony.ColonizedPlanet.HomeStar.ID == kv.Key) != null;
		}
	}
	
	/// <summary>
	/// Only turns reticles on; planets that are not eligible keep their previous state, and
	/// clearing is left to HideSystemEspionageTargets.
	/// </summary>
	public static void ShowSystemEspionageTargets(Dictionary<int, PlanetInfo> planetVisuals, List<KnownColonyData> eligibleTargets) {
		foreach (var kv in planetVisuals) {
			KnownColonyData target = eligibleTargets.Find(colony => colony.ColonizedPlanet.ID == kv.Key);
			
			if (target != null) {
				kv.Value.SetEspionageReticleVisible(true);
				// The indicator carries the reticle visibility as read back from the planet
				// visual, with the settlement and the local player's civilization.
				MessageGalaxyIndicator showEspionageIndicator = new MessageGalaxyIndicator(kv.Value.IsEspionageReticleVisible(), GalaxyIndicator.EspionageTarget, kv.Value.celestialBody.obj.Settlement, Client.GetLocalPlayerCivilization());
				Client.GetUniverse().DispatchMessage(showEspionageIndicator);
			}
		}
	}
	
	public static void HideAllEspionageTargets (Dictionary<int, StarIcon> starVisuals, Dictionary<int, PlanetInfo> planetVisuals) {
		GalaxyUtils.HideGalaxyEspionageTargets(starVisuals);
		GalaxyUtils.HideSystemEspionageTargets(planetVisuals);
	}
	
	public static void HideGalaxyEspionageTargets (Dictionary<int, StarIcon> starVisuals) {
		foreach (StarIcon starInfo in starVisuals.Values) {
	        starInfo.targeteable.showInRangeIcon = false;
		}
	}
	
	/// <summary>
	/// Dispatches an indicator for every planet, eligible or not, each reporting the now-hidden
	/// reticle.
	/// </summary>
	public static void HideSystemEspionageTargets(Dictionary<int, PlanetInfo> planetVisuals) {
		foreach (PlanetInfo planetInfo in planetVisuals.Values) {
			planetInfo.SetEspionageReticleVisible(false);
			MessageGalaxyIndicator showEspionageIndicator = new MessageGalaxyIndicator(planetInfo.IsEspionageReticleVisible(), GalaxyIndicator.EspionageTarget, planetInfo.celestialBody.obj.Settlement, Client.GetLocalPlayerCivilization());
			Client.GetUniverse().DispatchMessage(showEspionageIndicator);
		}
	}
}
