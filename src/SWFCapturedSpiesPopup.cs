/*
 * Drives a Scaleform popup that lists captured spy agents. FillPrisonerRooster serializes every
 * agent into the inherited FlashString builder and hands the result to the movie's SetData, while
 * OpenPopup and OnPrisonersHandled open and close the movie. The movie reports the clicked agent
 * through OnSpySelected, which stores its ID. The trade, release and kill handlers each play a
 * sound and forward that stored ID to the espionage UI state. Focus is reset to -1 whenever the
 * popup is added, so an action taken before any selection forwards -1.
 */
using UnityEngine;
using Scaleform;
using Backend;
using Backend.Espionage;

public class SWFCapturedSpiesPopup : SWFMovie
{
	private const string RECALL_AGENT_NAME = "RELEASE_AGENT_NAME";
	private const string RECALL_ICON_PATH = "assets/espionage/icon_recall.png";
	private const string RECALL_TOOLTIP_ID = "RELEASE_AGENT_TOOLTIP_ID";
	
	private const string NEGOTIATE_ICON_PATH = "assets/espionage/icon_negotiate.png";
	private const string NEGOTIATE_TOOLTIP_ID = "NEGOTIATE_SPY_TOOLTIP_ID_OTHERS";
	
	private const string DISMISS_ICON_PATH = "assets/espionage/icon_dismiss.png";
	private const string DISMISS_TOOLTIP_ID = "KILL_AGENT_TOOLTIP_ID";
	
	/// <summary>
	/// ID last reported through OnSpySelected. It is passed unchanged to every prisoner action and
	/// is -1 until the movie selects an agent.
	/// </summary>
	private int focusedAgentID = -1;
	
	public SWFCapturedSpiesPopup(string swfPath) : base(swfPath, ScaleModeType.SM_ShowAll)
	{
		AlwaysOnTop = true;
	}
	
	public override void OnAdded(UIState byState)
	{
		focusedAgentID = -1;
		base.OnAdded(byState);
	}
	
	public override SWFMouseButton AcceptMouseEvents()
	{
		return SWFMouseButton.LEFT;
	}
	
	public override void OnRemoved(UIState byState)
	{
		base.OnRemoved(byState);
	}
	
	/// <summary>
	/// Passes all the captured agents' data to the flash as a formated string.
	/// </summary>
	public void FillPrisonerRooster(Backend.Espionage.SpyAgent[] capturedAgents)
	{
		// The builder is cleared first so the string holds only this roster and nothing from an
		// earlier serialization.
		FlashString.Clear();
		foreach (Backend.Espionage.SpyAgent spyAgent in capturedAgents)
		{
			FillAgentData(spyAgent);
		}
		// This empty value follows the last agent, so an empty array still sends a single empty
		// value to the movie.
		FlashString.Append("");
		CallSWFMethod("SetData", FlashString.ToString());
	}
	
