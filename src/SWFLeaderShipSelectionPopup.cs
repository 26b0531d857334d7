/*
 * Shows a popup for choosing one ship, within the local player's fleets, to receive a leader.
 * FillTargetList sends the fleet rows, a galaxy minimap and the leader's details to the SWF in one
 * SetData payload. Picking a fleet, either directly or through a minimap star, refreshes that
 * fleet and sends its sorted ships through a separate FillShips call. The SWF then reports the
 * chosen ship, and the confirm button hands fleet, ship and leader to callback only once fleet and
 * ship are both set. Back escapes the UI state and then reports cancellation.
 */
using UnityEngine;
using System;
using System.Collections.Generic;
using System.Linq;
using Scaleform;
using Backend;
using Backend.Core;
using Backend.Fleets;
using Backend.Civilizations;
using Backend.Galaxy;
using Backend.Leaders;
using GameCore.Utils;

public class SWFLeaderShipSelectionPopup : SWFMovie 
{
	public interface IShipSelection
	{
		void OnSelected(VisualFleet visualFleet, ShipInfo ship, Leader leader);
		void OnCanceled();
	}

	public IShipSelection callback;

	Leader selectedLeader;
	VisualFleet selectedFleet;
	ShipInfo selectedShip;

	public SWFLeaderShipSelectionPopup(string swfPath) : base(swfPath, ScaleModeType.SM_ShowAll)
	{
		AlwaysOnTop = true;
	}

	/// <summary>
	/// The parameter shadows the field; FillLeaderData is what stores it into the selectedLeader
	/// field.
	/// </summary>
	public void FillTargetList(Leader selectedLeader)
	{
		StageGalaxyView view = GameStage.Ref.GetStage<StageGalaxyView>();
		List<VisualFleet> localFleets = view.fleetsManager.GetCivilizationFleets(Client.GetLocalPlayerCivilization());

		FlashString.Clear();
		FlashString.PushStruct();
		foreach (VisualFleet targetFleet in localFleets)
		{
			FillFleetData(targetFleet);
		}
		FlashString.Append(string.Empty);
		FlashString.PopStruct();

		FlashString.PushStruct();
		FillGalaxyMap();
		FlashString.PopStruct();

		FlashString.PushStruct();
		FillLeaderData(selectedLeader);
		FlashString.PopStruct();

		CallSWFMethod("SetData", new object[] { FlashString.ToString() });
	}

	void FillFleetData(VisualFleet targetFleet)
	{
		StageGalaxyView view = GameStage.Ref.GetStage<StageGalaxyView>();
		NavigationNode orbiting = targetFleet.Orbiting;
		// A fleet in transit has no Orbiting node, so its next destination stands in as its
		// location, both for the icon and name and for the visual node lookup.
		if (orbiting == null)
			orbiting = targetFleet.GetNextDestination(1);
		VisualNodeData visualData = view.galaxyManager.Get<VisualNodeData>(orbiting.ID);
		
		Civilization owner = Client.GetUniverse().GetLocalPlayerCivilization();
		FlashString.PushStruct();
		List<ShipBlueprint> fleetBlueprints = FleetHelper.ExtractBlueprints(targetFleet.Ships);
		int attack = 0, defense = 0;
		foreach (ShipBlueprint blueprint in fleetBlueprints)
		{
			// Attack and defense are summed over the fleet's extracted blueprints, each rating
			// truncated to int before it is added.
			attack += (int) blueprint.GetAttackRating(null, null);
			defense += (int) blueprint.GetDefenseRating();
		}
		FlashString.Append(targetFleet.ID);
		FlashString.Append(FleetHelper.ExtractShipStateName_DEPRECATED(targetFleet.Ships));
		FlashString.Append(FleetHelper.ExtractShipTypes_DEPRECATED(targetFleet.Ships));
		FlashString.Append(owner.race.color);
		FlashString.Append(GetNavNodeIcon(orbiting, visualData));
		FlashString.Append(GetNavNodeName(orbiting, visualData));
		FlashString.Append(Leader.TRAVEL_TURNS);
		FlashString.Append(attack);
		FlashString.Append(defense);
		// This last flag tells a fleet sitting at a node apart from one shown at its next
		// destination.
		FlashString.Append(targetFleet.Orbiting != null);
		FlashString.PopStruct();

	}

