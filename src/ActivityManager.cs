/*
 * Shows animated colony activity around the selected planet: a traffic group and a satellite group
 * for each civilization, plus city-light settings on the planet material. Reset must run first. It
 * builds both groups for every civilization, parks them far off at x = 100000 and deactivates
 * them. SetPlanet switches the target and hides the previous owner's groups. Each Update then
 * moves the owner's groups onto the selected planet, shows a share of their children based on the
 * colony's population, and tunes the planet material. While the planet is grabbed, Update instead
 * copies the planet's yaw to the groups and pauses or resumes them through StopTraffic and
 * PlayTraffic.
 */
using UnityEngine;
using Backend;
using Backend.Core;
using Backend.Civilizations;
using Backend.Fleets;
using Backend.Galaxy;
using System.Collections.Generic;
using System.Linq;

public class ActivityManager : MonoBehaviour
{
    public UnityEngine.Object ptraffic;
    public GalaxyVisualSettings setup;
    public Texture2D colonyLights;
    /// <summary>
    /// Target set by SetPlanet; Update does nothing while it, its colony or the colony owner is
    /// null.
    /// </summary>
    Planet planet;
    PlanetInfo selected;
    /// <summary>
    /// Random spherical angles in radians, picked again only on the first Update after SetPlanet.
    /// </summary>
    float phi = 0f;
    float theta = 0f;
    /// <summary>
    /// Cloud speed saved by StopClouds so that PlayClouds can restore it; it starts at 0.
    /// </summary>
    float cloudSpeed = 0f;
    /// <summary>
    /// False until the first Update after SetPlanet has run, which is what triggers the new random
    /// angles.
    /// </summary>
    bool onScreen = false;
    /// <summary>
    /// Set at the end of a colony Update, so the traffic group can show only from the following
    /// frame.
    /// </summary>
    bool activate = false;
    /// <summary>
    /// When true, the next Update hides the owner's groups once and then clears this flag.
    /// </summary>
    bool hideOnSwitch = false;
    public bool stopped = false;
    public bool isGrabbed = false;
    /// <summary>
    /// Planet yaw from the previous grabbed frame, used to tell whether the planet is still
    /// turning.
    /// </summary>
    float savedDiff = 0;
    public bool trafficPlaying = false;

    public List<UnityEngine.Object> outpost = new List<UnityEngine.Object>();
    public List<UnityEngine.Object> ships = new List<UnityEngine.Object>();
    public List<UnityEngine.Object> satellites = new List<UnityEngine.Object>();
    public AnimationCurve shipsCurve = new AnimationCurve();
    public float outpostRot = 25f;
    public float orbitSpeed = -0.001f;
    public float orbitMul = 40f;
    public float outScale = 0.8f;
    public float shipScale = 0.5f;
    public float radioOutpost = 0.2f;
    public float radioShip = 0.2f;
    public float patrolRadio = 1.0f;
    public float trafficScale = 17f;
    public float trafficMaxSpeed = 4f;
    public float satelliteMaxSpeed = 2f;
    public int trafficMaxSz = 100;
    public int satelliteSz = 10;
    /// <summary>
    /// Keyed by civilization; filled only by Reset, so lookups for civilizations added later return
    /// null.
    /// </summary>
    Dictionary<Civilization, GameObject> traffic = new Dictionary<Civilization, GameObject>();
    Dictionary<Civilization, GameObject> comunicators = new Dictionary<Civilization, GameObject>();
    List<GameObject> opInsta = new List<GameObject>();
    List<Vector2> angs = new List<Vector2>();

    void Start()
    {

    }

