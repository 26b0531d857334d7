/*
 * Drives the planet header panel of a Scaleform movie. It reads the planet shown by the current
 * UIStatePlanet, sends its name, star, orbit slots and ownership colors to the movie, and moves
 * the galaxy camera between planets. RefreshPlanet must run before FillPlanetName and the move
 * methods, because it sets planetData, knowPlanetData and colonyIndex, which they read. The local
 * player's colonies are sorted by star name, then orbit index, in three places; colonyIndex only
 * stays meaningful because the move methods rebuild that same order. OnUpdate maps navigation
 * input to the left and right moves and to the back action, all gated by acceptInput.
 */
using System;
using Backend.Core;
using Backend.Civilizations;
using Backend.Galaxy;
using Backend.Settlements;
using Scaleform;
using UnityEngine;

public class SWFPlanetBasis : SWFMovie
{
	private Planet planetData;
	private KnownPlanetData knowPlanetData;
	private StageGalaxyView galaxyView;
	/// <summary>
	/// Position of the shown planet in the sorted colony list, or -1 when the planet is not a
	/// colony of the local player. At -1 both move methods return at once.
	/// </summary>
	private int colonyIndex = -1;
	public bool acceptInput = true;
	/// <summary>
	/// The tutorial's stage_1 clears this and DisableGuidedTutorial sets it again. FillPlanetName
	/// sends the colony toggle flag as true only while this is true and the player has more than
	/// one colony.
	/// </summary>
	private bool guidedTutorialShowColonyToggle = true;

	public SWFPlanetBasis(string swfPath)
		: base(swfPath, ScaleModeType.SM_ShowAll)
	{
		Priority = 0;
	}

	public void RefreshPlanet()
	{
		Civilization localPlayerCivilization = Client.GetUniverse().GetLocalPlayerCivilization();
		// Precondition: the current UI state must be a UIStatePlanet, since the as-cast yields
		// null for any other state and reading currentPlanet from null throws.
		planetData = (UIManager.Get().GetCurrentState() as UIStatePlanet).currentPlanet;
		knowPlanetData = localPlayerCivilization.GetKnownPlanetData(planetData);
		if (planetData.Settlement == null || planetData.Settlement.Owner.ID != localPlayerCivilization.ID)
		{
			colonyIndex = -1;
			return;
		}
		// Colonies are sorted by star name, then by orbit index within a star. For example,
		// colonies at star A orbit 3, star B orbit 1 and star A orbit 1 sort to A1, A3, B1.
		System.Collections.Generic.List<Colony> list = System.Linq.Enumerable.ToList(System.Linq.Enumerable.ThenBy(System.Linq.Enumerable.OrderBy(localPlayerCivilization.colonies, (Colony colony) => colony.ColonizedPlanet.homeStar.Name), (Colony colony) => colony.ColonizedPlanet.orbitIndex));
		// IndexOf returns -1 when the settlement is not in this list, which also disables the move
		// methods.
		colonyIndex = list.IndexOf(planetData.Settlement as Colony);
	}

	public override void OnAdded(UIState byState)
	{
		galaxyView = GameStage.Ref.GetStage<StageGalaxyView>();
	}

	public void IsFullMode(bool value)
	{
		CallSWFMethod("IsFullMode", value);
	}

	public void Refresh()
	{
		RefreshPlanet();
		FillPlanetName();
	}

	public override SWFMouseButton AcceptMouseEvents()
	{
		if (!acceptInput)
		{
			return SWFMouseButton.NONE;
		}
		return SWFMouseButton.LEFT;
	}

	public override SWFMouseButton InterceptsMouseEvents()
	{
		if (!acceptInput)
		{
			return SWFMouseButton.NONE;
		}
		return SWFMouseButton.LEFT | SWFMouseButton.MIDDLE | SWFMouseButton.RIGHT;
	}