	/// <summary>
	/// Checks run in the order Warpgate, Anomaly, Star, then planet data; a warpgate is named from
	/// its home star and its connected star, anomalies and unexplored planets return text keys, and
	/// any other node returns an empty string.
	/// </summary>
	string GetNavNodeName(NavigationNode navNode, VisualNodeData nodeData)
	{
		if (navNode is Warpgate)
			return Localization.Format("FE_WARPGATE", ((Warpgate) navNode).homeStar.Name, ((Warpgate) navNode).GetConnectedStar().Name);

		if (navNode is Anomaly)
			return "FE_ANOMALY";

		if (navNode is Star)
			return navNode.Name;
		
		VisualPlanetData planetData = nodeData as VisualPlanetData;
		if (planetData != null)
		{
			if (planetData.IsExplored())
				return navNode.Name;
			else
				return "PLANET_UNEXPLORED";
		}

		return string.Empty;
	}

	string GetNavNodeIcon(NavigationNode navNode, VisualNodeData nodeData)
	{
		if (navNode is Anomaly)
			return "assets/empire_management/anomaly.png";

		if (navNode is Warpgate)
			return "assets/empire_management/warpgate.png";

		// Any Star node gets the black-hole icon here, and explored planets use their biome icon.
		if (navNode is Star)
			return "assets/empire_management/blackhole.png";
		
		VisualPlanetData planetData = nodeData as VisualPlanetData;
		if (planetData != null)
		{
			if (planetData.IsExplored())
				return planetData.Biome.icon;
			else
				return "assets/empire_management/unknown.png";
		}

		return string.Empty;
	}

	void FillGalaxyMap()
	{
		Star[] stars = Client.GetUniverse().Stars.ToArray();
		MajorCivilization mapViewer = Client.GetLocalPlayerCivilization() as MajorCivilization;
		MajorCivilization targetEmpire = mapViewer;

		FlashString.Append(Client.GetUniverse().sizeX);
		FlashString.Append(Client.GetUniverse().sizeY);

		/// Add starsystems
		FlashString.PushStruct();
		foreach (Star star in stars)
		{
			SerializeStarData(star, mapViewer, targetEmpire);
		}
		FlashString.Append(string.Empty);
		FlashString.PopStruct();

		/// Add lanes between starsystems
		Star[] knownStars = mapViewer.ExploredStars.ToArray();
		// Same lane gathering as the star list above: explored stars' natural connections,
		// skipping pairs of two black holes.
		List<Star[]> alreadyRegisteredStars = new List<Star[]>();
		
		foreach (Star starA in knownStars)
		{
			Star[] navigableStars = starA.GetNaturalInterstellarConnections().ToArray();
			for (int i = 0; i < navigableStars.Length; ++i)
			{
				if (starA.IsBlackHole() && navigableStars[i].IsBlackHole() ||
					(alreadyRegisteredStars.Contains(new[] { starA, navigableStars[i] })) ||
					(alreadyRegisteredStars.Contains(new[] { navigableStars[i], starA })))
					continue;
				alreadyRegisteredStars.Add(new[] { starA, navigableStars[i] });
			}
		}

		FlashString.PushStruct();
		foreach (Star[] laneData in alreadyRegisteredStars)
		{
			SerializeLaneData(laneData[0], laneData[1]);
		}
		FlashString.Append(string.Empty);
		FlashString.PopStruct();
	}

