/*
 * Draws curved trade-route lines inside a star system, from each exporting colony to its owner's
 * system capital, and shows or hides them as colonies change. Lines are stored per civilization
 * and planet in a nested dictionary. Each line is a GameObject with a LineRenderer under one
 * shared container. Start needs a StarIcon on the same object; it caches the star, its planet list
 * and the camera, then calls UpdateTraffic. Other code can call UpdateTraffic again to add new
 * lines or to show and hide existing ones.
 */
using System.Collections.Generic;
using Backend;
using Backend.Core;
using Backend.Galaxy;
using Backend.Settlements;
using UnityEngine;

public class SystemTraffic : MonoBehaviour
{
    public float curveMultiply = 1.2f;

    public Material material;

    public float width = 0.4f;

    private Dictionary<Backend.Civilizations.Civilization, Dictionary<Planet, GameObject>> traffic = new Dictionary<Backend.Civilizations.Civilization, Dictionary<Planet, GameObject>>();

    private List<Planet> planets;

    private GameObject container;

    private Star data;

    private GalaxyCamera gCam;

    private void Start()
    {
        StarIcon component = base.gameObject.GetComponent<StarIcon>();
        if (component == null)
        {
            Debug.LogError("ERROR!!: Trying to access a non existen script<StarVisual>. Returning");
            // Returning here leaves data null, so any later UpdateTraffic call returns at once.
            return;
        }
        container = new GameObject();
        container.transform.parent = base.gameObject.transform;
        container.name = base.gameObject.name + "_ITraffic";
        data = component.StarData.obj;
        planets = data.GetPlanets();
        StageGalaxyView stage = GameStage.Ref.GetStage<StageGalaxyView>();
        gCam = stage.galaxyCameraController;
        UpdateTraffic();
    }

    public void RemoveTraffic(Backend.Civilizations.Civilization civ)
    {
        traffic.TryGetValue(civ, out var value);
        if (value == null)
        {
            return;
        }
        int count = planets.Count;
        for (int i = 0; i < count; i++)
        {
            Planet planet = planets[i];
            if (planet != null)
            {
                // Each planet's line is hidden and its entry dropped, while the civilization's
                // inner dictionary stays, so a later UpdateTraffic creates a fresh line for that
                // planet.
                ToggleTraffic(value, planet, show: false);
                value.Remove(planet);
            }
        }
    }

    public void UpdateTraffic()
    {
        // Nothing is drawn until the local player has explored this star.
        if (data == null || data.GetPlanets().Count == 0 || !data.WasExploredBy(Client.GetLocalPlayerCivilization()))
        {
            return;
        }
        int count = planets.Count;
        for (int i = 0; i < count; i++)
        {
            Planet planet = planets[i];
            if (planet == null || !planet.HasColony())
            {
                continue;
            }
            Colony systemCapitol = Colony.GetSystemCapitol(data, planet.Colony.Owner);
            if (systemCapitol == null)
            {
                // When this owner has no capital in the system, every line of every civilization
                // is hidden, not only this owner's.
                foreach (KeyValuePair<Backend.Civilizations.Civilization, Dictionary<Planet, GameObject>> item in traffic)
                {
                    Dictionary<Planet, GameObject> value2 = item.Value;
                    foreach (KeyValuePair<Planet, GameObject> planetLine in value2)
                    {
                        GameObject value3 = planetLine.Value;
                        if (value3 != null)
                        {
                            LineRenderer component = value3.GetComponent<LineRenderer>();
                            if ((bool)component)
                            {
                                component.enabled = false;
                            }
                        }
                    }
                }
                continue;
            }
            float radius = systemCapitol.ColonizedPlanet.GetRadius();
            // The capital itself and colonies of another owner get no line.
            if (systemCapitol == planet.Colony || systemCapitol.Owner != planet.Colony.Owner)
            {
                continue;
            }
            traffic.TryGetValue(systemCapitol.Owner, out var value);
            // A colony that stops exporting has its line hidden but kept, so it can be shown again
            // later.
            if (!planet.Colony.IsExporting())
            {
                if (value != null && value.ContainsKey(planet))
                {
                    ToggleTraffic(value, planet, show: false);
                }
                continue;
            }
            // New lines start visible, because an added LineRenderer is enabled, and they skip the
            // star-known check; that check applies only to showing an existing line again.
            if (value == null)
            {
                value = new Dictionary<Planet, GameObject>();
                value.Add(planet, CreateLine(planet, systemCapitol, radius));
                traffic.Add(systemCapitol.Owner, value);
                continue;
            }
            if (!value.ContainsKey(planet))
            {
                value.Add(planet, CreateLine(planet, systemCapitol, radius));
                continue;
            }
            if (Client.GetLocalPlayerCivilization().IsStarKnown(data))
            {
                ToggleTraffic(value, planet, show: true);
            }
        }
    }