	public void FillPlanetName()
	{
		if (planetData == null)
		{
			return;
		}
		Civilization localPlayerCivilization = Client.GetUniverse().GetLocalPlayerCivilization();
		bool isOmni = localPlayerCivilization.IsOmniscient();
		// The fields are appended in a fixed order: name, star name, owned flag, the orbit slot
		// list, planet count, colony toggle flag. SetPlanetName in the movie parses them in that
		// order, so any change must be made on both sides.
		FlashString.Clear();
		// An omniscient player sees live planet data. Otherwise the civilization's known copy is
		// used; with no known copy, the live names are sent and the owned flag is forced to false.
		if (isOmni)
		{
			FlashString.Append(planetData.Name);
			FlashString.Append(planetData.homeStar.Name);
			FlashString.Append(planetData.Colony != null && planetData.Colony.Owner.ID == localPlayerCivilization.ID);
		}
		else if (knowPlanetData != null)
		{
			FlashString.Append(knowPlanetData.Name);
			FlashString.Append(knowPlanetData.HomeStar.Name);
			FlashString.Append(knowPlanetData.knownColony != null && knowPlanetData.knownColony.owner.ID == localPlayerCivilization.ID);
		}
		else
		{
			FlashString.Append(planetData.Name);
			FlashString.Append(planetData.homeStar.Name);
			FlashString.Append(false);
		}
		FlashString.PushStruct();
		int planetCount = 0;
		for (int i = 0; i < planetData.homeStar.GetPlanets().Count; i++)
		{
			Planet planet = planetData.homeStar.GetPlanets()[i];
			// Every orbit slot gets a struct, left empty when the slot is null, so slot positions
			// in the movie match the indices MoveToOrbit receives. planetCount counts only the
			// non-null slots.
			FlashString.PushStruct();
			if (planet != null)
			{
				planetCount++;
				bool isKnown = localPlayerCivilization.IsPlanetKnown(planet);
				int planetColor = (isKnown ? 486237 : 6710886);
				// A known, colonized planet takes its owner's race color, but only when the known
				// data also records the colony.
				if (isKnown && planet.Colony != null)
				{
					KnownPlanetData knownPlanetData = localPlayerCivilization.GetKnownPlanetData(planet);
					if (knownPlanetData != null && knownPlanetData.knownColony != null)
					{
						planetColor = (int)knownPlanetData.knownColony.owner.race.color;
					}
				}
				FlashString.Append(planet.ID == planetData.ID);
				FlashString.Append(planetColor);
			}
			FlashString.PopStruct();
		}
		FlashString.PopStruct();
		FlashString.Append(planetCount);
		FlashString.Append(guidedTutorialShowColonyToggle && localPlayerCivilization.Colonies.Count > 1);
		// The header color keeps this default unless the known colony has a non-local owner and is
		// not deleted, in which case that owner's race color is used.
		uint color = 11454945u;
		if (knowPlanetData != null && knowPlanetData.knownColony != null && knowPlanetData.knownColony.owner != null && !knowPlanetData.knownColony.owner.IsLocal(true) && !knowPlanetData.knownColony.IsDeleted())
		{
			color = knowPlanetData.knownColony.owner.race.color;
		}
		System.Collections.Generic.List<Civilization> list = System.Linq.Enumerable.ToList(planetData.homeStar.GetCivilizations());
		// True only when the star holds exactly one civilization and that civilization is the
		// local owner of the known colony.
		bool isOnlyLocalCivilization = knowPlanetData != null && knowPlanetData.knownColony != null && list.Count == 1 && list[0] == knowPlanetData.knownColony.owner && knowPlanetData.knownColony.owner.IsLocal(true);
		CallSWFMethod("SetPlanetName", FlashString.ToString(), color.ToString(), isOnlyLocalCivilization);
	}

	public void RenameSystem()
	{
		GenericUIState genericUIState = new GenericUIState("renameSystem");
		// The modal state is pushed before the popup is added to it, and blurred with an empty
		// movie array before the popup is filled with the planet.
		genericUIState.Modal = true;
		UIManager.Get().PushState(genericUIState);
		SWFPopupRenameSystem renamePopup = genericUIState.AddSWF<SWFPopupRenameSystem>(string.Empty, true, false);
		genericUIState.Blur(true, new SWFMovie[0]);
		renamePopup.Fill(planetData);
	}

	public void MoveToRightPlanet()
	{
		// The planet is not a local colony, so there is nothing to cycle through.
		if (colonyIndex == -1)
		{
			return;
		}
		UIStatePlanet state = UIManager.Get().GetState<UIStatePlanet>(0, string.Empty);
		if (state != null && state.swfPlanet != null)
		{
			// The open planet screen is told it is closing before the camera lock moves to another
			// planet.
			state.swfPlanet.CallSWFMethod("OnScreenClosed");
		}
		Civilization localPlayerCivilization = Client.GetUniverse().GetLocalPlayerCivilization();
		// Wraps past the last colony: with 3 colonies, index 2 moves to 0.
		int nextIndex = colonyIndex + 1;
		if (nextIndex >= localPlayerCivilization.Colonies.Count)
		{
			nextIndex = 0;
		}
		System.Collections.Generic.List<Colony> list = System.Linq.Enumerable.ToList(System.Linq.Enumerable.ThenBy(System.Linq.Enumerable.OrderBy(localPlayerCivilization.colonies, (Colony colony) => colony.ColonizedPlanet.homeStar.Name), (Colony colony) => colony.ColonizedPlanet.orbitIndex));
		// The list is rebuilt with the same ordering as RefreshPlanet, so nextIndex refers to the
		// sequence colonyIndex came from.
		int planetId = list[nextIndex].ColonizedPlanet.ID;
		galaxyView.galaxyCameraController.SetPlanetLock(galaxyView.planets[planetId]);
	}

