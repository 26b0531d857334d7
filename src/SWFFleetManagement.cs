/*
 * Fills the fleet management Scaleform screen with the local player's fleets. While the movie is
 * added, it observes fleet-moved and fleet-reaching messages, and each of these, or an
 * "UpdateFleetData" message, rebuilds the whole screen through LoadFleetData. LoadFleetData writes
 * one nested FlashString struct per live fleet, made up of location details from the node helper
 * methods, status, ETA, blueprint rows, ship info and ratings, then passes the string and the
 * summed ratings to FillFleetScreen. Click callbacks from the movie move the camera to a fleet or
 * close the state.
 */
using Backend;
using Backend.Civilizations;
using Backend.Core;
using Backend.Fleets;
using Backend.Galaxy;
using Backend.Settlements;
using System.Collections.Generic;
using System.Linq;
using Scaleform;

public class SWFFleetManagement : SWFMovie
{
	public SWFFleetManagement(string swfPath) : base(swfPath, Scaleform.ScaleModeType.SM_ShowAll)
	{
	}

	/// <summary>
	/// The observers registered here are removed in OnRemoved, so messages reach the screen only
	/// while it is on a UI state.
	/// </summary>
	public override void OnAdded(UIState byState)
	{
		base.OnAdded(byState);
		VelnotoGame.Get().LateMsgSink.RegisterObserver<MessageOnFleetMoved>(this, -1);
		VelnotoGame.Get().LateMsgSink.RegisterObserver<MessageOnFleetReaching>(this, -1);
	}

	public override void OnRemoved(UIState byState)
	{
		base.OnRemoved(byState);
		VelnotoGame.Get().LateMsgSink.UnregisterObserver<MessageOnFleetMoved>(this, -1);
		VelnotoGame.Get().LateMsgSink.UnregisterObserver<MessageOnFleetReaching>(this, -1);
	}

	public override void OnMessage(Message message)
	{
		if (message.identifier == "UpdateFleetData")
		{
			this.LoadFleetData();
		}
		if (message is MessageOnFleetMoved)
		{
			this.LoadFleetData();
		}
		if (message is MessageOnFleetReaching)
		{
			this.LoadFleetData();
		}
	}

	public void LoadFleetData()
	{
		StageGalaxyView stage = GameStage.Ref.GetStage<StageGalaxyView>();
		Civilization localPlayerCivilization = Client.GetUniverse().GetLocalPlayerCivilization();
		object[] args = new object[3];
		FlashString.Clear();
		int totalAttack = 0;
		int totalDefense = 0;
		// Deleted fleets are skipped and add nothing to the totals.
		using (List<Fleet>.Enumerator enumerator = localPlayerCivilization.fleets.GetEnumerator())
		{
			while (enumerator.MoveNext())
			{
				Fleet fleet = enumerator.Current;
				if (!fleet.IsDeleted())
				{
					// A fleet counts as stationed only when it is neither in transit nor
					// departing; a moving fleet shows its final destination and a stationed one
					// shows the node it orbits.
					bool isStationed = !fleet.InTransit() && !fleet.IsDeparting();
					NavigationNode navigationNode = (!isStationed) ? fleet.FinalDestination : fleet.orbiting;
					VisualNodeData data = stage.galaxyManager.Get<VisualNodeData>(navigationNode.ID);
					// The order of the appended fields is what the movie reads, so adding,
					// removing or reordering any of them changes how the movie reads the fleet
					// struct.
					FlashString.PushStruct();
					FlashString.Append(fleet.ID);
					FlashString.Append(this.GetNavNodeName(navigationNode, data));
					FlashString.Append(navigationNode.ID);
					FlashString.Append(this.GetNavNodeIcon(navigationNode, data));
					FlashString.Append(this.GetNavNodeScaleFactor(navigationNode));
					FlashString.Append(this.GetNavNodeIconLogo(navigationNode, data));
					FlashString.Append(this.GetNavNodeRaceColor(navigationNode));
					FlashString.Append(string.Empty);
					FlashString.Append(this.GetFleetStatus(fleet));
					// -1 stands for no ETA on stationed fleets.
					FlashString.Append((!isStationed) ? fleet.GetRemainingETA() : -1);
					Dictionary<int, int> shipsCountByBlueprints = fleet.GetShipsCountByBlueprints();
					int fleetAttack = 0;
					int fleetDefense = 0;
					FlashString.PushStruct();
					foreach (KeyValuePair<int, int> current in shipsCountByBlueprints)
					{
						// Each blueprint ID in the fleet is looked up among the civilization's
						// known blueprints, and the result is dereferenced at once, so the ID is
						// expected to be found there.
						ShipBlueprint shipBlueprint = localPlayerCivilization.knownBlueprints.Find((ShipBlueprint b) => b.ID == current.Key);
						// Each rating is cut to int before it is multiplied by the ship count: a
						// rating of 12.7 with 3 ships adds 36, not 38.
						fleetAttack += (int)shipBlueprint.GetAttackRating(null, null) * current.Value;
						fleetDefense += (int)shipBlueprint.GetDefenseRating() * current.Value;
						FlashString.PushStruct();
						FlashString.Append(current.Key);
						FlashString.Append(shipBlueprint.GetName());
						FlashString.Append(shipBlueprint.hull.GetName());
						FlashString.Append(shipBlueprint.hull.GetIcon(fleet.owner.race.filename, "holographic"));
						FlashString.Append(current.Value);
						FlashString.PopStruct();
					}
					// EndStr closes the list of blueprint rows inside the fleet struct.
					FlashString.Append(FlashString.EndStr);
					FlashString.PopStruct();
					List<ShipInfo> shipInfoList = new List<ShipInfo>();
					fleet.AppendShipInfoToList(ref shipInfoList);
					FlashString.Append(FleetHelper.ExtractShipStateName_DEPRECATED(shipInfoList));
					FlashString.Append(FleetHelper.ExtractShipTypes_DEPRECATED(shipInfoList));
					FlashString.Append(localPlayerCivilization.race.color);
					FlashString.Append(fleetAttack);
					FlashString.Append(fleetDefense);
					totalAttack += fleetAttack;
					totalDefense += fleetDefense;
					FlashString.PopStruct();
				}
			}
		}
		args[0] = FlashString.ToString();
		args[1] = totalAttack;
		args[2] = totalDefense;
		// The first argument holds all fleet structs, and the next two are the attack and defense
		// totals over every non-deleted fleet.
		base.CallSWFMethod("FillFleetScreen", args);
		this.CallSWFMethod("SetAllowBlueprintManager", new object[]
		{
			Client.Config.allowShipDesign
		});
		// Upgrading is offered only after turn 0, when ship-upgrade research exists and at least
		// one known blueprint is a preview.
		this.CallSWFMethod("EnableUpgradeShipsButton", new object[]
		{
			localPlayerCivilization.universe.turn > 0 && localPlayerCivilization.research.lastShipUpgradesResearch != null && localPlayerCivilization.knownBlueprints.Any((ShipBlueprint sb) => sb.isPreview)
		});
	}