	void SerializeStarData(Star star, MajorCivilization mapViewer, MajorCivilization targetEmpire)
	{
		Civilization civilization = Client.GetLocalPlayerCivilization();
		FlashString.PushStruct();
		FlashString.Append(star.Position.x);
		FlashString.Append(star.Position.y);

		FlashString.PushStruct();
		FlashString.Append(star.ID);
		if (mapViewer.IsStarKnown(star))
		{
			bool hasPlayerColonies = false;
			// The out flag from HasShipLeadersInSystem sets the color and is appended twice, so
			// for a known star the second and third fields always match.
			bool selectableFleet = Leader.HasShipLeadersInSystem(star, civilization, out hasPlayerColonies);

			if (hasPlayerColonies)
				FlashString.Append(Leader.MINIMAP_COLOR_FLEET);
			else
				FlashString.Append(0);
			FlashString.Append(hasPlayerColonies);
			FlashString.Append(hasPlayerColonies);
		} else {
			FlashString.Append(0);
			FlashString.Append(false);
			FlashString.Append(false);
		}
		FlashString.PopStruct();

		FlashString.PopStruct();
	}

	void SerializeLaneData(NavigationNode nodeA, NavigationNode nodeB)
	{
		FlashString.PushStruct();
		FlashString.PushStruct();
		FlashString.Append(nodeA.Root.Position.x);
		FlashString.Append(nodeA.Root.Position.y);
		FlashString.PopStruct();
		FlashString.PushStruct();
		FlashString.Append(nodeB.Root.Position.x);
		FlashString.Append(nodeB.Root.Position.y);
		FlashString.PopStruct();
		FlashString.PopStruct();
	}

	void FillLeaderData(Leader leader)
	{
		selectedLeader = leader;
		Leader.RankInfo rank = leader.GetCurrentRankInfo();
		FlashString.Append(leader.Portrait);
		FlashString.Append(leader.Name);
		FlashString.Append(leader.Title);
		FlashString.Append(rank.icon);
		FlashString.Append(rank.Name);

		FlashString.PushStruct();
		foreach (string bonus in leader.AllBonuses)
		{
			LeaderBonus bonusData = SerializedData<LeaderBonus>.Get(bonus);
			FlashString.Append(bonusData.Icon);
		}
		FlashString.Append(string.Empty);
		FlashString.PopStruct();
	}

	public void OpenPopup()
	{
		CallSWFMethod("Open");
	}

	/// <summary>
	/// Refreshes the visual fleet from the backend before listing its ships; the minimap star is
	/// highlighted only for a fleet that is orbiting.
	/// </summary>
	public void OnFleetSelected(int fleetID)
	{
		selectedFleet = GameStage.Ref.GetStage<StageGalaxyView>().fleetsManager.GetVisualFleet(fleetID);
		selectedFleet.SetupFromBackend();
		FillShips(selectedFleet);

		if (selectedFleet.Orbiting != null)
		{
			int starID = selectedFleet.Orbiting.GetStar().ID;
			CallSWFMethod("SelectStar", new object[] { starID });
		}
	}

	/// <summary>
	/// A fleet must be chosen first, since the ship is looked up in selectedFleet.
	/// </summary>
	public void OnShipSelected(int shipID)
	{
		selectedShip = selectedFleet.GetShipByID(shipID);
	}

