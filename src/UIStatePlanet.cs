/*
 * Drives the planet view. On push it clears states down to the starmap, switches the galaxy stage
 * into planet mode, hides the star's 3D name and classifies the planet as empty, owned or alien
 * from colony ownership, revolt status and the local civilization's knowledge; that context
 * decides which movies load and whether full mode is used. OnPresented reapplies full mode,
 * filters alien intelligence and opens a queued build popup. OnMessage reacts to tutorial steps,
 * biome changes and star renames, and OnPopped undoes the observers, camera mask and tutorial
 * locks set up earlier. Escape closes the build popup first, then the planet movie.
 */
using Backend;
using Backend.Civilizations;
using Backend.Core;
using Backend.Galaxy;
using Backend.Settlements;
using LedCSharp;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;


public class UIStatePlanet : UIState
{
	public static string Identifier = "UIStatePlanet";
	/// <summary>
	/// Chosen once in OnPushed; later calls read it to decide full mode, build-popup behaviour and
	/// keyboard colours.
	/// </summary>
	private enum ContextType
	{
		emptyPlanet,
		ownedColony,
		alienColony,
		minorColony
	}

	public StarIcon currentStarVisual;
	public PlanetInfo currentPlanetVisual;
	public Planet currentPlanet;

	public SWFPlanetBasis swfPlanetBasis;
	public SWFPlanet swfPlanet;
	public SWFBuildPopup swfBuildPopup;
	public SWFUncolonizedPlanet swfUncolonizedPlanet;

	private ContextType currentContext;


	/// <summary>
	/// When true, no structures are built and the planet movie only runs RefreshPlanet.
	/// </summary>
	public bool triggeredByCombat;
	/// <summary>
	/// Set while a tutorial step other than S00_NoTutorial is active, cleared in OnPopped.
	/// </summary>
	private bool runningGuidedTutorial = false;
	/// <summary>
	/// Set by GoToProduction and consumed by the next OnPresented.
	/// </summary>
	private bool openProductionOnPresent = false;
	/// <summary>
	/// Set by OnFullPlanetPopped for alien colonies; the next OnPresented escapes the view.
	/// </summary>
	private bool closingUI = false;
	/// <summary>
	/// Copied from each tutorial message; while false OnEscape swallows the key.
	/// </summary>
	private bool canEscape = true;

	public UIStatePlanet(Planet planet, bool triggeredByCombat) : base(string.Empty)
	{
		if (currentPlanetVisual != null)
		{
			currentPlanetVisual.structureBuilder.RemoveAllBuildings();
		}

		currentPlanet = planet;
		this.triggeredByCombat = triggeredByCombat;
	}

	public override void OnUpdate(bool isCurrentState)
	{
		base.OnUpdate(isCurrentState);
	}

