/*
 * Runs the player's side of a Unity tactical battle. Each frame it reads hotkeys and mouse input,
 * keeps the hovered, selected and highlighted ship and squadron visuals up to date, and turns
 * clicks into order actions sent through Backend.Core.Client. Update runs ProcessKeyCommands and
 * then, in game state, auto-pause, hover and box selection, cursor, order input and the pruning of
 * ships that cannot take orders; OnGUI draws the selection box and integrity bars. Targeted orders
 * take two steps: a button or slot handler stores a pending state (playerInputState,
 * weaponToFireIdx or the ready-to-fire special), and the next click resolves and clears it. The
 * battle opens with ShowIntro playing cinematic takes until OnIntroComplete switches to game state
 * and picks a camera. It ends with a victory popup whose delay OnShipDestroyed sets per side,
 * while guided-tutorial messages received in OnMessage limit hotkeys, auto-pause and which ship
 * may be selected.
 */
using UnityEngine;

using System.Collections.Generic;
using System.Linq;

using Vectrosity;

using System;

using Backend;

using Backend.Tactical;
using Backend.Fleets;
using Backend.Civilizations;

using GameCore.Utils;

using Velnoto;


using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Linq;


/// <summary>
/// Registered as an IMessageReceiver only between OnEnable and OnDisable, so guided-tutorial steps
/// reach OnMessage only while the component is enabled.
/// </summary>
public class TacticalController : MonoBehaviour, IMessageReceiver {
	private StageTacticalView stv;

   public TacticalCamera tacticalCamera; 

   public CinematicCamera cinematicCamera;

   private CameraMode defaultCamera;

   public CameraMode cameraMode;
	
	/// <summary>
	/// Pending special-module use. squadronReadyToFire and specialReadyToFire are set together by
	/// OnUseSlot(string) or OnUseRamming and cleared together by ClearPendingActions. While they
	/// are set, UpdateShipSelection skips selection and CheckTargeteableWeapon consumes the next
	/// click. specialNeedsTargetShip picks between a hovered-enemy target and a ground position.
	/// weaponToFireIdx is a separate pending single-weapon attack, where -1 means none.
	/// </summary>
	private Backend.Tactical.TacticalSquadron squadronReadyToFire = null;
	private Backend.Fleets.WeaponSlot specialReadyToFire = null;
	private int weaponToFireIdx = -1;
	private bool specialNeedsTargetShip = false;

   // Integrity bars
   public AnimationCurve barScale = new AnimationCurve();
   /// <summary>
   /// Layout inputs for DrawIntegrityBar. Widths are in screen pixels before the zoom-based
   /// barScale multiplier, and offsets move the bar relative to the ship's highest projected point.
   /// </summary>
   public float barHeight = 4f;
   public float barIconOffsetX = 0f;
   public float barIconOffsetY = 0f;
   public float barOffsetX = 50f;
   public float barOffsetY = 50f;
   public float barOffsetYRatio = 5f;
   /// <summary>
   /// Evaluated at the current camera zoom and used as the root exponent that shrinks the
   /// hull-dependent part of the bar width. The default runs from 1 at zoom 0 to 2 at zoom 1.
   /// </summary>
   public AnimationCurve barWidthExpScaleByZoom = AnimationCurve.Linear(0f, 1f, 1f, 2f);
   public float barWidthBase = 25f;
   public float barWidthByHull = 40f;
   public float barWidthByHP = 0f;
   public float barSeparation = 2f;
   public Vector3 barMonsterOffset = new Vector3(0f, 0f, 0f);
   public Color barStepColor = Color.black;
   public float barSmallStep = 25f;
   public float barBigStep = 100f;
   public float barSmallCutOut = 500f;

	GameInput input;
   private MessageGuidedTutorial.Step guidedTutStep = MessageGuidedTutorial.Step.S00_NoTutorial;
   TacticalShipVisual guidedTutShipToSelect = null;
   public float squadronRepulseSpeed = 1f;

   int currentSelectedSquadronIdx = 0;
   int currentAllSquadronIdx = 0;
   /// <summary>
   /// The selection is kept both per ship and per squadron. A squadron stays in selectedSquadrons
   /// only while at least one of its ships is in selectedShips, and the removal paths
   /// (UnselectShip, FillSelectedSquadrons, OnShipDestroyed) check this by counting the remaining
   /// ships of the same squadron.
   /// </summary>
   public HashSet<TacticalSquadronVisual> selectedSquadrons = new HashSet<TacticalSquadronVisual>();
   public TacticalShipVisual currentHoveredShip = null;
   public HashSet<TacticalShipVisual> selectedShips = new HashSet<TacticalShipVisual>();
	/// <summary>
	/// Scratch sets for bracket-key cycling. ClearSelectedShips empties them, and FillAllSquadrons
	/// rebuilds them from every selectable player ship.
	/// </summary>
	public HashSet<TacticalSquadronVisual> allSquadrons = new HashSet<TacticalSquadronVisual>();
	public HashSet<TacticalShipVisual> allShips = new HashSet<TacticalShipVisual>();

	// Box Selection
	public bool selectingShips = false;
   /// <summary>
   /// Screen position where the current left drag began. UpdateSelectionRect and OnGUI measure the
   /// box from it.
   /// </summary>
   Vector3 selectingStartPos = Vector3.zero;
	Rect selectionRect = new Rect(0, 0, 0, 0);
	Rect selectedShipsRect = new Rect(0, 0, 0, 0);

   /// <summary>
   /// Count is not a usable mode. CycleCameraMode uses it as the wrap point.
   /// </summary>
   public enum CameraMode
   {
      TopDown,
      Free,
      Cinematic,
      Count
   }

   /// <summary>
   /// Values stored in the "StartCameraMode" gameplay setting. CameraConfigToCameraMode collapses
   /// all of them except Cinematic to Free.
   /// </summary>
   public enum TacticalConfigCameraMode
   {
      None,
      TopDown,
      Isometric,
      Cinematic
   }

   /// <summary>
   /// A pending click action armed by a button, hotkey or weapon slot. UpdateGameInput resolves it
   /// on the next left click and resets it to None.
   /// </summary>
   enum PlayerInputState
   {
      None,
      AboutToMove,
      AboutToAttack,
		AboutToAttackWithSlot,
      AboutToDefend,
   }

   PlayerInputState playerInputState = PlayerInputState.None;
   /// <summary>
   /// The kind of order that UpdateGameInput builds this frame. None means no order is sent.
   /// </summary>
   private enum TacticalOrderTypes
   {
      None,
      Move,
      Attack,
		FocusAttack,
      Defend
   }

   /// <summary>
   /// Speed multipliers sent in ActionTacticalTimeCompression. The SLOW_DOWN and SPEED_UP hotkeys
   /// step through this list, so index 0 sends 0f and index 4 sends 1f.
   /// </summary>
   public float[] timeCompressionValues = new float[] {
		0f,
		0.25f,
		0.5f,
		0.75f,
      1f,
		1.5f,
		2f,
		3f,
		4f,
		8f
	};

   /// <summary>
   /// Index i matches hotkey FORMATION_1 + i in ProcessKeyCommands, so the order of these keys is
   /// the order of the formation hotkeys.
   /// </summary>
   public string[] formationStrings = new string[] 
   {
      "formation_circle",
      "formation_square",
      "formation_arrow",
      "formation_line"
   };

   /// <summary>
   /// Auto-pause delays counted down against GameTime.deltaTime. CurrentPauseIdx selects one,
   /// wrapping modulo the array length.
   /// </summary>
   public int[] autoPauseTimes = new int[] {
		5,
		10,
		20,
      30
   };

   int currentPauseIdx = 0;
   public bool autoPaused = false;
   public float autoPauseTimer = 0f;
   public bool autoPauseEnabled = false;
   /// <summary>
   /// Starts at index 4, which is 1f in timeCompressionValues.
   /// </summary>
   public int currentTimeCompressionIndex = 4;
   public int lastTimeCompressionIndex = 4;

   /// <summary>
   /// Stored as an int in the "ShowHealthBar" setting. Count is the point where the HEALTH_BAR_MODE
   /// hotkey wraps back to AlwaysOff.
   /// </summary>
   enum IntegrityBarModes
   {
      AlwaysOff,
      AlwaysOn,
      SelectedOnly,
      DamagedOnly,
      Count
   }
   public int currentIntegrityBarMode = 0; // Keep in sync with ToH optiom
   public bool showDamageFeedback = false;
   public Texture2D dummyTexture;

   /// <summary>
   /// Ten hotkey groups, one per digit key 0 to 9. OnEnable replaces this array and fills every
   /// slot with an empty list, so no slot is null during play.
   /// </summary>
   List<TacticalShipVisual>[] commandGroups = new List<TacticalShipVisual>[10];

   // Victory
   float[] victoryPopupTime = new float[2];
   /// <summary>
   /// Counts up only after the battle has ended. It is compared with victoryPopupTime at the losing
   /// side's index, and both entries are overwritten by OnShipDestroyed with the hull's
   /// tacticalVictoryDelay.
   /// </summary>
   float victoryPopupTimer = 0f;

   // Debug Flags
   bool showDestinyDebug = false;
   /// <summary>
   /// Debug toggles that nothing in this class sets. showTweaking and showBlueprintDebug also make
   /// Update skip the whole game-input chain.
   /// </summary>
   bool showTweaking = false;
   bool showOrdersDebug = false;
   bool showAvoidDebug = false;
   bool showCollisionGrid = false;
   bool showReorderDebug = false;
   bool showFormationBox = false;
   bool showBlueprintDebug = false;

	// Squadron creation position
	public Vector3 squadronCreationPos = Vector3.zero;

   bool inputDisabled = false;

   /// <summary>
   /// Selected ships that currently cannot take orders. UpdateSelectedShips unselects them and puts
   /// them back when they can take orders again and their squadron is still selected.
   /// </summary>
   private List<TacticalShipVisual> selectedShipsIgnoringOrders = new List<TacticalShipVisual>();

   // Reorder debug
   [NonSerialized]
   protected List<TacticalShip> toOrderShips = new List<TacticalShip>();
   /// <summary>
   /// Working lists for DrawReorder. toOrderShips is emptied one ship per formation slot as slots
   /// are matched.
   /// </summary>
   [NonSerialized]
   protected List<TacticalShip> orderedShips = new List<TacticalShip>();
   [NonSerialized]
   protected List<TacticalSquadron.SquadronPositionInfo> orderedPositions = new List<TacticalSquadron.SquadronPositionInfo>();
   /// <summary>
   /// Marker objects that DrawReorder creates on first use: ten slot cubes and one squadron-center
   /// cube.
   /// </summary>
   private GameObject[] cubes;
   private GameObject centerCube;
   private float dbgSendFormation;

   /// <summary>
   /// Shortcut to the battlefield of the cached StageTacticalView. It requires Start to have set
   /// stv.
   /// </summary>
   public Battlefield Battlefield {
  get {
    return stv.Battlefield;
  }
   }

   // GAME START
   #region Game start
	private void Awake() {
	}

	// Use this for initialization
	void Start() {
		// Caches the stage view that almost every method uses. ShowIntro and SetCameraMode guard
		// against it still being null.
		stv = GameStage.Ref.GetStage<StageTacticalView>();

      input = GameInput.Get();

      // Victory
      victoryPopupTime[0] = 3f;
      // Both sides start with a 3-second victory-popup delay, later replaced per side by
      // OnShipDestroyed.
      victoryPopupTime[1] = 3f;
	}

   void OnEnable() {
      // Camera
      defaultCamera = CameraConfigToCameraMode((TacticalConfigCameraMode)UserSettings.GetSettings(UserSettings.Type.Gameplay).GetInt("StartCameraMode", -1));
      // cameraMode and defaultCamera both come from "StartCameraMode". A missing setting reads -1,
      // which maps to Free.
      cameraMode = CameraConfigToCameraMode((TacticalConfigCameraMode)UserSettings.GetSettings(UserSettings.Type.Gameplay).GetInt("StartCameraMode", -1));

      // Pause
		autoPauseEnabled = UserSettings.GetSettings(UserSettings.Type.Gameplay).GetBool("TacticalPauseEnable", false);
		// Goes through the property setter, so the index is wrapped and the auto-pause countdown
		// is re-armed with the matching delay.
		CurrentPauseIdx = UserSettings.GetSettings(UserSettings.Type.Gameplay).GetInt("TacticalPauseIndex", 0);

      // Victory
      victoryPopupTimer = 0f;

      // Time compression
      currentTimeCompressionIndex = 4;
      // Time compression is reset on every enable. The current index goes back to 4 (1f).
      lastTimeCompressionIndex = 0;

      // Command groups do not survive the component being disabled and enabled again.
      commandGroups = new List<TacticalShipVisual>[10];
      for (int i = 0; i < commandGroups.Length; i++) {
         commandGroups[i] = new List<TacticalShipVisual>();   
      }

      // The tutorial step is reset before registering, so only messages that arrive after enable
      // can restrict input.
      guidedTutStep = MessageGuidedTutorial.Step.S00_NoTutorial;
      VelnotoGame.Get().MsgSink.RegisterObserver<MessageGuidedTutorial>(this);
   }

   /// <summary>
   /// Must mirror the registration in OnEnable, or the message sink keeps pointing at a disabled
   /// controller.
   /// </summary>
   void OnDisable() {
      VelnotoGame.Get().MsgSink.UnregisterObserver<MessageGuidedTutorial>(this);
   }
   #endregion

   // GAME UPDATE
   #region Game update
   // Update is called once per frame
   void Update() {
  // Reread every frame so a change to the health-bar or floating-text setting takes effect at
  // once. The missing-key default -1 matches no IntegrityBarModes check, so DrawShipIntegrity
  // draws every bar as AlwaysOn would.
  SettingsGroup settings = UserSettings.GetSettings(UserSettings.Type.Gameplay);
  currentIntegrityBarMode = settings.GetInt("ShowHealthBar", -1);
  showDamageFeedback = settings.GetBool("ShowFloatingText", false);

  // Hotkeys are processed before the battle-ended and camera checks, so they still run in
  // cinematic mode and after victory.
  ProcessKeyCommands();

  // After the battle, only the victory countdown runs, and the early return also skips RefreshUCP.
  if (Battlefield.HasBattleEnded()) {
    victoryPopupTimer += GameTime.deltaTime;
    // The popup waits on the loser's delay. If the attacker won, victoryPopupTime is read at the
    // Defender index, which OnShipDestroyed set from the last non-fighter destroyed on that side.
    TaskForce.BattlefieldSide loserSide = Battlefield.attackerWon ? TaskForce.BattlefieldSide.Defender : TaskForce.BattlefieldSide.Attacker;
    // The Visible check makes the end animation start once. On that frame the selector, squadron
    // HUD and selection are torn down and MessageTacticalResolutionShown is dispatched.
    if (victoryPopupTimer >= victoryPopupTime[(int)loserSide] &&
      !stv.uiStateTactical.SWFTacticalEndAnimation.Visible) {
      stv.DestroySelector();
      stv.uiStateTactical.SWFTacticalCombat.ClearSquadronData();
      stv.uiStateTactical.SWFTacticalEndAnimation.Show(Backend.Core.Client.GetUniverse().GetObject(Battlefield.winnerCivID) as Civilization);
      ClearSelectedShips();
      selectingShips = false;

      VelnotoGame.Get().MsgSink.Dispatch(new MessageTacticalResolutionShown());
    }
    return;
  }

  // Cinematic mode ignores selection and order input, and also skips RefreshUCP.
  if (cameraMode == CameraMode.Cinematic)  return;
  
		StageTacticalView.GameState gameState = stv.State;
		switch (gameState) {
         case StageTacticalView.GameState.Game:
			// These returns leave Update before RefreshUCP as well, so the combat UI is not
			// refreshed while debug panels are open or while the tutorial waits on "press play".
			if (showTweaking || showBlueprintDebug) return;
         if (guidedTutStep == MessageGuidedTutorial.Step.S71_B_PressPlay) return;
         // Only sets inputDisabled. LateUpdate clears it once the cursor is no longer disabled, so
         // selection stays blocked for the frames in between.
         if(input.IsCursorDisabled()) {
            inputDisabled = true;   
         }

         // Pause related
          UpdateAutoPause();

         // Selecting Ships
         UpdateShipSelection();

         // Cursor
         UpdateCursor();

         // Player actions
         UpdateGameInput();

         // UI
      	UpdateSelectedShips();

            break;
         default: break;
		}

     // Reached only when the game state is not Game, or after the full input chain has run.
     stv.uiStateTactical.SWFTacticalCombat.RefreshUCP();
	}

  /// <summary>
  /// Runs after every Update. inputDisabled stays true until a frame whose LateUpdate sees the
  /// cursor enabled again.
  /// </summary>
  public void LateUpdate() {
    if (!input.IsCursorDisabled()) {
      inputDisabled = false;
    }

    UpdateGameUX();
  }
   #endregion

   #region Command groups
   /// <summary>
   /// Replaces the current selection with the stored group. The squadron list, overlay and HUD are
   /// rebuilt only if the group still holds ships.
   /// </summary>
   public void SelectCommandGroupByIndex(int index) {
      ClearSelectedShips();

      for (int i = 0; i < commandGroups[index].Count; i++) {
         this.selectedShips.Add(commandGroups[index][i]);
      }

      if (selectedShips.Count > 0) {
         SelectSquadronHotKeys(selectedShips);
         UpdateSelectedCommandGroups(index);
      }
   }