	/// <summary>
	/// Sends this fleet's ships through their own FillShips call; because FlashString is cleared
	/// here, this must not run while the SetData payload is still being built.
	/// </summary>
	public void FillShips(VisualFleet fleet)
	{
		/// Deals with the ordering of the ships
		List<ShipInfo> sortedShips = new List<ShipInfo>();
		sortedShips.AddRange(fleet.Ships);
		// The ordering puts higher hullClass first, then names ascending, then ships with a leader
		// before those without, then higher HullIntegrity first; for example, of two same-class
		// ships with the same name, the one with a leader comes first.
		sortedShips.Sort(delegate(ShipInfo m1, ShipInfo m2)
		{
			if (m1.Blueprint.hull.hullClass < m2.Blueprint.hull.hullClass)
			{
				return 1;
			}
			else if (m1.Blueprint.hull.hullClass > m2.Blueprint.hull.hullClass)
			{
				return -1;
			}

			int result = m1.Name.CompareTo(m2.Name);			
			if(result != 0)
			{
				return result;
			}
			
			// result and i2 are reused as 1/0 leader flags for the third sort key.
			result =0;
			int i2 = 0;
			if(m1.Leader != null)
			{
				result = 1;
			}
			if(m2.Leader != null)
			{
				i2 = 1;
			}
			if(result < i2)
			{
				return 1;
			}
			else if(result > i2)
			{
				return -1;
			}
			
			if(m1.HullIntegrity < m2.HullIntegrity)
			{
				return 1;
			}
			else if(m1.HullIntegrity > m2.HullIntegrity)
			{
				return -1;
			}
			
			return 0;
		});


		FlashString.Clear();
		for (int i=0; i<sortedShips.Count; ++i)
		{
			ShipInfo ship = sortedShips[i];
			FlashString.PushStruct();
			FlashString.Append(ship.ID);
			FlashString.Append(ship.Blueprint.GetName());
			FlashString.Append(fleet.Owner.race.color);
			FlashString.Append(ship.GetIcon());
			FlashString.Append(fleet.GetFleetStateName());
			FlashString.Append(ship.Blueprint.hull.flagType);
			FlashString.Append(ship.HasMovementsLeft());
			FlashString.Append(false);
			FlashString.Append(ship.HullIntegrity);
			// Says whether the ship can take a leader: the fleet must orbit a node that is not an
			// anomaly, and the ship must have no leader yet.
			FlashString.Append(fleet.Orbiting != null  && !(fleet.Orbiting is Anomaly) && !ship.HasLeader());
			FlashString.Append(ship.HasLeader());

			FlashString.PopStruct();
		}
		FlashString.Append(string.Empty);
		CallSWFMethod("FillShips", new object[]{ FlashString.ToString() });
	}

	public void OnMiniMapStarClicked(int starID)
	{
		StageGalaxyView view;
		List<VisualFleet> fleets;
		// -1 marks that no fleet was found at the star, in which case nothing is selected.
		int fleetID = -1;

		view = GameStage.Ref.GetStage<StageGalaxyView>();
		fleets = view.fleetsManager.GetCivilizationFleets(Client.GetLocalPlayerCivilization());
		foreach (VisualFleet fleet in fleets)
		{
			NavigationNode orbiting = fleet.Orbiting;
			// Fleets with neither an orbit nor a next destination are skipped.
			if (orbiting == null)
			{
				orbiting = fleet.GetNextDestination(1);
				if (orbiting == null)
					continue;
			}
			// Compared through Root ID, so any node whose Root is that star matches, not just the
			// star itself; the first matching fleet wins.
			if (orbiting.Root.ID == starID)
			{
				fleetID = fleet.ID;
				break;
			}
		}

		if (fleetID != -1)
		{
			CallSWFMethod("SelectFleet", new object[] { fleetID });
			// The SWF is told to select the fleet, then the same path as a direct fleet pick runs.
			OnFleetSelected(fleetID);
		}
	}

	/// <summary>
	/// Reports only when both a fleet and a ship are chosen; the popup closes in every case.
	/// </summary>
	public void OnSelectShipClicked()
	{
		if (callback != null && selectedFleet != null && selectedShip != null)
			callback.OnSelected(selectedFleet, selectedShip, selectedLeader);

		CallSWFMethod("Close");
	}

	/// <summary>
	/// Unlike the colony popup, escape and the top-bar un-blur run before cancellation is reported.
	/// </summary>
	public void OnBtnBackClicked()
	{
		UIManager.Get().GetCurrentState().OnEscape();
		UIManager.Get().GetCurrentState().GetSWF<SWFEmpireTopBar>().Blur(false);

		if (callback != null)
			callback.OnCanceled();
	}

	/// <summary>
	/// Same buckets as the colony popup: 0 gives 0, below 0.2 gives 1, and so on up to 5 for 0.8 or
	/// more.
	/// </summary>
	public int GetSecurityLevel(float securityRating)
	{
		if (securityRating == 0)
			return 0;
		else if (securityRating < 0.2f)
			return 1;
		else if (securityRating < 0.4f)
			return 2;
		else if (securityRating < 0.6f)
			return 3;
		else if (securityRating < 0.8f)
			return 4;
		else
			return 5;
	}
}