	/// <summary>
	/// Appends one agent as a nested struct: eight scalar fields followed by a struct of three
	/// buttons, each with a handler name, icon, tooltip key and enabled flag. It does not call the
	/// movie itself, so FillPrisonerRooster must send the result.
	/// </summary>
	public void FillAgentData(Backend.Espionage.SpyAgent agent)
	{
		SpyState spyState = agent.GetAgentState();
		
		FlashString.PushStruct();
		FlashString.Append(agent.ID);
		FlashString.Append(agent.Name);
		FlashString.Append(GetFullPortraitPath(agent.Alegiance.race, agent.PortraitKey));
		// The result is the location name, then " : ", then the localized state text.
		FlashString.Append(agent.GetLocationName() + " : " + Localization.Get().GetText(GetSpyStateLocalization(spyState)));
		FlashString.Append(agent.Alegiance.race.logo);
		FlashString.Append(agent.Alegiance.race.color);
		FlashString.Append(agent.AgentLevel);
		FlashString.Append(agent.LvlProgress);
		
		FlashString.PushStruct();

		//Traid button.
		FlashString.PushStruct();
		FlashString.Append("OnTradePrisoner");
		FlashString.Append(NEGOTIATE_ICON_PATH);
		FlashString.Append(NEGOTIATE_TOOLTIP_ID);
		// Negotiation is disabled when either the agent's own allegiance or the owner of its
		// current location has this racial perk. The owner check is skipped when the location has
		// no owner.
		if ((bool)agent.Alegiance.GetRacialPerkValue("perk_diplomacy_repulse_treaties")
		    || (agent.GetLocationOwner() != null && (bool)agent.GetLocationOwner().GetRacialPerkValue("perk_diplomacy_repulse_treaties")))
		{
			FlashString.Append(false);
		}
		else
		{
			FlashString.Append(true);
		}
		FlashString.PopStruct();
		
		//Release agent button.
		FlashString.PushStruct();
		FlashString.Append("OnReleasePrisoner");
		FlashString.Append(RECALL_ICON_PATH);
		FlashString.Append(RECALL_TOOLTIP_ID);
		// Release and kill are offered as enabled for every agent.
		FlashString.Append(true);
		FlashString.PopStruct();
		
		//Kill agent button.
		FlashString.PushStruct();
		FlashString.Append("OnKillPrisoner");
		FlashString.Append(DISMISS_ICON_PATH);
		FlashString.Append(DISMISS_TOOLTIP_ID);
		FlashString.Append(true);
		FlashString.PopStruct();
		FlashString.Append("");
		
		// Closes the button struct opened before the trade button, then the agent struct, leaving
		// pushes and pops balanced.
		FlashString.PopStruct();
		FlashString.PopStruct();
	}
	
	public void OpenPopup()
	{
		CallSWFMethod("Open");
	}
	
	public void OnBtnBackClicked()
	{
		// Back is handled like an escape key on whichever UI state is current.
		UIManager.Get().GetCurrentState().OnEscape();
	}
	
	public void OnSpySelected(int agentID)
	{
		focusedAgentID = agentID;
	}
	
	public void OnTradePrisoner()
	{
		AudioManager.Ref.Play("SPY_ACTION", null, false);
		UIManager.Get().GetState<UIStateEspionage>().OnTradePrisoner(focusedAgentID);
	}
	
	public void OnReleasePrisoner()
	{
		AudioManager.Ref.Play("SPY_ACTION", null, false);
		UIManager.Get().GetState<UIStateEspionage>().OnReleasePrisoner(focusedAgentID);
	}
	
	public void OnKillPrisoner()
	{
		AudioManager.Ref.Play("SPY_ACTION", null, false);
		UIManager.Get().GetState<UIStateEspionage>().OnKillPrisoner(focusedAgentID);
	}
	
	public void OnPrisonersHandled()
	{
		CallSWFMethod("Close");
	}
	
	private string GetFullPortraitPath(Backend.Civilizations.RaceType race, string portraitKey)
	{
		// The race filename is used twice, once as the folder and once as the prefix. For example,
		// filename "x" and key "01" give "assets/advisor/x/spy_portrait/x01".
		return "assets/advisor/" + race.filename + "/spy_portrait/" + race.filename + portraitKey;
	}
	
	private string GetSpyStateLocalization(Backend.Espionage.SpyState state)
	{
		// Five states map to fixed keys. Any other state falls back to its enum name, which is
		// then looked up as a localization key.
		switch (state)
		{
		case Backend.Espionage.SpyState.Training: return "FE_SPY_IN_TRAINING";
		case Backend.Espionage.SpyState.Unassigned: return "FE_WAITING_ORDERS";
		case Backend.Espionage.SpyState.Sleeping: return "FE_SLEEPING";
		case Backend.Espionage.SpyState.InTransit: return "FE_SPY_IN_TRANSIT";
		case Backend.Espionage.SpyState.Captured: return "FE_CAPTIVE";
		}

		return state.ToString();
	}
}