   /// <summary>
   /// Hotkeys are off during the intro and during any guided-tutorial step.
   /// </summary>
   void ProcessKeyCommands() {
      if (stv.State == StageTacticalView.GameState.Intro) return;
      if (guidedTutStep != MessageGuidedTutorial.Step.S00_NoTutorial) return;

      // In the editor the O key also works as the group-assign modifier, in addition to
      // LeftControl.
      bool ctrlShortcutGroup = (Application.isEditor && input.GetKey(KeyCode.O)) || input.GetKey(KeyCode.LeftControl);

      // Command groups (CTRL + Index to create, Index to select)
      if (ctrlShortcutGroup && selectedShips.Count > 0 && stv.IsPlayerObject(selectedShips.ElementAt(0))) {
         // KeyCode.Alpha0 to Alpha9 are consecutive, so Alpha0 + i is the digit key for group i. A
         // group can only be stored when the first selected ship belongs to the player.
         for (int i = 0; i < commandGroups.Length; i++) {
            if (input.GetKeyDown(KeyCode.Alpha0 + i)) {
               // Stores a new list, so later changes to selectedShips do not change the group.
               commandGroups[i] = selectedShips.ToList();
               FillCommandGroups(i);
            }
         }
      }

      // Without the modifier, a digit key recalls its group instead of storing it.
      if (!ctrlShortcutGroup) {
         for (int i = 0; i < commandGroups.Length; i++) {
            if (input.GetKeyDown(KeyCode.Alpha0 + i)) {
               SelectCommandGroupByIndex(i);
            }
         }
      }

      // Select squadrons
      if (input.GetKeyDown(KeyCode.LeftBracket)) {
			// LeftBracket moves forward (index + 1) and RightBracket moves backward, wrapping at
			// both ends.
			NextAllSquadron(false);
      } else if (input.GetKeyDown(KeyCode.RightBracket)) {
			NextAllSquadron(true);
      } else if (input.GetActionDown(GameInput.TacticalActions.CHANGE_CAMERA)) {
         stv.uiStateTactical.SWFTacticalCombat.OnCameraViewClicked();
      } else if (input.GetActionDown(GameInput.TacticalActions.PAUSE)) {
         stv.uiStateTactical.SWFTacticalCombat.OnPauseClicked();
      } else if (input.GetActionDown(GameInput.TacticalActions.SLOW_DOWN)) {
			// Steps down one entry and clamps at 0. From index 0 it stays 0 and sends 0f again.
			currentTimeCompressionIndex = Mathf.Max(currentTimeCompressionIndex -= 1, 0);
         Backend.Core.Client.Send(new ActionTacticalTimeCompression(timeCompressionValues[currentTimeCompressionIndex]));
         stv.uiStateTactical.SWFTacticalCombat.SetSpeedTo(true);
      } else if (input.GetActionDown(GameInput.TacticalActions.SPEED_UP)) {
			// Steps up one entry and clamps at the last index. From 9 it stays 9 and resends 8f.
			currentTimeCompressionIndex = Mathf.Min(currentTimeCompressionIndex += 1, timeCompressionValues.Length - 1);
         Backend.Core.Client.Send(new ActionTacticalTimeCompression(timeCompressionValues[currentTimeCompressionIndex]));
         stv.uiStateTactical.SWFTacticalCombat.SetSpeedTo(true);
      } else if (input.GetActionDown(GameInput.TacticalActions.HEALTH_BAR_MODE)) {
         // Cycles AlwaysOff, AlwaysOn, SelectedOnly, DamagedOnly, then wraps to 0. The value is
         // saved to the setting because Update reloads it every frame, and an unsaved change would
         // be lost at once. From the missing-key value -1 the first press goes to 0.
         if (++currentIntegrityBarMode == (int)IntegrityBarModes.Count) {
            currentIntegrityBarMode = 0;
         }
         SettingsGroup settings = UserSettings.GetSettings(UserSettings.Type.Gameplay);
         settings.Set("ShowHealthBar", currentIntegrityBarMode);
        UserSettings.Save();
      }
      
      // Squadron orders
      if (SelectedSquadron != null && stv.IsPlayerObject(SelectedSquadron) && !SelectedSquadron.invalidated) {
         // Match speed works on any number of selected squadrons. The other squadron hotkeys need
         // exactly one selected squadron that is the player's and not invalidated by a recent
         // order.
         if (input.GetActionDown(GameInput.TacticalActions.MATCH_SPEED)) {
            OnMatchSpeedClicked();
         } else if (selectedSquadrons.Count == 1) {
            if (input.GetActionDown(GameInput.TacticalActions.CEASE_FIRE)) {
               OnCeaseFireClicked();
            } else if (input.GetActionDown(GameInput.TacticalActions.HOLD_POSITION)) {
               OnBtnHoldClicked();
            } else if (input.GetActionDown(GameInput.TacticalActions.ATTACK)) {
               OnBtnAttackClicked();
            } else if (input.GetActionDown(GameInput.TacticalActions.MOVE)) {
               OnBtnMoveClicked();
            } else if (input.GetActionDown(GameInput.TacticalActions.RETREAT)) {
               OnRetreatClicked();
            } else if (input.GetActionDown(GameInput.TacticalActions.FORMATION_AUTOMATIC)) {
               stv.uiStateTactical.SWFTacticalCombat.OnChangeFormation("formation_automatic");
            } else {
               // Squadron specials
               for (int i = 0; i < 6; i++) {
                  // Hotkey SPECIAL_1 + i fires the i-th active (non-passive) special of the lead
                  // ship, and only when it is ready. If the lead ship has fewer active specials
                  // than the key's index, nothing happens.
                  if (input.GetActionDown((GameInput.TacticalActions)((int)GameInput.TacticalActions.SPECIAL_1 + i))) {
                     // The list is rebuilt on every key check.
                     var slots = SelectedSquadron.TacticalSquadron.leadShip.specialModules.FindAll(p => !p.weaponSlot.module.isPassive);
                     if (i < slots.Count && slots[i].ReadyToFire()) {
                        stv.uiStateTactical.SWFTacticalCombat.UseSlot(slots[i].Module.key);
                     }
                  }
               }
               // Squadron formations
               for (int i = 0; i < 4; i++) {
                  if (input.GetActionDown((GameInput.TacticalActions)((int)GameInput.TacticalActions.FORMATION_1 + i))) {
                     // Sent only if the formation key resolves to a type that is currently
                     // available.
                     if (TacticalFormationType.availableFormationTypes.Contains((SerializedData<Backend.Fleets.TacticalFormationType>.Get(formationStrings[i])))) {
                        stv.uiStateTactical.SWFTacticalCombat.HotkeyChangeformation(formationStrings[i]);
                     }
                  }
               }
            }
         }
      }
   }

   /// <summary>
   /// Runs once per game frame. Each selected ship that cannot take orders is moved to
   /// selectedShipsIgnoringOrders, then handled below.
   /// </summary>
   void UpdateSelectedShips() {
      foreach (TacticalShipVisual tsv in selectedShips) {
         if (!tsv.CanReceiveOrders()) {
            selectedShipsIgnoringOrders.Add(tsv);
         }
      }

      // Walks backwards so RemoveAt does not skip entries. Ships still unable to take orders are
      // unselected again, and recovered ships are reselected alone (unique) if their squadron is
      // still selected.
      for (int i = selectedShipsIgnoringOrders.Count; --i >= 0; ) {
         TacticalShipVisual tsv = selectedShipsIgnoringOrders[i];
         if (tsv.CanReceiveOrders()) {
            // If regained orders, reselect
            if (selectedSquadrons.Contains(tsv.ownerSquadronVisual)) {
               SelectShip(tsv, unique: true, perShipSelection: true);
            }
            selectedShipsIgnoringOrders.RemoveAt(i);
         } else {
            UnselectShip(tsv);
         }
      }
   }
   #endregion

   #region Tactical operations
	/// <summary>
	/// Moves the highlighted squadron inside a multi-squadron selection. The SelectedSquadronIdx
	/// setter wraps an index that goes past the end back to 0.
	/// </summary>
	void NextSquadron()
	{
      // With zero or one selected squadron there is nothing to cycle.
      if (selectedSquadrons.Count <= 1) return;

      SelectedSquadronIdx++;
      stv.uiStateTactical.SWFTacticalCombat.Refresh();
	}

	/// <summary>
	/// Selects one whole player squadron at a time. It clears the selection, rebuilds allSquadrons,
	/// and steps currentAllSquadronIdx: false adds one and true subtracts one, wrapping at both
	/// ends. With 3 squadrons, index 2 and false, the index goes to 3 and wraps to 0.
	/// </summary>
	void NextAllSquadron(bool value)
	{
		// ClearSelectedShips also empties allShips and allSquadrons, so FillAllSquadrons always
		// starts from an empty set.
		ClearSelectedShips();

		FillAllSquadrons();

		if (allSquadrons.Count == 0) return;

      if (value == false) {
			currentAllSquadronIdx++;

			if (currentAllSquadronIdx >= allSquadrons.Count) {
				currentAllSquadronIdx = 0;
			}
		} else {
			currentAllSquadronIdx--;

			if (currentAllSquadronIdx < 0) {
				currentAllSquadronIdx = allSquadrons.Count - 1;
			}
		}

		// SetSelectedShips reads allShips, which FillAllSquadrons has just filled.
		SetSelectedShips(allSquadrons.ElementAt(currentAllSquadronIdx));
      SelectedSquadronIdx = 0;
		stv.uiStateTactical.SWFTacticalCombat.Refresh();
	}

   /// <summary>
   /// Counts down only while enabled, outside the tutorial, not yet auto-paused, and at a non-zero
   /// time compression. At 0f the game is already stopped.
   /// </summary>
   void UpdateAutoPause() {
      if (!autoPauseEnabled || guidedTutStep != MessageGuidedTutorial.Step.S00_NoTutorial) return;
      if (currentTimeCompressionIndex == 0) return;
      if (autoPaused == false) {
         autoPauseTimer -= GameTime.deltaTime;
         // On expiry the combat UI is paused once. The countdown is re-armed only through
         // CurrentPauseIdx, when OnPause(false) runs after unpausing.
         if (autoPauseTimer < 0) {
            autoPaused = true;
            stv.uiStateTactical.SWFTacticalCombat.Pause(true);
         }
      }

      return;
   }
   #endregion

   #region Player input
   /// <summary>
   /// Handles hover, click selection and box selection. Clicks are read only when no move, attack
   /// or defend click is pending, so that click can resolve the pending order in UpdateGameInput.
   /// </summary>
   void UpdateShipSelection() {
      // While a special waits for its target click, selection is frozen so that click reaches
      // CheckTargeteableWeapon.
      if(squadronReadyToFire != null) {
         return;
      }

      // Selection, only if no interactions are happening
      // These are either player in input area or screen if player is not in control (e.g. cinematic)
      if (inputDisabled == false && !input.IsInputDisabled()) {
         // Get hover ship
         TacticalShipVisual tsv = GetHoveredShip();
         // Set as hovered
         if (tsv != null) {
            // Fighters never become the hovered ship, and hovering is frozen during a box drag. A
            // new hover is applied only when the ship ID changes.
            if (!(tsv.Ship is TacticalFighter) && !selectingShips) {
               if ((currentHoveredShip == null) || (currentHoveredShip.Ship.ID != tsv.Ship.ID)) {                  
                  HoverShip(tsv);
               }
            }
         } else {
            if (currentHoveredShip != null) {
               UnhoverShip(currentHoveredShip);
               currentHoveredShip = null;
            }
         }

         // Triple click is checked before double click, and double click before single click, so
         // each click picks one mode: same blueprint, whole squadron, or single ship.
         if(playerInputState == PlayerInputState.None) {
            // Select hovered
            if(input.OnTripleClick()) {
               if (currentHoveredShip != null) {
                  SelectShipGroup(currentHoveredShip);
               }
            } else if(input.OnDoubleClick()) {
               if (currentHoveredShip != null) {
                  SelectShip(currentHoveredShip, perShipSelection: false);
               }
            } else if(input.OnClick()) {
               if (currentHoveredShip != null) {
                  SelectShip(currentHoveredShip);
               } else {
                  // Click empty space, deselect all
                  if (!showTweaking && !input.GetKey(KeyCode.LeftShift)) {
                     ClearSelectedShips();
                  }
               }
            }
         }      

         // Create selection box
         if (!selectingShips && input.OnDragStart(GameInput.MouseClickSide.LEFT)) {
            // Starting a drag cancels any pending move, attack or defend click. Holding LeftShift
            // keeps the current selection and adds to it.
            playerInputState = PlayerInputState.None;
            if (!input.GetKey(KeyCode.LeftShift)) {
               ClearSelectedShips();
            }

            // Saved in the same screen coordinates that GetInputPosition returns.
            // UpdateSelectionRect and OnGUI measure from here.
            selectingStartPos = input.GetInputPosition();
            selectingShips = true;
         }
         // Update selection box
         if (selectingShips && input.IsDragging(GameInput.MouseClickSide.LEFT)) {
            // The box is reapplied on every drag frame, so ships enter and leave the selection
            // live while the box changes.
            UpdateSelectionRect();

            FillSelectedSquadrons();

            UpdateShipSelectionRect();
         }
      }

      // End
      if (selectingShips) {
			// The GetMouseButton(0) check also ends the box when the button is released without a
			// drag-stop event.
			if(input.OnDragStop(GameInput.MouseClickSide.LEFT) || GameInput.Get().GetMouseButton(0) == false) {
            selectingShips = false;
				// The select sound, HUD refresh and MessageTacticalShipSelected are produced only
				// when the box selected player ships.
				if (selectedSquadrons.Count > 0 && stv.IsPlayerObject(selectedShips.First())) {
               AudioManager.Ref.Play("TSND_SELECT_SHIP");
               OrderSelectedSquadrons();
               
               // Update squadron HUD
               stv.uiStateTactical.SWFTacticalCombat.Refresh();

               VelnotoGame.Get().MsgSink.Dispatch(new MessageTacticalShipSelected(selectedShips.Count));
				}
			}
		}
   }

   /// <summary>
   /// Rebuilds selectedSquadrons from a recalled command group and marks those ships selected. It
   /// assumes selectedShips already holds the group.
   /// </summary>
   void SelectSquadronHotKeys(HashSet<TacticalShipVisual> shipVisuals) {
      selectedSquadrons.Clear();
      stv.tacticalOverlay.OnSquadronsCleared();
      foreach (TacticalShipVisual tsv in shipVisuals) {
         AddSelectedSquadron(tsv.ownerSquadronVisual);
         tsv.Selected = true;
      }

      OrderSelectedSquadrons();
      stv.uiStateTactical.SWFTacticalCombat.Refresh();
   }

	/// <summary>
	/// Reverse walk over every ship visual. Only selectable, non-fighter player ships are added,
	/// and each squadron is added once.
	/// </summary>
	void FillAllSquadrons()
   {
      for (int i = stv.tacticalShipVisuals.Count; --i >= 0;) {
			TacticalShipVisual shipVisual = stv.tacticalShipVisuals[i];

			if (shipVisual.Ship is TacticalFighter) {
				continue;
			}

			// Add all squads that are mine, not dead, and am not already selected
			if (stv.IsPlayerObject(shipVisual) && shipVisual.CanBeSelected() && allShips.Contains(shipVisual) == false) {
				allShips.Add(shipVisual);
				
				TacticalSquadronVisual squadVisual = shipVisual.ownerSquadronVisual;
				if ((squadVisual != null) && (allSquadrons.Contains(squadVisual) == false)) {
					allSquadrons.Add(squadVisual);
				}
			}
		}
	}

	/// <summary>
	/// Applies the current drag box to the selection. Selectable player ships whose screen position
	/// falls inside selectionRect are added. Ships outside it are removed unless LeftShift is held,
	/// and their squadron is dropped when none of its ships remain selected.
	/// </summary>
	void FillSelectedSquadrons()
	{
      // Walks backwards over the ship visuals. Fighters are never box-selected.
      for (int i = stv.tacticalShipVisuals.Count; --i >= 0;) {
			TacticalShipVisual shipVisual = stv.tacticalShipVisuals[i];
			
			if (shipVisual.Ship is TacticalFighter) {
				continue;
			}

			// Add squads in box, unless excluded for guided tutorial
			if (stv.IsPlayerObject(shipVisual) && shipVisual.CanBeSelected()) {
				Vector3 posScreenSpace = Camera.main.WorldToScreenPoint(shipVisual.transform.position);
			
				// The allowInverse flag accepts the negative width and height that
				// UpdateSelectionRect produces when dragging left or down.
				if (selectionRect.Contains(posScreenSpace, true)) {
               // During the guided tutorial only the highlighted ship can be added.
               if (guidedTutShipToSelect != null && guidedTutShipToSelect != shipVisual) {
                  continue;
               }
            
					if (selectedShips.Contains(shipVisual) == false) {
						selectedShips.Add(shipVisual);
						AddSelectedSquadron(shipVisual.ownerSquadronVisual);
						shipVisual.Selected = true;
					}
				} else {
					// Without LeftShift, the box is exclusive: selected ships now outside it are
					// unselected.
					if (!input.GetKey(KeyCode.LeftShift)) {
						if (selectedShips.Contains(shipVisual) == true) {
							selectedShips.Remove(shipVisual);
                     // The squadron is dropped only when no selected ship from it remains, which
                     // keeps the ship and squadron sets consistent.
                     if (selectedShips.Count(s => s.Ship.ownerSquadron.ID == shipVisual.Ship.ownerSquadron.ID) == 0) {
                        selectedSquadrons.Remove(shipVisual.ownerSquadronVisual);
                        stv.tacticalOverlay.OnSquadronUnselected(shipVisual.ownerSquadronVisual);
                     }
							shipVisual.Selected = false;

                     if (selectedSquadrons.Count == 1) {
                        SelectedSquadronIdx = 0;
                     }
						}
					}
				}
			}
		}
	}