    /// <summary>
    /// Rebuilds the outpost copies and the per-civilization groups from the prefabs and the current
    /// universe.
    /// </summary>
    public void Reset()
    {
        opInsta.Clear();
        traffic.Clear();
        comunicators.Clear();
        foreach (GameObject o in outpost)
        {
            if (o)
            {
                GameObject a = Instantiate(o);
                a.transform.parent = transform;
                // Copies are parked well away from the scene rather than deactivated.
                a.transform.position = new Vector3(10000, 0, 0);
                opInsta.Add(a);
            }
        }

        Universe u = Client.GetUniverse();
        foreach (Civilization civ in u.civilizations)
        {
            GameObject a = new GameObject();
            GameObject s = new GameObject();
            a.name = "Traffic_" + civ.Name;
            s.name = "Satellites_" + civ.Name;
            int i = 0;
            // Each traffic copy gets a slight random shrink, a random orientation and a spin about
            // z between half of trafficMaxSpeed and the full value, e.g. 2 to 4 for the default 4.
            for (; i < trafficMaxSz; ++i)
            {
                GameObject t = Instantiate(ptraffic) as GameObject;
                t.transform.parent = a.transform;
                t.transform.localScale *= Random.Range(0.9f, 0.98f);
                t.transform.Rotate(new Vector3(Random.Range(0f, 360f), Random.Range(0f, 360f), Random.Range(0f, 360f)));

                AutoRotate r = t.GetComponent<AutoRotate>();
                if (r != null)
                {
                    r.rotationSpeed = new Vector3(0f, 0f, Random.Range(trafficMaxSpeed * 0.5f, trafficMaxSpeed));
                }
            }

            i = 0;
            for (; i < satelliteSz; ++i)
            {
                // Only the first satellites entry is used, so the list must not be empty;
                // AddComponent below gives every satellite the AutoRotate that StopTraffic and
                // PlayTraffic need.
                GameObject t = Instantiate(satellites[0]) as GameObject;
                t.transform.parent = s.transform;
                t.transform.localScale *= Random.Range(1.15f, 1.3f);

                t.transform.Rotate(new Vector3(Random.Range(80f, 100f), Random.Range(0f, 360f), 0f));

                AutoRotate r = t.AddComponent<AutoRotate>(); ;
                if (r != null)
                {
                    r.rotationSpeed = new Vector3(0f, 0f, Random.Range(satelliteMaxSpeed * 0.5f, satelliteMaxSpeed));
                }
            }

            a.transform.parent = transform;
            s.transform.parent = transform;
            a.transform.position = new Vector3(100000, 0, 0);
            s.transform.position = new Vector3(100000, 0, 0);


            // The whole satellite group gets one random tilt, so its orbits are inclined relative
            // to the traffic group.
            s.transform.Rotate(new Vector3(Random.Range(55f, 75f), Random.Range(270f, 360f - 54f), Random.Range(270f, 360f)));
            a.SetActive(false);
            s.SetActive(false);

            // Add throws if the same civilization appears twice in the universe list.
            traffic.Add(civ, a);
            comunicators.Add(civ, s);
        }
    }



