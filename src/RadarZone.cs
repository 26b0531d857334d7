using ClipperLib;

using System.Collections.Generic;
using System.Drawing.Drawing2D;
using UnityEngine;

/// <summary>
/// Represents a zone of sensory visibility around the player's civilization.
/// </summary>
[RequireComponent(typeof(RadarVisibilityGrid))]
public class RadarZone : MonoBehaviour, IMessageReceiver
{
	public GalaxyVisualSettings setup;
	public GalaxyCamera galaxyCamera;
	public Material zoneMaterial;
	public bool disableVisual;

	/// <summary>
	/// Clipper works on integer points, so map coordinates are multiplied by this before clipping
	/// and divided after; 12.345 becomes 1234, so detail below 0.01 is lost.
	/// </summary>
	private const float CONVERT_PRECISION = 100f;
	private Clipper clipper = new Clipper();
	private List<List<IntPoint>> clips = new List<List<IntPoint>>();

	private Material instancedZoneMaterial;
	private List<GameObject> zones = new List<GameObject>();
	private List<OutlineRenderer> zonesPool = new List<OutlineRenderer>();

	private float targetAlpha;
	private float savedAlpha;
	private bool forceRefresh;
	private bool lastVisualState;

	private RadarVisibilityGrid radarGrid;
	private float blendSpeed;

	public virtual void Awake()
	{
		if (setup == null)
		{
			Debug.LogWarning("GalaxyVisualSettings not defined for RadarZone. Disabling.");
			// Awake returns early here, so radarGrid and instancedZoneMaterial stay unset and the
			// component must stay disabled.
			enabled = false;	// no point in running this code around
			return;
		}
		if (setup.radarBorderDisabled)
		{
			enabled = false;
			return;
		}
		this.radarGrid = GetComponent<RadarVisibilityGrid>();

		// A copy of the material, so the alpha fade does not change the shared asset; SetZoneColor
		// reads the base color from the original.
		this.instancedZoneMaterial = new Material(this.zoneMaterial);
	}

	public virtual void Start()
	{
		galaxyCamera = (GameStage.Ref.GetStage<StageGalaxyView>()).galaxyCameraController;

		Backend.Core.Client.Get().RegisterMessageObserver<MessageServerStatusChanged>(this);
		Backend.Core.Client.Get().RegisterMessageObserver<Backend.Core.MessageFleetAnimEnded>(this);
	}

	public virtual void OnDestroy()
	{
		Backend.Core.Client.Get().UnregisterMessageObserver<MessageServerStatusChanged>(this);
		Backend.Core.Client.Get().UnregisterMessageObserver<Backend.Core.MessageFleetAnimEnded>(this);
	}

	/// <summary>
	/// Order matters: clips and grid pings are cleared first, then refilled, and only then unioned
	/// into outlines.
	/// </summary>
	public void RefreshAll()
	{
		ResetAll();
		AddSettlementRadars();
		AddFleetsRadars();

		RefreshRadarZones();
	}

	/// <summary>
	/// The OnMessage for the RadarZone
	/// </summary>
	/// <param name="msg"></param>
	public void OnMessage(Message msg)
	{
		if (msg is MessageServerStatusChanged)
		{
			MessageServerStatusChanged msgStarted = msg.Cast<MessageServerStatusChanged>();
			if (msgStarted.newServerStage == Backend.Core.Universe.ServerStatus.TurnComplete)
			{
				RefreshAll();
			}
		}

		if (msg is Backend.Core.MessageFleetAnimEnded)
		{
			Backend.Core.MessageFleetAnimEnded animMsg = msg as Backend.Core.MessageFleetAnimEnded;
			if ((animMsg.fleetChangedMsg is MessageOnFleetCreated) ||
				(animMsg.fleetChangedMsg is MessageOnFleetDestroyed) ||
				(animMsg.fleetChangedMsg is MessageOnFleetMoved) ||
				(animMsg.fleetChangedMsg is MessageOnFleetReaching))
			{
				// Only the local player's fleets change this player's radar; the refresh is
				// deferred to LateUpdate so several messages in one frame cause one rebuild.
				if (animMsg.isStarSystemViewAnim && animMsg.GetOwnerCivilization().ID == Backend.Core.Client.GetLocalCivilizationID())
				{
					forceRefresh = true;
				}
			}
		}
	}

