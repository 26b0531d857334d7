/*
 * Presents one planet in the galaxy view on top of NavNodeVisual. The discovery and exploration
 * callbacks switch the biome surface, fade, orbit trail and shield, and surface changes are
 * mirrored onto the satellites registered through AddSatellite. Hover events from the targeteable
 * set a target scale, and LateUpdate eases toward it each frame. Hovering a colony while a fleet
 * owned by the local civilization is selected is forwarded to the fleet icons. Planet-specific
 * data comes from casting the base node data and source, so those properties return null when the
 * node holds another type.
 */
using UnityEngine;
using System.Collections.Generic;
using Backend.Fleets;
using Backend.Galaxy;
using Backend.Settlements;

public class PlanetVisual : NavNodeVisual
{
    public GalaxyVisualSettings setup;
    public BiomeController biomeController;
    public ArtPlanetFade fadeController;


    public OrbitTrailCreator orbitTrailController;
    public MeshRenderer shieldRenderer;

    public Transform scaleOnOver;
    /// <summary>
    /// Velocity state that Mathf.SmoothDamp keeps across frames while overScaleCurrent eases toward
    /// overScaleTarget.
    /// </summary>
    private float scaleVelocity;
    private float overScaleTarget = 1;
    private float overScaleCurrent = 1;

    List<SatelliteVisual> satellites = new  List<SatelliteVisual>();
    public VisualPlanetData PlanetData
    {
        get { return NodeData as VisualPlanetData; }
    }

    public Planet PlaneteSource
    {
        get { return NodeSource as Planet; }
    }

    public override float ScaleFactor
    {
        // Planet size drives the scale that attached visuals read through the base type, such as
        // BlockMarker's marker size.
        get { return PlaneteSource.Size.scaleFactor; }
    }

    protected override void OnInitialized()
    {
        
    }

    public virtual void OnEnable()
    {
        if (targeteable)
        {
            // Subscribed in OnEnable and removed in OnDisable, so a disabled planet stops reacting
            // to hover. Removing with a new delegate works because delegates to the same method
            // and target compare equal.
            targeteable.OnCursorOverChange += new GalaxyTargeteable.StatusChangeDelegate(OnCursorOverChanged);
            
        }

        

    }

    public virtual void OnDisable()
    {
        if (targeteable)
        {
            targeteable.OnCursorOverChange -= new GalaxyTargeteable.StatusChangeDelegate(OnCursorOverChanged);
        }
        
    }


    void OnCursorOverChanged(GalaxyTargeteable affected, bool isOver)
    {

        if (scaleOnOver != null && setup != null)
        {
            // Only the target changes here and LateUpdate does the easing: with an overScaleFactor
            // of 1.2, the scale climbs from 1 toward 1.2 over roughly overScaleTime seconds.
            overScaleTarget = isOver ? setup.overScaleFactor : 1f;
        }


        //We may have reached a colony
        if (PlanetData != null && PlanetData.Settlement != null && PlanetData.Settlement is VisualColonyData)
        {
            StageGalaxyView stage = GameStage.Ref.GetStage<StageGalaxyView>();
            // The hover is reported only when some fleet icon is selected and its owner is the
            // local civilization.
            if (stage.fleetIcons3D.IsAnyFleetIconSelected()
                && stage.fleetIcons3D.GetSelectedFleetIcon().Owner.ID == Backend.Core.Client.GetLocalCivilizationID())
            {
                stage.fleetIcons3D.ReportSettlementHovering(PlanetData.Settlement, isOver);
            }
        }
    }

    public void LateUpdate()
    {
        if (scaleOnOver != null && setup != null)
        {
            overScaleCurrent = Mathf.SmoothDamp(overScaleCurrent, overScaleTarget, ref scaleVelocity, setup.overScaleTime);
            scaleOnOver.transform.localScale = Vector3.one * overScaleCurrent;
        }
    }

    public override void OnDiscovered(VisualNodeData data)
    {
        base.OnDiscovered(data);
        RefreshBiome();
        if (fadeController)
            fadeController.Discover();

        if (orbitTrailController)
            orbitTrailController.Show();

        // Discovery alone never shows the shield; OnExplored or a refresh turns it on when
        // ShouldShowShield allows.
        ToggleShield(false);

    }

    public override void OnUndiscovered()
    {

        HideBiomeSurface();
        if (fadeController)
            fadeController.ForceUndiscovered();

        if (orbitTrailController)
            orbitTrailController.Hide();

        ToggleShield(false);

    }

    public override void OnExplored()
    {
        RevealBiomeSurface();

        ToggleShield(PlanetData.ShouldShowShield());

    }

    public override void OnUnexplored()
    {
        ToggleShield(false);

        HideBiomeSurface();


    }

    public override void OnForcedRefresh()
    {
        if (biomeController != null)
        {
            // ChangeBiome is called only when the biome differs, while the surface and discovery
            // state are forced every time.
            if (PlanetData.Biome != biomeController.CurrentBiome)
            {
                
                biomeController.ChangeBiome(PlanetData.Biome);
            }
            biomeController.ForceSurfaceState(PlanetData.IsExplored());
            biomeController.ForceDiscovery(true);
        }


        ToggleShield(PlanetData.ShouldShowShield());

        foreach (var satellite in satellites)
        {
            if (satellite.biomeController != null)
            {
                satellite.biomeController.ForceSurfaceState(PlanetData.IsExplored());
                satellite.biomeController.ForceDiscovery(true);
            }
        }

    }

    public virtual void RefreshBiome()
    {
        ToggleShield(PlanetData.ShouldShowShield());
        if (biomeController)
        {
            biomeController.ChangeBiome(PlanetData.Biome);
        }

        // Each satellite runs its own RefreshBiome here, whereas the reveal and hide helpers touch
        // only the satellites' biome controllers.
        foreach (var satellite in satellites)
        {
            satellite.RefreshBiome();
        }
        
    }

    public void AddSatellite(SatelliteVisual satellite)
    {
        satellites.Add(satellite);
    }

    public bool IsAsteroidField()
    {
        // A planet with no biome controller is treated as an asteroid field.
        return (biomeController == null);
    }

    public bool IsAntaranRelic()
    {
        return (PlanetData.Biome.key == "biome_relics");
    }

    private void RevealBiomeSurface()
    {
        if (biomeController)
        {
            biomeController.RevealSurface(false);
            
        }

        foreach (var satellite in satellites)
        {
            if (satellite.biomeController != null)
            {
                satellite.biomeController.RevealSurface(false);
            }
        }
    }

    private void HideBiomeSurface()
    {
        if (biomeController)
        {
            biomeController.HideSurface();
        }

        foreach (var satellite in satellites)
        {
            if (satellite.biomeController != null)
            {
                satellite.biomeController.HideSurface();
            }
        }
    }

    public override void StartGuidedTutorialHighlight()
    {
        biomeController.StartGuidedTutorialHighlight();
    }

    public override void StopGuidedTutorialHightlight()
    {
        biomeController.StopGuidedTutorialHightlight();
    }

    private void ToggleShield(bool newState)
    {
        if (shieldRenderer != null)
            shieldRenderer.enabled = newState;
    }
}