	public void MoveToLeftPlanet()
	{
		if (colonyIndex == -1)
		{
			return;
		}
		UIStatePlanet state = UIManager.Get().GetState<UIStatePlanet>(0, string.Empty);
		if (state != null && state.swfPlanet != null)
		{
			state.swfPlanet.CallSWFMethod("OnScreenClosed");
		}
		Civilization localPlayerCivilization = Client.GetUniverse().GetLocalPlayerCivilization();
		// Wraps before the first colony: with 3 colonies, index 0 moves to 2.
		int previousIndex = colonyIndex - 1;
		if (previousIndex < 0)
		{
			previousIndex = localPlayerCivilization.Colonies.Count - 1;
		}
		System.Collections.Generic.List<Colony> list = System.Linq.Enumerable.ToList(System.Linq.Enumerable.ThenBy(System.Linq.Enumerable.OrderBy(localPlayerCivilization.colonies, (Colony colony) => colony.ColonizedPlanet.homeStar.Name), (Colony colony) => colony.ColonizedPlanet.orbitIndex));
		int planetId = list[previousIndex].ColonizedPlanet.ID;
		galaxyView.galaxyCameraController.SetPlanetLock(galaxyView.planets[planetId]);
	}

	public void MoveToOrbit(int index)
	{
		// index is an orbit slot position, matching the slot structs that FillPlanetName sends,
		// empty slots included.
		galaxyView.galaxyCameraController.SetPlanetLock(galaxyView.planets[planetData.homeStar.GetPlanets()[index].ID]);
	}

	public void OnBackButton()
	{
		UIManager.Get().GetCurrentState().OnEscape();
		// Holding either Control key also dispatches a camera focus message for this planet after
		// the state has handled escape.
		if (Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl))
		{
			Client.Get().DispatchMessage(new MessageCameraFocuser(planetData, null));
		}
	}

	public void StartGuidedTutorial(MessageGuidedTutorial msgGuidedTutorial)
	{
		FlashString.Clear();
		FlashString.Append(msgGuidedTutorial.planetControlStatus.basis);
		// stage_1 only hides the colony toggle. Other stages add a struct holding the widget key,
		// the constant 1, and the help title and description.
		if (msgGuidedTutorial.planetControlStatus.basis == "stage_1")
		{
			guidedTutorialShowColonyToggle = false;
		}
		else
		{
			FlashString.PushStruct();
			FlashString.Append(msgGuidedTutorial.widgetToFocusKey);
			FlashString.Append(1);
			FlashString.Append(msgGuidedTutorial.keyHelpTitle);
			FlashString.Append(msgGuidedTutorial.keyHelpDescription);
			FlashString.PopStruct();
		}
		CallSWFMethod("SetTutorialState", FlashString.ToString());
	}

	public void DisableGuidedTutorial()
	{
		guidedTutorialShowColonyToggle = true;
		CallSWFMethod("DisabledTutorial");
	}

	public override void OnUpdate()
	{
		base.OnUpdate();
		// While input is disabled, no navigation or back action runs this frame.
		if (AcceptMouseEvents() == SWFMouseButton.NONE)
		{
			return;
		}
		if (GameInput.Get().GetNavigationActionDown("PREVIOUS_ITEM"))
		{
			MoveToLeftPlanet();
		}
		if (GameInput.Get().GetNavigationActionDown("NEXT_ITEM"))
		{
			MoveToRightPlanet();
		}
		if (base.Visible && VelnotoGame.Get().IsHumanPlayersTurn && GameInput.Get().OnUCPEvent("SWFPlanetBasis::OnUpdate"))
		{
			GameInput.Get().setUCPEventHandled();
			OnBackButton();
		}
	}

	public override void OnShowTooltip(string tooltip, params object[] additionalData)
	{
		// Tooltips appear only for colonized planets and are generated from that colony.
		if (planetData != null && planetData.Colony != null)
		{
			UIManager.Get().ShowTooltip(TooltipGenerator.Get().GetTooltip(tooltip, planetData.Colony, additionalData), this, -1f);
		}
	}
}