	public override void OnPushed(UIState from)
	{
		// destroy starmap globe
		ClearUntil<UIStateStarmap>();

		StageGalaxyView stage = GameStage.Ref.GetStage<StageGalaxyView>();
		stage.OnPlanetView(true);

		Client.Get().RegisterMessageObserver<MessageOnPlanetBiomeChanged>(this, -1);

		// The star and planet visuals are looked up by backend ID on the galaxy stage.
		currentStarVisual = stage.stars[currentPlanet.homeStar.ID];
		currentStarVisual.name3D.gameObject.SetActive(false);

		currentPlanetVisual = stage.planets[currentPlanet.ID]; 
		currentPlanetVisual.gameObject.SetActive(true);

		Civilization localCiv = Client.GetLocalPlayerCivilization();

		// step 2: set context
		if (currentPlanet.Colony == null)
		{
			currentContext = ContextType.emptyPlanet;
		}
		else if (currentPlanet.Colony.Owner == localCiv && !currentPlanet.Colony.IsInRevolt)
		{
			currentContext = ContextType.ownedColony;
		}
		else if (currentPlanet.Colony.Owner is MajorCivilization)
		{
			KnownPlanetData knownData = localCiv.GetKnownPlanetData(currentPlanet);
			if (knownData != null && knownData.HasColony) currentContext = ContextType.alienColony;
			else currentContext = ContextType.emptyPlanet;
		}
		else
		{
			currentContext = ContextType.emptyPlanet;
		}

		// rules contexts for planet spot bars
		bool viewAsAlien = false;

		if (localCiv != null)
		{
			if (localCiv.IsOmniscient())
				viewAsAlien = viewAsAlien || false;

		}

		// Step 3: load move and fill movies
		// planet basis is fundamental for all statuses
		swfPlanetBasis = AddSWF<SWFPlanetBasis>("PlanetView/PlanetBasis.swf");
		swfPlanetBasis.Refresh();

		if (currentContext == ContextType.emptyPlanet)
		{
			if (Client.GetUniverse().showAllPlanets)
				viewAsAlien = viewAsAlien || true;

			// && binds tighter than ||, so viewAsAlien alone suffices; otherwise the planet must
			// be both explored by and known to the local civilization.
			if (viewAsAlien || currentPlanet.WasExploredBy(localCiv) && localCiv.IsPlanetKnown(currentPlanet)) // local civ okays.
			{
				swfUncolonizedPlanet = AddSWF<SWFUncolonizedPlanet>("PlanetView/UncolonizedPlanet.swf");
				swfUncolonizedPlanet.FillPlanetInfo(currentPlanet);
			}

		}
		else if (currentContext == ContextType.ownedColony || (currentContext == ContextType.alienColony && viewAsAlien))
		{
			swfPlanet = AddSWF<SWFPlanet>("PlanetView/Planet.swf");
			if (!triggeredByCombat)
			{
				// create as many vertex as number of structures
				var structTypes = new ColonyStructureType[0];
				// One sphere vertex per worker-free structure type compatible with this planet and
				// civilization is built before SetBuildingsOnPlanet places the colony's actual
				// structures.
				SerializedData<ColonyStructureType>.ToArray(out structTypes);
				structTypes = structTypes.Where(structure => { return !structure.requiresWorker && structure.IsCompatible(currentPlanet, localCiv); }).ToArray();
				currentPlanetVisual.structureBuilder.BuildSphereVertices(structTypes.Length);
				SetBuildingsOnPlanet();
				swfPlanet.Refresh();
			}
			else
			{
				// the combat's view fills no panel, but the movie follows this planet's refreshes
				swfPlanet.RefreshPlanet();
			}
			swfPlanetBasis.IsFullMode(false);
			swfPlanet.IsFullMode(false);
		}
		else if (currentContext == ContextType.alienColony)
		{
			swfPlanet = AddSWF<SWFPlanet>("PlanetView/Planet.swf");
			if (!triggeredByCombat)
			{
				swfPlanet.Refresh();
			}
			else
			{
				swfPlanet.RefreshPlanet();
			}
			if (!triggeredByCombat)
			{
				(UIManager.Get().GetCurrentState() as UIStatePlanet).ShowFullPlanet();
			}
			swfPlanetBasis.IsFullMode(true);
			swfPlanet.IsFullMode(true);
		}

		// Removes the EmpireRing layer bit from the camera mask; for layer 9 that clears bit value
		// 512. OnPopped sets it back.
		GameStage.Ref.gameCamera.cullingMask &= ~(1 << (LayerMask.NameToLayer("EmpireRing")));

		Client.Get().RegisterMessageObserver<MessageOnStarRenamed>(this);
		VelnotoGame.Get().MsgSink.RegisterObserver<MessageGuidedTutorial>(this);
		VelnotoGame.Get().DispatchMessage(new MessagePlanetViewChanged(MessagePlanetViewChanged.ChangeType.PlanetViewOpened));

	}

	public override void OnPresented(UIState from)
	{
		// After the full-planet view closes for an alien colony, the whole planet view is escaped
		// at once.
		if (currentContext == ContextType.alienColony && closingUI)
		{
			OnEscape();
			closingUI = false;
			return;
		}

		Civilization localCiv = Client.GetLocalPlayerCivilization();
		bool connectWithAlien = false;
		bool omniVision = false;

		if (localCiv != null)
		{
			// connectWithAlien is true when the civilization is omniscient, has any fleet at the
			// planet, or is a major civilization that infiltrated this colony; it decides how much
			// alien intelligence is shown.
			if ((localCiv.IsOmniscient()) || (currentPlanet.HasAnyFleet(localCiv) != null) ||
				((localCiv is MajorCivilization) && (localCiv as MajorCivilization).IsColonyInfiltrated(currentPlanet.ID)))
				connectWithAlien = true;
		}

		if (swfPlanet != null)
		{
			swfPlanet.IsFullMode(currentContext == ContextType.alienColony && !omniVision);
			if (!triggeredByCombat && currentContext == ContextType.alienColony)
			{
				swfPlanet.FilterAvailableIntelligence(connectWithAlien);
			}
		}

		if (swfPlanetBasis != null)
		{
			swfPlanetBasis.IsFullMode(currentContext == ContextType.alienColony && !omniVision);
		}

		if (openProductionOnPresent)
		{
			OpenBuildPopup();
			openProductionOnPresent = false;
		}
	}

