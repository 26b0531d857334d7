/*
 * UI state for the tech tree. Pushing it hides the starmap's empire bar and opens the tech-tree
 * movie, and popping shows the bar again. Escape pops it with the "ResearchToTechTree" transition
 * and returns the research stage from the tree.
 */
using Backend;
using Backend.Research;
using LedCSharp;
using System.Linq;
using UnityEngine;

public class UIStateTechTree : UIState
{
	private SWFTechTree swfTechTree;

	public UIStateTechTree() : base(string.Empty)
	{
	}

	public override void OnPushed(UIState from)
	{
		UIManager.Get().DispatchMessage<UIStateStarmap>(new Message("HideEmpireBar", null));
		this.swfTechTree = base.AddSWF<SWFTechTree>("ResearchView/", true, false);
		this.swfTechTree.OnScreenOpen();
	}

	public override void OnPopped(UIState to)
	{
		UIManager.Get().DispatchMessage<UIStateStarmap>(new Message("ShowEmpireBar", null));
	}

	public override bool OnEscape()
	{
		UIManager.Get().PopState("ResearchToTechTree", true);
		GameStage.Ref.GetStage<StageResearchView>().ReturnFromTechTree();
		return true;
	}

	protected override void ApplyKeyboardScheme()
	{
		base.ApplyKeyboardScheme();
		// Lights Escape, which OnEscape handles, on top of the base scheme.
		LogitechKeyboardManager.Get().SetKey(LGKey.ESC, LGColors.GENERIC_LightBlue, 1f);
		LogitechKeyboardManager.Get().Flush();
	}
}
