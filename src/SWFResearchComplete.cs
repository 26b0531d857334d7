/*
 * Fills the research-complete movie with the finished technology and its unlocked applications,
 * and routes the player onward when they confirm. TechShowingChanged reads the research stage's
 * last completed tech, app keys and discovery origin. It serializes them through FlashString in a
 * fixed field order and passes the string to the movie's "Fill"; along the way it decides
 * shipUpgradesAvailable. OnGoToResearch, which OnUpdate calls on CONFIRM, reads that flag to
 * choose between the blueprint view and the research screen, so TechShowingChanged has to run
 * first.
 */
using Backend;
using Backend.Civilizations;
using Backend.Core;
using Backend.Fleets;
using Backend.Notifications;
using Backend.Research;
using LedCSharp;
using Scaleform;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class SWFResearchComplete : SWFMovie
{
	public Technology completedTech;

	/// <summary>
	/// Written by TechShowingChanged and read by OnGoToResearch.
	/// </summary>
	private bool shipUpgradesAvailable;

	public SWFResearchComplete(string swfPath) : base(swfPath, ScaleModeType.SM_ShowAll)
	{
	}

	public void TechShowingChanged()
	{
		// Cleared first so that fields from an earlier fill do not come before this one.
		FlashString.Clear();
		StageResearchView stage = GameStage.Ref.GetStage<StageResearchView>();
		Civilization local = Client.GetUniverse().GetLocalPlayerCivilization();
		this.shipUpgradesAvailable = false;
		Technology technology = null;
		int branchIndex = -1;
		List<string> list = null;
		if (!string.IsNullOrEmpty(stage.lastCompletedTech))
		{
			technology = SerializedData<Technology>.Get(stage.lastCompletedTech);
			FlashString.Append(technology.Name);
			branchIndex = stage.lastCompletedTechBranchIndex;
			// Passed to GetUnlocks along with the branch index; it is used only when the stage
			// supplies no app keys.
			bool alreadyResearched = local.research.completedResearch.Contains(technology);
			// App keys supplied by the stage take priority over unlocks computed from the
			// technology.
			if (stage.lastCompletedTechApps != null && stage.lastCompletedTechApps.Count() > 0)
			{
				list = new List<string>(stage.lastCompletedTechApps);
			}
			else
			{
				list = (from k in technology.GetUnlocks(local, branchIndex, alreadyResearched, true)
				select k.key).ToList<string>();
			}
		}
		else if (stage.lastCompletedTechApps != null)
		{
			// An empty placeholder fills the name slot when only app keys are known, so the fields
			// after it keep their positions.
			FlashString.Append(string.Empty);
			list = new List<string>(stage.lastCompletedTechApps);
		}
		if (list != null && list.Count > 0)
		{
			// Layout: an outer struct holding one struct per application (hologram, name, icon,
			// description, then two stat structs for GetStats(true) and GetStats(false), each
			// ended by an empty string), followed by an empty terminator.
			FlashString.PushStruct();
			if (technology != null && technology.IsBranchedNode())
			{
				foreach (string key in list)
				{
					TechApplication techApplication = SerializedData<TechApplication>.Get(key);
					// Any application that needs a forced upgrade sets the flag; the blueprint
					// check further down then confirms it.
					if (techApplication.ShouldForceAutoUpgrade())
					{
						this.shipUpgradesAvailable = true;
					}
					FlashString.PushStruct();
					FlashString.Append(techApplication.hologram);
					FlashString.Append(techApplication.GetName());
					FlashString.Append(techApplication.icon);
					FlashString.Append(techApplication.GetDescription(Client.GetLocalPlayerCivilization()));
					FlashString.PushStruct();
					if (techApplication.GetStats(true) != null)
					{
						foreach (string str in techApplication.GetStats(true))
						{
							FlashString.Append(str);
						}
					}
					FlashString.Append(string.Empty);
					FlashString.PopStruct();
					FlashString.PushStruct();
					if (techApplication.GetStats(false) != null)
					{
						foreach (string stat in techApplication.GetStats(false))
						{
							FlashString.Append(stat);
						}
					}
					FlashString.Append(string.Empty);
					FlashString.PopStruct();
					FlashString.PopStruct();
				}
			}
			else
			{
				foreach (string key2 in list)
				{
					TechApplication techApplication2 = SerializedData<TechApplication>.Get(key2);
					if (techApplication2.ShouldForceAutoUpgrade())
					{
						this.shipUpgradesAvailable = true;
					}
					FlashString.PushStruct();
					FlashString.Append(techApplication2.hologram);
					FlashString.Append(techApplication2.GetName());
					FlashString.Append(techApplication2.icon);
					FlashString.Append(techApplication2.GetDescription(Client.GetLocalPlayerCivilization()));
					FlashString.PushStruct();
					if (techApplication2.GetStats(true) != null)
					{
						foreach (string stat in techApplication2.GetStats(true))
						{
							FlashString.Append(stat);
						}
					}
					FlashString.Append(string.Empty);
					FlashString.PopStruct();
					FlashString.PushStruct();
					if (techApplication2.GetStats(false) != null)
					{
						foreach (string stat in techApplication2.GetStats(false))
						{
							FlashString.Append(stat);
						}
					}
					FlashString.Append(string.Empty);
					FlashString.PopStruct();
					FlashString.PopStruct();
				}
			}
			FlashString.Append(string.Empty);
			FlashString.PopStruct();
		}
		if (this.shipUpgradesAvailable)
		{
			// Stays true only if some known blueprint is not obsolete, is a preview, and is either
			// upgraded or has an upgraded suggestion.
			this.shipUpgradesAvailable = local.knownBlueprints.Any((ShipBlueprint sb) => !sb.isObsolete && sb.isPreview && (sb.isUpgraded || (sb.sugestedUpgrade != null && sb.sugestedUpgrade.upgraded)));
		}
		FlashString.Append(this.shipUpgradesAvailable);
		// Tells the movie whether further research is in progress.
		FlashString.Append(local.research.CurrentResearch != null);
		// Origins without a case here append no title or description keys.
		switch (stage.DiscoveryOrigin)
		{
		case ResearchComponent.NewTechOrigin.NORMAL:
			FlashString.Append("FE_RESEARCH_COMPLETE_EXCLAMATION");
			FlashString.Append("FE_RESEARCH_COMPLETE_SUBTITLE");
			break;
		case ResearchComponent.NewTechOrigin.DIPLOMACY:
			FlashString.Append("FE_DISCOVERY_TITLE_TRADE");
			FlashString.Append("FE_DISCOVERY_DESCRIPTION_TRADE");
			break;
		case ResearchComponent.NewTechOrigin.ANOMALY:
			FlashString.Append("FE_DISCOVERY_TITLE_ANOMALY");
			FlashString.Append("FE_DISCOVERY_DESCRIPTION_ANOMALY");
			break;
		case ResearchComponent.NewTechOrigin.ORION:
			FlashString.Append("FE_DISCOVERY_TITLE_ORION");
			FlashString.Append("FE_DISCOVERY_DESCRIPTION_ORION");
			break;
		case ResearchComponent.NewTechOrigin.STOLEN:
			FlashString.Append("FE_DISCOVERY_TITLE_ESPIONAGE");
			FlashString.Append("FE_DISCOVERY_DESCRIPTION_ESPIONAGE");
			break;
		case ResearchComponent.NewTechOrigin.SALVAGE:
			FlashString.Append("FE_DISCOVERY_TITLE_SALVAGE");
			FlashString.Append("FE_DISCOVERY_DESCRIPTION_SALVAGE");
			break;
		}
		base.CallSWFMethod("Fill", new object[]
		{
			FlashString.ToString()
		});
	}

	public void OnSWFLoaded()
	{
		GameStage.Ref.GetStage<StageResearchView>().TriggerMentat();
	}

	public void OnBackButton()
	{
		GameStage.Ref.GetStage<StageResearchView>().End();
	}

	public void OnPreviousComplete()
	{
	}

	public void OnTechAppClick(string hologramID)
	{
		string hologramID2 = hologramID;
		// Ship hologram paths are rewritten for races whose filename contains elerian, trilarian
		// or gnolam; for example, ".../Holographic_Ships/%civ%/hologram_%civ%_frigate_b.prefab"
		// becomes "ContentPrefabs/Research/%civ%/frigate.prefab". Other races keep the path
		// unchanged.
		if (hologramID.Contains("ContentPrefabs/Tactical/Holographic_Ships/%civ%/hologram_%civ%_"))
		{
			string text = Client.GetLocalPlayerCivilization().race.filename.ToLower();
			if (text.Contains("elerian") || text.Contains("trilarian") || text.Contains("gnolam"))
			{
				hologramID2 = hologramID2.Replace("ContentPrefabs/Tactical/Holographic_Ships/%civ%/hologram_%civ%_", "ContentPrefabs/Research/%civ%/");
				hologramID2 = hologramID2.Replace("_b.prefab", ".prefab");
			}
		}
		GameStage.Ref.GetStage<StageResearchView>().ShowTechApp(hologramID2);
	}

	public void OnGoToResearch()
	{
		StageResearchView stage = GameStage.Ref.GetStage<StageResearchView>();
		Technology lastResearch = Client.GetLocalPlayerCivilization().research.LastResearch;
		// When the screen shows a tech other than the civilization's latest research, a pending
		// research-completed notification for that latest tech is opened and consumed instead.
		if (stage.lastCompletedTech != lastResearch.key)
		{
			StageGalaxyView stage2 = GameStage.Ref.GetStage<StageGalaxyView>();
			NotificationResearchCompleted notificationResearchCompleted = stage2.notifications.Where((Notification n) => n is NotificationResearchCompleted).FirstOrDefault<Notification>() as NotificationResearchCompleted;
			if (notificationResearchCompleted != null && lastResearch.key == notificationResearchCompleted.tierName)
			{
				int selectedBranch = Client.GetLocalPlayerCivilization().research.GetSelectedBranch(lastResearch);
				// Branched techs go to branch selection when no branch is chosen yet or the
				// notification carries app keys, but only while branches remain; otherwise the
				// completed screen shows the notification's app keys with NORMAL origin.
				if (lastResearch.IsBranchedNode() && (selectedBranch == -1 || (notificationResearchCompleted.techAppKeys != null && notificationResearchCompleted.techAppKeys.Count > 0)))
				{
					if (Client.GetLocalPlayerCivilization().research.GetAvailableBranches(lastResearch).Count > 0)
					{
						GameStage.Ref.GetStage<StageResearchView>().Launch(StageResearchView.ResearchState.TECH_SELECT_BRANCH, lastResearch.key, selectedBranch, notificationResearchCompleted.GetNewTechOrigin(), null);
					}
					else
					{
						string[] techAppKeys = null;
						if (notificationResearchCompleted.techAppKeys != null)
						{
							techAppKeys = notificationResearchCompleted.techAppKeys.ToArray();
						}
						GameStage.Ref.GetStage<StageResearchView>().Launch(StageResearchView.ResearchState.TECH_COMPLETED, lastResearch.key, -1, ResearchComponent.NewTechOrigin.NORMAL, techAppKeys);
					}
				}
				else
				{
					GameStage.Ref.GetStage<StageResearchView>().Launch(StageResearchView.ResearchState.TECH_COMPLETED, lastResearch.key, selectedBranch, notificationResearchCompleted.GetNewTechOrigin(), null);
				}
				// Removed so the same completion is not offered again; returning skips the
				// navigation below.
				stage2.RemoveNotification(notificationResearchCompleted);
				return;
			}
		}
		// Otherwise this screen closes: pending ship upgrades open the blueprint view, and without
		// them the Researchagon screen is shown.
		UIStateResearch uistateResearch = UIManager.Get().GetCurrentState() as UIStateResearch;
		uistateResearch.RemoveScreen();
		if (!this.shipUpgradesAvailable)
		{
			GameStage.Ref.GetStage<StageResearchView>().ShowResearchagonScreen(false, this.shipUpgradesAvailable, false);
			return;
		}
		GameStage.Ref.GetStage<StageResearchView>().End();
		GameStage.Ref.SetCurrent<StageShipBlueprintView>();
		GameStage.Ref.GetStage<StageShipBlueprintView>().Launch(true);
	}

	public override void OnUpdate()
	{
		base.OnUpdate();
		SWFMouseButton swfmouseButton = base.AcceptMouseEvents();
		// Confirm counts only while AcceptMouseEvents reports something other than NONE.
		if (swfmouseButton != SWFMouseButton.NONE && GameInput.Get().GetActionDown("CONFIRM"))
		{
			this.OnGoToResearch();
		}
	}
}