    void Update()
    {
        // Planets with no owned colony get no activity at all.
        if (planet == null || planet.Colony == null || planet.Colony.Owner == null)
        {
            return;
        }

        if (selected != null)
        {
            // While grabbed, the groups only follow the planet's y rotation. Traffic resumes once
            // the yaw is equal on two frames in a row and pauses again when it changes.
            if (isGrabbed)
            {
                Quaternion q = selected.autoRotate.transform.rotation;

                Vector3 eulerQ = q.eulerAngles;
                float diff = eulerQ.y;

                Quaternion b = Quaternion.Euler(0, diff, 0);


                if (planet == null || planet.Colony == null || planet.Colony.Owner == null)
                {
                    return;
                }

                GameObject a;

                traffic.TryGetValue(planet.Colony.Owner, out a);
                if (a == null)
                {
                    return;
                }

                a.transform.rotation = b;
                comunicators.TryGetValue(planet.Colony.Owner, out a);
                a.transform.rotation = b;

                if (savedDiff == diff && trafficPlaying == false)
                {
                    PlayTraffic();
                }

                if (savedDiff != diff && trafficPlaying == true)
                {
                    StopTraffic();
                }

                savedDiff = diff;

                return;
            }

            bool playTraffic = true;

            Vector3 orbit = selected.transform.position;
            float pSize = planet.Size.scaleFactor * setup.scalePlanets;
            // Outside the two planet UI states, or after a hide request, the groups are hidden for
            // this frame. playTraffic = false also skips the colony block below.
            if (UIManager.Get().GetCurrentState().GetType() != typeof(UIStatePlanet) && UIManager.Get().GetCurrentState().GetType() != typeof(UIStateFullPlanet) || hideOnSwitch)
            {
                orbit = new Vector3(10000, 0, 0);

                if (planet.HasColony())
                {
                    GameObject a;
                    traffic.TryGetValue(planet.Colony.Owner, out a);
                    a.SetActive(false);
                    comunicators.TryGetValue(planet.Colony.Owner, out a);
                    a.SetActive(false);
                    playTraffic = false;
                    hideOnSwitch = false;
                    activate = false;
                }

            }

            // New random angles are picked only on the first frame after a planet switch.
            if (!onScreen)
            {
                phi = UnityEngine.Random.Range(25, 75) * Mathf.Deg2Rad;
                theta = UnityEngine.Random.Range(45, 75) * Mathf.Deg2Rad;

                for (int i = 0; i < angs.Count; ++i)
                {
                    angs[i] = new Vector2(UnityEngine.Random.Range(25, 70) * Mathf.Deg2Rad, UnityEngine.Random.Range(45, 70) * Mathf.Deg2Rad);
                }
            }

            float radio;


            radio = radioOutpost + pSize;

            orbit.x -= radio * Mathf.Cos(phi) * Mathf.Sin(theta);
            orbit.y += radio * Mathf.Sin(phi) * Mathf.Sin(theta);
            orbit.z += radio * Mathf.Cos(theta);

            // City lights are loaded from the owner's race only when the material has an empty
            // _Emission slot, so a texture that is already set is kept.
            if (planet != null && planet.HasColony() && playTraffic && selected.baseRenderer.material.HasProperty("_Emission") && selected.baseRenderer.material.GetTexture("_Emission") == null)
            {
                colonyLights = AssetManager.Get().Resource<Texture2D>(planet.Colony.GetOwner().race.cityLight, true);
                selected.baseRenderer.material.SetTexture("_Emission", colonyLights);
            }

            if (planet != null && planet.HasColony() && playTraffic)
            {
                float c = planet.EstimateMaxPopulation(planet.Colony.Owner);
                // t is the curve value at the population fill ratio. For example, population 500
                // of an estimated 1000 evaluates the curve at 0.5.
                float t = shipsCurve.Evaluate(planet.Colony.Population / c);

                // Light intensities fall as t rises and are floored. At t = 0.5 they are max(2,
                // 1.5) = 2 and max(1, 0.7) = 1; at t = 1 they are 1.5 and 0.7.
                selected.baseRenderer.material.SetFloat("_LightAmount", Mathf.Max(4f * (1f - t), 1.5f));
                selected.baseRenderer.material.SetFloat("_LightAmount2", Mathf.Max(2f * (1f - t), 0.7f));

                GameObject a;

                traffic.TryGetValue(planet.Colony.Owner, out a);

                float flSpeed = 0f;
                // Trails stay at length 0 while the group is inactive and only get 0.8 s once it
                // is showing.
                if (a.activeInHierarchy)
                {
                    flSpeed = 0.8f;
                }

                // The group shows only once it already sits on the planet, which is set at the end
                // of this block. This takes at least two colony frames after a switch.
                if (activate && a.transform.position == selected.transform.position)
                {
                    a.SetActive(true);
                }
                else
                {
                    a.SetActive(false);
                }

                // The first nEmpties + 1 children are hidden. With 100 slots and t = 0.3, 31 are
                // hidden and 69 shown; even at t = 0 one stays hidden.
                int nEmpties = (int)(trafficMaxSz * t);
                int sum = 0;

                foreach (Transform child in a.transform)
                {
                    TrailRenderer child_trail = child.gameObject.GetComponentInChildren<TrailRenderer>();
                    if (child_trail != null)
                    {
                        child_trail.time = flSpeed;
                    }
                    if (sum <= nEmpties)
                    {
                        child.gameObject.SetActive(false);
                        ++sum;
                    }
                    else
                    {
                        child.gameObject.SetActive(true);
                    }
                }

                // The group is sized from the planet body's scale, so it follows the planet's
                // size.
                a.transform.localScale = selected.bodyReference.transform.localScale * trafficScale;
                a.transform.position = selected.transform.position;

                nEmpties = (int)(satelliteSz * t);
                sum = 0;
                comunicators.TryGetValue(planet.Colony.Owner, out a);

                // Unlike traffic, satellites show as soon as activate is set, without waiting for
                // the position to match.
                if (activate)
                {
                    a.SetActive(true);
                }

                foreach (Transform child in a.transform)
                {
                    if (sum <= nEmpties)
                    {
                        child.gameObject.SetActive(false);
                        ++sum;
                    }
                    else
                    {
                        child.gameObject.SetActive(true);
                    }

                }

                a.transform.localScale = selected.bodyReference.transform.localScale * trafficScale;
                a.transform.position = selected.transform.position;


                activate = true;
            }

            onScreen = true;
        }
    }

