/*
 * Builds the empire picker popup for espionage. FillTargetList writes each empire's ID, logo,
 * color, name, disposition bar and diplomatic status into the shared FlashString buffer, then
 * passes the finished string to the Flash movie's SetData; OpenPopup shows the movie. A chosen
 * empire ID goes to the espionage UI state before the movie is closed, and the back button hands
 * off to the current state's escape handling.
 */
using System;
using Backend;
using Backend.Civilizations;
using Backend.Core;
using Backend.Diplomacy;
using Backend.Galaxy;

public class SWFEmpireSelectionPopup : SWFMovie
{
	public SWFEmpireSelectionPopup(string swfPath) : base(swfPath, Scaleform.ScaleModeType.SM_ShowAll)
	{
		AlwaysOnTop = true;
	}

	public override void OnAdded(UIState byState)
	{
		base.OnAdded(byState);
	}

	public override void OnRemoved(UIState byState)
	{
		base.OnRemoved(byState);
	}

	public void FillTargetList(MajorCivilization[] empires)
	{
		FlashString.Clear();
		for (int i = 0; i < empires.Length; i++)
		{
			MajorCivilization targetEmpire = empires[i];
			this.FillEmpireData(targetEmpire);
		}
		FlashString.Append(string.Empty);
		this.CallSWFMethod("SetData", new object[]
		{
			FlashString.ToString()
		});
	}

	public void FillEmpireData(MajorCivilization targetEmpire)
	{
		// Disposition is read from the target empire's relationship toward the espionage state's
		// local civilization, while GetDiplomaticStatus looks up the reverse direction, from the
		// universe's local player toward the target.
		MajorCivilization localCiv = UIManager.Get().GetState<UIStateEspionage>(0, string.Empty).LocalCiv;
		FlashString.PushStruct();
		FlashString.Append(targetEmpire.ID);
		FlashString.Append(targetEmpire.race.logo);
		FlashString.Append(targetEmpire.race.color);
		FlashString.Append(targetEmpire.Name);
		float dispositionBar = -1f;
		// Maps disposition d to (d + 1) * 0.5 with a floor of 0.07: d = 0 gives 0.5, and d = -1
		// gives 0, which is raised to 0.07.
		dispositionBar = Math.Max((targetEmpire.GetRelationshipWith(localCiv).GetCurrentDisposition() + 1f) * 0.5f, 0.07f);
		FlashString.Append(dispositionBar);
		Relationship relationshipWith = targetEmpire.GetRelationshipWith(localCiv);
		FlashString.Append(this.GetDiplomaticStatus(targetEmpire));
		FlashString.PushStruct();
		FlashString.Append(string.Empty);
		FlashString.PopStruct();
		FlashString.PopStruct();
	}

	internal void OpenPopup()
	{
		this.CallSWFMethod("Open", new object[0]);
	}

	public void OnEmpireSelected(int empireID)
	{
		UIManager.Get().GetState<UIStateEspionage>(0, string.Empty).OnEmpireSelected(empireID);
		this.CallSWFMethod("Close", new object[0]);
	}

	public void OnBtnBackClicked()
	{
		UIManager.Get().GetCurrentState().OnEscape();
	}

	public string GetDiplomaticStatus(Civilization civ)
	{
		Civilization localCiv = Client.GetUniverse().GetLocalPlayerCivilization();
		if (!civ.IsAlive)
		{
			return Localization.Get().GetText("DIPLOMATIC_STATUS_DESTROYED");
		}
		Relationship.DiplomaticStatus diplomaticStatus = localCiv.GetRelationshipWith(civ).GetDiplomaticStatus();
		switch (diplomaticStatus)
		{
		case Relationship.DiplomaticStatus.PEACE:
			return Localization.Get().GetText("DIPLOMATIC_STATUS_PEACE");
		case Relationship.DiplomaticStatus.TRUCE:
		{
			int truceTurnsLeft = localCiv.GetRelationshipWith(civ).CeaseFireRemainingTurns();
			// A truce with exactly one turn left uses the singular text key.
			if (truceTurnsLeft == 1)
			{
				return Localization.Format("DIPLOMATIC_STATUS_TRUCE_SINGULAR", new object[]
				{
					truceTurnsLeft
				});
			}
			return Localization.Format("DIPLOMATIC_STATUS_TRUCE", new object[]
			{
				truceTurnsLeft
			});
		}
		case Relationship.DiplomaticStatus.NEUTRAL:
			return Localization.Get().GetText("DIPLOMATIC_STATUS_NEUTRAL");
		case Relationship.DiplomaticStatus.ATWAR:
			return Localization.Get().GetText("DIPLOMATIC_STATUS_WAR");
		case Relationship.DiplomaticStatus.ALLIED:
			return Localization.Get().GetText("DIPLOMATIC_STATUS_ALLIANCE");
		}
		// Any status not matched by the cases above is logged and shown as INVALID.
		Backend.Core.Client.LogError("Invalid Diplomatic Status!");
		return "INVALID";
	}
}