	/// <summary>
	/// Needs swfPlanet, swfPlanetBasis and a colony, so it only applies in owned or alien contexts.
	/// </summary>
	public void OpenBuildPopup()
	{
		swfBuildPopup = AddSWF<SWFBuildPopup>(string.Empty);
		swfBuildPopup.Fill(currentPlanet.Colony, true);
		Blur(true);
		swfPlanet.Blur(true);
		swfPlanetBasis.Blur(true);

		swfPlanet.OnBuildPopupOpen(true);
	}

	public void AllowBasisInput(bool allow)
	{
		swfPlanetBasis.acceptInput = allow;
	}

	/// <summary>
	/// Returns true to absorb the event only for alien colonies.
	/// </summary>
	public bool OnFullPlanetPopped()
	{
		closingUI = (currentContext == ContextType.alienColony);
		return closingUI; //true - indicates the absorption of the event
	}

	public override void OnPopped(UIState to)
	{
		VelnotoGame.Get().MsgSink.UnregisterObserver<MessageGuidedTutorial>(this);
		Client.Get().UnregisterMessageObserver<MessageOnPlanetBiomeChanged>(this);
		Client.Get().UnregisterMessageObserver<MessageOnStarRenamed>(this);
		VelnotoGame.Get().DispatchMessage(new MessagePlanetViewChanged(MessagePlanetViewChanged.ChangeType.PlanetViewClosed));

		// Unregisters the same observers registered in OnPushed and removes the planet's structure
		// visuals.
		currentPlanetVisual.structureBuilder.RemoveAllBuildings();
		currentStarVisual.name3D.gameObject.SetActive(true);
		UIManager.Get().DispatchMessage<UIStateStarmap>(new Message("ShowEmpireBar"));

		GameStage.Ref.gameCamera.cullingMask |= (1 << LayerMask.NameToLayer("EmpireRing")) ;

		// Any tutorial lock is lifted so input works again if the view is reopened.
		if (runningGuidedTutorial)
		{
			canEscape = true;
			runningGuidedTutorial = false;
			swfPlanetBasis.inputDisabled = false;
			swfPlanetBasis.DisableGuidedTutorial();
			if (swfPlanet != null)
			{
				swfPlanet.inputDisabled = false;
				swfPlanet.DisableGuidedTutorial();
			}
			if (swfBuildPopup != null)
			{
				swfBuildPopup.DisableGuidedTutorial();
			}
		}

		StageGalaxyView stage = GameStage.Ref.GetStage<StageGalaxyView>();
		stage.OnPlanetView(false);
	}

	public void BuildPopupRemove()
	{
		// Values are reset before the movie is removed.
		swfBuildPopup.ResetValues();
		RemoveSWF<SWFBuildPopup>(true);

		swfPlanet.OnBuildPopupOpen(false);

		Blur(false);
	}

	public bool isBuildPopupOpen()
	{
		return movies.Contains(swfBuildPopup);
	}

	public override bool OnEscape()
	{
		if (!base.OnEscape())
		{
			// A tutorial step forbidding escape consumes the key without closing anything.
			if (!canEscape) return true;


			if (isBuildPopupOpen())
			{
				BuildPopupRemove();
			}
			else
			{
				if (swfPlanet != null) swfPlanet.Close();
				Client.Get().DispatchMessage(new MessageOnScreenClosed(Identifier));
				// hide planet and show star again.
				var stage = GameStage.Ref.GetStage<StageGalaxyView>();
				stage.galaxyCameraController.SetPlanetLock(null);
			}
		}

		// Returns true whatever happened, so escape never propagates past this state.
		return true;
	}

	public void UpdateBuildPopup()
	{
		if (movies.Contains(swfBuildPopup))
		{
			swfBuildPopup.Fill(currentPlanet.Colony, false);
		}
	}