    private void ToggleTraffic(Dictionary<Planet, GameObject> traffic, Planet p, bool show)
    {
        GameObject value = null;
        traffic.TryGetValue(p, out value);
        if (value != null)
        {
            LineRenderer component = value.GetComponent<LineRenderer>();
            if (component != null && component.enabled != show)
            {
                component.enabled = show;
            }
        }
    }

    internal void HidePlanetTraffic(int planetID, Backend.Civilizations.Civilization civilization)
    {
        Dictionary<Planet, GameObject> value = null;
        if (!traffic.TryGetValue(civilization, out value) || value == null)
        {
            return;
        }
        foreach (KeyValuePair<Planet, GameObject> item in value)
        {
            Planet key = item.Key;
            GameObject value2 = item.Value;
            // Every entry with a matching ID is disabled, because the loop does not stop at the
            // first match.
            if (key.ID == planetID)
            {
                LineRenderer component = value2.GetComponent<LineRenderer>();
                component.enabled = false;
            }
        }
    }

    private GameObject CreateLine(Planet p, Colony c, float radio)
    {
        GameObject gameObject = new GameObject();
        gameObject.name = base.gameObject.name + "_Line";
        gameObject.transform.parent = container.transform;
        LineRenderer lineRenderer = gameObject.AddComponent<LineRenderer>();
        lineRenderer.material = material;
        List<Vector3> list = new List<Vector3>();
        Vector3 planetPos = Utils.Vec3ToInvVector3(p.position) * Universe.scale;
        Vector3 capitalPos = Utils.Vec3ToInvVector3(c.ColonizedPlanet.position) * Universe.scale;
        float value = Vector3.Distance(capitalPos, planetPos);
        // Line width grows with the capital planet's radius; e.g. width 0.4 and radius 2 give 0.8.
        float lineWidth = width * radio;
        material.SetFloat("_Dist", value);
        material.SetFloat("_Radio", lineWidth);
        Vector3 routeDirection = (capitalPos - planetPos).normalized * curveMultiply;
        // The offset is the route direction turned a quarter turn in the XZ plane; e.g. a route
        // along +x with curveMultiply 1.2 gives a direction of (1.2,0,0) and an offset of
        // (0,0,1.2).
        Vector3 bowOffset = new Vector3(0f - routeDirection.z, 0f, routeDirection.x);
        // When the capital lies further along x than the planet, or a ray from the planet toward
        // it hits a collider, the bow is flipped and doubled to curve the other way.
        if (capitalPos.x > planetPos.x || Physics.Raycast(planetPos, (capitalPos - planetPos).normalized))
        {
            bowOffset = -bowOffset * 2f;
        }
        // Both inner control points sit around the offset midpoint, one on each side along the
        // route direction.
        Vector3 vec = (capitalPos + planetPos) * 0.5f + bowOffset;
        Bezier.BuildCubic(list, planetPos, capitalPos, vec - routeDirection, vec + routeDirection, 20);
        // The vertex count is set from the generated points before any position is written.
        lineRenderer.SetVertexCount(list.Count);
        lineRenderer.SetWidth(lineWidth, lineWidth);
        for (int i = 0; i < list.Count; i++)
        {
            lineRenderer.SetPosition(i, list[i]);
        }
        return gameObject;
    }
}