	/// <summary>
	/// Resets the zone before a complete refresh.
	/// </summary>
	private void ResetAll()
	{
		this.radarGrid.RemoveAllRadars();
		this.clips.Clear();
		// The clear only forgets the list; the pooled renderers are reused by RefreshRadarZones
		// and deactivated if unused.
		this.zones.Clear();
	}

	private void LateUpdate()
	{
		if (galaxyCamera.zoom <= setup.radarBorderZoomDist)
		{
			targetAlpha = setup.radarBorderDefaultAlpha;
		}
		else if (galaxyCamera.zoom > setup.radarBorderZoomDist)
		{
			targetAlpha = 0;
		}

		// modify alpha each frame if needed
		if (targetAlpha != savedAlpha)
		{
			SetZoneColor(Mathf.SmoothDamp(savedAlpha, targetAlpha, ref blendSpeed, setup.radarBorderBlendTime));
		}
		// refresh as needed
		if (lastVisualState != disableVisual)
		{
			forceRefresh = true;
			lastVisualState = disableVisual;
		}

		if (forceRefresh)
		{
			RefreshAll();
			forceRefresh = false;
		}
	}

	/// <summary>
	/// Changes the color of the zones over time.
	/// </summary>
	/// <param name="alpha"></param>
	private void SetZoneColor(float alpha)
	{
		Color myCol = zoneMaterial.GetColor("_TintColor");
		myCol.a = alpha;
		instancedZoneMaterial.SetColor("_TintColor", myCol);
		savedAlpha = alpha;
	}

	/// <summary>
	/// Adds the radar coverage for all the fleets for the player's civilization.
	/// </summary>
	private void AddFleetsRadars()
	{
		StageGalaxyView stage = (GameStage.Ref.GetStage<StageGalaxyView>());
		Backend.Civilizations.Civilization myCiv = Backend.Core.Client.GetUniverse().GetLocalPlayerCivilization();

		foreach (var fleet in stage.fleetsManager.GetCivilizationFleets(myCiv))
		{
			var fleetIcon = stage.fleetIcons3D.GetFleetIcon(fleet);
			if (fleetIcon == null)
			{
				continue;   // no icon? nevermind
			}

			float range = fleet.GetScannerRange() * stage.setup.scaleGalaxy;

			AddRadarPing(fleetIcon.transform.position, range);
		}
	}

	/// <summary>
	/// Adds the radar pings for all the colonies and developments for the player's civilization.
	/// </summary>
	private void AddSettlementRadars()
	{
		StageGalaxyView stage = GameStage.Ref.GetStage<StageGalaxyView>();
		Backend.Civilizations.Civilization myCiv = Backend.Core.Client.GetUniverse().GetLocalPlayerCivilization();

		foreach (Backend.Settlements.Colony col in myCiv.colonies)
		{
			AddRadarPing(
				Utils.Vec3ToInvVector3(col.Placement.position * stage.setup.scaleGalaxy),
				col.GetScannerRange() * stage.setup.scaleGalaxy
				);
		}
		foreach (Backend.Settlements.NodeDevelopment dev in myCiv.developments)
		{
			AddRadarPing(
				Utils.Vec3ToInvVector3(dev.Placement.position * stage.setup.scaleGalaxy),
				dev.GetScannerRange() * stage.setup.scaleGalaxy
				);
		}
	}

