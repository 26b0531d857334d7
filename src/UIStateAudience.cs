/*
 * UI state for the audience screen. Pushing it adds the SWFAudience movie from "DiplomacyView/"
 * and hides the tutorial, which reappears on demotion. Escape and forced close go to the
 * StageAudienceView stage.
 */
using UnityEngine;
using Backend.Diplomacy;
public class UIStateAudience : UIState
{
	public SWFAudience swfAudience;

	public UIStateAudience() : base(string.Empty)
	{
	}

	public override void OnPushed(UIState from)
	{
		this.swfAudience = base.AddSWF<SWFAudience>("DiplomacyView/");
		UIManager.Get().HideTutorial();
	}

	public override void OnDemoted(UIState by)
	{
		base.OnDemoted(by);
		UIManager.Get().ShowTutorial();
	}

	public override bool OnEscape()
	{
		// When the base does not handle escape, the stage does; either way the key counts as
		// handled.
		if (!base.OnEscape())
		{
			GameStage.Ref.GetStage<StageAudienceView>().OnEscape();
			return true;
		}
		return true;

	}

	public override bool OnForcedClose()
	{
		return GameStage.Ref.GetStage<StageAudienceView>().OnForcedClose();
	}

	protected override void ApplyKeyboardScheme()
	{
		base.ApplyKeyboardScheme();

		Relationship relationship = this.swfAudience.GetRelationship();
		float disposition = -1.0f;
		if(relationship != null)
		{
			disposition = relationship.GetCurrentDisposition();
		}
		float outMax = 10f;
		float outMin = 0f;
		float inMax =  1f;
		float inMin = -1f;
		// Maps disposition from -1..1 onto 0..10: 0.3 gives 5 * 1.3 = 6.5, floored to 6 and passed
		// with LGKey.ONE. A missing relationship leaves -1, which gives 0.
		float value = (outMax - outMin) / (inMax - inMin) * (disposition - inMin) + outMin;
		LogitechKeyboardManager.Get().GetKey(LedCSharp.LGKey.ONE, Mathf.FloorToInt(value)).Set(LGColors.DISPOSITION_Yellow_Arrow);
		LogitechKeyboardManager.Get().SetKeys(LedCSharp.LGKey.Q, 5, UnityEngine.Color.red, UnityEngine.Color.yellow, 1.0f);
		LogitechKeyboardManager.Get().SetKeys(LogitechKeyboardManager.Get().GetKey(LedCSharp.LGKey.Q, 5).keyCode, 5, UnityEngine.Color.yellow, UnityEngine.Color.green, 1.0f);
		LogitechKeyboardManager.Get().Flush();
	}
}
