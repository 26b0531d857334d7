/*
 * Describes one step of the guided tutorial together with the input rules the UI must apply while
 * that step is active. The parameterless constructor stands for "no tutorial": it leaves input
 * open and flags the tutorial to be disabled. The step constructor locks the top bar and the
 * camera for a given step. inputLockType is a bit mask: -1 locks all star-system input, 0 locks
 * none, and other values are the OR of the targetable types that are allowed. Consumers read the
 * public fields and nested status objects directly, and the helper methods only change those
 * fields.
 */
using System.Collections.Generic;

using UnityEngine;

using Backend;
using Backend.Galaxy;
using Backend.Fleets;

public class MessageGuidedTutorial : Message
{

    /// <summary>
    /// Values are distinct bits (1 and 2).
    /// </summary>
    public enum MouseClickType
    {
        Left = 0x001,
        Right = 0x002,
    }

    /// <summary>
    /// Values follow declaration order from 0 for S00_NoTutorial. The numbers in the names skip,
    /// but the underlying values do not, so inserting a member shifts every later value.
    /// </summary>
    public enum Step
    {
        S00_NoTutorial,

        // Movement Tutorial
        S01_CloseAdvisor,
        S02_SelectFleet,
        S03_FocusCameraOnStar,
        S04_MoveShip,
        S05_MovingShip,
        S06_ColonizeFleetAction,
        S07_ColonizationCinematic,

        // Production Tutorial
        S08_GoToSelectProductionScreen,
        S09_ChooseNextProduction,
        S10_ProductionScreenDone,
        S11_GoToNextColony,
        S12_ReachedNextColony,

        S13_GoToSelectProductionScreen2,
        S14_ChooseNextProduction2,
        S15_ProductionScreenDone2,
        S16_MoveCitizen,
        S17_ExitPlanetView,

        // Research Tutorial
        S18_GoToResearchScreen,
        S19_SelectField,
        S20_ResearchSelectionDone,

        // Turn Tutorial
        S21_GoToNextTurn,
        S22_WaitForNextTurn,

        // Movement 2 Tutorial
        S23_SelectFleet2,
        S24_SelectShip2,
        S25_FocusCameraOnStar2,
        S26_AssignShipMovement,
        S27_SelectFleet3,
        S27_B_FocusCameraOnStar, // This was for the quest. The propper way is to use S25 and S26.
        S29_AssignShipMovement3,

        // Turn Tutorial 2
        S30_FinishCurrentTurn,
        S31_WaitForNextTurn,
        S35_MovePendingFleets,

        // Management Screen Tutorial
        S40_A_SelectEmpireManagement,
        S40_B_CloseEmpireManagement,
        S41_A_SelectResearchManagement,
        S41_E_CloseResearchScreen,
        S43_A_SelectEspionageScreen,
        S43_B_CloseEspionageScreen,
        S45_A_SelectFleetsManagement,
        S45_B_CloseFleetsManagement,
        S47_A_SelectPathToVictory,
        S47_B_GotoTimelineScreen,
        S47_C_ClosePathToVictory,

        // Turn Tutorial 3
        S50_A_FinishCurrentTurn,
        S50_B_WaitForNextTurn,

        // Turn Tutorial 4
        S51_A_MovePendingFleets,
        S51_B_FinishCurrentTurn,
        S51_C_WaitForNextTurn,

        // Buy Ship Tutorial
        S52_A_FocusCameraOnHomePlanet,
        S52_B_EnterHomePlanetColony,
        S52_C_BuyFrigate,
        S52_D_ExitPlanetView,

        // Movement 3 Tutorial
        S53_A_SelectFleet,
        S53_B_AssignShipMovement,

        // Turn Tutorial 5
        S55_A_FinishCurrentTurn,
        S55_B_WaitForNextTurn,

        // Combat Tutorial
        S60_A_WaitForPirates,
        S60_B_SelectViewFleet,
        S60_C_AdvisorNeedFrigateOk,
        S60_D_FocusCameraOnFrigate,
        S60_E_SelectFrigate,
        S60_F_MoveFrigateToWargate,
        S60_G_MovingFrigate,
        S60_H_GuardFleetAction,

        // Production 3 Tutorial
        S61_A_GotoChooseProduction,
        S61_B_GoToSelectProductionScreen,
        S61_C_ChooseNextProduction,
        S61_D_ProductionScreenDone,
        S61_E_ExitPlanetView,

        // Automatic Explore Tutorial
        S62_A_SelectFleet,
        S62_B_AutoExploreFleetAction,
        S62_C_FinishCurrentTurn,
        S62_D_WaitForNextTurn,

        // Automatic Explore Tutorial
        S63_A_SelectFleet,
        S63_B_AutoExploreFleetAction,
        S63_C_FinishCurrentTurn,


        // Tactical Combat Tutorial
        S70_A_WaitForCombat,
        S70_B_GoToTacticalCombat,
        S70_C_EnteredOnTactical,
        S70_D_WaitForTacticalStarts,
        S71_A_SelectFrigate,
        S71_B_PressPlay,
        S72_A_WaitCombatFinished,
        S72_B_ExitTactical,
        S72_C_TacticalResolutionDone,