   /// <summary>
   /// When the game is unpaused, setting CurrentPauseIdx to its current value restarts the
   /// auto-pause countdown and clears autoPaused.
   /// </summary>
   public void OnPause(bool value) {
      if (!value) { 
         CurrentPauseIdx = currentPauseIdx;
      }
   }

   /// <summary>
   /// Sent for all selected player ships. The false argument is the same value other handlers pass
   /// when they do not queue behind existing orders.
   /// </summary>
   public void OnMatchSpeedClicked() {
      Backend.Core.Client.Send(new ActionTacticalUserOrder(stv.tacticalController.GetSelectedShipsByID(), 
         new TacticalOrderMatchSpeed(), false));
   }

   /// <summary>
   /// The toggle is sent to the backend, then the UI state of the cease-fire button is refreshed.
   /// </summary>
   public void OnCeaseFireClicked() {
      Backend.Core.Client.Send(new ActionTacticalUserOrder(stv.tacticalController.GetSelectedShipsByID(), 
         new TacticalOrderToggleCeaseFire(), false));
      stv.uiStateTactical.SWFTacticalCombat.UpdateCeaseFire();
   }

   /// <summary>
   /// World-space XZ bounds of the selected ships, with x and z taken as the rect's x and y.
   /// </summary>
   void UpdateShipSelectionRect() {
      float minX = float.MaxValue;
      float minZ = float.MaxValue;
      float maxX = float.MinValue;
      float maxZ = float.MinValue;
		foreach (TacticalShipVisual s in selectedShips) {
			if (s.transform.position.x < minX) {
				minX = s.transform.position.x;
			}
			if (s.transform.position.x > maxX) {
				maxX = s.transform.position.x;
			}
			if (s.transform.position.z < minZ) {
				minZ = s.transform.position.z;
			}
			if (s.transform.position.z > maxZ) {
				maxZ = s.transform.position.z;
			}
		}

		// With an empty selection, min stays float.MaxValue and max stays float.MinValue. x and y
		// then hold float.MaxValue, and width and height fall back to 1.
		selectedShipsRect.x = minX;
		selectedShipsRect.y = minZ;
		// Width and height are at least 1, so a single ship or ships in a line still give a
		// non-zero rect.
		selectedShipsRect.width = Mathf.Max(maxX - minX, 1);
		selectedShipsRect.height = Mathf.Max(maxZ - minZ, 1);
   }

	/// <summary>
	/// The rect is anchored at the drag start and extends to the cursor without normalising.
	/// Dragging from x 500 to x 300 gives width -200, which FillSelectedSquadrons handles through
	/// Rect.Contains with allowInverse.
	/// </summary>
	void UpdateSelectionRect()
   {
		float width  = input.GetInputPosition().x - selectingStartPos.x;
		float height = input.GetInputPosition().y - selectingStartPos.y;
		
		selectionRect.x		 = selectingStartPos.x;
		selectionRect.y		 = selectingStartPos.y;
		selectionRect.width  = width;
		selectionRect.height = height;
	}

	/// <summary>
	/// Turns mouse clicks into orders. With nothing pending, a right-click release gives Move on
	/// empty space or Attack on an enemy. With a pending state, the next left click gives Move,
	/// FocusAttack or Defend.
	/// </summary>
	void UpdateGameInput()
   {
      if(input.IsCursorDisabled()) {
         return;
      }

      // target is the ship under the cursor, or null. Clicking one of the player's own ships with
      // nothing pending sends no order.
      TacticalOrderTypes clickOrder = TacticalOrderTypes.None;
      TacticalShipVisual target = null;
      
      // A click that places a pending special is consumed by CheckTargeteableWeapon before any
      // other order can be made from it.
      if(playerInputState == PlayerInputState.None)
      {
         // Special logic and early out
         if(CheckTargeteableWeapon() == true)
            return;

         if(CanIssueOrders() == true) {
            target = GetHoveredShip();

            // A right-button release counts only when it is not the end of a right drag, so camera
            // drags do not issue move orders.
            if(input.OnSecondaryClickUp() == true && 
               input.IsDragging(GameInput.MouseClickSide.RIGHT) == false && input.OnDragStop(GameInput.MouseClickSide.RIGHT) == false) {

               if(target == null) {
                  clickOrder = TacticalOrderTypes.Move;
               } else if (stv.IsPlayerObject(target) == false) {
                  clickOrder = TacticalOrderTypes.Attack;
               }
            }
         }
      }
      else 
      {
         // Always use the hovered ship checks
         target = GetHoveredShip();
         // Always re-reads the hovered ship. An attack click on empty space or on an own ship
         // cancels the pending attack and any pending weapon slot instead of sending an order.
         if(input.OnClick()) {
            // Setup next action to process
            if(playerInputState == PlayerInputState.AboutToMove) {
               clickOrder = TacticalOrderTypes.Move;
            } else if(playerInputState == PlayerInputState.AboutToAttack || playerInputState == PlayerInputState.AboutToAttackWithSlot) {
               if ((target != null) && (!stv.IsPlayerObject(target))) {
							clickOrder = TacticalOrderTypes.FocusAttack;
               } else {
                  if (weaponToFireIdx != -1) {
                     ClearPendingActions();
                  }
                  clickOrder = TacticalOrderTypes.None;
                  playerInputState = PlayerInputState.None;
					}
            } else if(playerInputState == PlayerInputState.AboutToDefend) {
               clickOrder = TacticalOrderTypes.Defend;
            }
         }
      }

      // Order is created
      if(clickOrder != TacticalOrderTypes.None) {
         // Holding LeftShift queues the order behind existing ones. The destination is the cursor
         // ray's hit on a ground plane at the overlay grid height when useHeightValue is set,
         // otherwise at height 0.
         bool isQueued = input.GetKey(KeyCode.LeftShift);
         Ray ray = Camera.main.ScreenPointToRay(GameInput.Get().GetInputPosition());
         Vector3 targetPos = Utils.GroundIntersect(ray.origin, ray.direction, stv.tacticalOverlay.useHeightValue ? stv.tacticalOverlay.gridHeight: 0f);

			List<int> shipsIDs = GetSelectedShipsByID();
      
         switch(clickOrder)
         {
            case TacticalOrderTypes.Move:
               TacticalOrderMove moveOrder = new TacticalOrderMove(Utils.Vector3ToVec3(targetPos));
               Backend.Core.Client.Send(new ActionTacticalUserOrder(shipsIDs, moveOrder, isQueued));
               AudioManager.Ref.Play("TSND_MOVE_SHIP");
               InvalidateSelectedSquadrons();
            break;
            case TacticalOrderTypes.Attack:
               if (target == null || target.Ship.HasState(TacticalObject.State.Destroyed)) {
                  break;
               }
               // Attack and focus attack are sent only for selected player ships whose blueprint
               // can attack. If none can, no order and no reticle appear.
               shipsIDs = GetAttackingSelectedShipsByID();
               if (shipsIDs.Count > 0) {  
                  ShowTargetReticle(target, target.ownerSquadronVisual.shipVisuals);
                  // Reticles go on every ship of the target squadron. The third argument is false
                  // while either Control key is held.
                  TacticalSquadronOrder atkOrder = new TacticalOrderAttack(target.Ship.ownerSquadron, target.Ship, 
                     (!Input.GetKey(KeyCode.RightControl) && !Input.GetKey(KeyCode.LeftControl)), null);
                  Backend.Core.Client.Send(new ActionTacticalUserOrder(shipsIDs, atkOrder, isQueued));
                  InvalidateSelectedSquadrons();                  
               }
            break;
            case TacticalOrderTypes.FocusAttack:
               if (target == null || target.Ship.HasState(TacticalObject.State.Destroyed)) {
                  break;
               }

               shipsIDs = GetAttackingSelectedShipsByID();
                if (shipsIDs.Count > 0) {  
                  ShowTargetReticle(target);
                  TacticalOrderAttack focusAtkOrder;
                  // A pending weapon slot attack passes false and the slot index. A plain focus
                  // attack passes true and null. The slot pending state is cleared after sending.
                  if(weaponToFireIdx != -1) {
                     focusAtkOrder = new TacticalOrderAttack(target.Ship.ownerSquadron, target.Ship, 
                        false, weaponToFireIdx);
                     stv.uiStateTactical.SWFTacticalCombat.UpdateTargetedWeapon(weaponToFireIdx);
                  }
                  else {
                     focusAtkOrder = new TacticalOrderAttack(target.Ship.ownerSquadron, target.Ship, 
                        true, null);                     
                  }
                  Backend.Core.Client.Send(new ActionTacticalUserOrder(shipsIDs, focusAtkOrder, isQueued));
                  InvalidateSelectedSquadrons(); 
                  stv.tacticalOverlay.HideWeaponRange();
                  weaponToFireIdx = -1;
               }
               break;
            case TacticalOrderTypes.Defend:
               if (target == null) {
                  break;                  
               }

               // Defend sends for every selected ship, and the effect appears at the lead ship of
               // the target's squadron. Unlike attack, the target can be an own ship.
               GameObject.Instantiate(stv.tacticalSettings.defendEffect, stv.tacticalObjectVisuals[target.Ship.ownerSquadron.leadShip.ID].transform.position, Quaternion.identity);

               TacticalOrderDefend defendOrder = new TacticalOrderDefend(target.Ship.ownerSquadron);
               Backend.Core.Client.Send(new ActionTacticalUserOrder(shipsIDs, defendOrder, isQueued));
               InvalidateSelectedSquadrons();
            break;
         }

         // Clear state
         playerInputState = PlayerInputState.None;
      }
   }

	/// <summary>
	/// Places one lock-on effect as a child of the target, so it follows the ship, and plays the
	/// lock sound.
	/// </summary>
	public void ShowTargetReticle(TacticalShipVisual target)
	{
		GameObject attackEffect = (GameObject)GameObject.Instantiate(stv.tacticalSettings.attackEffect, target.transform.position, Quaternion.identity);
		attackEffect.transform.parent = target.transform;
      AudioManager.Ref.Play("TACTICAL_LOCK_ON");
   }

   /// <summary>
   /// Marks the target at once and every other ship in targetships after a 0.07 second delay. The
   /// target itself is skipped by ID so it does not get a second marker.
   /// </summary>
   public void ShowTargetReticle(TacticalShipVisual target, List<TacticalShipVisual> targetships)
   {
      GameObject attackEffect = (GameObject)GameObject.Instantiate(stv.tacticalSettings.attackEffect, target.transform.position, Quaternion.identity);
      attackEffect.transform.parent = target.transform;
      AudioManager.Ref.Play("TACTICAL_LOCK_ON");

      if(targetships.Count == 0) {
         return;
      }

      for (int i = 0; i < targetships.Count; i++) {
         TacticalShipVisual sv = targetships[i];
         if (sv.Ship.ID == target.Ship.ID) {
            continue;
         }

			// Each loop pass declares its own sv, so each delayed action marks its own ship.
			Action delayedSound = () => {
				attackEffect = (GameObject)GameObject.Instantiate(stv.tacticalSettings.attackEffect, sv.transform.position, Quaternion.identity);
				attackEffect.transform.parent = sv.transform;
				AudioManager.Ref.Play("TACTICAL_LOCK_ON");
			};
			Coroutine.Invoke(delayedSound, 0.07f);
      }
   }

   /// <summary>
   /// Sets the cursor from what is under the mouse, but only in game state with nothing pending and
   /// no drag or rotate cursor active.
   /// </summary>
   void UpdateCursor() {
      // This Happens on Guided tutorial
      if (stv.State != StageTacticalView.GameState.Game) return;

      // Don't change cursor while doing stuff
      if (playerInputState != PlayerInputState.None) return;
      // A special that needs a target ship keeps the attack cursor pushed by OnUseSlot until the
      // special is resolved.
      if (specialReadyToFire != null && specialNeedsTargetShip) return;

      // Don't change cursor while dragging with right mouse button
      if (CursorManager.Instance.CurrentCursor == CursorManager.VelnotoCursors.DRAG || CursorManager.Instance.CurrentCursor == CursorManager.VelnotoCursors.ROTATE) {
         return;
      }

      // With an own or empty selection, the cursor is normal over empty space and attack over
      // enemies when some selected ship can attack. Hovering an own ship leaves the cursor as it
      // is. With an enemy selected, the cursor is forced back to normal.
      if (IsEnemyShipSelected() == false) {
         TacticalShipVisual hovered = GetHoveredShip();
         if (hovered == null) {
            CursorManager.Instance.PopAllCursors();
            CursorManager.Instance.PushCursor(CursorManager.VelnotoCursors.NORMAL);
         } else {
            // CanIssueOrders(checkAttack: true) needs all selected ships to be the player's and at
            // least one of them to be able to attack.
            if (CanIssueOrders(checkAttack: true) && !stv.IsPlayerObject(hovered)) {
               CursorManager.Instance.PopAllCursors();
               CursorManager.Instance.PushCursor(CursorManager.VelnotoCursors.ATTACK);
            }
         }
      } else if(CursorManager.Instance.CurrentCursor != CursorManager.VelnotoCursors.NORMAL) {
         CursorManager.Instance.PopAllCursors();
         CursorManager.Instance.PushCursor(CursorManager.VelnotoCursors.NORMAL);
      }
   }

   void UpdateGameUX() {
   }

   /// <summary>
   /// An empty selection, or one that holds any enemy ship, cannot take orders.
   /// </summary>
   bool CanIssueOrders(bool checkAttack = false) {
      bool ret = selectedShips.Count > 0 && selectedShips.All(s => stv.IsPlayerObject(s));

      // With checkAttack, the selection also needs at least one ship whose blueprint can attack.
      if (checkAttack) {
         ret &= selectedShips.Any(s => s.Ship.blueprint.CanAttack());
      }

      return ret;
   }

	/// <summary>
	/// IDs of the selected ships the player owns. This is the ship list most orders are sent for.
	/// </summary>
	public List<int> GetSelectedShipsByID() {
      return selectedShips.Where(s => stv.IsPlayerObject(s)).Select(s => s.Ship.ID).ToList();
   }

   public List<int> GetSquadronShipsByID() {
      return SelectedSquadron.TacticalSquadron.ships.Where(s => stv.IsPlayerObject(s)).Select(s => s.ID).ToList();
   }

   /// <summary>
   /// The selected ships of one squadron, with no ownership filter. CheckTargeteableWeapon uses it
   /// so a special is sent only for the ships that carry it.
   /// </summary>
   public List<int> GetSelectedShipsByID(TacticalSquadronVisual ownedBy) {
      return selectedShips.Where(s => s.ownerSquadronVisual == ownedBy).Select(s => s.Ship.ID).ToList();
   }

	/// <summary>
	/// The same as GetSelectedShipsByID but limited to blueprints that can attack. Attack orders
	/// use it.
	/// </summary>
	public List<int> GetAttackingSelectedShipsByID() {
      return selectedShips.Where(s => stv.IsPlayerObject(s) && s.Ship.blueprint.CanAttack()).Select(s => s.Ship.ID).ToList();
   }

   /// <summary>
   /// Marks each selected player squadron invalidated after an order. ProcessKeyCommands ignores
   /// squadron hotkeys while the SelectedSquadron is invalidated.
   /// </summary>
   public void InvalidateSelectedSquadrons() {
      foreach (TacticalSquadronVisual squadron in selectedSquadrons) {
         if (!stv.IsPlayerObject(squadron)) continue;
         squadron.invalidated = true;
      }

      stv.tacticalOverlay.OnSelectedSquadronsInvalidated();
   }

   bool IsEnemyShipSelected()
   {
      return (SelectedSquadron != null) && (!stv.IsPlayerObject(SelectedSquadron));
   }

   /// <summary>
   /// The squadron at currentSelectedSquadronIdx in the enumeration of selectedSquadrons, or null
   /// when the index is past the end, such as an empty selection.
   /// </summary>
   public TacticalSquadronVisual SelectedSquadron
   {
      get {
         return currentSelectedSquadronIdx < selectedSquadrons.Count ? selectedSquadrons.ElementAt(currentSelectedSquadronIdx) : null;
      }
   }

   /// <summary>
   /// Setting the index first clears every selected ship's highlight, wraps an index past the end
   /// to 0, and highlights the ships of the chosen squadron only when more than one squadron is
   /// selected. A single-squadron selection is never highlighted.
   /// </summary>
   private int SelectedSquadronIdx
   {
      get
      {
         return currentSelectedSquadronIdx;
      }
      set
      {
         foreach (TacticalShipVisual ship in selectedShips) {
            ship.Highlighted = false;
         }

         currentSelectedSquadronIdx = value;
         // Out-of-range values become 0 rather than wrapping modulo. With 3 squadrons, 5 becomes
         // 0, not 2.
         if (currentSelectedSquadronIdx >= selectedSquadrons.Count) {
            currentSelectedSquadronIdx = 0;
         }


         if (selectedSquadrons.Count > 1) {
            TacticalSquadronVisual selectedSquadron = SelectedSquadron;
            foreach (TacticalShipVisual ship in selectedShips) {
               ship.Highlighted = selectedSquadron.TacticalSquadron.ID == ship.ownerSquadronVisual.TacticalSquadron.ID;
            }
         }
      }
   }

   /// <summary>
   /// Hovering marks the whole owner squadron, the squadron visual and each of its ships, and first
   /// unhovers the previous ship. A ship that cannot be selected clears the hover without setting a
   /// new one.
   /// </summary>
   public void HoverShip(TacticalShipVisual sv)
   {
      if(currentHoveredShip != null) {
         UnhoverShip(currentHoveredShip);
         currentHoveredShip = null;
      }

      if(sv.CanBeSelected() == false) {
         return;
      }

      currentHoveredShip = sv;
      if(currentHoveredShip.ownerSquadronVisual != null) {
         currentHoveredShip.ownerSquadronVisual.Hovered = true;

         for (int i = 0; i < currentHoveredShip.ownerSquadronVisual.shipVisuals.Count; i++) {
            currentHoveredShip.ownerSquadronVisual.shipVisuals[i].Hovered = true;
         }
      }
   }

