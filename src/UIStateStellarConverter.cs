/*
 * A modal UI state for the stellar converter cutscene that holds a skip button, hidden at first.
 * Any key other than Escape reveals the button. Escape reveals it on the first press and ends the
 * cutscene on the next, so skipping takes two steps.
 */
using Backend;
using System.Linq;
using UnityEngine;

public class UIStateStellarConverter : UIState
{
	private SWFBackButton swfBackButton;

	public UIStateStellarConverter() : base("UIStateStellarConverter")
	{
		Modal = true;
	}

	public override void OnPushed(UIState from)
	{
		swfBackButton = AddSWF<SWFBackButton>(string.Empty, true, false);
		swfBackButton.SetLabel("FE_SKIP");
		swfBackButton.Visible = false;
	}

	public void ShowBackButton()
	{
		if(!swfBackButton.Visible)
			swfBackButton.Visible = true;
	}

    public override void OnUpdate(bool isCurrentState)
    {
		if (GameInput.Get () != null) {
		    // Escape is excluded here so that OnEscape alone decides what that key does.
		    if (!GameInput.Get ().GetKey (KeyCode.Escape) && GameInput.Get ().IsAnyKeyPressed ()) {
		        ShowBackButton ();
		    }
		}
    }

    public override bool OnEscape()
    {
		if (!swfBackButton.Visible) {
			ShowBackButton ();
		}
		else {
			GameStage.Ref.GetStage<StageStellarConverterView>().End();
		}

        // Returns true in both branches, whether the button was just shown or the cutscene was
        // ended.
        return true;
    }
}