	/// <summary>
	/// Builds one StructureData per placed structure and groups them by every type code each
	/// carries. For structures A with types {1,2} and B with type {2}, the groups are 1:[A] and
	/// 2:[A,B], so areasCount is 2. The product of colony ID and planet ID is passed alongside:
	/// colony 3 on planet 7 gives 21.
	/// </summary>
	private void SetBuildingsOnPlanet()
	{
		if (!currentPlanetVisual.structureBuilder)
		{
			Debug.LogWarning("Visual Planet without StructureSpotsBuilder component. Unable to continue.");
			return;
		}

		var placedStructures = currentPlanet.Colony.GetStructures();
		var internalStructuresData = new List<StructureSpotsBuilder.StructureData>(placedStructures.Count);

		int category = -1;
		int size = placedStructures.Count;

		Dictionary<int, List<StructureSpotsBuilder.StructureData>> StructuresByType = new Dictionary<int,List<StructureSpotsBuilder.StructureData>>();

		ColonyStructureType currentStructure = null;
		for (int i = 0; i < size; ++i)
		{
			currentStructure = placedStructures[i];
			var structure = new StructureSpotsBuilder.StructureData();
			structure.name = currentStructure.GetIcon(currentPlanet.Colony.Owner.race.filename, "holographic");
			structure.key = currentStructure.key;
			structure.color = Utils.IntToColor(currentPlanet.Colony.Owner.race.color);
			structure.category = currentStructure.GetStructureTypes();
			internalStructuresData.Add(structure);

			for (int type = 0; type < currentStructure.GetStructureTypes().Length;type++)
			{
				category = currentStructure.GetStructureType(type);
				if (!StructuresByType.ContainsKey(category))
				{
					List<StructureSpotsBuilder.StructureData> categories = new List<StructureSpotsBuilder.StructureData>();
					StructuresByType.Add(category, categories);
				}
				StructuresByType[category].Add(structure);
			}

		}

		currentPlanetVisual.structureBuilder.areasCount = StructuresByType.Count;
		currentPlanetVisual.structureBuilder.SetBuildings(internalStructuresData.ToArray(), currentPlanet.Colony.ID * currentPlanet.ID);

		currentPlanetVisual.structureBuilder.HideAreas();
		// Hides every area and then calls ShowArea with -1.
		currentPlanetVisual.structureBuilder.ShowArea(-1);
	}

	/// <summary>
	/// Toggles only when not already showing, so repeated calls cannot flip the view back off.
	/// </summary>
	public void ShowFullPlanet()
	{
		var stage = GameStage.Ref.GetStage<StageGalaxyView>();
		if (!stage.galaxyCameraController.showFullPlanet)
		{
			stage.galaxyCameraController.ToggleShowFullPlanet(triggeredByCombat);
		}
	}

	public override void OnMessage(Message message)
	{
		if (message.IsType<MessageGuidedTutorial>())
		{
			// Disable all buttons not included in the step.
			// Do not process other instances or messages.
			MessageGuidedTutorial msg = message.Cast<MessageGuidedTutorial>();
			MessageGuidedTutorial.Step currentStep = msg.CurrentStep;

			runningGuidedTutorial = (currentStep == MessageGuidedTutorial.Step.S00_NoTutorial) ? false : true;

			// When planet input is unlocked, an empty planet target disables the tutorial and a
			// named one starts it; a locked planet always has its tutorial disabled.
			if (swfPlanet != null && !msg.planetControlStatus.planetInputLocked)
			{
				// DEACTIVATE
				if (string.IsNullOrEmpty(msg.planetControlStatus.planet))
				{
					// Furthermore the User can't click on the planet.
					swfPlanet.DisableGuidedTutorial();
				}
				else
				{
					swfPlanet.StartGuidedTutorial(msg);
				}
			}
			else if (swfPlanet != null)
			{
				swfPlanet.DisableGuidedTutorial();
			}

			// Basis tutorial state changes only when basis input is unlocked; input flags and
			// escape permission are then copied from the step.
			if (!msg.planetControlStatus.basisInputLocked)
			{
				if (string.IsNullOrEmpty(msg.planetControlStatus.basis))
				{
					swfPlanetBasis.DisableGuidedTutorial();
				}
				else
				{
					swfPlanetBasis.StartGuidedTutorial(msg);
				}
			}

			if (swfBuildPopup != null  && !string.IsNullOrEmpty(msg.planetControlStatus.buildPopup))
			{
				swfBuildPopup.StartGuidedTutorial(msg);
			}

			swfPlanetBasis.inputDisabled = msg.planetControlStatus.basisInputLocked;
			if (swfPlanet != null) swfPlanet.inputDisabled = msg.planetControlStatus.planetInputLocked;
			canEscape = msg.planetControlStatus.scapeAllowed;
		}
		else if (message.IsType<MessageOnPlanetBiomeChanged>())
		{ 
			var oMsg = message as MessageOnPlanetBiomeChanged;

			// Only biome changes for this planet, matched by ID, update the visual and refill
			// whichever movie is open.
			if (oMsg.PlanetChanged.ID == this.currentPlanet.ID)
			{
				currentPlanetVisual.ChangeBiome(oMsg.NewBiome);
				if (swfPlanet != null) swfPlanet.Refresh();
				if (swfUncolonizedPlanet != null) swfUncolonizedPlanet.FillPlanetInfo(currentPlanet);
			}
		}
		else if (message.IsType<MessageOnStarRenamed>())
		{
			swfPlanetBasis.FillPlanetName();
		}
    }

