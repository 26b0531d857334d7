/*
 * Shows a popup that lists the local player's colonies beside a galaxy minimap, so that a leader
 * can be assigned to one colony. FillTargetList builds a single nested FlashString payload and
 * hands it to the SWF through SetData: colony rows first, then map stars and lanes, then the
 * leader's details. Clicks come back from the SWF. A colony pick stores selectedColony and
 * highlights its star, and a star click asks the SWF to select a colony there. The confirm button
 * passes the stored colony and leader to callback, while Back or the UCP event reports
 * cancellation instead.
 */
using UnityEngine;
using System.Collections.Generic;
using System.Linq;
using Scaleform;
using Backend;
using Backend.Core;
using Backend.Leaders;
using Backend.Civilizations;
using Backend.Settlements;
using Backend.Galaxy;

public class SWFLeaderColonySelectionPopup : SWFMovie 
{
	/// <summary>
	/// Receives the popup's outcome: OnSelected fires from the confirm button only once a colony
	/// has been picked, and OnCanceled fires from the back button or the UCP event.
	/// </summary>
	public interface IColonySelection
	{
		void OnSelected(Colony colony, Leader leader);
		void OnCanceled();
	}

	public IColonySelection callback;

	Colony selectedColony;
	Leader selectedLeader;

	public SWFLeaderColonySelectionPopup(string swfPath) : base(swfPath, ScaleModeType.SM_ShowAll)
	{
		AlwaysOnTop = true;
	}

	public void FillTargetList(Leader leader)
	{
		// FlashString is shared by all the fill methods, so it is cleared first; the three
		// top-level structs below hold colony rows, map and leader, in that order.
		FlashString.Clear();
		selectedLeader = leader;
		FlashString.PushStruct();
		foreach (Colony target in Client.GetLocalPlayerCivilization().Colonies)
		{
			FillColonyData(target, leader);
		}
		// An empty string is appended as the last element of each list in this payload, here after
		// the last colony row.
		FlashString.Append(string.Empty);
		FlashString.PopStruct();

		FlashString.PushStruct();
		FillGalaxyMap();
		FlashString.PopStruct();

		FlashString.PushStruct();
		// FillLeaderData runs after FillGalaxyMap, so selectedLeader, from which the map computes
		// star selectability, is set at the top.
		FillLeaderData(leader);
		FlashString.PopStruct();

		CallSWFMethod("SetData", new object[] { FlashString.ToString() });
	}
	public override void OnShowTooltip(string tooltip, params object[] additionalData)
	{
		string[] tooltipsArray = new string[] {	
			"ID_COLONY_POPULATION", 
    		"ID_COLONY_CREDITS", 
			"ID_COLONY_MARINES",
			"ID_COLONY_SECURITY",
			"ID_COLONY_MORALE",
			"TOOLTIP_COLONY_EVENT_POLLUTION",
			"ID_COLONY_FOOD",
			"ID_COLONY_SCIENCE",
			"ID_COLONY_PRODUCTION",
		};

		if (tooltipsArray.Contains(tooltip))
		{
			Civilization civilization = Client.GetUniverse().GetLocalPlayerCivilization();
			// Colony tooltips expect additionalData[0] to hold the colony ID as a string;
			// int.Parse throws if that string is not numeric.
			Colony colony = Client.GetUniverse().GetObject<Colony>(int.Parse((string)additionalData[0]));
			UIManager.Get().ShowTooltip(TooltipGenerator.Get().GetTooltip(tooltip, colony, additionalData), this);
		} else
			UIManager.Get().ShowTooltip(TooltipGenerator.Get().GetTooltip(tooltip, Client.GetUniverse().GetLocalPlayerCivilization(), additionalData), this);
	}

	/// <summary>
	/// Values are appended without keys, so their order is the row's only structure, and inserting
	/// or reordering an Append shifts every later field.
	/// </summary>
	void FillColonyData(Colony targetColony, Leader leader)
	{
		FlashString.PushStruct();
		FlashString.Append(targetColony.ID);
		FlashString.Append(targetColony.ColonizedPlanet.Biome.icon);
		FlashString.Append(targetColony.ColonizedPlanet.Name);
		FlashString.Append(Leader.TRAVEL_TURNS);
		// Net credits are output minus upkeep, scaled by one minus BLOCKADE_INCOME_HIT when
		// blockaded, then truncated toward zero; for example, 30 output, 10 upkeep and a hit of
		// 0.25 give 20 × 0.75 = 15.
		FlashString.Append((int) ((targetColony.GetCreditOutput(false) - targetColony.GetUpkeepValue()) * (1.0f - (targetColony.IsBlockaded ? Colony.BLOCKADE_INCOME_HIT : 0.0f))));
		FlashString.Append(string.Format("{0}/{1}", (int) targetColony.MarinesCount, (int) targetColony.GetMarinesCapacity()));
		FlashString.Append("" + GetSecurityLevel(targetColony.GetSecurityRating()));
		// Morale is multiplied by 100 with no rounding, so a morale of 0.755 shows as 75.5%.
		FlashString.Append((targetColony.Morale * 100) + "%");
		// Pollution is shown as a floored percentage of the planet size's capacity: 30 pollution
		// against a capacity of 120 gives 25%.
		FlashString.Append(Mathf.FloorToInt(targetColony.ColonizedPlanet.Pollution / (float)targetColony.ColonizedPlanet.Size.pollutionCapacity * 100) + "%");
		FlashString.Append((targetColony.GetFoodProduction() - targetColony.GetFoodConsumption()));
		FlashString.Append(targetColony.GetResearchPoints());
		FlashString.Append(targetColony.GetProductionPoints());
		FlashString.Append(targetColony.Population);
		FlashString.Append(targetColony.Morale);
		FlashString.Append(targetColony.ColonizedPlanet.Pollution);
		FlashString.Append(targetColony.GetSecurityRating());
		// The last two flags say whether this leader may be assigned here and whether the colony
		// already has a leader.
		FlashString.Append(targetColony.CanLeaderBeAssigned(leader));
		FlashString.Append(targetColony.assignedLeader != null);
		FlashString.PopStruct();
	}