	/// <summary>
	/// Adds a single radar ping for a set radius at a set position.
	/// </summary>
	private void AddRadarPing(Vector3 pos, float range)
	{
		if (!this.disableVisual)
		{
			float radius = range;
			GraphicsPath radarGraphicsPath = new GraphicsPath();
			radarGraphicsPath.Reset();
			// The circle is drawn in the XZ plane: world z becomes the 2D y, and it is mapped back
			// to z in RefreshRadarZones.
			radarGraphicsPath.AddEllipse(pos.x - radius, pos.z - radius, radius * 2, radius * 2);      // draw the radius

			// then add it to the pile of clips that Clipper will deal with in RefreshRadarZones
			radarGraphicsPath.Flatten(new Matrix(), setup.radarBorderPrecision);
			List<IntPoint> clipPoints = new List<IntPoint>(radarGraphicsPath.PathPoints.Length);      // turned all the points nice and neat like a line againts a pen.
			foreach (var point in radarGraphicsPath.PathPoints)
			{
				// for some reason, we need to multiply those two units by the precision value otherwise
				// it won't work.
				clipPoints.Add(new IntPoint((int)(point.X * CONVERT_PRECISION), (int)(point.Y * CONVERT_PRECISION)));
			}
			this.clips.Add(clipPoints);		// track them down
		}

		// The visibility grid always gets the ping, even when outlines are disabled.
		this.radarGrid.AddRadarPing(pos, range);
	}

	/// <summary>
	/// Refreshes the radar zones by creating the cool pretty radar visual thing.
	/// </summary>
	private void RefreshRadarZones()
	{
		List<List<IntPoint>> solution = new List<List<IntPoint>>();
		this.clipper.Clear();       // clear everything beforehand.
		// With no clips, solution stays empty and all pooled outlines are deactivated below.
		if (this.clips.Count > 0)
		{
			// add all the paths (radius) to the clipper,
			// then we union them (ctUnion) here
			this.clipper.AddPaths(this.clips, PolyType.ptClip, true);
		}
		solution.Clear();
		if (this.clips.Count > 0)
		{
			// Union with NonZero fill merges overlapping circles into one outline per connected
			// area, including hole outlines.
			bool succeeded = this.clipper.Execute(ClipType.ctUnion, solution, PolyFillType.pftNonZero, PolyFillType.pftNonZero);      // execute the clipper
			if (!succeeded)
			{
				// On failure the previous outlines stay as they were.
				return;
			}
		}
		// The pool only grows; it makes renderers only for solution entries beyond the current
		// pool size.
		for (int i = this.zonesPool.Count; i < solution.Count; i++)
		{
			GameObject zoneObj = new GameObject("RadarZone" + i);       // makes a new zone object in unity
			zoneObj.transform.parent = base.transform;
			zoneObj.transform.position = Vector3.zero;
			OutlineRenderer theOutline = zoneObj.AddComponent<OutlineRenderer>();
			theOutline.SharedMaterial = this.instancedZoneMaterial;
			theOutline.reshapeDistance = 2.5f;
			theOutline.innerGeneration = false;
			this.zonesPool.Add(theOutline);       // yup, it pools one :D
		}

		// iterate between solutions, and assign them to an outline renderer
		for (int j = 0; j < solution.Count; j++)
		{
			List<IntPoint> clicks = solution[j];
			OutlineRenderer zoneRenderer = this.zonesPool[j];
			List<Vector3> zonePosition = new List<Vector3>();

			for (int k = 0; k < clicks.Count; k++)
			{
				// Divides back by CONVERT_PRECISION, so 1234 gives 12.34, and puts the outline at
				// height 0.
				Vector3 normalizedPos = new Vector3(clicks[k].X / CONVERT_PRECISION, 0f, clicks[k].Y / CONVERT_PRECISION);
				zonePosition.Add(normalizedPos);
			}

			// seals the outline renderer, since we know the position, and we know it's width
			zoneRenderer.Build(zonePosition, setup.radarBorderWidth, setup.radarBorderWidth * 0.5f);
			zones.Add(zoneRenderer.gameObject);
			if (!zoneRenderer.gameObject.activeSelf) 
				zoneRenderer.gameObject.SetActive (true);
		}

		// disable the ones outside the solution count
		for (int index = solution.Count; index < this.zonesPool.Count; index++)
		{
			OutlineRenderer zoneRenderer2 = this.zonesPool[index];
			if (zoneRenderer2.gameObject.activeSelf)
				zoneRenderer2.gameObject.SetActive(false);
		}
	}

	/// <summary>
	/// .....custom gizmo.
	/// </summary>
	public void OnDrawGizmos()
	{
	}
}
