using BenTools.Mathematics;
using Backend.Civilizations;
using Backend.Core;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// The manager for the individual empire zones on the Galaxy screen.
/// </summary>
public class EmpireZoneManager : MonoBehaviour, IMessageReceiver 
{
	public GalaxyVisualSettings setup;
	public GalaxyCamera galaxyCamera;

	public GameObject civZonePrefab;

	private bool initialized = false;

	private Dictionary<int, EmpireZone> zoneByCivilization = new Dictionary<int, EmpireZone>();		// the empire zone for each empire.
	public bool forceRefresh = false;

	/// -- for gizmo only.
	private VoronoiGraph graph;
	
	#region Methods

	/// <summary>
	/// On Start, register the messages.
	/// </summary>
	public virtual void Start()
	{
		Client.Get().RegisterMessageObserver<MessageDiplomaticDeclaration>(this);
		Client.Get().RegisterMessageObserver<MessageAudienceFrontend>(this);
		Client.Get().RegisterMessageObserver<MessageCivilizationDestroyed>(this);
		VelnotoGame.Get().MsgSink.RegisterObserver<MessageServerStatusChanged>(this);
	}

	public void OnDestroy()
	{
		VelnotoGame.Get().MsgSink.UnregisterObserver<MessageServerStatusChanged>(this);
		Client.Get().UnregisterMessageObserver<MessageDiplomaticDeclaration>(this);
		Client.Get().UnregisterMessageObserver<MessageAudienceFrontend>(this);
		Client.Get().UnregisterMessageObserver<MessageCivilizationDestroyed>(this);
	}

	public virtual void LateUpdate()
	{

		if (forceRefresh)
		{
			RefreshAll();
			forceRefresh = false;
		}

	}

	/// <summary>
	/// Handles the messages from the Backend
	/// </summary>
	/// <param name="msg"></param>
	public void OnMessage(Message msg)
	{
		// every message require total refresh
		if (msg is MessageCivilizationDestroyed)
		{
			RefreshAll();
		}
		else if (msg is MessageServerStatusChanged)
		{
			MessageServerStatusChanged msgStarted = msg.Cast<MessageServerStatusChanged>();
			if (msgStarted.newServerStage == Backend.Core.Universe.ServerStatus.TurnComplete)
			{
				RefreshAll();
			}
		}
		else if (msg is MessageDiplomaticDeclaration)
		{
			MessageDiplomaticDeclaration diplomacyMsg = msg as MessageDiplomaticDeclaration;
			
			if (diplomacyMsg.type == Backend.Diplomacy.Relationship.DiplomaticStatus.ATWAR)
			{
				RefreshAll();
			}
		}
		else if (msg is MessageAudienceFrontend)
		{
			MessageAudienceFrontend frontEndMsg = msg as MessageAudienceFrontend;
			if ((frontEndMsg.GetAudienceEventData() != null) &&
				(frontEndMsg.GetAudienceEventData().GetEventKey() == Backend.Diplomacy.AudienceEvent.EventKey.AUDIENCE_WAR_DECLARATION))
			{
				RefreshAll();
			}
		}
	}

	/// <summary>
	/// Resets our beloved manager.
	/// </summary>
	public void Reset()
	{
		initialized = false;
	}

	/// <summary>
	/// Refreshes all the outlines and edges.
	/// </summary>
	public void RefreshAll()
	{
		if (setup.empireBorderDisabled)
		{
			return;
		}

		// Zones are built once per civilization list; Reset clears the flag so the next refresh
		// rebuilds them.
		if (!initialized)
		{
			// Build the empire zones for each civilizations.
			BuildAllEmpireZones();
		}

		StageGalaxyView stage = GameStage.Ref.GetStage<StageGalaxyView>();

		// Clears the old lanes and rings before each zone refresh draws them again.
		stage.ClearEmpireLanesAndRings();

		// for each empires. We may need to keep only active ones.
		List<Vector> v = new List<Vector>();




		foreach (var kvp in zoneByCivilization)
		{
			kvp.Value.RefreshAll();

			// Add all the points from the areas.
			foreach (var area in kvp.Value.Areas)
			{
				v.Add(new Vector(area.Pos.x, area.Pos.z));
			}
		}

		stage.RefreshWarpgatesColors();

		// Can't draw border with less than one area. Well.....
		if (v.Count == 0)
		{
			return;
		}


		graph = Fortune.ComputeVoronoiGraph(v);


		foreach (var kvp in zoneByCivilization)
		{
			// Each zone gets the whole edge set and must choose the edges that touch its own
			// areas.
			kvp.Value.AddVoronoiEdges(graph.Edges);
			kvp.Value.RefreshRadarZones();
		}
	}

	/// <summary>
	/// Converts the Voronoi edge to an actual Vector3.
	/// </summary>
	/// <param name="edge"></param>
	/// <returns></returns>
	private Vector3 VoronoiEdgeToVector3B(VoronoiEdge edge)
	{
		Vector3 fixedPoint = Utils.VoronoiVectorToVector3(edge.FixedPoint);
		Vector3 direction = Utils.VoronoiVectorToVector3(edge.DirectionVector);
		// An infinite edge has no end point, so it is drawn 100 units along its direction.
		float edgeLength = 100f;
		if (!double.IsPositiveInfinity(edge.Length))
		{
			edgeLength = (float)edge.Length;
		}
		return fixedPoint + direction * edgeLength;
	}

	/// <summary>
	/// Draws the edges of the Voronoi graph for debugging.
	/// </summary>
	private void OnDrawGizmosSelected()
	{
		if (setup.empireBorderDisabled)
		{
			return;
		}

		if (graph == null)
		{
			return;
		}

		foreach (var edge in graph.Edges)
		{
			var v1 = Utils.VoronoiEdgePointAToVector3(edge);
			var v2 = Utils.VoronoiEdgePointBToVector3(edge);
			Gizmos.color = Color.magenta;
			Gizmos.DrawWireSphere(v1, 4f);
			Gizmos.DrawLine(v1, v2);

			// Cyan marks the end of an unbounded edge and red the end of a finite one.
			if (double.IsInfinity(edge.Length))
			{
				Gizmos.color = Color.cyan;
			}
			else
			{
				Gizmos.color = Color.red;
			}

			Gizmos.DrawWireSphere(v2, 4f);
		}
	}

	private void BuildAllEmpireZones()
	{
		foreach (var zone in zoneByCivilization.Values)
		{
			// Existing zones are destroyed before the rebuild so no civilization keeps two zone
			// objects.
			Object.Destroy(zone.gameObject);
		}
		zoneByCivilization.Clear();

		if (civZonePrefab == null)
		{
			Debug.LogWarning("Unable to create the Empire Zones. civZonePrefab is not defined.");
			return;
		}

		// For each empire, we create a zone.
		foreach (Civilization civ in Client.GetUniverse().Civilizations)
		{
			// Only major civilizations get a zone and Voronoi sites.
			if (civ.IsMajorCivilization() == true)
			{
				GameObject zoneGo = Object.Instantiate(civZonePrefab);
				zoneGo.transform.parent = this.transform;
				zoneGo.transform.position = Vector3.zero;
				EmpireZone zone = zoneGo.GetComponent<EmpireZone>();

				zone.AssignCivilization(civ);
				// Keyed by civilization ID; a repeated ID would throw here.
				zoneByCivilization.Add(civ.ID, zone);
			}
		}

		initialized = true;
	}
	#endregion
}