	void FillGalaxyMap()
	{
		Star[] stars = Client.GetUniverse().Stars.ToArray();
		MajorCivilization mapViewer = Client.GetLocalPlayerCivilization() as MajorCivilization;
		MajorCivilization targetEmpire = mapViewer;

		// The map payload is sizeX, sizeY, the star list, then the lane list.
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
		// Lanes are gathered as star pairs from the natural connections of explored stars only; a
		// pair in which both stars are black holes is skipped.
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

	/// <summary>
	/// Every star, known or not, is written in the same shape: position, then ID, minimap color,
	/// has-colonies flag and selectable flag; unknown stars get 0, false, false, so their status is
	/// not sent.
	/// </summary>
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
			// The out flag reports whether the player has colonies in this system, and the return
			// value says whether one of them can take selectedLeader.
			bool selectableColony = Leader.HasAssignableColonyInSystem(star, civilization, selectedLeader, out hasPlayerColonies);

			if (hasPlayerColonies)
				FlashString.Append(Leader.MINIMAP_COLOR_COLONY);
			else
				FlashString.Append(0);
			FlashString.Append(hasPlayerColonies);
			FlashString.Append(selectableColony);
		} else {
			FlashString.Append(0);
			FlashString.Append(false);
			FlashString.Append(false);
		}
		FlashString.PopStruct();

		FlashString.PopStruct();
	}

	/// <summary>
	/// A lane is two structs of x and y, taken from each node's Root position.
	/// </summary>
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
	/// Takes the picked colony's ID from the SWF and finds the star to highlight through the
	/// player's known settlements, via the root of that settlement's known node.
	/// </summary>
	public void OnLocationSelected(int colonyID)
	{
		selectedColony = Client.GetUniverse().GetObject<Colony>(colonyID);

		int starID = Client.GetLocalPlayerCivilization().GetKnownSettlements().ToList().Find(colony => colony.ID == colonyID).knownNode.NodeBase.Root.ID;

		CallSWFMethod("SelectStar", new object[] { starID });
	}

	/// <summary>
	/// Scans colonies in order and stops at the first whose home star has starID; if none matches,
	/// the loop leaves the last colony visited as the choice.
	/// </summary>
	public void OnMiniMapStarClicked(int starID)
	{
		Civilization localPlayerCivilization = Client.GetLocalPlayerCivilization();
		Colony destinationColony = null;

		foreach (Colony colony in localPlayerCivilization.Colonies)
		{
			destinationColony = colony;
			if (colony.ColonizedPlanet.homeStar.ID == starID)
				break;
		}

		CallSWFMethod("SelectLocation", new object[] { destinationColony.ID });
	}

	/// <summary>
	/// Confirm reports only when a colony was picked, but the popup closes either way.
	/// </summary>
	public void OnSelectLocationClicked()
	{
		if (selectedColony != null && callback != null)
			callback.OnSelected(selectedColony, selectedLeader);

		CallSWFMethod("Close");
	}

	/// <summary>
	/// Cancellation is reported before the current UI state handles escape; the empire top bar is
	/// un-blurred afterwards.
	/// </summary>
	public void OnBtnBackClicked()
	{
		if (callback != null)
			callback.OnCanceled();

		UIManager.Get().GetCurrentState().OnEscape();
		UIManager.Get().GetCurrentState().GetSWF<SWFEmpireTopBar>().Blur(false);
	}

	/// <summary>
	/// Buckets a rating into levels 0 to 5: exactly 0 gives 0, and each 0.2 step adds one, so 0.2
	/// gives 2, 0.5 gives 3, and 0.8 or more gives 5; a negative rating falls into level 1.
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

	public override void OnUpdate()
	{
		base.OnUpdate();
		// The UCP event acts as Back only while this popup takes mouse input, is visible and it is
		// the human player's turn; the event is marked handled before the back handler runs.
		if (AcceptMouseEvents() != SWFMouseButton.NONE && Visible && VelnotoGame.Get().IsHumanPlayersTurn)
		{
			if (GameInput.Get().OnUCPEvent("SWFLeaderColonySelectionPopup::OnUpdate"))
			{
				GameInput.Get().setUCPEventHandled();
				OnBtnBackClicked();
			}
		}
	}
}
