/*
 * Shows the 3D structure model of a settlement in the galaxy view and controls its visibility,
 * hover scale and effects. Setup stores the manager and builds the model through UpdateStructure,
 * which re-instantiates only when the chosen prefab path changes. Visibility is the AND of two
 * flags: proximity, set by callers, and zoom, toggled in LateUpdate from the camera height
 * measured against galaxyDist. Every flag change goes through RefreshVisibility, which switches
 * the collider, the model and the building effect together. Hover events from the targeteable set
 * a scale target that LateUpdate smooths toward each frame.
 */
using UnityEngine;
using Backend;
using Backend.Settlements;

public class SettlementIcon : MonoBehaviour
{
	/// <summary>
	/// Reference zoom distance that galaxyDist is rescaled against in Start.
	/// </summary>
	public const float mooNativeGalaxyDistance = 800;
	// Galaxy
	public FleetIconSettings setup;
	public GalaxyTargeteable targeteable;
	public MeshRenderer targetReticle;
	public GameObject explosionPrefab;

	// -----------------------------------
	// Private data
	private Transform modelContainer;
	private GameObject structureAnimator;
	private Transform cameraTransform;
	private SettlementsManager manager;


	private GameObject buildingParticleFX;
	private string currentPrefab;
	
	/// <summary>
	/// Camera height above the icon at or beyond which the icon hides by zoom.
	/// </summary>
	public float galaxyDist = 330.0f;

	private bool isVisibleByProximity = true;
	private bool isVisibleByZoom = true;

	private float scaleVelocity;
	private float overScaleTarget = 1.0f;
	private float overScaleCurrent = 1.0f;

	public SettlementsManager Manager { get {return manager;} set { manager = value; } }

	public void Start()
	{
		// The camera is captured only when the galaxy view is the current stage as Start runs.
		if (GameStage.Ref.CurrentStage is StageGalaxyView)
			cameraTransform = GameStage.Ref.cameraObj;

		var galaxyView = GameStage.Ref.GetStage<StageGalaxyView>();
		// For example, with a maxZoom of 1600 the default 330 becomes 330 * 1600 / 800 = 660.
		galaxyDist *= galaxyView.galaxyCameraController.maxZoom / mooNativeGalaxyDistance;

		// Icons start hidden by zoom until LateUpdate finds the camera close enough.
		DoInvisibleByZoom();
	}

	public virtual void OnEnable()
	{
		if (targeteable)
			targeteable.OnCursorOverChange += OnCursorOverChanged;
	}

	public virtual void OnDisable()
	{
		if (targeteable)
			targeteable.OnCursorOverChange -= OnCursorOverChanged;
	}


	public void LateUpdate()
	{
		// Handle the scale in/out effect
		overScaleCurrent = Mathf.SmoothDamp(overScaleCurrent, overScaleTarget, ref scaleVelocity, setup.overScaleTime);
		// structureAnimator is absent while no structure is shown, and the scale is skipped then.
		if (structureAnimator != null)
			structureAnimator.transform.localScale = Vector3.one * overScaleCurrent; 

		// The zoom check runs only while a galaxy UI state exists.
		if (UIManager.Get().GetState<UIStateGalaxy>() != null)
		{			
			// handle the zoom toggle
			var dist = cameraTransform.position.y - transform.position.y;

			// Each branch fires only on a change of state, so RefreshVisibility runs once per
			// crossing rather than every frame.
			if (dist >= galaxyDist && isVisibleByZoom)
				DoInvisibleByZoom();
			else if (dist <  galaxyDist && !isVisibleByZoom)
				DoVisibleByZoom();
		}
	}

	public void DoInvisibleByZoom()
	{
		isVisibleByZoom = false;
		RefreshVisibility();
	}
	public void DoVisibleByZoom()
	{
		isVisibleByZoom = true;
		RefreshVisibility();
	}
	private void RefreshVisibility()
	{
		var currentlyVisible = IsVisibleByUser();

		// The collider is switched with the model so hidden icons cannot be targeted.
		if (targeteable.GetComponent<Collider>() != null)
			targeteable.GetComponent<Collider>().enabled = currentlyVisible;

		if (structureAnimator != null)
			structureAnimator.SetActive(currentlyVisible);

		if (buildingParticleFX != null)
			buildingParticleFX.SetActive(currentlyVisible);
	}

	public void DoVisibleByProximity()
	{
		isVisibleByProximity = true;
		RefreshVisibility();
	}
	public void DoInvisibleByProximity()
	{
		isVisibleByProximity = false;
		RefreshVisibility();
	}

	public bool IsVisibleByUser() { return isVisibleByProximity && isVisibleByZoom; }
	/// <summary>
	/// Radar visibility ignores zoom and depends only on proximity.
	/// </summary>
	public bool IsVisibleByRadar() { return isVisibleByProximity; }

	
	public void Setup(VisualDevelopData ownerToSet, SettlementsManager manager)
	{
		this.manager = manager;
		modelContainer = transform;
		UpdateStructure(ownerToSet);
		// Lets other components on this object react to the data. The call is not an error if none
		// of them handles it.
		SendMessage("Initialized", ownerToSet, SendMessageOptions.DontRequireReceiver);
	}

