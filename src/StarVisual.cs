/*
 * Builds and maintains the galaxy-map visual for one backend star. On initialisation it names the
 * GameObject after the star, instantiates the star type's first galaxy-view prefab as a child and
 * places an uppercase name label. Discovery, exploration and forced-refresh callbacks then toggle
 * the reveal effect and the label. The two portal handlers swap the star art in place: they find
 * the child whose name contains the previous type's prefab file name, destroy it, instantiate the
 * current type's prefab under the same parent, optionally spawn a short-lived effect, and point
 * the StarIcon at the new art.
 */
using UnityEngine;
using System.Linq;
using Backend;
using Backend.Core;


public class StarVisual : NavNodeVisual
{
	/// <summary>
	/// Overwritten in InstantiateVisualStar with whatever RevealFXController the instantiated art
	/// carries, which may be null.
	/// </summary>
	public RevealFXController		revealFX;
	public TextMesh					curvedStarName;
	public GameObject				supernovaExplosionPrefab;
	/// <summary>
	/// Set only by InstantiateVisualStar; stays null if the prefab could not be loaded.
	/// </summary>
	private GameObject				starObject;
	private OnVisibleProxy			visibleProxy;
	public OutterOrbit				outerOrbitRender;

	public VisualStarData StarData
	{
		get { return NodeData as VisualStarData; }
	}

	public Backend.Galaxy.Star StarSource
	{
		get { return NodeSource as Backend.Galaxy.Star; }
	}

	public GameObject ArtObject
	{
		get { return starObject; }
	}

	/// <summary>
	/// StarSource must already be available, since the name and both helpers read it.
	/// </summary>
	protected override void OnInitialized()
	{
		name = StarSource.Name;
		InstantiateVisualStar();
		CreateCurvedStarName();
	}

	/// <summary>
	/// A discovered but unexplored star keeps its label hidden; OnExplored is what shows it.
	/// </summary>
	public override void OnDiscovered(VisualNodeData data)
	{
		base.OnDiscovered(data);
		ChangeChildsReveal(false);

		//Hide star name
		if (curvedStarName != null)
			curvedStarName.gameObject.SetActive(false);
	}

	public override void OnUndiscovered()
	{
	}

	public override void OnExplored()
	{
		if (revealFX)
			revealFX.Reveal();

		if (curvedStarName)
			curvedStarName.gameObject.SetActive(true);
		// Rewrites the text from the star's current name each time it is shown, so a rename since
		// creation appears.
		RefreshCurvedName();

		ChangeChildsReveal(true);
	}

	public override void OnUnexplored()
	{
		if (revealFX)
			revealFX.Hide();

		if (curvedStarName)
			curvedStarName.gameObject.SetActive(false);

		ChangeChildsReveal(false);
	}

	public void OnWarpGateReveal()
	{
		if (outerOrbitRender != null)
			outerOrbitRender.gameObject.SetActive(true);
	}

	/// <summary>
	/// The explored branch uses ForceReveal instead of Reveal, and the unexplored branch reuses
	/// OnUnexplored to hide everything.
	/// </summary>
	public override void OnForcedRefresh()
	{
		if (StarData.IsExplored())
		{
			if (revealFX)
				revealFX.ForceReveal();

			if (curvedStarName)
				curvedStarName.gameObject.SetActive(true);
		}
		else
		{
			OnUnexplored();
		}
	}

	/// <summary>
	/// Requires outerOrbitRender to be assigned. The loop includes inactive children and toggles
	/// only the first Renderer found under each orbit object, skipping orbits with no goOrbit.
	/// </summary>
	internal void SetOuterOrbitVisibility(bool visible)
	{
		// the method: renderer.enabled = visible
		// is not suitable given the SetActive call is more aggressive towards its associates
		outerOrbitRender.SetVisibility(visible); 

		// disabling trail renders
		var orbits = GetComponentsInChildren<OrbitTrailCreator>(true);
		foreach (var orbit in orbits)
		{
			if (orbit.goOrbit == null)
				continue;

			var rend = orbit.goOrbit.GetComponentsInChildren<Renderer>(true).FirstOrDefault();
			if (rend != null)
				rend.enabled = visible;
		}
	}

	/// <summary>
	/// Uses index 0 of galaxyViewPrefabs. Position is copied before parenting so the art sits
	/// exactly on this star; on a missing resource only an error is logged and the fields keep
	/// their previous values.
	/// </summary>
	private void InstantiateVisualStar()
	{
		string starViewPath = StarSource.starType.galaxyViewPrefabs[0];
		GameObject starPrefab = AssetManager.Get().Resource<GameObject>(starViewPath);
		if (starPrefab != null)
		{
			GameObject newStar = GameObject.Instantiate(starPrefab);
			if (newStar != null)
			{
				newStar.transform.position = this.transform.position;
				newStar.transform.parent = this.transform;
				starObject = newStar;

				revealFX = starObject.GetComponent<RevealFXController>();
				visibleProxy = starObject.GetComponent<OnVisibleProxy>();
				if (visibleProxy)
				{
					// Registers this object's SystemTraffic component with the art's visibility
					// proxy.
					visibleProxy.AddScript(this.GetComponent<SystemTraffic>());
				}
			}
		}
		else
			report.Error("Could not retrieve graphic resource at " + starViewPath);
	}

	public void RefreshCurvedName()
	{
		if (curvedStarName)
			curvedStarName.text = StarSource.Name.ToUpper();
	}