	internal void GoToProduction()
	{
		openProductionOnPresent = true;
	}

	#region keyboard

	protected override void ApplyKeyboardScheme()
	{
		base.ApplyKeyboardScheme();

		LogitechKeyboardManager.Get().SetKey(LGKey.ESC, LGColors.GENERIC_LightBlue);

		// Colours keys only for an owned colony. Morale below MORALE_TOLERANCE and a pollution ETA
		// of zero or more make their keys pulse.
		if (currentContext == ContextType.ownedColony && swfPlanet.planet != null && swfPlanet.planet.Colony != null)
		{
			LogitechKeyboardManager.Get().SetKey(LGKey.F1, LGColors.FOOD_Green_Filled);
			LogitechKeyboardManager.Get().SetKey(LGKey.F2, LGColors.CREDITS_Yellow_Filled);
			LogitechKeyboardManager.Get().SetKey(LGKey.F3, LGColors.MILITARY_Purple_Filled);
			var afterMath = LogitechKeyboardManager.Get().GetKey(LGKey.F4);
			afterMath.Set(LGColors.MORALE_Grey_Filled);
			if (swfPlanet.planet.Colony.Morale < Colony.MORALE_TOLERANCE)
				afterMath.Pulse = true;

			var polution = LogitechKeyboardManager.Get().GetKey(LGKey.F5);
			polution.Set(LGColors.GENERIC_Red_Pollution);
			if (swfPlanet.planet.Colony.GetPollutionETAToDowngradeBiome(true) >= 0)
				polution.Pulse = true;

			// Cell i colours the key i places along from Q, A or Z; -1 skips the key, 1 is filled
			// and any other value is empty.
			for (int i = 0; i < swfPlanet.researchCells.Length; ++i)
			{
				if (swfPlanet.researchCells[i] == -1) continue;
				var color = (swfPlanet.researchCells[i] == 1) ? LGColors.RESEARCH_LightBlue_Filled : LGColors.RESEARCH_LightBlue_Empty;
				LogitechKeyboardManager.Get().GetKey(LGKey.Q, i).Set(color);
			}
			for (int i = 0; i < swfPlanet.foodCells.Length; ++i)
			{
				if (swfPlanet.foodCells[i] == -1) continue;
				var color = (swfPlanet.foodCells[i] == 1) ? LGColors.FOOD_Green_Filled : LGColors.FOOD_Green_Empty;
				LogitechKeyboardManager.Get().GetKey(LGKey.A, i).Set(color);
			}
			for (int i = 0; i < swfPlanet.productionCells.Length; ++i)
			{
				if (swfPlanet.productionCells[i] == -1) continue;
				var color = (swfPlanet.productionCells[i] == 1) ? LGColors.PRODUCTION_Orange_Filled : LGColors.PRODUCTION_Orange_Empty;
				LogitechKeyboardManager.Get().GetKey(LGKey.Z, i).Set(color);
			}
		}

		// Sends all key changes made above to the keyboard.
		LogitechKeyboardManager.Get().Flush();
	}

	#endregion
}
