/*
 * Manages a planet's biome materials and switches its surface and atmosphere renderers between
 * revealed and hidden, in either galaxy view or planet view. ChangeBiome loads new material copies
 * for the biome and then reapplies the current reveal state. SwitchToPlanetView swaps the surface
 * material and forces that state without animation. Revealing hands the fade to the ArtPlanetFade
 * controller, shows the atmosphere that matches the view and hides the unknown one, and hiding
 * does the reverse. Every path reads or writes the surfaceRevealed flag.
 */
using UnityEngine;
using Backend.Galaxy;

public class BiomeController : MonoBehaviour
{
	public MeshRenderer planetRenderer;
	public MeshRenderer atmosphereInGalaxy;
	public MeshRenderer atmosphereInGalaxyUnknown;
	public MeshRenderer atmosphereInPlanet;
	public ArtPlanetFade fadeController;
	public RevealFXController revealFX;

	private Material surfaceInGalaxy;
	private Material surfaceInPlanet;
	private bool surfaceRevealed;
	private bool surfaceInPlanetView = false;
	private PlanetBiomeType lastBiome;

	public PlanetBiomeType CurrentBiome
	{
		get { return lastBiome; }
	}

	public void ChangeBiome(PlanetBiomeType newBiome)
	{
		Setup(newBiome);
		RefreshSurface();
	}

	public void SwitchToPlanetView(bool enabled)
	{
		surfaceInPlanetView = enabled;
		planetRenderer.material = GetSurface();
		ForceSurfaceState(surfaceRevealed);
	}

	private void RefreshSurface()
	{
		if(surfaceRevealed)
			RevealSurface();
		else
			HideSurface();
	}
	
	public void ForceSurfaceState(bool reveal)
	{
		surfaceRevealed = reveal;
		if(reveal)
			RevealSurface(true);
		else
			HideSurface();
	}
	
	public void ForceDiscovery(bool reveal)
	{
		if(fadeController != null)
		{
			if(reveal)
				fadeController.ForceDiscovered();
			else
				fadeController.ForceUndiscovered();
		}
			
	}
	
	private void Setup(PlanetBiomeType newBiome)
	{
		// The null check is combined with Reporter.LogError, so the method returns early only when
		// that call returns true.
		if (newBiome == null && Reporter.LogError("Invalid Parameter: newBiome == null"))
			return;

		lastBiome = newBiome;
		// new Material copies the loaded asset, so the per-planet changes below, such as the
		// emission texture scale, apply only to this planet's copy.
		surfaceInPlanet = new Material(AssetManager.Get().Resource<Material>(newBiome.GetPlanetSurfaceMaterialResourceName()));
		surfaceInGalaxy = new Material(AssetManager.Get().Resource<Material>(newBiome.GetSystemSurfaceMaterialResourceName()));
		Material halo = new Material(AssetManager.Get().Resource<Material>(newBiome.GetHaloMaterialResourceName()));
		
		// Picks the material from the view flag as it stands right now; switching view later goes
		// through SwitchToPlanetView to assign the other copy.
		planetRenderer.material = GetSurface();
		atmosphereInGalaxy.material = halo;
		surfaceInPlanet.SetTextureScale("_Emission",new Vector2(2,1));

		// The planet-view atmosphere takes its rim color from the biome surface material's
		// _AtmosNear color.
		if (atmosphereInPlanet != null && atmosphereInPlanet.material.HasProperty("vRimColor"))
			atmosphereInPlanet.material.SetColor ("vRimColor", surfaceInPlanet.GetColor ("_AtmosNear"));
	}
	
	public void RevealSurface(bool forced = false)
	{
		if(planetRenderer == null)
			return;
		
		surfaceRevealed = true;
		if(fadeController != null)
		{
			// The fade animation plays only on a call that is not forced and only while the fade
			// is not already complete; in every other case the fade jumps to full. The reveal
			// effect fires in both branches.
			if(!fadeController.SurfaceRevealed && !forced)
			{
				fadeController.StartRevealSurfaceAnimation();
				if(revealFX)
					revealFX.Reveal();
			}
			else
			{
				fadeController.ForceSurfaceRevealed();
				if(revealFX)
					revealFX.Reveal();
			}
		}
		
		// Exactly one revealed atmosphere shows in each view: the galaxy halo outside planet view,
		// the planet atmosphere inside it.
		if (atmosphereInGalaxy)
			atmosphereInGalaxy.enabled = !IsPlanetView();

		if(atmosphereInGalaxyUnknown != null)
			atmosphereInGalaxyUnknown.enabled = false;
		
		if (atmosphereInPlanet != null)
		{
			atmosphereInPlanet.enabled = IsPlanetView();
			LightSet ls = atmosphereInPlanet.GetComponent<LightSet> ();
			// Start is called by hand so LightSet reads the material again after the reveal; the
			// planet atmosphere object needs a LightSet, because ls is used without a null check.
			ls.Start ();
		}
	}
	
	public void HideSurface()
	{
		if(planetRenderer == null)
			return;
		
		surfaceRevealed = false;
		if(fadeController != null)
			fadeController.ForceSurfaceHided();
		if (atmosphereInPlanet != null)
			atmosphereInPlanet.enabled = false;
		if (atmosphereInGalaxy != null)
			atmosphereInGalaxy.enabled = false;
		if(atmosphereInGalaxyUnknown != null)
			atmosphereInGalaxyUnknown.enabled = true;
	}

	private bool IsPlanetView() { return surfaceInPlanetView; }
	private Material GetSurface() { return IsPlanetView() ? surfaceInPlanet : surfaceInGalaxy; }

	private void SetMaterial()
	{
		if(planetRenderer == null)
			return;
	}

	internal void StartGuidedTutorialHighlight() {
		// Writes to the renderer's current material, so the highlight follows whichever surface
		// copy is assigned; 0.5 turns it on and 0 turns it off.
		planetRenderer.material.SetFloat ("_BlinkTutorial", 0.5f);
	}

	internal void StopGuidedTutorialHightlight() {
		planetRenderer.material.SetFloat ("_BlinkTutorial", 0.0f);
	}
}