	/// <summary>
	/// The type checks run in order, so warpgates, anomalies and stars never reach the planet-data
	/// branch; an unexplored planet gives a localization key instead of its name, and any other
	/// node gives an empty string.
	/// </summary>
	private string GetNavNodeName(NavigationNode navNode, VisualNodeData nodeData)
	{
		if (navNode is Warpgate)
		{
			return Localization.Format("FE_WARPGATE", new object[]
			{
				(navNode as Warpgate).homeStar.Name,
				(navNode as Warpgate).GetConnectedStar().Name
			});
		}
		if (navNode is Anomaly)
		{
			return "FE_ANOMALY";
		}
		if (navNode is Star)
		{
			return navNode.Name;
		}
		VisualPlanetData visualPlanetData = nodeData as VisualPlanetData;
		if (visualPlanetData != null)
		{
			if (visualPlanetData.IsExplored())
			{
				return navNode.Name;
			}
			return "PLANET_UNEXPLORED";
		}
		else
		{
			return string.Empty;
		}
	}

	/// <summary>
	/// Follows the same type order as the name lookup; stars use the black-hole icon and explored
	/// planets use their biome icon.
	/// </summary>
	private string GetNavNodeIcon(NavigationNode navNode, VisualNodeData nodeData)
	{
		Anomaly anomaly = navNode as Anomaly;
		if (anomaly != null)
		{
			return "assets/empire_management/anomaly.png";
		}
		Warpgate warpgate = navNode as Warpgate;
		if (warpgate != null)
		{
			return "assets/empire_management/warpgate.png";
		}
		Star star = navNode as Star;
		if (star != null)
		{
			return "assets/empire_management/blackhole.png";
		}
		VisualPlanetData visualPlanetData = nodeData as VisualPlanetData;
		if (visualPlanetData != null)
		{
			if (visualPlanetData.IsExplored())
			{
				return visualPlanetData.Biome.icon;
			}
			return "assets/empire_management/unknown.png";
		}
		else
		{
			return string.Empty;
		}
	}

	private float GetNavNodeScaleFactor(NavigationNode navNode)
	{
		Planet planet = navNode as Planet;
		if (planet != null)
		{
			return planet.Size.scaleFactor;
		}
		return 1f;
	}