   /// <summary>
   /// Clears hover on the squadron and all its ships. Ships without a squadron visual have nothing
   /// to clear.
   /// </summary>
   public void UnhoverShip(TacticalShipVisual sv)
   {
      if (sv.ownerSquadronVisual == null) {
         return;
      }

      sv.ownerSquadronVisual.Hovered = false;

      for (int i = 0; i < sv.ownerSquadronVisual.shipVisuals.Count; i++) {
         sv.ownerSquadronVisual.shipVisuals[i].Hovered = false;
      }
   }

   /// <summary>
   /// perShipSelection selects only the clicked ship, and false selects every selectable ship in
   /// its squadron (double click). unique skips clearing the old selection, restricts the pick to
   /// the clicked ship and plays no sound. UpdateSelectedShips uses unique to put a recovered ship
   /// back.
   /// </summary>
   public void SelectShip(TacticalShipVisual sv, bool unique = false, bool perShipSelection = true)
   {
      // The early returns stop re-clicking an already-selected ship from rebuilding the HUD and
      // replaying the sound.
      if (perShipSelection) {
         // Already Selected?
         if (sv.Selected && (SelectedSquadron != null) && (SelectedSquadron.TacticalSquadron.ID == sv.Ship.ownerSquadron.ID)) {
            return;
         }

         if (selectedShips.Contains(sv) && selectedSquadrons.Count == 1) 
            return;
      }

      if (sv.CanBeSelected() == false) {
         return;
      }

      // We are in  guided tutorial
      if (guidedTutShipToSelect != null && guidedTutShipToSelect != sv) {
         // During the guided tutorial only the highlighted ship responds to clicks.
         return;
      }
      
      // If is unique, only select the clicked ship.
      // If single click and want to select the whole squadron,
      // clear the previous squadrons
      if (!unique) {
         // LeftShift adds to the selection only for own ships. Clicking an enemy always replaces
         // the selection, so enemy and own ships are never mixed.
         if (!input.GetKey(KeyCode.LeftShift) || !stv.IsPlayerObject(sv)) {
            ClearSelectedShips();
         }
      }

      int selectedShipsCount = 0;
      for(int i = 0; i < sv.ownerSquadronVisual.shipVisuals.Count; i++) {
         TacticalShipVisual shipVisual = sv.ownerSquadronVisual.shipVisuals[i];
         // Don't select the whole squadron
         if (perShipSelection && sv.Ship.ID != shipVisual.Ship.ID) {
            // Per-ship mode skips every squadron member except the clicked one.
            continue;
         }
         
         if (!shipVisual.CanBeSelected() || (unique && sv.Ship.ID != shipVisual.Ship.ID)) {
            continue;
         }

         shipVisual.Selected = true;
         selectedShips.Add(shipVisual);
         selectedShipsCount++;
      }

      // If nothing was selectable, such as a dead ship, nothing else changes.
      if (selectedShipsCount == 0) {
         return;
      }

      if (!unique) {
         AudioManager.Ref.Play("TSND_SELECT_SHIP");
      }
      sv.ownerSquadronVisual.Selected = true;

      AddSelectedSquadron(sv.ownerSquadronVisual);
      OrderSelectedSquadrons();
      stv.uiStateTactical.SWFTacticalCombat.Refresh();

      VelnotoGame.Get().MsgSink.Dispatch(new MessageTacticalShipSelected(selectedShips.Count));
   }

   /// <summary>
   /// Triple-click selection. It clears the selection and selects every player squadron that has a
   /// ship with the same blueprint ID as the hovered ship, then makes the hovered ship's squadron
   /// the current one.
   /// </summary>
   private void SelectShipGroup(TacticalShipVisual hoveredShip)
   {       
      if (!stv.IsPlayerObject(hoveredShip)) {
         return;
      }

      // Clear squadrons selected
      ClearSelectedShips();

      // Select all squadrons with matching same shipDesign

      foreach (TacticalShipVisual ship in stv.tacticalShipVisuals){
         // Enemy ships are skipped, and an enemy hovered ship returns before anything is cleared.
         if (!stv.IsPlayerObject(ship)) continue;

         // The match is on blueprint ID, so squadrons sharing a hull but using a different design
         // are left out.
         if (ship.Ship.blueprint.ID != hoveredShip.Ship.blueprint.ID) continue;

         ship.ownerSquadronVisual.Selected = true;
         for (int i = 0; i < ship.ownerSquadronVisual.shipVisuals.Count; i++) {
            ship.ownerSquadronVisual.shipVisuals[i].Selected = true;
            selectedShips.Add(ship.ownerSquadronVisual.shipVisuals[i]);
         }

         AddSelectedSquadron(ship.ownerSquadronVisual);
      }

      AudioManager.Ref.Play("TSND_SELECT_SHIP");

      // Remove highlight
      SelectedSquadronIdx = selectedSquadrons.ToList().IndexOf(hoveredShip.ownerSquadronVisual);
      // Setting SelectedSquadronIdx above already highlighted the other selected squadrons before
      // this HUD refresh.
      stv.uiStateTactical.SWFTacticalCombat.Refresh();

      OrderSelectedSquadrons();
   }
	
	/// <summary>
	/// Same as the blueprint version, but matches the hull key and starts from the first selected
	/// squadron. It also has no ownership check on who calls it.
	/// </summary>
	public void SelectShipGroup(string hullKey) {
      // Clear squadrons selected
      ClearSelectedShips();
		
		// Select all squadrons with matching same shipDesign
		foreach (TacticalShipVisual ship in stv.tacticalShipVisuals){
			if (!stv.IsPlayerObject(ship)) continue;

			// The hull key is compared as given. A key no ship has leaves the selection empty, but
			// the select sound still plays.
			if (ship.Ship.blueprint.hull.key != hullKey) continue;

			ship.ownerSquadronVisual.Selected = true;
			for (int i = 0; i < ship.ownerSquadronVisual.shipVisuals.Count; i++) {
            ship.ownerSquadronVisual.shipVisuals[i].Selected = true;
            selectedShips.Add(ship.ownerSquadronVisual.shipVisuals[i]);
			}

         AddSelectedSquadron(ship.ownerSquadronVisual);
		}

      AudioManager.Ref.Play("TSND_SELECT_SHIP");

		// Remove highlight
      SelectedSquadronIdx = 0;
      stv.uiStateTactical.SWFTacticalCombat.Refresh();

      OrderSelectedSquadrons();
	}

   /// <summary>
   /// Adding any new squadron resets the current index to 0, so after a multi-squadron selection
   /// the first squadron in enumeration order is current unless a caller sets it afterwards.
   /// </summary>
   void AddSelectedSquadron(TacticalSquadronVisual sqVisual) {
      if ((sqVisual != null) && (!selectedSquadrons.Contains(sqVisual))) {
         selectedSquadrons.Add(sqVisual);
         stv.tacticalOverlay.OnSquadronSelected(sqVisual);
         // If first, squadron ID = 0
         SelectedSquadronIdx = 0;
      }
   }

	/// <summary>
	/// Finds the ship under the cursor with three 1000-unit raycasts in priority order: ship
	/// layers, then shield colliders, then the mouseIntersect helper layer. Only the first layer
	/// that hits is used.
	/// </summary>
	TacticalShipVisual GetHoveredShip()
   {
      RaycastHit hit;
      TacticalShipVisual sv = null;
      
      Vector3 pos = input.GetInputPosition();
      Ray hoverRay = Camera.main.ScreenPointToRay(pos);

      // Ships in the normal, selected and hovered layers all count, so selecting or hovering a
      // ship does not hide it from this ray.
      int layer = 1 << LayerMask.NameToLayer("Tactical Ships");
      layer |= 1 << (LayerMask.NameToLayer("Tactical Ships Selected") & 31);
      layer |= 1 << (LayerMask.NameToLayer("Tactical Ships Hovered") & 31);

      int shieldLayer = 1 << LayerMask.NameToLayer("Tactical Shields");
      int mouseIntersectLayer = 1 << LayerMask.NameToLayer("mouseIntersect");

      if (Physics.Raycast(hoverRay, out hit, 1000f, layer)) {
         sv = hit.transform.gameObject.GetComponentInParent<TacticalShipVisual>();
      }
      else if (Physics.Raycast(hoverRay, out hit, 1000f, shieldLayer)) {
         sv = hit.transform.gameObject.GetComponentInParent<TacticalShipVisual>();
      }
      else if (Physics.Raycast(hoverRay, out hit, 1000f, mouseIntersectLayer)) {
         sv = hit.transform.gameObject.GetComponentInParent<TacticalShipVisual>();
      }

		// Concealed enemy ships are treated as if nothing were hovered. Concealed own ships can
		// still be picked.
		if (sv != null) {
         if(!sv.Concealed || stv.IsPlayerObject(sv)) {
            return sv;
         }
		}

      return null;
   }

	/// <summary>
	/// Removes one ship, drops its squadron when no other selected ship belongs to it, and
	/// refreshes the HUD. A ship that is not flagged Selected is left untouched.
	/// </summary>
	public void UnselectShip(TacticalShipVisual sv)
	{
		if (!sv.Selected) return;

		selectedShips.Remove(sv);
		if (selectedShips.Count(s => s.Ship.ownerSquadron.ID == sv.Ship.ownerSquadron.ID) == 0) {
			selectedSquadrons.Remove(sv.ownerSquadronVisual);
			stv.tacticalOverlay.OnSquadronUnselected(sv.ownerSquadronVisual);
		}

		sv.Selected = false;
      sv.Highlighted = false;

      // When one squadron remains, the index is reset to it, which also clears the highlights used
      // only for multi-squadron selections.
      if (selectedSquadrons.Count == 1) {
         SelectedSquadronIdx = 0;
      }

      stv.uiStateTactical.SWFTacticalCombat.Refresh();
	}

   /// <summary>
   /// Full reset of selection state: it clears flags on ships and squadrons, drops the hover, and
   /// empties the selection and the bracket-cycling sets. It also resets the overlay, the HUD
   /// squadron data and the selected-ship bounds.
   /// </summary>
   public void ClearSelectedShips()
   {
      foreach (TacticalShipVisual sv in selectedShips) {
         sv.ownerSquadronVisual.Selected = false;
         sv.Selected = false;
         sv.Highlighted = false;
      }

      if (currentHoveredShip != null) {
         UnhoverShip(currentHoveredShip);
      }

      currentHoveredShip = null;
      selectedShips.Clear();        

      allShips.Clear();
      selectedSquadrons.Clear();
      allSquadrons.Clear();

      stv.tacticalOverlay.OnSquadronsCleared();
      // Called on the now empty set, so the bounds rect ends at the empty-set values (x and y at
      // float.MaxValue, size 1).
      UpdateShipSelectionRect();
      stv.uiStateTactical.SWFTacticalCombat.ClearSquadronData();
      SelectedSquadronIdx = 0;
   }

   /// <summary>
   /// Selects the ships of one squadron taken from allShips, so FillAllSquadrons must have run
   /// first. Ships start highlighted, and the SelectedSquadronIdx setter drops the highlight when
   /// only one squadron ends up selected.
   /// </summary>
   public void SetSelectedShips(TacticalSquadronVisual sqVisual)
   {
      foreach (TacticalShipVisual sv in allShips) {
         if (sv.ownerSquadronVisual == sqVisual) {
            if (selectedShips.Contains(sv) == false) {
               selectedShips.Add(sv);
               AddSelectedSquadron(sv.ownerSquadronVisual);
               sv.Selected = true;
               // Highlight by default, later single squadron will remove it
               sv.Highlighted = true;
            }
         }
      }
   }

   /// <summary>
   /// Rebuilds selectedSquadrons and the overlay from selectedShips without changing which ships
   /// are selected.
   /// </summary>
   public void RefreshSelectedSquadrons() {
      selectedSquadrons.Clear();
      stv.tacticalOverlay.OnSquadronsCleared();
      foreach (TacticalShipVisual sv in selectedShips) {
         AddSelectedSquadron(sv.ownerSquadronVisual);
      }
   }
   #endregion

   #region Command groups
	/// <summary>
	/// Removes null entries from each command group, walking backwards so RemoveAt is safe.
	/// </summary>
	void ClearCommandGroups() {
		for (int i = 0; i < commandGroups.Length; i++) {
			for (int j = commandGroups[i].Count; --j >= 0; ) {
				if (commandGroups[i][j] == null) {
					commandGroups[i].RemoveAt(j);
				}
			}
		}
	}
   #endregion

   #region CameraModes
   /// <summary>
   /// Skips TopDown, so in practice it switches between Free and Cinematic. Free (1) goes to
   /// Cinematic (2). Cinematic goes to Count (3), which wraps to 0, TopDown, and then moves on to
   /// Free.
   /// </summary>
   public void CycleCameraMode() {
      int index = (int)cameraMode;
      index++;
      if(index == (int)CameraMode.Count) {
         index = 0;
      }

      if(index == (int)CameraMode.TopDown) {
         index++;
      }
      SetCameraMode((CameraMode)index);
   }

   /// <summary>
   /// Only Cinematic keeps its meaning. None, TopDown, Isometric and the -1 missing-setting value
   /// all become Free.
   /// </summary>
   public static CameraMode CameraConfigToCameraMode(TacticalConfigCameraMode config) {
      if(config == TacticalConfigCameraMode.Cinematic) {   
         return CameraMode.Cinematic;
      }
      return CameraMode.Free; 
   }

   /// <summary>
   /// Switches which camera component is enabled. It has no effect until Start has cached stv.
   /// </summary>
   public void SetCameraMode(CameraMode cameraMode) {
      if (stv == null) return;

      this.cameraMode = cameraMode;

      cinematicCamera.enabled = (cameraMode == CameraMode.Cinematic);
      tacticalCamera.enabled = !(cameraMode == CameraMode.Cinematic);

      cinematicCamera.OnCameraState(cameraMode == CameraMode.Cinematic);

      // Entering cinematic mode drops the selection, since Update ignores input in that mode.
      if (cameraMode == CameraMode.Cinematic) {
         ClearSelectedShips();
      }

      // Set UCP if in battle
      if (stv.State == StageTacticalView.GameState.Game) {
         stv.uiStateTactical.SWFTacticalCombat.SetCinematicMode(cameraMode == CameraMode.Cinematic);
      }

      stv.uiStateTactical.SWFTacticalCombat.RefreshCameraMode();
   }
   #endregion

   #region Player actions
   /// <summary>
   /// Arms an attack click: the next left click on an enemy sends a focus attack. Nothing is armed
   /// unless the selection can take orders and is entirely the player's.
   /// </summary>
   public void OnBtnAttackClicked() {
      if(!CanIssueOrders()) {
         return;
      }

      foreach (TacticalShipVisual s in selectedShips) {
         if (!stv.IsPlayerObject(s)) {
            return;
         }
      }

      playerInputState = PlayerInputState.AboutToAttack;
      CursorManager.Instance.PopAllCursors();
      CursorManager.Instance.PushCursor(CursorManager.VelnotoCursors.ATTACK);
   }

   /// <summary>
   /// Hold position is sent at once with no target click, and any pushed cursor is removed.
   /// </summary>
   public void OnBtnHoldClicked() {

      if(!CanIssueOrders()) {
         return;
      }

      // Selected squadrons are invalidated after the order, which blocks squadron hotkeys the same
      // way the other order paths do.
      TacticalOrderHoldPosition holdOrder = new TacticalOrderHoldPosition();
      Backend.Core.Client.Send(new ActionTacticalUserOrder(GetSelectedShipsByID(), holdOrder, false));
      InvalidateSelectedSquadrons();

      CursorManager.Instance.PopAllCursors();
   }

   /// <summary>
   /// Arms a defend click resolved in UpdateGameInput. The next left click on any ship sends
   /// TacticalOrderDefend for that ship's squadron.
   /// </summary>
   public void OnBtnGuardClicked() {
      if (!CanIssueOrders()) {
         return;
      }

      foreach (TacticalShipVisual s in selectedShips) {
         if (!stv.IsPlayerObject(s)) {
            return;
         }
      }

      playerInputState = PlayerInputState.AboutToDefend;
      CursorManager.Instance.PopAllCursors();
      CursorManager.Instance.PushCursor(CursorManager.VelnotoCursors.DEFEND);
   }

   /// <summary>
   /// Arms a move click. The next left click sends a move to the ground point under the cursor.
   /// </summary>
   public void OnBtnMoveClicked() {
      if(!CanIssueOrders()) {
         return;
      }

      foreach (TacticalShipVisual s in selectedShips) {
         if (!stv.IsPlayerObject(s)) {
            return;
         }
      }

      playerInputState = PlayerInputState.AboutToMove;
      CursorManager.Instance.PopAllCursors();
      CursorManager.Instance.PushCursor(CursorManager.VelnotoCursors.MOVE);
   }
   #endregion

   #region Loaded events
   /// <summary>
   /// Toggling is ignored during the tutorial. Reassigning the index restarts the countdown with a
   /// full delay before the new state is saved.
   /// </summary>
   public void OnAutoPauseToggle() {
      if (guidedTutStep != MessageGuidedTutorial.Step.S00_NoTutorial) return;

		autoPauseEnabled = !autoPauseEnabled;
		CurrentPauseIdx = currentPauseIdx;
		UserSettings.GetSettings(UserSettings.Type.Gameplay).Set ("TacticalPauseEnable", autoPauseEnabled);
		UserSettings.Save ();
	}