        // Finish Tutorial
        S80_FinishTutorial
    };

    /// <summary>
    /// Every lock in these defaults starts engaged.
    /// </summary>
    public class FleetControlLockStatus
    {
        public bool lockTabs = true;
        public bool lockActions = true;
        public List<string> lockFocusActions = new List<string>(); // e.g. Battle;
        public bool lockShipSelection = true;
        public bool lockFocusShipScout = true;
    }

    /// <summary>
    /// These defaults leave planet and basis input unlocked, with escape allowed and empty focus
    /// keys.
    /// </summary>
    public class PlanetStatus
    {
        public bool planetInputLocked = false;
        public bool basisInputLocked = false;
        public bool scapeAllowed = true;
        public string basis = string.Empty;
        public string planet = string.Empty;
        public string buildPopup = string.Empty;
        public string buildHighlight = string.Empty;
    }

    private Step currentStep;
    /// <summary>
    /// Set to true only by the parameterless constructor. The step constructor keeps the default
    /// false.
    /// </summary>
    private bool mustDisable;

    /// <summary>
    /// -1 means every star-system target is locked, 0 means none, and any other value is a mask of
    /// GalaxyViewUserInput.TargeteableType bits.
    /// </summary>
    public int inputLockType;
    public bool allowUnselectShip;
    public bool allowCameraInteraction;
    public bool allowCameraZoom;
    public bool lockAllEmpireBottomBar;
    public bool focusOnNextTurnButton;
    public bool focusOnMovePendingFleets;
    public bool lockFleetControlInteraction = true;
    public bool lockPlanetNameInteraction = true;
    public MouseClickType mouseClickType = MouseClickType.Left;
    public bool focusResearchOnTechSelection = true;

    public FleetControlLockStatus fleetControlStatus = new FleetControlLockStatus();
    public PlanetStatus planetControlStatus = new PlanetStatus();

    public string keyHelpTitle;
    public string keyHelpDescription;
    public string widgetToFocusKey;
    public bool topBarInputDisabled;

    // Already computed data
    public VisualNodeData focusedNode;
    public VisualFleet focusedFleet;

    // All-in-one constructor
    public MessageGuidedTutorial()
    {
        // A message built this way reports S00_NoTutorial, and together with mustDisable it tells
        // receivers to turn the tutorial off.
        this.currentStep = Step.S00_NoTutorial;

        // Very weak input locks. Emphasises the selection of fleets and planets
        // Only input-lock the tutorial notification
        this.topBarInputDisabled = false;

        this.mustDisable = true;

        this.allowUnselectShip = true;

        // Default all access to player
        this.lockFleetControlInteraction = false;
        this.lockPlanetNameInteraction = false;
        this.allowCameraInteraction = true;
        this.allowCameraZoom = true;
        // Sets the mask to 0 and allows deselecting fleets.
        this.UnlockAllStarSystemInput();
    }

    //Constructor with locked input for all except the continue button
    public MessageGuidedTutorial(Step step)
    {
        // Fields not set here keep their initializers, so fleet control and planet name
        // interaction stay locked and inputLockType stays 0 until a lock method is called.
        this.currentStep = step;
        this.topBarInputDisabled = true;

        this.allowUnselectShip = true;
        this.allowCameraInteraction = false;
        this.allowCameraZoom = false;
    }

    public bool MustLockAllInput
    {
        get
        {
            // True only when the mask equals -1. A mask holding some allowed types, such as 1,
            // does not count as fully locked.
            return this.inputLockType == -1;
        }
    }

    public bool MustDisableTutorial
    {
        get
        {
            return this.mustDisable;
        }
    }

    public bool AllowCameraInteraction
    {
        get
        {
            return allowCameraInteraction;
        }
        set { allowCameraInteraction = value; }
    }

    public bool AllowCameraZoom
    {
        get
        {
            return allowCameraZoom;
        }
    }

    // Current Step
    public Step CurrentStep { get { return currentStep; } }

    /// <summary>
    /// ORs the type's bit into the mask. Starting from 0 and appending types 1 and 2 gives 3. Once
    /// the mask is -1, every bit is already set, so appending leaves it at -1.
    /// </summary>
    public void AppendInputLockType(GalaxyViewUserInput.TargeteableType allowedType, int minJumps = -1)
    {
        this.inputLockType |= (int)allowedType;
    }

    /// <summary>
    /// Locking all input also forbids deselecting the fleet.
    /// </summary>
    public void LockAllStarSystemInput()
    {
        this.inputLockType = -1;
        SetupAllowUnselectFleet(false);
    }

    public void UnlockAllStarSystemInput()
    {
        this.inputLockType = 0;
        SetupAllowUnselectFleet(true);
    }

    public void SetupAllowUnselectFleet(bool allow = true)
    {
        this.allowUnselectShip = allow;
    }

    /// <summary>
    /// Reopens camera, fleet control and star-system input in one call.
    /// </summary>
    internal void FreeAllFleetActions()
    {
        this.AllowCameraInteraction = true;
        this.allowUnselectShip = true;
        this.lockFleetControlInteraction = false;
        this.UnlockAllStarSystemInput();
    }
}
