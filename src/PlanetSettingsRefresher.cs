/*
 * Scales a planet's body mesh from the galaxy visual settings. Satellites use the satellite factor
 * and other bodies the planet factor, each multiplied by the planet size's own scale factor. Init
 * caches the PlanetInfo and its planet object and runs in both Awake and Start.
 */
using UnityEngine;
using Backend.Galaxy;

/// <summary>
/// Encapsulates galaxy planet settings migth be considered too.
/// </summary>
[RequireComponent(typeof(PlanetInfo))]
public class PlanetSettingsRefresher : MonoBehaviour
{
    public GalaxyVisualSettings setup;
    Planet planet;
    PlanetInfo info;
    public void Awake()
    {
        Init();
    }

    public void Start()
    {
        Init();
        RefreshScale();
    }

    public void Init()
    {
        info = GetComponent<PlanetInfo>();
        planet = info.planetObj.obj;
        RefreshScale();
    }

    /// <summary>
    /// Does nothing until settings are assigned and Init has found both the info and a planet.
    /// Example: scaleSatellites 0.5 with a size scaleFactor of 2 gives a uniform body scale of 1.
    /// </summary>
    public void RefreshScale()
    {
        if (setup == null)
        {
            return;
        }


        if (info == null || planet == null)
        {
            return;
        }

        if (info.planetObj.obj is Satellite)
        {

            info.bodyReference.transform.localScale = Vector3.one * setup.scaleSatellites * planet.Size.scaleFactor;
        }
        else
        {
            info.bodyReference.transform.localScale = Vector3.one * setup.scalePlanets * planet.Size.scaleFactor;
        }
    }
}