    public void SetPlanet(PlanetInfo pi, Planet p, bool hideActivity)
    {
        // Ignores reselecting the same planet. It also ignores unvisited planets unless their home
        // star exists and is dominated by the local player's civilization.
        if (selected == pi || (!pi.hasBeenVisited && (p.homeStar == null || p.homeStar.GetDominantCivilization() != Client.GetLocalPlayerCivilization())))
        {
            return;
        }

        GameObject a = null;

        if (planet != null && planet.Colony != null && planet.Colony.Owner != null)
        {
            traffic.TryGetValue(planet.Colony.Owner, out a);
            if (a)
            {
                a.SetActive(false);
            }

            comunicators.TryGetValue(planet.Colony.Owner, out a);
            if (a)
            {
                a.SetActive(false);
            }
        }

        onScreen = false;
        selected = pi;
        planet = p;
        // Passing true makes the next Update hide the new planet's groups once.
        hideOnSwitch = hideActivity;
    }

    /// <summary>
    /// Needs a planet with an owned colony, because the owner is dereferenced before any lookup. It
    /// zeroes trail lengths and disables spinning on both groups.
    /// </summary>
    public void StopTraffic()
    {
        trafficPlaying = false;

        GameObject a;
        traffic.TryGetValue(planet.Colony.Owner, out a);
        if (a == null)
        {
            return;
        }

        foreach (Transform child in a.transform)
        {
            TrailRenderer child_trail = child.gameObject.GetComponentInChildren<TrailRenderer>();
            if (child_trail != null)
            {
                child_trail.time = 0f;
            }
            // Every traffic child must carry AutoRotate here, or this throws.
            child.GetComponent<AutoRotate>().enabled = false;
        }

        comunicators.TryGetValue(planet.Colony.Owner, out a);
        if (a == null)
        {
            return;
        }

        foreach (Transform child in a.transform)
        {
            child.GetComponent<AutoRotate>().enabled = false;
        }
    }

    /// <summary>
    /// Call this before PlayClouds; otherwise PlayClouds restores the initial 0 speed.
    /// </summary>
    public void StopClouds()
    {
        if (selected.baseRenderer.material.HasProperty("_CloudSpeed"))
        {
            cloudSpeed = selected.baseRenderer.material.GetFloat("_CloudSpeed");
            selected.baseRenderer.material.SetFloat("_CloudSpeed", 0f);
        }
    }

    public void PlayTraffic()
    {
        trafficPlaying = true;
        GameObject a;

        // With no target set, the full-planet UI state's current planet is used instead.
        if (planet == null && UIManager.Get().GetCurrentState() is UIStateFullPlanet)
        {
            var currentState = UIManager.Get().GetCurrentState() as UIStateFullPlanet;
            planet = currentState.currentPlanet;
        }

        traffic.TryGetValue(planet.Colony.Owner, out a);
        if (a == null)
        {
            return;
        }

        foreach (Transform child in a.transform)
        {
            TrailRenderer child_trail = child.gameObject.GetComponentInChildren<TrailRenderer>();
            if (child_trail != null)
            {
                // Matches the trail length that Update uses for a showing group.
                child_trail.time = 0.8f;
            }
            child.GetComponent<AutoRotate>().enabled = true;
        }

        comunicators.TryGetValue(planet.Colony.Owner, out a);
        if (a == null)
        {
            return;
        }

        foreach (Transform child in a.transform)
        {
            child.GetComponent<AutoRotate>().enabled = true;
        }
    }

    /// <summary>
    /// Restores the speed saved by the last StopClouds.
    /// </summary>
    public void PlayClouds()
    {
        if (selected.baseRenderer.material.HasProperty("_CloudSpeed"))
        {
            selected.baseRenderer.material.SetFloat("_CloudSpeed", cloudSpeed);
        }
    }
}