	/// <summary>
	/// Advances to the next delay and saves the wrapped index. From index 3 of 4 entries, 4 wraps
	/// to 0 (5).
	/// </summary>
	public void OnAutoPauseCycle() {
      if (guidedTutStep != MessageGuidedTutorial.Step.S00_NoTutorial) return;

		CurrentPauseIdx++;
		UserSettings.GetSettings(UserSettings.Type.Gameplay).Set ("TacticalPauseIndex", CurrentPauseIdx);
		UserSettings.Save ();
	}

   /// <summary>
   /// The setter always wraps the value, resets autoPauseTimer to the matching delay and clears
   /// autoPaused, so any assignment re-arms the countdown.
   /// </summary>
   public int CurrentPauseIdx {
      get {
         return currentPauseIdx;
      }
      private set {
         // A negative value would give a negative remainder. The values assigned here come from
         // settings or from incrementing the current index.
         currentPauseIdx = value % autoPauseTimes.Length;
         autoPauseTimer = autoPauseTimes[currentPauseIdx];
         autoPaused = false;
      }
   }

   public int WeaponToFireIdx {
      get {
         return weaponToFireIdx;
      }
   }

   /// <summary>
   /// Key of the special module waiting for its target click, or null when none is pending.
   /// </summary>
   public string SpecialToFireKey {
      get {
         return specialReadyToFire != null ? specialReadyToFire.module.key : null;
      }
   }

   /// <summary>
   /// Scales a position laid out for 1920x1080 to the current screen. Only x and y change, so on a
   /// 1280-wide screen x 960 becomes 640 and the size stays the same.
   /// </summary>
   Rect ScaleRect(Rect r) {
		r.x = r.x / 1920f * Screen.width;
		r.y = r.y / 1080f * Screen.height;
		return r;
	}
	#endregion

   /// <summary>
   /// Immediate-mode drawing: the drag box, then integrity bars, but only in game state once the
   /// tactical camera has finished its first transition. Cinematic mode draws nothing.
   /// </summary>
   public void OnGUI(){
      if(cameraMode == CameraMode.Cinematic) return;
      // Draw selection rect
      if (selectingShips) {
         // Screen input has y upward and GUI space has y downward. The start point is flipped with
         // Screen.height - y, and height is measured as start minus current. On a 1080-high
         // screen, start y 800 and cursor y 600 give GUI y 280 and height 200 downward.
         float width = input.GetInputPosition().x - selectingStartPos.x;
         float height = selectingStartPos.y - input.GetInputPosition().y;
         Vector3 position = selectingStartPos;
         position.y = Screen.height - position.y;

         Vector3 w = new Vector3(width, 0, 0);
         Vector3 h = new Vector3(0, height, 0);

         GUI.color = stv.tacticalSettings.selectionFillColor;
         // The tinted fill is drawn first, then four one-pixel edges on top of it.
         GUI.DrawTexture(new Rect(position, w + h), dummyTexture);

         var color = stv.tacticalSettings.selectionRectColor;
         Drawing.DrawLine(position, position + w, color, 1);
         Drawing.DrawLine(position + w, position + w + h, color, 1);
         Drawing.DrawLine(position + w + h, position + h, color, 1);
         Drawing.DrawLine(position + h, position, color, 1);
      }

      GUI.color = Color.white;

      // Draw distance to ship and health
      if (stv.State == StageTacticalView.GameState.Game && !tacticalCamera.IsFirstTransitioning()) {
         GUI.color = Color.white;
         DrawShipIntegrity();
      }
   }

   #region Debug
   // Draws where each ship of the selected squadron would go when reordering towards the cursor
   void DrawReorder() {
      // Debug preview of reordering the current squadron toward the cursor. Slot markers are
      // placed and a line is drawn from each slot to the ship that would take it.
      if (SelectedSquadron == null) return;

      // Prefab cubes are created once and reused. There are ten slot markers plus one center
      // marker.
      if (cubes == null) {
         cubes = new GameObject[10];
         for (int i = 0; i < 10; i++) {
            cubes[i] = GameObject.Instantiate<GameObject>(AssetManager.Get().Resource<GameObject>("/ContentPrefabs/Tactical/Cube.prefab", true));
            cubes[i].transform.localScale = new Vector3(0.421f, 0.421f, 0.421f);
         }
         centerCube = GameObject.Instantiate<GameObject>(AssetManager.Get().Resource<GameObject>("/ContentPrefabs/Tactical/Cube.prefab", true));
         centerCube.transform.localScale = new Vector3(1f, 1f, 1f);
      }

      TacticalSquadron squadron = SelectedSquadron.TacticalSquadron;
      orderedShips.Clear();
      orderedPositions.Clear();
      toOrderShips.AddRange(squadron.ships);

      // Slots are sorted from the front (largest relative x) backwards, and by distance from the
      // center line (|z|) within a row, so the front slots are filled first.
      List<TacticalSquadron.SquadronPositionInfo> positions = squadron.squadronPositionInfoList.Values
         .OrderByDescending(spi => spi.relativeSquadronPosition.x)
         .ThenBy(spi => Math.Abs(spi.relativeSquadronPosition.z))
         .ToList();

      // Squadron center
      Vec3 shipsMin = Vec3.one * 1000f;
      // Squadron center is the middle of the ships' XZ bounding box, at the ships' average height.
      Vec3 shipsMax = Vec3.one * -1000f;
      float averageHeight = 0f;
      for (int i = 0; i < squadron.ships.Count; i++) {
         Vec3 shipPos = squadron.ships[i].position;
         shipsMin.x = Math.Min(shipPos.x, shipsMin.x);
         shipsMin.z = Math.Min(shipPos.z, shipsMin.z);
         shipsMax.x = Math.Max(shipPos.x, shipsMax.x);
         shipsMax.z = Math.Max(shipPos.z, shipsMax.z);
         averageHeight += shipPos.y;
      }
      // An empty ship list would divide by zero here. The early return above covers only a missing
      // squadron.
      averageHeight /= squadron.ships.Count;

      Vec3 center = (shipsMin + shipsMax) / 2f;
      center.y = averageHeight;
      centerCube.transform.position = Utils.Vec3ToVector3(center);

      Ray ray = Camera.main.ScreenPointToRay(GameInput.Get().GetInputPosition());
      Rot2 currentRotation = squadron.leadShip.objectiveRotation;
      Vec3 targetPos = Utils.Vector3ToVec3(Utils.GroundIntersect(ray.origin, ray.direction, 0f));
      // The target heading points from the squadron center to the ground point under the cursor,
      // taken at height 0.
      Rot2 targetRotation = new Rot2(targetPos - center);

      // Formation bounds
      Vec3 formationMin = Vec3.one * 1000f;
      Vec3 formationMax = Vec3.one * -1000f;
      Vec3 formationOffset = Vec3.zero;
      for (int i = 0; i < positions.Count; i++) {
         Vec3 relativePos = positions[i].relativeSquadronPosition;
         formationMin.x = Math.Min(relativePos.x, formationMin.x);
         formationMin.z = Math.Min(relativePos.z, formationMin.z);
         formationMax.x = Math.Max(relativePos.x, formationMax.x);
         formationMax.z = Math.Max(relativePos.z, formationMax.z);
      }

      // The yaw difference is folded into 0 to pi/2 so a half turn counts like no turn. Yaw 2.0
      // rad gives pi/2 - (2.0 mod pi/2) = 1.5708 - 0.4292 = 1.1416, a turnRatio of about 0.727.
      const float halfPi = Mathf.PI * 0.5f;
      Rot2 turn = TacticalHelpers.DeltaAngle(targetRotation, currentRotation);
      float turnAngle = Math.Abs(turn.yaw);
      if (turnAngle > halfPi) {
         turnAngle = halfPi - turnAngle % halfPi;
      }
      float turnRatio = turnAngle / halfPi;
      // The formation is shifted sideways by half its Z depth, scaled by turnRatio, so a quarter
      // turn moves it fully and a straight move not at all. formationOffset then centers the slot
      // layout on its bounding box.
      Vec3 sideOffset = new Vec3((formationMax.z - formationMin.z) / 2f, 0f, 0f) * targetRotation * turnRatio;
      formationOffset -= (formationMax + formationMin) / 2f;

      for (int i = 0; i < positions.Count; i++) {
         TacticalSquadron.SquadronPositionInfo positionInfo = positions[i];
         // Slot world position is the squadron center plus the centered relative slot rotated to
         // the target heading, plus the side shift.
         Vec3 slotPos = center + (positionInfo.relativeSquadronPosition + formationOffset) * targetRotation + sideOffset;
         cubes[i].transform.position = Utils.Vec3ToVector3(slotPos);

         // Closest remaining ship takes this slot
         float closestDistSq = float.MaxValue;
         // Greedy matching: each slot in sorted order takes the nearest ship still unassigned, and
         // that ship is removed below, so earlier slots get first pick.
         int closestIdx = -1;
         for (int j = 0; j < toOrderShips.Count; j++) {
            float distSq = (slotPos - toOrderShips[j].position).LengthSq();
            if (distSq < closestDistSq) {
               closestDistSq = distSq;
               closestIdx = j;
            }
         }

         orderedPositions.Add(positionInfo);
         orderedShips.Add(toOrderShips[closestIdx]);

         Vector3 shipScreenPos = Camera.main.WorldToScreenPoint(Utils.Vec3ToVector3(toOrderShips[closestIdx].position));
         Vector3 slotScreenPos = Camera.main.WorldToScreenPoint(Utils.Vec3ToVector3(slotPos));
         shipScreenPos.y = Screen.height - shipScreenPos.y;
         slotScreenPos.y = Screen.height - slotScreenPos.y;

         Rot2 leadTurn = TacticalHelpers.DeltaAngle(targetRotation, orderedShips[0].ownerSquadron.leadShip.objectiveRotation);
         // Lines turn red when the lead ship's turn to the target exceeds the formation's
         // reorderAt threshold, which is given in degrees and converted here.
         if (Math.Abs(leadTurn.yaw) > orderedShips[0].ownerSquadron.currentFormation.reorderAt * Mathf.Deg2Rad) {
            Drawing.DrawLine(shipScreenPos, slotScreenPos, Color.red, 1);
         } else {
            Drawing.DrawLine(shipScreenPos, slotScreenPos, Color.grey, 1);
         }

         GUI.color = Color.cyan;
         GUI.Label(new Rect(slotScreenPos.x, slotScreenPos.y, 200f, 200f), string.Empty + i);
         toOrderShips.RemoveAt(closestIdx);
      }
   }

   /// <summary>
   /// Reassigns each ship's current blueprint as its base blueprint so debug edits to the shared
   /// blueprint take effect on the live ships.
   /// </summary>
   void OnBlueprintDebugChanged() {
      foreach (TacticalShip ship in SelectedSquadron.TacticalSquadron.ships) {
         ship.AssignBaseBlueprint(ship.blueprint);
      }
   }

