/*
 * Shows a modal message popup with a title, message, header image and labelled buttons, and routes
 * button presses back to C# callbacks. Fill clears the stored callbacks, then sends the SWF its
 * data, storing each button that has a callback under its id along the way. A click, the CONFIRM
 * action or the UCP event pops the popup's UI state, then runs the chosen button's callback with
 * its parameter.
 */
using UnityEngine;
using System.Collections.Generic;
using Scaleform;
using Backend;

public class SWFPopup : SWFMovie
{
	/// <summary>
	/// Holds the buttons that have a callback, keyed by id. Each Fill rebuilds it, and the click,
	/// confirm and escape paths read it.
	/// </summary>
	Dictionary<string, ButtonData> callbackDictionary;
	

	public SWFPopup(string swfPath) : base(swfPath, ScaleModeType.SM_NoScale)
	{
		Priority = 9999;
		AlwaysOnTop = true;
		callbackDictionary = new Dictionary<string, ButtonData>();
	}
	
	protected override void SetIsOnline()
	{
		// Always reports the offline state to the SWF.
		CallSWFMethod("SetOnline", false);
	}

	public void Fill(string title, string message, string headerPath, params ButtonData[] buttons)
	{
		callbackDictionary.Clear();
		CallSWFMethod("SetData", title, message, headerPath, 
		              GetFormatedButtonData(buttons));
	}

	public void Fill(string title, string message, string headerPath, string audioKey, params ButtonData[] buttons)
	{
		Fill(title, message, headerPath, buttons);		
		
		if(!string.IsNullOrEmpty(audioKey))
		{
			// A Russian voice language takes the voice line from a Russian/ subfolder; any other
			// language uses no subfolder.
			string folder = Localization.Get().GetCurrentVoiceLanguage().Name == "Russian"  ? "Russian/" : string.Empty;
			AudioManager.Ref.Play(audioKey, null, false, folder);
		}
	}
	private string GetFormatedButtonData(params ButtonData[] buttonDataList)
	{
		FlashString.Clear();
		foreach(ButtonData data in buttonDataList)
		{
			FlashString.PushStruct();
			FlashString.Append(Localization.Get().GetText(data.text));
			// Buttons without a callback are still shown but never stored, so clicking one only
			// closes the popup. Dictionary.Add throws if two callback buttons share an id.
			if(data.callback != null)
			{
				callbackDictionary.Add(data.id, data);
			}
			FlashString.Append(data.id);
			FlashString.PopStruct();
		}
		FlashString.Append(string.Empty);
		return FlashString.ToString();
	}

	public bool TryEscapeDefault()
	{
		// With no callback buttons, escape stops the voice channel and closes the popup.
		if(callbackDictionary.Count == 0)
		{
			AudioManager.Ref.StopChannel("VO", false);
			UIManager.Get().PopState();
			return true;
		}
		
		foreach(string key in callbackDictionary.Keys)
		{
			ButtonData data = callbackDictionary[key];
			// The first escapeDefault button with a callback wins, in dictionary enumeration
			// order, and the popup is popped before its callback runs.
			if(data.escapeDefault && data.callback != null)
			{
				AudioManager.Ref.StopChannel("VO", false);
				UIManager.Get().PopState();
				data.callback(data.callbackParam);
				return true;
			}
		}	
		//escape will close pop without callback
		return false;		
	}
	
	public bool TryConfirmDefault()
	{
		// Returns true without closing anything when there are no callback buttons.
		if(callbackDictionary.Count == 0)
			return true;
		
		foreach(string key in callbackDictionary.Keys)
		{
			ButtonData data = callbackDictionary[key];
			// Takes the first button with a callback, in dictionary enumeration order.
			if(data.callback != null)
			{
				UIManager.Get().PopState();
				data.callback(data.callbackParam);
				return true;
			}
		}
		return false;		
	}

	public void OnPopupButtonClicked(string id)
	{		
		AudioManager.Ref.StopChannel("VO", false);
		// The popup closes for any id, even one that isn't stored.
		UIManager.Get().PopState();
		
		ButtonData button;
		if(callbackDictionary.TryGetValue(id, out button))
		{
			if(button.callback != null)
				button.callback(button.callbackParam);
		}
	}
	
	public void OnTechTreeLinkPressed(string techKey)
	{
		AudioManager.Ref.StopChannel("VO", false);
		//pop the popwarning
		UIManager.Get().PopState();
		//Go to StageResearchView
		GameStage.Ref.SetCurrent<StageResearchView>();		
		GameStage.Ref.GetStage<StageResearchView>().Launch(StageResearchView.ResearchState.TECH_TECHTREE, string.Empty, -1);
		
		//focus the node
		UIManager.Get().GetCurrentState().GetSWF<SWFTechTree>().OnFocusNode(techKey);
	}
	
	public void OnClickOutside()
	{
		UIManager.Get().GetCurrentState().OnEscape();
	}
	
	public override void OnUpdate()
	{
		base.OnUpdate();
		
		// CONFIRM is checked regardless of visibility or turn. The UCP event tries escape first
		// and falls back to confirm when escape finds no default.
		if(GameInput.Get().GetNavigationActionDown("CONFIRM"))
			TryConfirmDefault();
		else if(Visible && VelnotoGame.Get().IsHumanPlayersTurn)
			if(GameInput.Get().OnUCPEvent("SWFPopup::OnUpdate"))
			{
				GameInput.Get().setUCPEventHandled();
				if(!TryEscapeDefault())
					TryConfirmDefault();
			}
	}
}