	public void UpdateStructure(VisualDevelopData ownerToSet)
	{
		// Unchanged data returns early. This includes the case where no structure exists, since
		// both paths are then null.
		if (currentPrefab == GetPrefab(ownerToSet))
			return;

		if (structureAnimator != null)
			Destroy(structureAnimator);

		gameObject.name = ownerToSet.DebugShortName() + " at " + ownerToSet.PlacementSource.DebugShortName();

		currentPrefab = GetPrefab(ownerToSet);
		structureAnimator = InstantiateStructurePrefab(transform, currentPrefab);
		// A targeteable link inside the model is pointed at this icon's targeteable so that both
		// refer to the same target.
		var exploTargeteable = structureAnimator.GetComponentInChildren<GalaxyTargeteableLink>();
		if (exploTargeteable != null)
			exploTargeteable.targeteableSource = targeteable;

		targeteable.SetDevelopmentStructure(ownerToSet);
	}

	private string GetPrefab(VisualDevelopData ownerToSet)
	{
		// While a development is neither complete nor upgrading, the in-progress structure's
		// prefab wins, then the in-progress project's. Otherwise the completed structure's prefab
		// is used for the owner's race, or null if there is no structure.
		if (!ownerToSet.IsCompleted() && !ownerToSet.IsUpgrading())
		{
			if (ownerToSet.GetStructureInProgress() != null)
				return ownerToSet.GetStructureInProgress().structureInProgressPrefab;
			if (ownerToSet.GetProjectInProgress() != null)
				return ownerToSet.GetProjectInProgress().structureInProgressPrefab;
		}

		if (ownerToSet.GetStructure() == null)
			return null;

		return ownerToSet.GetStructure().GetStructurePrefab(ownerToSet.Owner.race.filename);
	}

	public GameObject InstantiateStructurePrefab(Transform parent, string prefab)
	{
		GameObject prefabGO = AssetManager.Get().Resource<GameObject>(prefab, true);
		GameObject structureGO;
		// A missing prefab yields an empty placeholder object, so callers always receive a
		// parented object.
		if (prefabGO == null)
		{
			Reporter.LogWarning("Structure prefab " + prefab + " not found.");
			structureGO = new GameObject("NoIconStructure");
		}
		else
		{
			structureGO = Instantiate(prefabGO);
		}
		structureGO.transform.parent = parent;
		structureGO.transform.localPosition = Vector3.zero;
		structureGO.transform.localScale = Vector3.one;
		return structureGO;
	}

	public void StartBuildingFX()
	{
		// Only one effect instance exists, and repeated calls while it is alive do nothing.
		if (buildingParticleFX == null)
		{
			var prefabRaw = AssetManager.Get().Resource<GameObject>("ContentPrefabs/FleetIconsStarSystem/fleeticon_BuildingActive.prefab", true);
			buildingParticleFX = Instantiate(prefabRaw);
			buildingParticleFX.transform.parent = modelContainer;
			buildingParticleFX.transform.localPosition = Vector3.zero;
		}
	}

	public void StopBuildingFX()
	{
		if (buildingParticleFX != null)
			Destroy(buildingParticleFX);

		// Cleared right away because Unity defers Destroy, so HasBuildingFX reports false at once.
		buildingParticleFX = null;
	}

	public bool HasBuildingFX() { return buildingParticleFX != null; }

	public void SpawnExplotion()
	{
		if (explosionPrefab == null)
			return;

		var go = Instantiate(explosionPrefab);
		// The explosion is parented to the icon's parent rather than the icon, so destroying the
		// icon does not remove it.
		go.transform.SetParent(transform.parent);
		go.transform.position = transform.position + Vector3.up * 0.015f;
		go.transform.localScale = transform.localScale;
		AudioManager.Ref.Play("FLEET_DESTROYED", null, false);
	}

	internal void RemoveStructure(ColonyStructureType structureType = null)
	{
		if (structureAnimator != null)
			Destroy(structureAnimator);

		// Clearing the path forces the next UpdateStructure to rebuild the model.
		currentPrefab = null;
	}

	public void SetReticleVisible(bool state)
	{
		if (targetReticle != null)
			targetReticle.GetComponent<Renderer>().enabled = state;
	}

	public void SetOverEffect(bool isOver)
	{
		if (isOver)
			overScaleTarget = setup.focusedScaleFactor;
		else
			overScaleTarget = 1.0f;
	}

	private void OnCursorOverChanged(GalaxyTargeteable affectedTargeteable, bool isOver)
	{
		// The first test uses Unity's destroyed-object comparison. Hidden icons ignore hover.
		if (this == null || !IsVisibleByUser())
			return;

		SetOverEffect(isOver);

		var development = affectedTargeteable.GetDevelopment();
		// Only developments with orbital defenses report hovering to the fleet icons.
		if (development != null && development.HasOrbitalDefenses())
		{
			var view = GameStage.Ref.GetStage<StageGalaxyView>();
			view.fleetIcons3D.ReportSettlementHovering(development, isOver);
		}
	}

}