   /// <summary>
   /// Debug overlays drawn with immediate-mode GUI: reorder preview, blueprint editor, gameplay
   /// tweak sliders, avoidance probes and per-squadron order lists. Each is gated by its own flag.
   /// </summary>
   void DrawDebug() {
      if (showReorderDebug) {
         DrawReorder();
      }

      // Blueprint editing
      if (showBlueprintDebug) {
         // The blueprint editor edits the lead ship's blueprint of the current squadron in place,
         // then pushes the change to every ship in that squadron.
         Rect rect = new Rect(100f, 50f, 3000f, 20f);
         GUI.color = Color.white;
         if (SelectedSquadron != null) {
            TacticalShip leadShip = SelectedSquadron.TacticalSquadron.leadShip;
            ShipBlueprint blueprint = leadShip.blueprint;

            GUI.Label(rect, "# WEAPONS ");
            rect.y += 40f;
            // Weapons are walked backwards so the "-" button can remove an entry whose count
            // reaches 0 without skipping the next one.
            for (int i = blueprint.weapons.Count; --i >= 0; ) {
               Rect buttonRect = rect;
               buttonRect.x -= 25f;
               buttonRect.width = 15f;
               buttonRect.height = 15f;
               if (GUI.Button(buttonRect, "-")) {
                  blueprint.weapons[i].count--;
                  if (blueprint.weapons[i].count == 0) {
                     blueprint.weapons.RemoveAt(i);
                  }
                  OnBlueprintDebugChanged();
               }

               buttonRect.x -= 17f;
               if (GUI.Button(buttonRect, "+")) {
                  blueprint.weapons[i].count++;
                  OnBlueprintDebugChanged();
               }

               buttonRect = rect;
               string weaponLabel = blueprint.weapons[i].count + "x  " + blueprint.weapons[i].module.GetName();
               GUI.Label(rect, weaponLabel);
               buttonRect.x += GUI.skin.label.CalcSize(new GUIContent(weaponLabel)).x + 10f;
               buttonRect.width = 45f;

               if (blueprint.weapons[i].module.weaponType != null) {
                  List<string> modifiers = blueprint.weapons[i].module.weaponType.acceptedModifiers;
                  for (int j = 0; j < modifiers.Count; j++) {
                     string modifierKey = modifiers[j];
                     // Builds a short button label. Two or more words give their first letters, so
                     // "modifier_armor_piercing" becomes "ap". A single word longer than four
                     // letters keeps its first two, so "shock" becomes "sh". Upper case shows an
                     // enabled modifier.
                     string shortName = modifierKey.Replace("modifier_", string.Empty);
                     string[] nameParts = shortName.Split('_');
                     if (nameParts.Length > 1) {
                        shortName = nameParts[0][0] + string.Empty + nameParts[1][0];
                     } else if (shortName.Length > 4) {
                        shortName = shortName.Substring(0, 2);
                     }

                     bool modEnabled = blueprint.weapons[i].enabledMods.Contains(SerializedData<ShipModuleModType>.Get(modifierKey));
                     shortName = modEnabled ? shortName.ToUpper() : shortName.ToLower();

                     if (GUI.Button(buttonRect, shortName)) {
                        if (modEnabled) {
                           blueprint.weapons[i].enabledMods.Remove(SerializedData<ShipModuleModType>.Get(modifierKey));
                        } else {
                           blueprint.weapons[i].enabledMods.Add(SerializedData<ShipModuleModType>.Get(modifierKey));
                        }
                        OnBlueprintDebugChanged();
                     }
                     buttonRect.x += 47f;
                  }
               }
               rect.y += 20f;
            }
            rect.y += 100f;

            GUI.Label(rect, "# SPECIALS ");
            rect.y += 40f;
            for (int i = blueprint.specials.Count; --i >= 0; ) {
               Rect buttonRect = rect;
               buttonRect.x -= 25f;
               buttonRect.width = 15f;
               buttonRect.height = 15f;
               if (GUI.Button(buttonRect, "-")) {
                  blueprint.specials.RemoveAt(i);
                  OnBlueprintDebugChanged();
               }
               GUI.Label(rect, blueprint.specials[i].GetName());
               rect.y += 20f;
            }
            rect.y += 100f;

            rect.x = 550f;
            rect.y = 50f;
            ShipModule[] modules = SerializedData<ShipModule>.ToArray();
            GUI.Label(rect, "# MODULES ");
            rect.y += 30f;
            int listedModules = 1;
            // Lists only non-civilian, named, non-bomb modules that fit a weapon or special slot.
            // The "+" button appends them to the matching blueprint list.
            for (int i = 0; i < modules.Length; i++) {
               ShipModule module = modules[i];
               if (module.isOnlyCivilian) continue;
               if (module.GetName().Length == 0) continue;
               if (module.bombType != ColonyAttackType.None) continue;
               if (module.slot == null) continue;
               if (module.slot.key != "shipslot_special" && module.slot.key != "shipslot_weapon") continue;

               // listedModules starts at 1, so a new column 200 px to the right begins after every
               // 30 listed modules.
               if (listedModules % 30 == 0) {
                  rect.x += 200f;
                  rect.y = 80f;
               }

               Rect buttonRect = rect;
               buttonRect.x -= 25f;
               buttonRect.width = 15f;
               buttonRect.height = 15f;
               if (GUI.Button(buttonRect, "+")) {
                  if (module.slot.key == "shipslot_weapon") {
                     WeaponSlot weaponSlot = new WeaponSlot();
                     weaponSlot.module = module;
                     blueprint.weapons.Add(weaponSlot);
                  } else {
                     blueprint.specials.Add(module);
                  }
                  OnBlueprintDebugChanged();
               }
               GUI.Label(rect, module.GetName());
               rect.y += 20f;
               listedModules++;
            }
         }
      }

      // Gameplay tweaking
      if (showTweaking) {
         Rect rect = new Rect(200f, 20f, 300f, 21f);
         GUI.color = Color.white;

         // Each slider draws its label and current value, then the slider, and moves the shared
         // rect down 40 px. Because the lambda captures rect, each call continues below the last.
         Func<string, float, float, float, float> tweakSlider = (label, value, min, max) => {
            GUI.Label(rect, label + value);
            rect.y += 20f;
            value = GUI.HorizontalSlider(new Rect(rect.x, rect.y, 140f, rect.height), value, min, max);
            rect.y += 20f;
            return value;
         };

         // The toggle is on while any civ ID is stored. Turning it on stores the attacker's ID in
         // debug battles and the local civilization otherwise, and turning it off stores -1.
         bool captainInitiative = GUI.Toggle(rect, Battlefield.turnOffCaptainIniciativeCivID != -1, "Captain Initiative");
         Battlefield.turnOffCaptainIniciativeCivID = captainInitiative ? (Battlefield.isDebugBattle ? Battlefield.attackerCivID : Backend.Core.Client.GetLocalCivilizationID()) : -1;
         rect.y += 20f;
         Battlefield.turnOffShipFire = !GUI.Toggle(rect, !Battlefield.turnOffShipFire, "Ship Fire");
         rect.y += 20f;
         Battlefield.turnOffShipShields = !GUI.Toggle(rect, !Battlefield.turnOffShipShields, "Ship Shields");
         rect.y += 20f;

         if (SelectedSquadron != null) {
            TacticalFormationType formation = SelectedSquadron.TacticalSquadron.currentFormation;
            formation.separationXAbs = tweakSlider("Squad abs separation X: ", formation.separationXAbs, 0.01f, 5f);
            formation.separationZAbs = tweakSlider("Squad abs separation Z: ", formation.separationZAbs, 0.01f, 5f);
            formation.separationXRel = tweakSlider("Squad rel separation X: ", formation.separationXRel, 0.01f, 5f);
            formation.separationZRel = tweakSlider("Squad rel separation Z: ", formation.separationZRel, 0.01f, 5f);
            rect.y += 10f;
            if (GUI.Button(rect, "Apply separation")) {
               SelectedSquadron.TacticalSquadron.ForceFormation();
            }
         }

         rect.x = 400f;
         rect.y = 20f;
         Battlefield.TACTICAL_SCALE_RANGE = tweakSlider("Range: ", Battlefield.TACTICAL_SCALE_RANGE, 0.1f, 2f);
         Battlefield.TACTICAL_SCALE_ROF = tweakSlider("Rate of Fire: ", Battlefield.TACTICAL_SCALE_ROF, 0.1f, 5f);
         Battlefield.TACTICAL_SCALE_DAMAGE = tweakSlider("Damage: ", Battlefield.TACTICAL_SCALE_DAMAGE, 0.1f, 8f);
         Battlefield.TACTICAL_SCALE_HEALTH = tweakSlider("Health: ", Battlefield.TACTICAL_SCALE_HEALTH, 0.1f, 5f);
         TacticalShip.WeaponState.TRIGGER_MAN_TIME = tweakSlider("Trigger Man: ", TacticalShip.WeaponState.TRIGGER_MAN_TIME, 0.05f, 1f);

         rect.x = 600f;
         rect.y = 20f;
         TacticalShip.SEEK_FORCE = tweakSlider("Seek: ", TacticalShip.SEEK_FORCE, 0.01f, 3f);
         TacticalShip.FOLLOW_FORCE = tweakSlider("Follow: ", TacticalShip.FOLLOW_FORCE, 0.01f, 2f);
         TacticalShip.FOLLOW_FORCE_CLAMP = tweakSlider("Follow Clamp: ", TacticalShip.FOLLOW_FORCE_CLAMP, 0.01f, 20f);
         TacticalShip.AVOID_FORCE = tweakSlider("Avoid: ", TacticalShip.AVOID_FORCE, 0.01f, 3f);
         TacticalShip.AVOID_INTERSQ_FORCE = tweakSlider("Inter SQ Avoid: ", TacticalShip.AVOID_INTERSQ_FORCE, 0.01f, 3f);
         TacticalShip.AVOID_KILL_STEERING = tweakSlider("Avoid kill steering: ", TacticalShip.AVOID_KILL_STEERING, 0.01f, 3f);
         TacticalOrderAttackAngle.CURVE_FACTOR = tweakSlider("P1 Distance Factor: ", TacticalOrderAttackAngle.CURVE_FACTOR, 0.01f, 1f);
         TacticalOrderAttackAngle.RANGE_CURVE_FACTOR = tweakSlider("P3 Distance Factor: ", TacticalOrderAttackAngle.RANGE_CURVE_FACTOR, 0.01f, 1f);
         TacticalOrderAttackAngle.ATTACK_ANGLE_THRESHOLD = tweakSlider("Target Angle Threshold: ", TacticalOrderAttackAngle.ATTACK_ANGLE_THRESHOLD, 0.01f, Mathf.PI * 2f);
         TacticalOrderAttackAngle.CORRECTION_FACTOR = tweakSlider("Correction Factor: ", TacticalOrderAttackAngle.CORRECTION_FACTOR, 0.01f, 5f);

         // Hull movement values
         Func<string, float, float, float> hullSlider = (label, value, max) => {
            // Hull sliders are 37 px tall and round the shown value to two decimals. The minimum
            // is fixed at 0.01.
            GUI.Label(rect, label + Math.Round(value, 2));
            rect.y += 17f;
            value = GUI.HorizontalSlider(new Rect(rect.x, rect.y, 140f, rect.height), value, 0.01f, max);
            rect.y += 20f;
            return value;
         };

         // Hull keys are built as "hull_" plus the lower-cased name, for example "hull_frigate".
         // Each hull gets its own column, 150 px apart.
         string[] hullNames = new string[] { "Frigate", "Destroyer", "Cruiser", "Battleship", "Titan" };
         rect.x = 400f;
         for (int i = 0; i < hullNames.Length; i++) {
            rect.y = 400f;
            GUI.Label(rect, hullNames[i]);
            GUI.Label(rect, hullNames[i]);
            ShipHullType hull = SerializedData<ShipHullType>.Get("hull_" + hullNames[i].ToLower());
            rect.y += 30f;

            hull.acceleration = hullSlider("Accel: ", hull.acceleration, 15f);
            hull.baseDriveVelocity = hullSlider("Max Vel: ", hull.baseDriveVelocity, 10f);
            // Best drive velocity is forced to equal the base velocity whenever the base slider is
            // drawn.
            hull.bestDriveVelocity = hull.baseDriveVelocity;
            hull.maxAngularVelocity = hullSlider("Ang Vel: ", hull.maxAngularVelocity, 15f);
            hull.angularAcceleration = hullSlider("Ang Accel: ", hull.angularAcceleration, 10f);

            float newScale = hullSlider("Scale: ", hull.tacticalVisualScale, 8f);
            if (newScale != hull.tacticalVisualScale) {
               foreach (TacticalShipVisual shipVisual in stv.tacticalShipVisuals) {
                  if (shipVisual.Ship.blueprint.hull.key == hull.key) {
                     // Rescales existing visuals proportionally to the scale change. Old 2, new 3
                     // and localScale 4 give 4 / 2 * 3 = 6.
                     shipVisual.transform.localScale = shipVisual.transform.localScale / hull.tacticalVisualScale * newScale;
                  }
               }
               hull.tacticalVisualScale = newScale;
            }

            // Called once per hull column on every GUI pass.
            Battlefield.DebugAssignProperties();
            rect.x += 150f;
         }
      }

      // Avoidance
      if (showAvoidDebug) {
         if (Input.GetKey(KeyCode.RightShift)) {
            for (int i = 0; i < Battlefield.tacticalObstacles.Count; i++) {
               TacticalObject obstacleObject = Battlefield.tacticalObstacles[i];
               for (int j = 0; j < obstacleObject.avoidBoxPoints.Length; j++) {
                  Vec3 boxPoint = obstacleObject.position + obstacleObject.avoidBoxPoints[j] * obstacleObject.rotation;
                  Drawing.DrawLine(stv.tacticalCamera, Utils.Vec3ToVector3(boxPoint), Utils.Vec3ToVector3(boxPoint + Vec3.one / 30f), Color.magenta, 2f);
               }
            }
         }

         Ray mouseRay = Camera.main.ScreenPointToRay(GameInput.Get().GetInputPosition());
         Vector3 mouseGroundPos = Utils.GroundIntersect(mouseRay.origin, mouseRay.direction, stv.tacticalOverlay.useHeightValue ? stv.tacticalOverlay.gridHeight : 0f);
         Vec3 mousePos = Utils.Vector3ToVec3(mouseGroundPos);
         // Avoid-grid lookup with 5-unit cells, 120 per row, offset by 60 so coordinates from -300
         // to 300 map to non-negative indices. Position x 12, z -7 gives floor(2.4) + 60 = 62 and
         // (floor(-1.4) + 60) * 120 = 58 * 120 = 6960, so cell 7022.
         int mouseCellIdx = (int)Math.Floor(mousePos.x / 5f) + 60 + ((int)Math.Floor(mousePos.z / 5f) + 60) * 120;
         Battlefield.AvoidCell mouseCell = Battlefield.avoidGrid[mouseCellIdx];
         Drawing.DrawLine(stv.tacticalCamera, Utils.Vec3ToVector3(mousePos), Utils.Vec3ToVector3(mousePos + Vec3.one / 30f), Color.red, 2f);
         Vector3 mouseScreenPos = tacticalCamera.GetCamera().WorldToScreenPoint(mouseGroundPos);
         mouseScreenPos.y = Screen.height - mouseScreenPos.y;
         GUI.Label(new Rect(mouseScreenPos.x + 20f, mouseScreenPos.y + 20f, 80f, 80f), mouseCell.shipsCount + "," + mouseCell.obstaclesCount);

         foreach (TacticalShipVisual shipVisual in stv.tacticalShipVisuals) {
            TacticalShip ship = shipVisual.Ship;
            if (Input.GetKey(KeyCode.RightShift)) {
               for (int j = 0; j < ship.avoidBoxPoints.Length; j++) {
                  Vec3 boxPoint = ship.position + ship.avoidBoxPoints[j] * ship.rotation;
                  Drawing.DrawLine(stv.tacticalCamera, Utils.Vec3ToVector3(boxPoint), Utils.Vec3ToVector3(boxPoint + Vec3.one / 30f), Color.magenta, 2f);
               }
            }

            Vec3 avoidForce = Vec3.zero;
            // Ships that cannot move are skipped before the lookahead divides by maxVelocity.
            if (ship.maxVelocity == 0f) continue;

            // Probe reach grows with speed. At half of max velocity with longValue 6, lookAhead is
            // max(2, 6) * 0.5 = 3.
            float lookAhead = Math.Max(2f, ship.longValue) * (ship.velocity.Length() / ship.maxVelocity);
            int pointCount = TacticalObject.AVOID_POINTS.Length;
            Vec3[] centerPoints = new Vec3[pointCount];
            Vec3[] leftPoints = new Vec3[pointCount];
            Vec3[] rightPoints = new Vec3[pointCount];

            centerPoints[0] = ship.position;
            for (int j = 1; j < pointCount; j++) {
               centerPoints[j] = ship.position + new Vec3(TacticalObject.AVOID_POINTS[j] * lookAhead + TacticalObject.AVOID_POINTS_ADD, 0f, 0f) * ship.rotation;
            }

            // Small ships only probe along their center line
            bool singleLine = ship.baseShip == null || ship.baseShip.blueprint.hull.hullClass <= 2;
            // Larger ships also probe along lines offset half their width to each side, so
            // obstacles off the center line are found.
            if (!singleLine) {
               leftPoints[0] = ship.position + new Vec3(0f, 0f, ship.wideValue / 2f) * ship.rotation;
               for (int j = 1; j < pointCount; j++) {
                  leftPoints[j] = ship.position + new Vec3(TacticalObject.AVOID_POINTS[j] * lookAhead + TacticalObject.AVOID_POINTS_ADD, 0f, ship.wideValue / 2f) * ship.rotation;
               }
               rightPoints[0] = ship.position + new Vec3(0f, 0f, -ship.wideValue / 2f) * ship.rotation;
               for (int j = 1; j < pointCount; j++) {
                  rightPoints[j] = ship.position + new Vec3(TacticalObject.AVOID_POINTS[j] * lookAhead + TacticalObject.AVOID_POINTS_ADD, 0f, -ship.wideValue / 2f) * ship.rotation;
               }
            }

            // Collision tests use shapes scaled by 1.2 plus the shared radius add, so probes react
            // slightly before contact.
            Vec3 collisionScale = Vec3.one * 1.2f;
            Vec3 collisionAdd = TacticalObject.AVOID_RADIUS_ADD;
            for (int j = 0; j < pointCount; j++) {
               Vec3 centerPoint = centerPoints[j];
               Vec3 rightPoint = rightPoints[j];
               Vec3 leftPoint = leftPoints[j];
               // Each probe point looks up its own cell with the same index formula as the mouse
               // cell above.
               int cellIdx = (int)Math.Floor(centerPoint.x / 5f) + 60 + ((int)Math.Floor(centerPoint.z / 5f) + 60) * 120;
               Battlefield.AvoidCell cell = Battlefield.avoidGrid[cellIdx];

               Drawing.DrawLine(stv.tacticalCamera, Utils.Vec3ToVector3(centerPoint), Utils.Vec3ToVector3(centerPoint + Vec3.one / 30f), Color.grey, 2f);
               if (!singleLine) {
                  Drawing.DrawLine(stv.tacticalCamera, Utils.Vec3ToVector3(rightPoint), Utils.Vec3ToVector3(rightPoint + Vec3.one / 30f), Color.grey, 2f);
                  Drawing.DrawLine(stv.tacticalCamera, Utils.Vec3ToVector3(leftPoint), Utils.Vec3ToVector3(leftPoint + Vec3.one / 30f), Color.grey, 2f);
               }

               // Other ships
               if (!ship.ownerSquadron.IsDeleted() && cell.squadronID != ship.ownerSquadron.ID) {
                  // Only cells marked with another squadron are examined. Ships avoid others of
                  // equal or larger hull class, never smaller ones, and skip their own squadron
                  // and the ship in ignoreAvoidanceAgainst.
                  for (int k = 0; k < cell.shipsCount; k++) {
                     TacticalShip other = cell.ships[k];
                     if (other.ownerSquadron.IsDeleted() || other.ownerSquadron.ID == ship.ownerSquadron.ID) continue;
                     if (ship.blueprint.hull.hullClass > other.blueprint.hull.hullClass) continue;
                     if (ship.ignoreAvoidanceAgainst != null && other.ID == ship.ignoreAvoidanceAgainst.ID) continue;

                     Vec3 away = centerPoint - other.position;
                     if (!other.CheckPointCollisionScaled(centerPoint, collisionScale, collisionAdd) &&
                         (singleLine || (!other.CheckPointCollisionScaled(rightPoint, collisionScale, collisionAdd) && !other.CheckPointCollisionScaled(leftPoint, collisionScale, collisionAdd)))) {
                        continue;
                     }

                     // Steering blends the direction away from the other ship with the current
                     // heading. Setting j to pointCount stops probing further points once this
                     // point's checks finish.
                     Vec3 steer = (away.Normal() + ship.Heading()).Normal();
                     avoidForce += steer;
                     j = pointCount;

                     float lineLength = 4f;
                     Drawing.DrawLine(stv.tacticalCamera, Utils.Vec3ToVector3(centerPoint), Utils.Vec3ToVector3(ship.position), Color.red, 1f);
                     Drawing.DrawLine(stv.tacticalCamera, Utils.Vec3ToVector3(ship.position), Utils.Vec3ToVector3(ship.position + away.Normal() * lineLength), Color.yellow, 1f);
                     Drawing.DrawLine(stv.tacticalCamera, Utils.Vec3ToVector3(ship.position), Utils.Vec3ToVector3(ship.position + steer * lineLength), Color.green, 1f);
                     break;
                  }
               }

               // Obstacles
               for (int k = 0; k < cell.obstaclesCount; k++) {
                  // Obstacles are still checked for the point that hit a ship, because the break
                  // above only leaves the ship loop.
                  TacticalObstacle obstacle = cell.obstacles[k];
                  Vec3 away = centerPoint - obstacle.position;
                  if (!obstacle.CheckPointCollisionScaled(centerPoint, collisionScale, collisionAdd) &&
                      (singleLine || (!obstacle.CheckPointCollisionScaled(rightPoint, collisionScale, collisionAdd) && !obstacle.CheckPointCollisionScaled(leftPoint, collisionScale, collisionAdd)))) {
                     continue;
                  }

                  Vec3 steer = (away.Normal() + ship.Heading()).Normal();
                  // Vertical steering against obstacles is damped by AVOID_OBSTACLE_KILL_Y, then
                  // the vector is normalized again.
                  steer.y *= TacticalShip.AVOID_OBSTACLE_KILL_Y;
                  steer = steer.Normal();
                  avoidForce += steer;
                  j = pointCount;

                  float lineLength = 4f;
                  Drawing.DrawLine(stv.tacticalCamera, Utils.Vec3ToVector3(centerPoint), Utils.Vec3ToVector3(ship.position), Color.red, 1f);
                  Drawing.DrawLine(stv.tacticalCamera, Utils.Vec3ToVector3(ship.position), Utils.Vec3ToVector3(ship.position + away.Normal() * lineLength), Color.yellow, 1f);
                  Drawing.DrawLine(stv.tacticalCamera, Utils.Vec3ToVector3(ship.position), Utils.Vec3ToVector3(ship.position + steer * lineLength), Color.green, 1f);
                  break;
               }
            }
         }
      }

      // Squadron orders
      if (!showOrdersDebug) return;

      // One 200x300 box per player ship lists the class names of its squadron's queued admiral
      // orders, in rows of 205 px that wrap at the screen width.
      GUI.color = Color.white;
      int boxX = 0;
      int boxY = 25;
      foreach (TacticalShipVisual shipVisual in stv.tacticalShipVisuals) {
         if (!stv.IsPlayerObject(shipVisual)) continue;

         Rect boxRect = new Rect(boxX, boxY, 200f, 300f);
         GUI.Box(boxRect, shipVisual.name + ":");
         GUILayout.BeginArea(boxRect);
         GUILayout.BeginVertical();
         GUILayout.Space(20f);
         // The order list is locked while it is enumerated, the same object the lock statement
         // uses elsewhere.
         lock (shipVisual.Ship.ownerSquadron.admiralOrders) {
            foreach (TacticalOrderEnvelope envelope in shipVisual.Ship.ownerSquadron.admiralOrders) {
               string orderName = envelope.order.GetType().ToString();
               // Only the class name after the last '.' of the full type name is kept.
               orderName = orderName.Substring(orderName.LastIndexOf('.') + 1);
               GUILayout.Label(orderName);
            }
         }
         GUILayout.EndVertical();
         GUILayout.EndArea();

         boxX += 205;
         if (boxX >= Screen.width) {
            boxX = 0;
            boxY += 305;
         }
      }
   }
   #endregion

