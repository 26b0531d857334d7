/*
 * Turns galaxy model planets into Unity scene objects. BuildPlanets calls BuildPlanet for each
 * planet. BuildPlanet picks a prefab, places and names the instance, links its PlanetInfo to the
 * model, then passes the planet's satellites to BuildSatellites. BuildSatellites calls BuildPlanet
 * again with the planet's transform as parent and registers each result with the parent's
 * PlanetVisual. The setup field must be assigned first, or nothing is built.
 */
using Backend.Civilizations;
using Backend.Core;
using Backend.Galaxy;
using UnityEngine;
using System;

public class PlanetsFactory : MonoBehaviour {
    public UnityEngine.Object planetBasePrefab;
    public UnityEngine.Object satelliteBasePrefab;
    public UnityEngine.Object asteroidPrefab;
    public UnityEngine.Object antaranRelicPrefab;
    public GalaxyVisualSettings setup;

    public PlanetsFactory() {

    }

    public PlanetInfo[] BuildPlanets(System.Collections.Generic.List<Planet> planets, Transform parent) {
        // The result lines up index by index with the input list, and it holds nulls where
        // BuildPlanet returned null.
        var planetPins = new PlanetInfo[planets.Count];
        for (int i = 0; i < planets.Count; i++) {
            planetPins[i] = BuildPlanet(planets[i], parent);
        }
        return planetPins;
    }

    public PlanetInfo BuildPlanet(Planet planet, Transform parent) {
        if (setup == null) {
            Debug.LogError("PlanetsFactory not properly configured. Missing setup property (GalaxyVisualSetting).");
            return null;
        }
        if (planet == null)return null;

        GameObject newPlanet;
        // The model's y and z are swapped before scaling: with scaleGalaxy 10, the model position
        // (1, 2, 3) becomes (10, 30, 20).
        var position = new Vector3(planet.position.x,planet.position.z,planet.position.y) * setup.scaleGalaxy;
        if (planet is Satellite) {
            newPlanet = Instantiate(satelliteBasePrefab, position, parent.rotation) as GameObject;
        } else {
            // The prefab follows the biome known to the local player when the planet is known, and
            // the true biome otherwise.
            var player = Client.GetLocalPlayerCivilization();
            var biomeKey = planet.Biome.key;
            if (player.IsPlanetKnown(planet)) {
                biomeKey = player.GetKnownPlanetData(planet).Biome.key;
            }
            if (biomeKey == "biome_asteroid_field") {
                newPlanet = Instantiate(asteroidPrefab, position, parent.rotation) as GameObject;
            } else if (biomeKey == "biome_relics") {
                // If the relic prefab is unassigned, the asteroid prefab is used instead.
                newPlanet = Instantiate(antaranRelicPrefab != null? antaranRelicPrefab : asteroidPrefab, position, parent.rotation) as GameObject;
            } else {
                newPlanet = Instantiate(planetBasePrefab, position, parent.rotation) as GameObject;
            }
        }
        newPlanet.transform.parent = parent;
        newPlanet.name = planet.Name;
        PlanetInfo newPlanetComponent = newPlanet.GetComponent<PlanetInfo>();
        if (newPlanetComponent != null) {
            newPlanetComponent.planetObj = new ID<Planet>(planet);
            newPlanetComponent.celestialBody = new ID<CelestialBody>(planet);
            // Initialize normal and 'asteroid field' planet types
            // so that things like size and metal veins are initialized.
            if (planet.Biome.key != "biome_asteroid_field" || planet.Biome.key != "biome_relics") {
                newPlanetComponent.Initialize(planet.Size.scaleFactor, planet);
            }   
        }
        if (planet.Biome.key != "biome_asteroid_field" || planet.Biome.key != "biome_relics") { 
            this.BuildSatellites(planet.satellites, newPlanet.transform);
        }
        // This is null when the prefab has no PlanetInfo, even though the object stays in the
        // scene.
        return newPlanetComponent;
    }

    public void BuildSatellites(System.Collections.Generic.List<Satellite> satellites, Transform parent) {
        // If the parent has no PlanetVisual, satellites are still built and parented but not
        // registered.
        PlanetVisual planetGO = parent.GetComponent<PlanetVisual>();
        for(int i = 0; i < satellites.Count; i++) {
            if (satellites [i] == null)continue;
            PlanetInfo newSatellite = this.BuildPlanet(satellites [i], parent);
            if (newSatellite == null)continue;

            SatelliteVisual newSatelliteComponent = newSatellite.GetComponent<SatelliteVisual>();
            newSatelliteComponent.SetupNodeData(satellites [i]);
            if (planetGO != null && newSatelliteComponent != null) {
                planetGO.AddSatellite(newSatelliteComponent);
            }
        }
    }
}