	/// <summary>
	/// The label is pushed along negative z by the scaled distance to the first warpgate: a gate 10
	/// units away with scaleGalaxy 2 puts it 20 units below the star. First() throws if the star
	/// has no warpgates.
	/// </summary>
	private void CreateCurvedStarName()
	{
		if (curvedStarName == null)
			return;

		StageGalaxyView stage = GameStage.Ref.GetStage<StageGalaxyView>();

		curvedStarName.text = StarSource.Name.ToUpper();
		//Place the text so it will be curved
		Backend.Galaxy.Warpgate warpgate = StarSource.GetWarpgates().First();
		float distance = (warpgate.position - StarSource.position).Length() * stage.setup.scaleGalaxy;		

		Vector3 starnamepos = this.transform.position;
		starnamepos.z += -distance;
		curvedStarName.transform.position = starnamepos;
	}

	private void ChangeChildsReveal(bool reveal)
	{
	}

	internal void OnWarpGateHide()
	{
	}

	/// <summary>
	/// Only the last path segment is kept, so "A/B/StarX" becomes "StarX"; Contains then also
	/// matches an instantiated copy named "StarX(Clone)". The search covers this object and its
	/// active children only.
	/// </summary>
	public void OnAntaranPortalOpened()
	{
		Backend.Galaxy.Star currStar = StarSource;

		Backend.Galaxy.StarType currType = currStar.starType;
		Backend.Galaxy.StarType previousType = currStar.GetPreviousStarType();


		//Pegar nome do prefab
		string previousPrefabName = previousType.galaxyViewPrefabs[0].Split('/').Last();

		//achar no childrens
		GameObject[] children = GetComponentsInChildren<Transform>().Select(m => m.gameObject).ToArray();


		//procurar pelo prefab da strea atual
		Transform parent = null;
		GameObject prevGo = children.Where(m => m.name.Contains(previousPrefabName)).FirstOrDefault();
		if (prevGo != null)
		{
			// If nothing matches, parent stays null and the new art becomes a scene root at the
			// world origin.
			parent = prevGo.transform.parent;
			prevGo.SetActive(false);
			GameObject.Destroy(prevGo);
		}

		//adicionar o novo prefab para este lugar

		//instanciar novo prefabs
		string starViewPath = currType.galaxyViewPrefabs[0];
		GameObject starPrefab = AssetManager.Get().Resource<GameObject>(starViewPath, false);
		GameObject newStar = GameObject.Instantiate(starPrefab);
		newStar.transform.parent = parent;
		newStar.transform.localPosition = new Vector3(0, 0, 0);


		// Requires a StarIcon on this same GameObject.
		this.gameObject.GetComponent<StarIcon>().star = newStar;

		//instanciar nova efeito
		if (currType.galaxyViewPrefabs.Length > 1)
		{
			string galaxyFx = currType.galaxyViewPrefabs[1];
			GameObject fx = AssetManager.Get().Resource<GameObject>(galaxyFx, false);
			if (fx != null)
			{
				GameObject newFX = GameObject.Instantiate(fx);
				newFX.transform.parent = parent;
				newFX.transform.localPosition = new Vector3(0, 0, 0);
				// The effect gets a time-to-live of 3 so it removes itself after playing.
				newFX.gameObject.AddComponent<AutoDestroy>();
				newFX.gameObject.GetComponent<AutoDestroy>().timeToLive = 3f;
			}
		}
	}

	/// <summary>
	/// Same swap as OnAntaranPortalOpened, except the new art is also forced into its discovered
	/// look before the StarIcon is repointed.
	/// </summary>
	public void OnAntaranPortalClosed()
	{
		Backend.Galaxy.Star currStar = StarSource;

		Backend.Galaxy.StarType currType = currStar.starType;
		Backend.Galaxy.StarType previousType = currStar.GetPreviousStarType();



		//Pegar nome do prefab
		string previousPrefabName = previousType.galaxyViewPrefabs[0].Split('/').Last();

		//achar no childrens
		GameObject[] children = GetComponentsInChildren<Transform>().Select(m => m.gameObject).ToArray();


		//procurar pelo prefab da strea atual
		Transform parent = null;
		GameObject prevGo = children.Where(m => m.name.Contains(previousPrefabName)).FirstOrDefault();
		if (prevGo != null)
		{
			parent = prevGo.transform.parent;
			prevGo.SetActive(false);
			GameObject.Destroy(prevGo);
		}

		//adicionar o novo prefab para este lugar

		//instanciar novo prefabs
		string starViewPath = currType.galaxyViewPrefabs[0];
		GameObject starPrefab = AssetManager.Get().Resource<GameObject>(starViewPath, false);
		GameObject newStar = GameObject.Instantiate(starPrefab);
		newStar.transform.parent = parent;
		newStar.transform.localPosition = new Vector3(0, 0, 0);
	
		Transform[] childrenT = newStar.GetComponentsInChildren<Transform>(true);

		// Searches inactive children too, so a hidden "Discovered" object can be switched on.
		foreach (Transform child in childrenT)
		{
			if (child.gameObject.name == "Discovered")
				child.gameObject.SetActive(true);

			if (child.gameObject.name == "UnknownStarFog")
				child.gameObject.SetActive(false);
		}

		//instanciar nova efeito
		if (currType.galaxyViewPrefabs.Length > 1)
		{
			string galaxyFx = currType.galaxyViewPrefabs[1];
			GameObject fx = AssetManager.Get().Resource<GameObject>(galaxyFx, false);
			if (fx != null)
			{
				GameObject newFX = GameObject.Instantiate(fx);
				newFX.transform.parent = parent;
				newFX.transform.localPosition = new Vector3(0, 0, 0);
				newFX.gameObject.AddComponent<AutoDestroy>();
				newFX.gameObject.GetComponent<AutoDestroy>().timeToLive = 3f;
			}
		}

		this.gameObject.GetComponent<StarIcon>().star = newStar;
	}
}