   // Draw ship integrity
	void DrawShipIntegrity()
	{
   
		// The hovered ship's bar is drawn even when bars are AlwaysOff. It is skipped in the loop
		// below so it is not drawn twice.
		TacticalShipVisual hoveredShip = GetHoveredShip();
   
		if (hoveredShip != null) {
         if (hoveredShip.CanBeSelected()) {
				DrawIntegrityBar(hoveredShip);
         }
		}

      // Any mode other than AlwaysOff, including the -1 missing-setting value, goes on to draw
      // bars for the other ships.
      if (currentIntegrityBarMode == (int)IntegrityBarModes.AlwaysOff) {
         return;
      }
         

      // Fighters, invalidated visuals and concealed enemy ships never get bars. An exception while
      // drawing one ship only skips that ship.
      for (int j = stv.tacticalShipVisuals.Count; --j >= 0; ) {
         try {
				TacticalShipVisual shipVisual = stv.tacticalShipVisuals[j];
            if (shipVisual == null) continue;
            if (shipVisual == hoveredShip) {
               continue;
            }

            if (shipVisual.Invalidated || (shipVisual.Concealed && !stv.IsPlayerObject(shipVisual))) {
               continue;
            }

				if (shipVisual.Ship is TacticalFighter) {
					continue;
				}

            // DamagedOnly hides ships at full integrity. Shields count only when the blueprint has
            // one, so a shieldless ship shows once its hull drops below 1.
            if (currentIntegrityBarMode == (int)IntegrityBarModes.DamagedOnly) {
               if(shipVisual.Ship.blueprint.shield != null) {
                  if (shipVisual.Ship.hullIntegrity == 1f && shipVisual.Ship.shieldIntegrity == 1f) {
                     continue;
                  }
               }
               else {
                  if (shipVisual.Ship.hullIntegrity == 1f) {
                     continue;
                  }
               }
            } else if(currentIntegrityBarMode == (int)IntegrityBarModes.SelectedOnly) {
               if (!selectedShips.Contains(shipVisual)) {
                  continue;
               }
            }

				DrawIntegrityBar(shipVisual);
         } catch (Exception){
				// Last minute save for crash :/
			}
		}
	}

	// Highest screen-space point of the ship's hull bounds
	Vector3 GetShipHighestPoint(TacticalShipVisual shipVisual)
	{
		// Monster and Orion ships use their transform's screen position plus barMonsterOffset
		// instead of hull bounds.
		if (shipVisual.Ship.owner is MonsterCivilization || shipVisual.Ship.owner is OrionCivilization) {
			return Camera.main.WorldToScreenPoint(shipVisual.transform.position) + barMonsterOffset;
		}

		Vector3 ret = Vector3.zero;
		// Projects the hull's left, right, back, front and top extents, at 0.55 of the scaled
		// bounds size so just outside the hull, and keeps the highest on screen.
		Vector3 halfSizeScaled = Utils.MultiplyVector3(shipVisual.hullBounds.size, shipVisual.transform.lossyScale) * 0.55f;
		ret = GetHighestPoint(ret, Camera.main.WorldToScreenPoint(shipVisual.transform.position + shipVisual.transform.rotation * Utils.MultiplyVector3(halfSizeScaled, Vector3.left)));
		ret = GetHighestPoint(ret, Camera.main.WorldToScreenPoint(shipVisual.transform.position + shipVisual.transform.rotation * Utils.MultiplyVector3(halfSizeScaled, Vector3.right)));
		ret = GetHighestPoint(ret, Camera.main.WorldToScreenPoint(shipVisual.transform.position + shipVisual.transform.rotation * Utils.MultiplyVector3(halfSizeScaled, Vector3.back)));
		ret = GetHighestPoint(ret, Camera.main.WorldToScreenPoint(shipVisual.transform.position + shipVisual.transform.rotation * Utils.MultiplyVector3(halfSizeScaled, Vector3.forward)));
		ret = GetHighestPoint(ret, Camera.main.WorldToScreenPoint(shipVisual.transform.position + shipVisual.transform.rotation * Utils.MultiplyVector3(halfSizeScaled, Vector3.up)));
		return ret;
	}

	/// <summary>
	/// Prefers the point with the larger screen y. b is ignored when it is behind the camera
	/// (negative z).
	/// </summary>
	public Vector3 GetHighestPoint(Vector3 a, Vector3 b)
	{
		if (b.z < 0) {
			return a;
		}

		return a.y > b.y ? a : b;
	}

   void DrawIntegrityBar(TacticalShipVisual shipVisual)
   {
		bool isAbstractTactical = tacticalCamera.IsAbstractMode();
      float scale = barScale.Evaluate(tacticalCamera.GetCurrentZoom());
      float expscale = barWidthExpScaleByZoom.Evaluate(tacticalCamera.GetCurrentZoom());
      float heightBase = barHeight;
      
      // Width grows from a class-1 minimum toward the hull class maximum, with the difference
      // reduced by the zoom-based exponent. With defaults, scale 1 and hull class 3: min 65 and
      // max 145. Exponent 1 gives 145, and exponent 2 gives sqrt(80) + 65, about 73.9.
      float minWidth =      (barWidthBase + (barWidthByHull * 1) + (barWidthByHP * shipVisual.Ship.blueprint.GetTotalHull() * 0.1f)) * scale;
      float maxWidth =      (barWidthBase + (barWidthByHull * shipVisual.Ship.blueprint.hull.hullClass) + (barWidthByHP * shipVisual.Ship.blueprint.GetTotalHull() * 0.1f)) * scale;
      float width =         (float)Math.Pow(maxWidth - minWidth, 1 / expscale) + minWidth;
		float xOffset =      barOffsetX + (width / 2);
		// Larger hull classes raise the bar further above the ship by barOffsetYRatio per class.
		float yOffset =      barOffsetY + (barOffsetYRatio * shipVisual.Ship.blueprint.hull.hullClass);
		float separation =   heightBase + barSeparation;
		// Total two-bar height. With barHeight 4 and barSeparation 2, separation is 6 and height
		// is 4 * 2 + 5 = 13 pixels added above the highest point.
		float height =       heightBase * 2 + (separation - 1);

		// Nothing is drawn when the highest point lies behind the camera.
		Vector3 pos = GetShipHighestPoint(shipVisual);
		if (pos.z < 0) {
			return;
		}

		// The bar is centered horizontally on the ship's pivot, not on the highest point, so it
		// does not slide sideways as the ship turns.
		pos.x = Camera.main.WorldToScreenPoint(shipVisual.transform.position).x;
		pos.y += height;

      // Shields bar
      if (shipVisual.Ship.shieldIntegrity > 0f) {
         // Shield bar, shown only when shields remain: a black frame, then the empty remainder,
         // then the filled part whose width is (width - 2) times integrity.
         GUI.color = Color.black;
         GUI.DrawTexture(new Rect(pos.x - xOffset - 2, Screen.height - pos.y - yOffset-1, width+2, heightBase+2), dummyTexture);
         if (shipVisual.Ship.lastDamageResult != null && shipVisual.Ship.lastDamageResult.shieldDamageTaken > 0.01f) {
            stv.uiStateTactical.SWFTacticalCombat.UpdateShipIntegrity(shipVisual.Ship.ID, shipVisual.Ship.hullIntegrity, shipVisual.Ship.shieldIntegrity);
         }
         GUI.color = stv.tacticalSettings.barEmptyColor;
         // The empty part starts where the fill ends. At width 82 and 0.25 integrity the fill is
         // 20 px and the empty part 60 px.
         GUI.DrawTexture(new Rect(pos.x - xOffset + ((width - 2) * shipVisual.Ship.shieldIntegrity), Screen.height - pos.y - yOffset + 1, width - 2 - (width - 2) * shipVisual.Ship.shieldIntegrity, heightBase - 2), dummyTexture);
         // The shield fill uses the disabled color while the ship has the nebulae status effect.
         GUI.color = !shipVisual.Ship.HasStatusEffect(WeaponType.Get("weapontype_nebulae")) ? stv.tacticalSettings.shieldBarColor : stv.tacticalSettings.shieldBarDisabledColor;
         GUI.DrawTexture(new Rect(pos.x - xOffset, Screen.height - pos.y - yOffset + 1, (width - 2) * shipVisual.Ship.shieldIntegrity, heightBase - 2), dummyTexture);
      }
      
      // Moves down to the hull bar row, directly below the shield row.
      yOffset -= (separation - 1);
      
      // Hull bar
      Color hullBarColor = Color.green;
		if (shipVisual.Ship.hullIntegrity > 0f) {
         GUI.color = Color.black;
         GUI.DrawTexture(new Rect(pos.x - xOffset-2, Screen.height - pos.y - yOffset-1, width+2, heightBase+2), dummyTexture);
         if (shipVisual.Ship.lastDamageResult != null && shipVisual.Ship.lastDamageResult.hullDamageTaken > 0f) {
            stv.uiStateTactical.SWFTacticalCombat.UpdateShipIntegrity(shipVisual.Ship.ID, shipVisual.Ship.hullIntegrity, shipVisual.Ship.shieldIntegrity);
         }
         // Hull color blends empty to mid below half integrity and mid to full above it. Integrity
         // 0.25 is halfway between empty and mid, and 0.75 is halfway between mid and full.
         if(shipVisual.Ship.hullIntegrity < 0.5f) {
            hullBarColor = Color.Lerp(stv.tacticalSettings.emptyHullBarColor, stv.tacticalSettings.midHullBarColor, shipVisual.Ship.hullIntegrity * 2);
         }
         else {
            hullBarColor = Color.Lerp(stv.tacticalSettings.midHullBarColor, stv.tacticalSettings.fullHullBarColor, (shipVisual.Ship.hullIntegrity - 0.5f) * 2);
         }
         GUI.color = stv.tacticalSettings.barEmptyColor;
         GUI.DrawTexture( new Rect(pos.x-xOffset + ((width - 2) * shipVisual.Ship.hullIntegrity), Screen.height - pos.y - yOffset + 1, width -2 - (width -2) * shipVisual.Ship.hullIntegrity, heightBase - 2), dummyTexture);
         GUI.color = hullBarColor;
         GUI.DrawTexture(new Rect(pos.x - xOffset, Screen.height - pos.y - yOffset + 1, (width - 2) * shipVisual.Ship.hullIntegrity, heightBase - 2), dummyTexture);

			// Player icon
			if (!isAbstractTactical) {
				// The owner icon sits left of the hull bar, tinted with the race color, and is
				// hidden in the abstract camera mode.
				if (shipVisual.hpbarIcon != null) {
					GUI.color = Utils.IntToColor(shipVisual.Ship.owner.race.color);
					Rect iconRect = new Rect(pos.x - xOffset - shipVisual.hpbarIcon.width + barIconOffsetX, Screen.height - pos.y - yOffset - (shipVisual.hpbarIcon.height / 2f) + barIconOffsetY, shipVisual.hpbarIcon.width, shipVisual.hpbarIcon.height);
					GUI.DrawTexture(iconRect, shipVisual.hpbarIcon);
				}
			}
		}
   }
 
   /// <summary>
   /// Ends the intro at once, with no takes played.
   /// </summary>
   public void SkipIntroTakes() {
      OnIntroComplete();
   }

   /// <summary>
   /// Puts the stage into intro state with the tactical camera and obstacles hidden, then either
   /// skips straight to OnIntroComplete or queues the attacker and defender cinematic takes and
   /// plays the first. Passing false for dontSkipIntro skips the intro.
   /// </summary>
   public void ShowIntro(bool dontSkipIntro = true) {
      if (stv == null) {
         stv = GameStage.Ref.GetStage<StageTacticalView>();
      }

      stv.uiStateTactical.SWFTacticalCombat.Visible = true;
      stv.uiStateTactical.SWFTacticalCombat.SetSpeedTo(false);

      // Disable camera, disable all meshes from overlay
		tacticalCamera.gameObject.SetActive(false);
		foreach (TacticalObjectVisual objVisual in stv.tacticalObjectVisuals.Values) {
			if (objVisual is TacticalObstacleVisual) {
				objVisual.gameObject.SetActive(false);
			}
      }

      stv.State = StageTacticalView.GameState.Intro;

      // The intro is skipped when the "ShowTacticalCinematic" content setting is off.
      if (!UserSettings.GetSettings(UserSettings.Type.Content).GetBool("ShowTacticalCinematic", true) || !dontSkipIntro) {
         SkipIntroTakes();
         return;
      }

      // Takes the first force of faction 0 as attackers and of faction 1 as defenders, and reads
      // element 0 of each, so both lists must be non-empty.
      List<TacticalShip> attackers = stv.Battlefield.factions[0].forces[0].ships;
      List<TacticalShip> defenders = stv.Battlefield.factions[1].forces[0].ships;

      // When the attacker is a monster or Orion, or owns the settlement at the battle node, the
      // attacking fleet's take is built with the defender styling and the other side with the
      // attacker styling. The attacker take is still queued first.
      if ((attackers[0].owner is MonsterCivilization) || (attackers[0].owner is OrionCivilization) || 
          (Battlefield.battleNode.GetSettlement() != null && Battlefield.battleNode.GetSettlement().Owner == attackers[0].owner)) {
         AddIntro(attackers, false);
         AddIntro(defenders, true);
      }
      else {
         AddIntro(attackers, true);
         AddIntro(defenders, false);
      }

      OnIntroPlayNextTake();         
   }

   /// <summary>
   /// Builds the intro prefab name from the fleet makeup. For example, an attacker fleet with a
   /// class-4 hull and fewer than five ships of class 5 or above, and none of class 6, gives
   /// "TacticalIntroAttackerAllShips". A failed load only logs a warning and adds no take.
   /// </summary>
   void AddIntro(List<TacticalShip> ships, bool isAttacker) {
      string introPrefab = "TacticalIntro";
      
      // Checks run in order and the first match wins: monster or Orion by intro slot, then any
      // starbase, then Doomstar (class 6 or above), BigShips (five or more of class 5 or above),
      // AllShips (any of class 4 or above), structures without a class-3 or larger non-structure,
      // and otherwise SmallShips.
      if (ships[0].owner is MonsterCivilization || ships[0].owner is OrionCivilization) {
         introPrefab += "_monster_" + ships[0].blueprint.hull.introSlot;
      } else if(ships.Any(s => s.blueprint.hull.key == "hull_starbase")) {
         introPrefab += "Starbase";
      } else {
         introPrefab += isAttacker ? "Attacker" : "Defender";

         if(ships.Any(s => s.blueprint.hull.hullClass >= 6)) {
            introPrefab += "Doomstar";
         }
         else if(ships.Count(s => s.blueprint.hull.hullClass >= 5) >= 5) {
            introPrefab += "BigShips";
         }
         else if(ships.Any(s => s.blueprint.hull.hullClass >= 4)) {
            introPrefab += "AllShips";
         }
         else if(ships.Any(s => s.blueprint.hull.isStructure) &&
                 !ships.Any(s => !s.blueprint.hull.isStructure && s.blueprint.hull.hullClass >= 3)) {
            introPrefab += "OnlySmallPlanetaryDef";
         }
         else {
            introPrefab += "SmallShips";
         }
      }

      // Loaded from the intros folder by the composed name. If the prefab is missing, the
      // instantiation below fails and the catch logs the name.
      GameObject prefab = AssetManager.Get().Resource<GameObject>("ContentPrefabs/Tactical/Intros/" + introPrefab + ".prefab");
      // Takes are created inactive and only added to introTakes after initialising, so
      // OnIntroPlayNextTake activates them one at a time.
      try {
         TacticalCinematicIntro intro = this.InstantiateChild<TacticalCinematicIntro>(prefab);

         if ((ships[0].owner is MonsterCivilization) || (ships[0].owner is OrionCivilization)) {
            intro.introSoundKey = "TSND_INTRO_" + ships[0].blueprint.hull.introSlot.ToUpper();
         }

         intro.Initialize(isAttacker);
         intro.gameObject.SetActive(false);
         introTakes.Add(intro);
      } catch (Exception){
         Debug.LogWarning("cant instantiate intro: " + introPrefab);
      }
   }

   /// <summary>
   /// Queued intro takes with the index of the next one to play. OnIntroComplete destroys all of
   /// them and resets the index.
   /// </summary>
   private List<TacticalCinematicIntro> introTakes = new List<TacticalCinematicIntro>();
   int currentIntroTake = 0;

   /// <summary>
   /// Plays the next queued take, or completes the intro once all have played.
   /// </summary>
   public void OnIntroPlayNextTake() {
      if (currentIntroTake == introTakes.Count) {
         OnIntroComplete();
         return;
      }

      // Setup attacker, defender or solo ships
      TacticalCinematicIntro currentIntro = introTakes[currentIntroTake];
      for (int i = 0; i < stv.tacticalShipVisuals.Count; i++) {
         TacticalShipVisual shipVisual = stv.tacticalShipVisuals[i];
			if (shipVisual.Invalidated) {
				continue;
			}

         // Take 0 hides defenders and take 1 hides attackers, so the first two takes each show one
         // side. Any later take shows every valid ship.
         if (currentIntroTake == 0 && shipVisual.Ship.BattlefieldSide == TaskForce.BattlefieldSide.Defender) {
            currentIntro.HideShip(shipVisual);
         }
         else if (currentIntroTake == 1 && shipVisual.Ship.BattlefieldSide == TaskForce.BattlefieldSide.Attacker) {
            currentIntro.HideShip(shipVisual);
         }
         else {
            currentIntro.AddShip(shipVisual);   
         }
      }

      currentIntro.ShowShips();
      currentIntro.gameObject.SetActive(true);

      if (!string.IsNullOrEmpty(currentIntro.introSoundKey)) {
         AudioManager.Ref.Play(currentIntro.introSoundKey);
      }

      // The index advances after starting, so the next call plays the following take or finishes
      // the intro.
      currentIntroTake++;
   }