	private string GetNavNodeIconLogo(NavigationNode navNode, VisualNodeData nodeData)
	{
		// A logo is shown only for an explored planet whose visual data has a colony, so
		// unexplored colonies show none.
		Planet planet = navNode as Planet;
		VisualPlanetData visualPlanetData = nodeData as VisualPlanetData;
		if (planet != null && visualPlanetData != null && visualPlanetData.IsExplored() && visualPlanetData.Colony != null)
		{
			return visualPlanetData.Colony.Owner.race.logo;
		}
		return string.Empty;
	}

	private int GetNavNodeRaceColor(NavigationNode navNode)
	{
		Planet planet = navNode as Planet;
		// Unlike the logo, the colour comes from the planet's real colony whether the planet is
		// explored or not; -1 means no colony.
		if (planet != null && planet.Colony != null)
		{
			return (int)planet.Colony.Owner.race.color;
		}
		return -1;
	}

	/// <summary>
	/// Fleets on the move always show as arriving; a fleet whose ships all have Guard status shows
	/// as blockading or guarding, and after that a working worker ship takes priority over plain
	/// stationed.
	/// </summary>
	private string GetFleetStatus(Fleet fleet)
	{
		bool isStationed = !fleet.InTransit() && !fleet.IsDeparting();
		if (!isStationed)
		{
			return "FLEET_STATUS_ARRIVING";
		}
		if (fleet.CheckStatusAll(FleetStatus.Guard))
		{
			if (fleet.IsBlockading())
			{
				return "FLEET_STATUS_BLOCKADING";
			}
			return "FLEET_STATUS_GUARDING";
		}
		else
		{
			if (fleet.GetWorkerShip() != null && fleet.GetWorkerShip().IsWorking())
			{
				return "FLEET_STATUS_WORKING";
			}
			return "FLEET_STATUS_STATIONED";
		}
	}

	public void OnScrapShip(int fleetID, int bpID, int currentCount)
	{
	}

	/// <summary>
	/// Pops the fleet management state before dispatching the go-to message for the clicked fleet.
	/// </summary>
	public void OnNodeIconCliked(int fleetID)
	{
		AudioManager.Ref.Play("STARMAP_CLICK", null, false, new object[0]);
		UIManager.Get().PopState("UIStateFleetManagement", true);
		MessageGoToObject msg = new MessageGoToObject(MessageGoToObject.ObjectType.Fleet, fleetID);
		Client.GetUniverse().DispatchMessage(msg);
	}

	public void OnBlueprintManagerClicked()
	{
	}

	public void OnFadeComplete()
	{
	}

	public void OnBtnBackClicked()
	{
	}

	public void OnBtnBackClick()
	{
		UIManager.Get().GetCurrentState().OnEscape();
	}

	public void OnUpgradeShipClicked()
	{
	}

	public void OnRowClicked(int fleetID)
	{
	}

	public void OnResized(double posX1, double posY1, double posX2, double posY2, double width)
	{
	}

	/// <summary>
	/// Only the close widget may take tutorial focus on this screen.
	/// </summary>
	public bool IsValidWidgetKeyToFocus(string key)
	{
		return key == "stage_close_management";
	}

	public void StartGuidedTutorial(MessageGuidedTutorial msgGuidedTutorial)
	{
		// The widget key comes first on its own and again inside the struct, followed by 1 and the
		// localized title and description.
		FlashString.Clear();
		FlashString.Append(msgGuidedTutorial.widgetToFocusKey);
		FlashString.PushStruct();
		FlashString.Append(msgGuidedTutorial.widgetToFocusKey);
		FlashString.Append(1);
		FlashString.Append(Localization.Get().GetText(msgGuidedTutorial.keyHelpTitle));
		FlashString.Append(Localization.Get().GetText(msgGuidedTutorial.keyHelpDescription));
		FlashString.PopStruct();
		this.CallSWFMethod("SetTutorialState", new object[]
		{
			FlashString.ToString()
		});
	}

	public void DisableGuidedTutorial()
	{
		this.CallSWFMethod("DisabledTutorial", new object[0]);
	}

	public override void OnUpdate()
	{
		base.OnUpdate();
		// The back input closes the screen only when the movie takes mouse events, is visible and
		// it is a human player's turn; the event is marked handled before closing.
		if (this.AcceptMouseEvents() != SWFMouseButton.NONE && base.Visible && VelnotoGame.Get().IsHumanPlayersTurn && GameInput.Get().OnUCPEvent("SWFFleetManagement::OnUpdate"))
		{
			GameInput.Get().setUCPEventHandled();
			this.OnBtnBackClick();
		}
	}
}
