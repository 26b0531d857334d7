/*
 * Drives the research screen movie. SendResearchData serializes the researchable technologies,
 * grouped by root technology, with state, progress, ETA, unlock icons, branch flags and advisor
 * recommendations, then calls FillResearchScreen. Picking a tech or a branch in the movie sends an
 * ActionResearch unless the local player is on automatic play, and a MessageRefreshResearch for
 * the local civilization resends the data. The techs list records keys in the order they were
 * sent; StartGuidedTutorial reads it, so it depends on a prior SendResearchData. OnUpdate maps the
 * back, advance and confirm inputs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Backend;
using Backend.Civilizations;
using Backend.Core;
using Backend.Research;
using AI;
using Scaleform;

public class SWFResearchManagement : SWFMovie
{
	private Civilization civ;

	/// <summary>
	/// Returned by ShowTechTooltip and cleared when the pointer leaves a tech.
	/// </summary>
	private bool showTooltip;

	public string areaKey;

	public List<TechApplication> techApps = new List<TechApplication>();

	/// <summary>
	/// These four recommendations are refreshed on every SendResearchData and compared by reference
	/// in SerializeNode.
	/// </summary>
	private Technology militaryRecommendation;

	private Technology productionRecommendation;

	private Technology scientificRecommendation;

	private Technology socialRecommendation;

	/// <summary>
	/// Keys in the order SerializeNode sent them, cleared at the start of each SendResearchData; an
	/// index here matches the node's position in the payload.
	/// </summary>
	private List<string> techs = new List<string>();

	public SWFResearchManagement(string swfPath) : base(swfPath, Scaleform.ScaleModeType.SM_ShowAll)
	{
	}

	/// <summary>
	/// Returning HOVER instead of NONE keeps the input handling in OnUpdate active.
	/// </summary>
	public override SWFMouseButton AcceptMouseEvents()
	{
		return SWFMouseButton.HOVER;
	}

	public void SendResearchData(bool isRefresh = false)
	{
		this.techs.Clear();
		this.civ = Client.GetUniverse().GetLocalPlayerCivilization();
		StageResearchView stage = GameStage.Ref.GetStage<StageResearchView>();
		Technology[] rootNodes = Technology.GetRootNodes();
		this.militaryRecommendation = Advisor.GetResercheableRecommendation(this.civ, Advisor.ADVISOR_TYPE.MILITARY);
		this.productionRecommendation = Advisor.GetResercheableRecommendation(this.civ, Advisor.ADVISOR_TYPE.ECONOMIC);
		this.scientificRecommendation = Advisor.GetResercheableRecommendation(this.civ, Advisor.ADVISOR_TYPE.SCIENTIFIC);
		this.socialRecommendation = Advisor.GetResercheableRecommendation(this.civ, Advisor.ADVISOR_TYPE.SOCIAL);
		FlashString.Clear();
		// Each root writes a section with two flags and its tech list. The researchable list is
		// rebuilt for every root and filtered down to techs under that root.
		for (uint rootIndex = 0u; rootIndex < rootNodes.Length; rootIndex += 1u)
		{
			// Techs are sorted by their y coordinate.
			List<Technology> list = (from tech in this.civ.research.GetResearchableTechnologies()
			orderby tech.y, tech.y
			select tech).ToList<Technology>();
			// True while research is under way or nothing is left to research.
			FlashString.Append(this.civ.research.CurrentResearch != null || this.civ.research.GetResearchableTechnologies().Count == 0);
			FlashString.Append(GameStage.Ref.GetStage<StageResearchView>().HasRecentDiscovery());
			FlashString.PushStruct();
			foreach (Technology current in list)
			{
				if (current.GetRootTech().key == rootNodes[(int)rootIndex].key)
				{
					this.SerializeNode(current);
				}
			}
			FlashString.Append(string.Empty);
			FlashString.PopStruct();
		}
		this.CallSWFMethod("FillResearchScreen", new object[]
		{
			FlashString.ToString(),
			isRefresh
		});
	}

	/// <summary>
	/// Branch index -1 requests the technology without choosing a branch; the stage is notified
	/// before the action is sent.
	/// </summary>
	public void OnTechInvestigate(string area)
	{
		if (!Client.GetLocalPlayer().automaticPlay)
		{
			GameStage.Ref.GetStage<StageResearchView>().OnTechStartToInvestigate(area, true);
			Technology tech = SerializedData<Technology>.Get(area);
			int branchIndex = -1;
			Client.Send(new ActionResearch(tech, branchIndex, Client.GetLocalCivilizationID(), false));
		}
	}

	/// <summary>
	/// The research is sent with the chosen branchIndex.
	/// </summary>
	public void SelectBranch(string key, int branchIndex)
	{
		// Ignored during automatic play, in the same way as OnTechInvestigate.
		if (!Client.GetLocalPlayer().automaticPlay)
		{
			Technology tech = SerializedData<Technology>.Get(key);
			GameStage.Ref.GetStage<StageResearchView>().OnTechStartToInvestigate(key, true);
			Client.Send(new ActionResearch(tech, branchIndex, Client.GetLocalCivilizationID(), false));
		}
	}

	public override void OnMessage(Message message)
	{
		// Refresh messages for other civilizations are ignored.
		if (message.IsType<MessageRefreshResearch>() && (message as MessageRefreshResearch).civID == Client.GetUniverse().GetLocalPlayerCivilizationID())
		{
			this.SendResearchData(true);
		}
	}

	/// <summary>
	/// With justChooseTech true this builds stage_1, pointing at "selectTech" with value 4 and the
	/// index of "technode_physics" in techs. Otherwise it builds stage_2, pointing at "doneBtn"
	/// with 1 and an empty index.
	/// </summary>
	public void StartGuidedTutorial(bool justChooseTech)
	{
		string text = Localization.Get().GetText((!justChooseTech) ? "FE_GUIDED_TUT_TITLE_GO_BACK_SYSTEM" : "FE_BASIC_TUTORIAL_TITLE_STEP_11");
		string description = Localization.Get().GetText((!justChooseTech) ? "FE_GUIDED_TUT_DESC_GO_BACK_SYSTEM" : "FE_BASIC_TUTORIAL_STEP_11");
		FlashString.Clear();
		FlashString.PushStruct();
		FlashString.Append("view");
		if (justChooseTech)
		{
			FlashString.Append("back");
		}
		else
		{
			FlashString.Append("technologies");
		}
		FlashString.PopStruct();
		FlashString.PushStruct();
		FlashString.Append((!justChooseTech) ? "stage_2" : "stage_1");
		FlashString.PushStruct();
		FlashString.Append((!justChooseTech) ? "doneBtn" : "selectTech");
		FlashString.Append((!justChooseTech) ? 1 : 4);
		FlashString.Append(text);
		FlashString.Append(description);
		FlashString.PopStruct();
		// IndexOf gives -1 when the physics node was not sent, so the string "-1" goes to the
		// movie.
		FlashString.Append((!justChooseTech) ? string.Empty : ("" + this.techs.IndexOf("technode_physics")));
		FlashString.PopStruct();
		this.CallSWFMethod("SetTutorialState", new object[]
		{
			FlashString.ToString()
		});
	}

	public void GuidedTutorialEnableDoneButton()
	{
		this.CallSWFMethod("SetTutorialObjectState", new object[]
		{
			"back",
			true
		});
	}

	public void DisableGuidedTutotial()
	{
		this.CallSWFMethod("DisabledTutotial", new object[0]);
	}

	/// <summary>
	/// Writes one node: key, name, state as int, x, y, current progress, projected progress, ETA,
	/// icon, unlock list, cost, the branched flag and its flags, and the recommendation slots.
	/// </summary>
	private void SerializeNode(Technology tech)
	{
		ResearchComponent research = Client.GetLocalPlayerCivilization().research;
		bool isBranched = tech.IsBranchedNode();
		float projectedProgress = Client.GetLocalPlayerCivilization().GetTechProjectedProgress(tech);
		string text = Client.GetLocalPlayerCivilization().GetTechResearchETA(tech).ToString();
		// Future techs send a projected progress of -1 and an ETA of "0".
		if (tech.isFutureTech)
		{
			projectedProgress = -1f;
			text = "0";
		}
		this.techs.Add(tech.key);
		FlashString.PushStruct();
		FlashString.Append(tech.key);
		FlashString.Append(tech.Name);
		FlashString.Append((int)research.GetTechState(tech));
		FlashString.Append(tech.x);
		FlashString.Append(tech.y);
		FlashString.Append(research.GetTechCurrentProgress(tech));
		FlashString.Append(projectedProgress);
		FlashString.Append(text);
		FlashString.Append(tech.icon);
		FlashString.PushStruct();
		if (!isBranched)
		{
			// A plain node sends a flat list of icons; with no unlocks it sends one empty string
			// before the closing terminator.
			TechApplication[] unlocks = tech.GetUnlocks(Client.GetLocalPlayerCivilization(), -1, true, false);
			if (unlocks.Length > 0)
			{
				for (int i = 0; i < unlocks.Length; i++)
				{
					FlashString.Append(unlocks[i].icon);
				}
			}
			else
			{
				FlashString.Append(string.Empty);
			}
		}
		else
		{
			// A branched node sends structs of (is base unlock, icon, last in its group), base
			// unlocks first and then each branch in turn.
			List<TechApplication> baseUnlocks = tech.GetBaseUnlocks(Client.GetLocalPlayerCivilization());
			for (int j = 0; j < baseUnlocks.Count; j++)
			{
				FlashString.PushStruct();
				FlashString.Append(true);
				FlashString.Append(baseUnlocks[j].icon);
				// The last flag marks the end of a group: three base unlocks send false, false,
				// true.
				FlashString.Append(j == baseUnlocks.Count - 1);
				FlashString.PopStruct();
			}
			for (int k = 0; k < tech.branches.Count; k++)
			{
				TechApplication[] unlocks = tech.GetUnlocks(Client.GetLocalPlayerCivilization(), k, false, false);
				for (int i = 0; i < unlocks.Length; i++)
				{
					FlashString.PushStruct();
					FlashString.Append(false);
					FlashString.Append(unlocks[i].icon);
					FlashString.Append(i == unlocks.Length - 1);
					FlashString.PopStruct();
				}
			}
		}
		FlashString.Append(string.Empty);
		FlashString.PopStruct();
		FlashString.Append(tech.GetCost(Client.GetUniverse()));
		FlashString.Append(isBranched);
		if (isBranched)
		{
			FlashString.PushStruct();
			List<TechApplication> baseUnlocks = tech.GetBaseUnlocks(Client.GetLocalPlayerCivilization());
			for (int l = 0; l < baseUnlocks.Count; l++)
			{
				// Every base unlock shares the tech's completed state, repeated once per base
				// unlock so the flags line up with the unlock entries.
				FlashString.Append(research.completedResearch.Contains(tech));
			}
			for (int m = 0; m < tech.branches.Count; m++)
			{
				// Each branch gets its own known flag, in branch order.
				FlashString.Append(research.IsBranchKnown(tech, m));
			}
			FlashString.Append(string.Empty);
			FlashString.PopStruct();
		}
		else
		{
			FlashString.Append(string.Empty);
		}
		// Four slots, one per advisor: the advisor's index (0 to 3) if it recommends this tech,
		// otherwise -1. A tech recommended only by the scientific advisor sends -1, -1, 2, -1.
		List<int> list = new List<int>();
		list.Add((tech == this.militaryRecommendation) ? 0 : -1);
		list.Add((tech == this.productionRecommendation) ? 1 : -1);
		list.Add((tech == this.scientificRecommendation) ? 2 : -1);
		list.Add((tech == this.socialRecommendation) ? 3 : -1);
		FlashString.PushStruct();
		for (int n = 0; n < list.Count; n++)
		{
			FlashString.Append(list[n]);
		}
		FlashString.Append(string.Empty);
		FlashString.PopStruct();
		FlashString.PopStruct();
	}

	public override void OnShowTooltip(string tooltip, params object[] additionalData)
	{
		UIManager.Get().ShowTooltip(TooltipGenerator.Get().GetTooltip(tooltip, Client.GetUniverse().GetLocalPlayerCivilization(), additionalData), this, -1f);
	}

	public void OnTechInvestigateOver(string area)
	{
	}

	public void ShowUnlocksInfo(string area)
	{
	}

	public void OnRecomendationMouseOver(int index)
	{
		GameStage.Ref.GetStage<StageResearchView>().OnRecomendationMouseOver(index);
	}

	public void onRecomendationMouseOut(int index)
	{
		GameStage.Ref.GetStage<StageResearchView>().OnRecomendationMouseOut(index);
	}

	public void OnTechInvestigateOut(string area)
	{
		this.showTooltip = false;
	}

	public bool ShowTechTooltip()
	{
		return this.showTooltip;
	}

	public void OnSWFLoaded()
	{
		GameStage.Ref.GetStage<StageResearchView>().TriggerMentat();
	}

	public void OnBtnBackClicked()
	{
		// The guided tutorial overlay is turned off before the screen is left.
		this.DisableGuidedTutotial();
		UIManager.Get().GetCurrentState().OnEscape();
	}

	public void OnBtnViewTechTreeClicked()
	{
		UIManager.Get().GetState<UIStateResearch>(0, string.Empty).ShowTechTree();
	}

	public void OnBackToDiscovery()
	{
		// Expects the research state to be the current UI state.
		UIStateResearch uIStateResearch = UIManager.Get().GetCurrentState() as UIStateResearch;
		uIStateResearch.RemoveScreen();
		GameStage.Ref.GetStage<StageResearchView>().ShowDiscoveryScreen(false);
	}

	public override void OnUpdate()
	{
		base.OnUpdate();
		if (this.AcceptMouseEvents() != SWFMouseButton.NONE)
		{
			// Back and advance are ignored while the tech tree state is on top, but confirm is
			// still checked.
			if (!(UIManager.Get().GetCurrentState() is UIStateTechTree))
			{
				if (this.Visible && VelnotoGame.Get().IsHumanPlayersTurn && GameInput.Get().OnUCPEvent("SWFResearchManagement::OnUpdate"))
				{
					GameInput.Get().setUCPEventHandled();
					this.OnBtnBackClicked();
					// Returning here stops the same frame from also processing confirm after the
					// screen has gone back.
					return;
				}
				else if (GameInput.Get().GetActionDown("ADVANCE"))
				{
					this.OnBtnViewTechTreeClicked();
				}
			}
			// Confirm returns to the discovery screen only when there is a recent discovery.
			if (GameInput.Get().GetActionDown("CONFIRM") && GameStage.Ref.GetStage<StageResearchView>().HasRecentDiscovery())
			{
				this.OnBackToDiscovery();
			}
		}
	}
}