   /// <summary>
   /// Ends the intro: it restores the camera and obstacles, destroys the takes, tells listeners and
   /// the backend (with the "EnableAI" setting) that the intro is over, pauses as configured, then
   /// picks the starting camera.
   /// </summary>
   public void OnIntroComplete()
   {
      // Switching to game state first lets SetCameraMode below update the combat UI's cinematic
      // mode.
      stv.State = StageTacticalView.GameState.Game;

		// Re-enable camera, enable all meshes from overlay
		tacticalCamera.gameObject.SetActive(true);
		foreach (TacticalObjectVisual objVisual in stv.tacticalObjectVisuals.Values) {
			if (objVisual is TacticalObstacleVisual) {
				objVisual.gameObject.SetActive(true);
			}
      }

      foreach (TacticalShipVisual shipVisual in stv.tacticalShipVisuals) {
         shipVisual.OnIntroCompleted();
      }

      // The takes are destroyed here so a replayed intro starts from an empty queue.
      currentIntroTake = 0;
      for (int i = 0; i < introTakes.Count; i++) {
         GameObject.Destroy(introTakes[i].gameObject);
      }
      introTakes.Clear();      

      AudioManager.Ref.Play("TSND_START_GAME");

		var settings = UserSettings.GetSettings(UserSettings.Type.Gameplay);
      VelnotoGame.Get().MsgSink.Dispatch(new MessageTacticalIntroFinished());
      Backend.Core.Client.Send(new ActionTacticalIntroEnded(settings.GetBool("EnableAI", false)));

      tacticalCamera.SkipIntro(false);

      // During the guided tutorial the battle always starts paused. Otherwise "PauseOnStart"
      // decides.
      if (guidedTutStep != MessageGuidedTutorial.Step.S00_NoTutorial) {
         stv.uiStateTactical.SWFTacticalCombat.Pause(true);
      } else { 
      	stv.uiStateTactical.SWFTacticalCombat.Pause(settings.GetBool("PauseOnStart", false));
      }

      // The UI receives the camera mode held before SetCameraMode below may change it, and
      // SetCameraMode then refreshes the UI itself.
      stv.uiStateTactical.SWFTacticalCombat.CallSWFMethod("SetCameraTo", this.cameraMode.ToString());

		// The guided tutorial always starts in Free mode. Otherwise Cinematic is used only when
		// "StartCameraMode" asks for it, and defaultCamera was derived from that same setting in
		// OnEnable.
		if (Backend.Core.Client.Get().IsRunningGuidedTutorial) {
			SetCameraMode(TacticalController.CameraMode.Free);
		} else {
			if (settings.GetBool("ShowFirstBattlePopup", false)) {
				SetCameraMode(defaultCamera);
			} else {
				if (settings.GetInt("StartCameraMode", -1) == (int)TacticalConfigCameraMode.Cinematic) {
					SetCameraMode(TacticalController.CameraMode.Cinematic);
				} else {
					SetCameraMode(defaultCamera);
				}
			}
		}
	}

   /// <summary>
   /// True whenever the tactical camera component is off, which happens in cinematic mode or after
   /// ToggleFullScreenActionCamera.
   /// </summary>
   public bool IsActionCameraActive() {
      return !tacticalCamera.enabled;
   }

	/// <summary>
	/// Resolves a pending special on a left click and returns true to consume the click. Any click
	/// clears the pending state, even when a target-ship special was clicked on empty space or an
	/// own ship and so sent nothing.
	/// </summary>
	public bool CheckTargeteableWeapon()
	{
		if (squadronReadyToFire != null && input.OnClick()) {
			// Targeting a ship -> Use module
			if (specialNeedsTargetShip) {
				// Target-ship specials fire only on a hovered enemy ship, for the selected ships
				// of the pending squadron. LeftShift queues.
				TacticalShipVisual target = GetHoveredShip();
				if ((target != null) && (!stv.IsPlayerObject(target))) {
					Backend.Core.Client.Send(new ActionTacticalUserOrder(GetSelectedShipsByID(stv.tacticalSquadronsVisuals[squadronReadyToFire.ID]), new TacticalOrderUseModule(squadronReadyToFire, specialReadyToFire.module, target.Ship), input.GetKey(KeyCode.LeftShift)));
				}
			} else {
				// Targeting position -> Use module
				Vector3 targetPos = Vector3.zero;
				// Position specials use the on-screen selector's position when one exists.
				// Otherwise they use the cursor's ground hit at height 0.
				if (stv.currentSelector != null) {
					targetPos = stv.currentSelector.GetPosition();
				} else {
					Ray ray = Camera.main.ScreenPointToRay(GameInput.Get().GetInputPosition());
					targetPos = Utils.GroundIntersect(ray.origin, ray.direction, 0f);
				}
				Backend.Core.Client.Send(new ActionTacticalUserOrder(GetSelectedShipsByID(stv.tacticalSquadronsVisuals[squadronReadyToFire.ID]), new TacticalOrderUseModule(squadronReadyToFire, specialReadyToFire.module, Utils.Vector3ToVec3(targetPos)), input.GetKey(KeyCode.LeftShift)));
			}

         ClearPendingActions();

			return true;
		}
		return false;
	}

   /// <summary>
   /// Arms a single-weapon attack. It goes through the attack button path, then marks the state as
   /// a slot attack so UpdateGameInput sends a focus attack with this weapon index, and shows that
   /// weapon's range.
   /// </summary>
   public void OnUseSlot(int weaponIdx) {
      OnBtnAttackClicked();
      playerInputState = PlayerInputState.AboutToAttackWithSlot;
      weaponToFireIdx = weaponIdx;
      stv.tacticalOverlay.ShowWeaponRange(weaponIdx.ToString());      
   }

   /// <summary>
   /// Looks up the lead ship's special by module key. Specials needing a target become pending
   /// until CheckTargeteableWeapon sees a click, and the rest fire at once for every ship in the
   /// squadron.
   /// </summary>
   public void OnUseSlot(string weaponKey) {
      WeaponSlot module = SelectedSquadron.TacticalSquadron.leadShip.specialModules.Find(p => p.weaponSlot.module.key == weaponKey).weaponSlot;

      // Specials needing a target ship also push the attack cursor, which UpdateCursor leaves
      // alone until the special is resolved.
      if(module.module.needsTarget || module.module.needsTargetShip) {
         squadronReadyToFire = stv.tacticalController.SelectedSquadron.TacticalSquadron;
         specialReadyToFire = module;
			specialNeedsTargetShip = module.module.needsTargetShip;
			if (specialNeedsTargetShip) {
				CursorManager.Instance.PushCursor(CursorManager.VelnotoCursors.ATTACK);
			}
         // Create UI Selector
         stv.CreateSelector(SelectedSquadron.shipVisuals[0], module);
      }
      else {
         Backend.Core.Client.Send(new ActionTacticalUserOrder(SelectedSquadron.TacticalSquadron.ships.Select(s => s.ID).ToList(), 
            new TacticalOrderUseModule(SelectedSquadron.TacticalSquadron, module.module), input.GetKey(KeyCode.LeftShift)));
      }
   }

   /// <summary>
   /// Arms ramming as a position-targeted special, using the lead ship's ramming weapon slot. The
   /// next click sends it through CheckTargeteableWeapon.
   /// </summary>
   public void OnUseRamming() {
      var selectedShip = stv.tacticalController.SelectedSquadron.TacticalSquadron;
      squadronReadyToFire = selectedShip;
      specialReadyToFire = selectedShip.leadShip.rammingWeaponState.weaponSlot;
		specialNeedsTargetShip = false;
      // Create UI Selector
      stv.CreateSelector(SelectedSquadron.shipVisuals[0], specialReadyToFire);
   }

   /// <summary>
   /// Does nothing while retreat is on cooldown. Otherwise it sends one retreat order for the
   /// selected player ships, starts the retreat visual on ships that can retreat, and clears the
   /// selection.
   /// </summary>
   public void OnRetreatClicked() {
      if(stv.Battlefield.IsRetreatOnCooldown()) {
         return;
      }
      List<int> shipIDs = GetSelectedShipsByID();
      if (shipIDs.Count > 0) {
         TacticalOrderRetreat retreatOrder = new TacticalOrderRetreat();
         Backend.Core.Client.Send(new ActionTacticalUserOrder(shipIDs, retreatOrder, false));

         // Show Reticle for Retreat
         foreach (TacticalShipVisual tsv in selectedShips) {
            if (!tsv.Ship.CanRetreat()) {
               continue;
            }
            tsv.OnBeginRetreat();
         }

         InvalidateSelectedSquadrons();
         // The selection is dropped after the retreat order, so the retreating ships cannot be
         // given further orders without being selected again.
         ClearSelectedShips();
      }
   }

   /// <summary>
   /// Turns the tactical camera off and on along with its GameObject. IsActionCameraActive reports
   /// the off state.
   /// </summary>
   public void ToggleFullScreenActionCamera() {
      tacticalCamera.enabled = !tacticalCamera.enabled;
      tacticalCamera.gameObject.SetActive(tacticalCamera.enabled);
   }

   void OrderSelectedSquadrons()
   {
		selectedSquadrons.OrderBy(p => p.TacticalSquadron.leadShip.specialModules.Count).ThenBy(t => t.TacticalSquadron.leadShip.blueprint.hull.hullClass);
   }

   /// <summary>
   /// Drops a destroyed squadron from the selection. With none left the HUD is cleared and its
   /// buttons disabled; otherwise the current squadron is advanced.
   /// </summary>
   public void OnSquadronDestroyed(int id) {
      TacticalSquadronVisual squadron = selectedSquadrons.FirstOrDefault(s => s.TacticalSquadron.ID == id);
      if (squadron != null) {
         selectedSquadrons.Remove(squadron);
         stv.tacticalOverlay.OnSquadronUnselected(squadron);

         if (selectedSquadrons.Count == 0) {
            stv.uiStateTactical.SWFTacticalCombat.ClearSquadronData();
            stv.uiStateTactical.SWFTacticalCombat.SetButtonsDisabled();
         } else {
            NextSquadron();
         }
      }
   }

   /// <summary>
   /// Cleans up after a destroyed ship: removes it from every command group (refreshing that group,
   /// or refilling all groups with index -1 when the group empties), from the selection and from
   /// the hover. It also records the victory delay for its side.
   /// </summary>
   public void OnShipDestroyed(TacticalShipVisual shipVisual) {
      int idx = 0;
      foreach (var group in commandGroups) {
         TacticalShipVisual toRemove = null;
         foreach (var member in group) {
            // Matches by object ID rather than by reference. If several entries match, only the
            // last one is removed.
            if (member.TacticalObject.ID == shipVisual.TacticalObject.ID) {
               toRemove = member;
            }
         }
         if (toRemove != null) {
            group.Remove(toRemove);
            if (group.Count > 0) {
               UpdateCommandGroupData(group, idx);
            } else {
               FillCommandGroups(-1);
            }
         }
         idx++;
      }

      // Update selected squadrons
      if (selectedShips.Contains(shipVisual)) {
         selectedShips.Remove(shipVisual);
         // The squadron is dropped from the selection only when no other selected ship from it
         // remains.
         if (selectedSquadrons.Contains(shipVisual.ownerSquadronVisual) && selectedShips.Count(s => s.ownerSquadronVisual.TacticalSquadron.ID == shipVisual.ownerSquadronVisual.TacticalSquadron.ID) == 0) {
            selectedSquadrons.Remove(shipVisual.ownerSquadronVisual);
            stv.tacticalOverlay.OnSquadronUnselected(shipVisual.ownerSquadronVisual);
         }
      }

      if (currentHoveredShip == shipVisual) {
         currentHoveredShip = null;
      }

      if (!(shipVisual.Ship is TacticalFighter)) {
         // Non-fighter losses overwrite the side's popup delay with that hull's
         // tacticalVictoryDelay, so the last large ship destroyed on the losing side sets how long
         // Update waits before the victory popup.
         victoryPopupTime[(int)shipVisual.Ship.BattlefieldSide] = shipVisual.Ship.blueprint.hull.tacticalVictoryDelay;
      }
   }

   /// <summary>
   /// A HUD click makes that squadron current. Control reselects the whole squadron through
   /// SelectShip, and centerCamera moves the camera to the lead ship instead of refreshing the HUD.
   /// </summary>
   public void OnSquadronHudClick(int ID, bool centerCamera = false) {
      TacticalSquadronVisual sel = selectedSquadrons.First(s => s.TacticalSquadron.ID == ID);
      SelectedSquadronIdx = selectedSquadrons.ToList().IndexOf(sel);

      // If Ctrl is pressed just unselect all other ships and select the one that belongs to the squadron
      if (GameInput.Get().GetKey(KeyCode.RightControl) || GameInput.Get().GetKey(KeyCode.LeftControl)) {
         // perShipSelection false selects every selectable ship of the clicked squadron, and
         // without LeftShift replaces the rest of the selection.
         SelectShip(sel.shipVisuals[0], perShipSelection: false);
         stv.uiStateTactical.SWFTacticalCombat.Refresh();
      }

      if (centerCamera) {
         tacticalCamera.SetWantedPos(Utils.Vec3ToVector3(sel.TacticalSquadron.leadShip.position));
      } else {
         stv.uiStateTactical.SWFTacticalCombat.Refresh();
      }
   }

   void FillCommandGroups(int index) {
      stv.uiStateTactical.SWFTacticalCombat.FillCommandGroups(commandGroups, index);
   }

   void UpdateCommandGroupData(List<TacticalShipVisual> group, int index) {
      stv.uiStateTactical.SWFTacticalCombat.UpdateCommandGroupData(group, index);
   }

   void UpdateSelectedCommandGroups(int index) {
      stv.uiStateTactical.SWFTacticalCombat.UpdateSelectedCommandGroup(index);
   }

   /// <summary>
   /// Tracks the guided-tutorial step. S71_A pauses the battle and lets only the first player ship
   /// be selected. S71_B ends any box drag and lifts that restriction. Every other step is only
   /// stored.
   /// </summary>
   public void OnMessage(Message message) {
      if(message.IsType<MessageGuidedTutorial>()) {
         MessageGuidedTutorial msgGuidedTut = message.Cast<MessageGuidedTutorial>();
         if(msgGuidedTut.CurrentStep == MessageGuidedTutorial.Step.S70_D_WaitForTacticalStarts) {
            guidedTutStep = msgGuidedTut.CurrentStep;
         }
         else if(msgGuidedTut.CurrentStep == MessageGuidedTutorial.Step.S71_A_SelectFrigate) {
            // Selection is restricted to the first player ship found, which is highlighted for the
            // tutorial.
            stv.uiStateTactical.SWFTacticalCombat.Pause(true);
            guidedTutStep = msgGuidedTut.CurrentStep;

            guidedTutShipToSelect = stv.tacticalShipVisuals.Find(s => stv.IsPlayerObject(s));
            guidedTutShipToSelect.TutorialHighlight(true);
         }
         else if(msgGuidedTut.CurrentStep == MessageGuidedTutorial.Step.S71_B_PressPlay) {
            // Release the ship from being dragged
            if(selectingShips) {
               // A drag still open when "press play" arrives is ended here, because Update stops
               // running selection during this step and would never see the mouse release.
               selectingShips = false;
               if (selectedSquadrons.Count > 0 && stv.IsPlayerObject(selectedShips.First())) {
                  OrderSelectedSquadrons();
                  // Update squadron HUD
                  stv.uiStateTactical.SWFTacticalCombat.Refresh();
               }
            }

            guidedTutStep = msgGuidedTut.CurrentStep;

            // Assumes S71_A came before, since guidedTutShipToSelect is set only there.
            guidedTutShipToSelect.TutorialHighlight(false);
            guidedTutShipToSelect = null;
         } else {
            guidedTutStep = msgGuidedTut.CurrentStep;
         }
      }
   }

   /// <summary>
   /// Cancels whichever target click is pending and returns true if one was, with a weapon-slot
   /// attack taking precedence over a pending special. It resets the cursor or destroys the
   /// selector and tells the UI which weapon or special is no longer targeted.
   /// </summary>
   public bool ClearPendingActions() {
      if (weaponToFireIdx != -1) {
         // Reset single weapon target seleciton
         playerInputState = PlayerInputState.None;
         stv.tacticalOverlay.HideWeaponRange();
         stv.uiStateTactical.SWFTacticalCombat.UpdateTargetedWeapon(weaponToFireIdx);
         weaponToFireIdx = -1;
         CursorManager.Instance.PopAllCursors();
         CursorManager.Instance.PushCursor(CursorManager.VelnotoCursors.NORMAL);
         return true;
      } else if(specialReadyToFire != null) {
         // Reset special target selection
         stv.uiStateTactical.SWFTacticalCombat.UpdateTargetedSpecial(specialReadyToFire.module.key);
         squadronReadyToFire = null;
         specialReadyToFire = null;
			specialNeedsTargetShip = false;
         stv.DestroySelector();
         return true;
      }

      return false;
   }
}
