/*
 * Central input hub: a singleton MonoBehaviour that wraps Rewired player 0, turns its LEFT, RIGHT
 * and MIDDLE actions into per-frame click, double and triple click, drag and hold state, and puts
 * most queries behind shared blockers. Each Update first refreshes the last active controller
 * type. While that type is a joystick, the stick moves the desktop cursor through SDL with step-up
 * speed and release inertia, and buttons and wheel are handed to SFCamera.simulatedEvent. The rest
 * of Update rebuilds the mouse and touch state that the On and Is queries read. Blocking comes
 * from invalidator callbacks, a set of disabler objects, and separate mouse, wheel, drag and
 * keyboard flags. Enum-based action lookups use the enum name as the Rewired action name and need
 * UpdateStringMappings to have filled the mapping dictionaries first.
 */
using Rewired;
using Scaleform;
using SDL2Wrapper;
using System;
using System.Collections.Generic;
using Tobii.EyeTracking;
using UnityEngine;

public class GameInput : MonoBehaviour, IMessageReceiver
{
	/// <summary>
	/// Callback polled by HasInputInvalidator; returning true blocks IsInputDisabled and
	/// GetNavigationActionDown whatever the disabler set holds.
	/// </summary>
	public delegate bool InputInvalidator();

	/// <summary>
	/// Values are cast straight to indices into the three-element mouseClick array; COUNT is not a
	/// button and would index past its end.
	/// </summary>
	public enum MouseClickSide
	{
		LEFT,
		RIGHT,
		MIDDLE,
		COUNT
	}

	/// <summary>
	/// Each name except NONE is also used as a Rewired action name and as a key in
	/// strategyActionMapping, so renaming a member changes which binding it reads.
	/// </summary>
	public enum StrategyActions
	{
		NONE = -1,
		EMPIRE_SCREEN,
		FLEET_SCREEN,
		RESEARCH_SCREEN,
		RACES_SCREEN,
		PLANETS_SCREEN,
		PATH_TO_VICTORY_SCREEN,
		OPTIONS_SCREEN,
		PASS_TURN,
		FLEET_ACTION_SKIP,
		FLEET_ACTION_GUARD,
		FLEET_ACTION_EXPLORE,
		FLEET_ACTION_COLONIZE,
		FLEET_ACTION_BUILD,
		FLEET_ACTION_UNLOAD,
		FLEET_ACTION_TRAVEL,
		FLEET_ACTION_JUMP,
		FLEET_ACTION_DESTROY,
		FLEET_ACTION_UPGRADE,
		FLEET_ACTION_ATTACK,
		FLEET_ACTION_SLEEP,
		FLEET_ACTION_SCRAP,
		PAUSE_AUTO_TURN
	}

	/// <summary>
	/// As with StrategyActions, member names double as Rewired action names and as keys in
	/// tacticalActionMapping.
	/// </summary>
	public enum TacticalActions
	{
		NONE = -1,
		CHANGE_CAMERA,
		HOLD_POSITION,
		CEASE_FIRE,
		MATCH_SPEED,
		PAUSE,
		SPEED_UP,
		SLOW_DOWN,
		HEALTH_BAR_MODE,
		RETREAT,
		MOVE,
		ATTACK,
		FORMATION_1,
		FORMATION_2,
		FORMATION_3,
		FORMATION_4,
		FORMATION_AUTOMATIC,
		SPECIAL_1,
		SPECIAL_2,
		SPECIAL_3,
		SPECIAL_4,
		SPECIAL_5,
		SPECIAL_6,
		SPECIAL_7,
		SPECIAL_8
	}

	/// <summary>
	/// Per-button state rebuilt by Update. The flags down, up, click, doubleClick and tripleClick
	/// last one processed frame, while dragging and hold persist until the button is released.
	/// lastDragging keeps the previous frame's dragging so that drag start and stop can be read as
	/// edges.
	/// </summary>
	private struct MouseClick
	{
		public Vector3 lastClick;

		public float lastTimeClick;

		/// <summary>
		/// Time of the press that last registered a double click; a further press within
		/// doubleClickTime of it counts as a triple.
		/// </summary>
		public float lastDoubleClickTime;

		public bool down;

		public bool up;

		public bool click;

		public bool doubleClick;

		public bool tripleClick;

		public bool dragging;

		public bool lastDragging;

		public bool hold;

		/// <summary>
		/// Clears only the one-frame click flags; Update calls it at the start of each processed
		/// frame.
		/// </summary>
		public void ResetClick()
		{
			this.click = false;
			this.doubleClick = false;
			this.tripleClick = false;
		}

		public void ResetDragging()
		{
			this.dragging = false;
			this.hold = false;
		}

		public void Reset()
		{
			this.ResetClick();
			this.ResetDragging();
		}
	}

	/// <summary>
	/// Seconds during which a gamepad wheel step blocks repeats in Wheel; Update counts it down.
	/// </summary>
	private const float wheelInterationTime = 0.3f;

	private float doubleClickTime = 0.3f;

	/// <summary>
	/// Seconds a press must last before it counts as hold, both in Update and in
	/// GetMouseButtonHold.
	/// </summary>
	private float HoldTime = 0.2f;

	/// <summary>
	/// Pixel distance the pointer may move between press and release and still count as a click;
	/// moving further while held starts a drag.
	/// </summary>
	private float DeadZone = 5f;

	private static GameInput instance;

	private bool m_Initialised;

	private Player player;

	[HideInInspector]
	public ControllerType lastControllerType;

	/// <summary>
	/// One flag shared by all three buttons. Any press sets it, and the first matching release,
	/// CancelClick or an early-return frame clears it. A release yields up and click only while it
	/// is set.
	/// </summary>
	private bool waitingMouseUp;

	private bool alternateMovement;

	/// <summary>
	/// Indexed 0 for LEFT, 1 for RIGHT and 2 for MIDDLE, matching GetActionByMouseBtn.
	/// </summary>
	private GameInput.MouseClick[] mouseClick = new GameInput.MouseClick[3];

	private Vector3[] touchPoint = new Vector3[2];

	private Vector3 lastTouch;

	private bool touch;

	private bool touchDragging;

	private bool touchLastDragging;

	private bool touchHold;

	private float lastTimeTouch;

	private int lastTouchCount;

	/// <summary>
	/// Number of active touches: one drives touch click and drag, and two drive pinch zoom through
	/// touchPoint.
	/// </summary>
	private int TouchCount;

	private bool TouchEnabled;

	private Vector3 zoomCenter;

	private bool zoomLastActive;

	private bool disableMouseInput;

	private bool disableMouseWheel;

	private bool disableMouseDrag;

	private bool disableKeyboard;

	/// <summary>
	/// Requested state from DisableMouseInput; disableMouseInput is the applied state, which Update
	/// switches on only once no left or touch drag is running.
	/// </summary>
	private bool mustDisableMouseInput;

	private bool wheelPressed;

	private float wheelTimer;

	/// <summary>
	/// Every delegate is called on each check, unlike inputDisablers, which is plain membership.
	/// </summary>
	private List<GameInput.InputInvalidator> inputInvalidators = new List<GameInput.InputInvalidator>();

	/// <summary>
	/// Any object in here blocks most queries; IsInputDisabled and OnClick(object) let that same
	/// object through.
	/// </summary>
	private HashSet<object> inputDisablers = new HashSet<object>();

	private GamepadMotionWarp gamepadMotionWarp;

	private SettingsGroup tobiiSettings;

	private SettingsGroup strategycontrols;

	private SettingsGroup tacticalControls;

	[HideInInspector]
	public QuickShortcuts quickShortcuts;

	[HideInInspector]
	public Keybinding.ControlMappingCustom controlMappingCustom;

	/// <summary>
	/// UpdateStringMappings fills this with the keyboard key text for each action; the enum-based
	/// GetAction and GetActionDown return false for any action not present.
	/// </summary>
	public Dictionary<GameInput.StrategyActions, string> strategyActionMapping = new Dictionary<GameInput.StrategyActions, string>();

	public Dictionary<GameInput.TacticalActions, string> tacticalActionMapping = new Dictionary<GameInput.TacticalActions, string>();

	private Vector2 lastDirection;

	private Vector2 currentDirection;

	/// <summary>
	/// Extra cursor speed built up while the stick keeps one direction; MoveMouse adds it to the
	/// raw axes.
	/// </summary>
	private Vector2 currentSpeedAccum;

	/// <summary>
	/// At each step, this fraction of the stick direction is added to currentSpeedAccum.
	/// </summary>
	private float speedStepModifier = 0.33f;

	[SerializeField]
	private float speedStepTime = 0.25f;

	private float speedStepTimer;

	[SerializeField]
	private bool inertiaAfterRelease = true;

	/// <summary>
	/// ApplyInertia uses this as a per-frame Lerp fraction, not as a time in seconds.
	/// </summary>
	[SerializeField]
	private float inertiaDuration = 0.2f;

	/// <summary>
	/// setUCPEventHandled sets this so that later OnUCPEvent calls for the same right-button press
	/// return false; a call made while the press is no longer down clears it.
	/// </summary>
	[SerializeField]
	[Header("Gamepad Cursor")]
	private bool eventUCPhandled = false;

	/// <summary>
	/// Returns the instance claimed in Awake; it is null before Awake and when no GameInput shares
	/// its GameObject with an InputManager.
	/// </summary>
	public static GameInput Get()
	{
		return GameInput.instance;
	}

	public GamepadMotionWarp GamepadMotionWarp
	{
		get
		{
			return this.gamepadMotionWarp;
		}
	}

	/// <summary>
	/// Runs each joystick frame before SimulateMouseMovement. For any side where the cursor already
	/// sits on the screen edge, it zeroes the axis and its build-up, then grows currentSpeedAccum
	/// while the direction stays within 10 degrees. Example: full right stick (1, 0) held for one
	/// second gives four 0.25 s steps, so accum.x reaches 4 × 0.33 = 1.32 and MoveMouse moves at
	/// 2.32 times the base rate.
	/// </summary>
	private void SpeedTweaking()
	{
		this.currentDirection = new Vector2(this.GetAxisWithoutBlockers("MOVE_HORIZONTAL"), this.GetAxisWithoutBlockers("MOVE_VERTICAL"));
		if ((Input.mousePosition.x == 0f && this.currentDirection.x < 0f) || (Input.mousePosition.x == Screen.width && this.currentDirection.x > 0f))
		{
			this.currentDirection.x = 0f;
			this.currentSpeedAccum.x = 0f;
		}
		if ((Input.mousePosition.y == 0f && this.currentDirection.y < 0f) || (Input.mousePosition.y == Screen.height && this.currentDirection.y > 0f))
		{
			this.currentDirection.y = 0f;
			this.currentSpeedAccum.y = 0f;
		}
		// Angle against a zero vector is 90 (its normalized form is zero), so a released stick
		// falls to the branch below, where inertia runs on every frame the stick stays released.
		if (Vector2.Angle(this.currentDirection, this.lastDirection) < 10f)
		{
			this.speedStepTimer += GameTime.deltaTime;
			if (this.speedStepTimer >= this.speedStepTime)
			{
				this.speedStepTimer = 0f;
				this.currentSpeedAccum += new Vector2(this.currentDirection.x * this.speedStepModifier, this.currentDirection.y * this.speedStepModifier);
			}
		}
		else
		{
			this.speedStepTimer = 0f;
			// While released, each frame runs one Lerp step toward zero with t = inertiaDuration
			// (0.2), which keeps 80% of the speed. Any other change of direction drops the
			// build-up at once.
			if (this.currentDirection.magnitude == 0f && this.inertiaAfterRelease)
			{
				this.ApplyInertia(ref this.currentSpeedAccum.x);
				this.ApplyInertia(ref this.currentSpeedAccum.y);
			}
			else
			{
				this.currentSpeedAccum = Vector3.zero;
			}
		}
		this.lastDirection = this.currentDirection;
	}

	private void ApplyInertia(ref float currentSpeed)
	{
		currentSpeed = Mathf.Lerp(currentSpeed, 0f, this.inertiaDuration);
	}

	/// <summary>
	/// Reads raw axes, so disablers do not stop the gamepad cursor. MoveMouse is still called when
	/// the stick is centred but build-up remains, which is how release inertia keeps the cursor
	/// gliding.
	/// </summary>
	private void SimulateMouseMovement()
	{
		float axisWithoutBlockers = this.GetAxisWithoutBlockers("MOVE_HORIZONTAL");
		float axisWithoutBlockers2 = this.GetAxisWithoutBlockers("MOVE_VERTICAL");
		if (axisWithoutBlockers2 != 0f || axisWithoutBlockers != 0f || this.currentSpeedAccum.magnitude != 0f)
		{
			if ((Input.mousePosition.x == 0f && axisWithoutBlockers < 0f) || (Input.mousePosition.x == Screen.width && axisWithoutBlockers > 0f))
			{
				axisWithoutBlockers = 0f;
			}
			if ((Input.mousePosition.y == 0f && axisWithoutBlockers2 < 0f) || (Input.mousePosition.y == Screen.height && axisWithoutBlockers2 > 0f))
			{
				axisWithoutBlockers2 = 0f;
			}
			this.MoveMouse(axisWithoutBlockers, axisWithoutBlockers2);
		}
	}

	/// <summary>
	/// Builds at most one Event per frame. The first button with a press is taken, then overwritten
	/// by the first button with a release, so when a press and a release land in one frame the
	/// release wins. SFCamera.simulatedEvent is always assigned, with null on frames with neither,
	/// so no earlier event carries over.
	/// </summary>
	private void SimulateMouseClicks()
	{
		Event @event = null;
		for (int i = 0; i < 3; i++)
		{
			if (this.GetMouseButtonDown(i))
			{
				@event = new Event();
				@event.button = i;
				@event.type = EventType.MouseDown;
				break;
			}
		}
		for (int j = 0; j < 3; j++)
		{
			if (this.GetMouseButtonUp(j))
			{
				@event = new Event();
				@event.button = j;
				@event.type = EventType.MouseUp;
				break;
			}
		}
		SFCamera.simulatedEvent = @event;
	}

	/// <summary>
	/// Runs after SimulateMouseClicks and assigns only when the wheel moved, so a wheel event
	/// replaces that frame's click event. isAnEvent lets it past the wheel and disabler checks;
	/// stepWithGamePad false with rounding sends a ±1 scroll on every frame the axis is deflected.
	/// </summary>
	private void SimulateScrollWheel()
	{
		Event @event = null;
		float wheelDelta = this.Wheel(true, false, true);
		if (wheelDelta != 0f)
		{
			@event = new Event();
			@event.button = 0;
			@event.type = EventType.ScrollWheel;
			@event.delta = new Vector2(0f, wheelDelta);
		}
		if (@event != null)
		{
			SFCamera.simulatedEvent = @event;
		}
	}

	/// <summary>
	/// Returns the MOUSE_SCROLLWHEEL axis. It returns 0 when ReInput is not ready, or when the
	/// wheel is disabled or input is blocked, unless isAnEvent. With a gamepad and stepWithGamePad,
	/// a held axis fires once; after the axis is released or wheelTimer runs out, the next call
	/// clears wheelPressed and returns 0, and the call after that fires again, so a held stick
	/// repeats roughly every 0.3 s. rounded turns any positive value into 1 and any negative one
	/// into -1.
	/// </summary>
	public float Wheel(bool rounded = false, bool stepWithGamePad = true, bool isAnEvent = false)
	{
		if ((this.disableMouseWheel || this.IsInputDisabled(null)) && !isAnEvent)
		{
			return 0f;
		}
		if (!ReInput.isReady)
		{
			return 0f;
		}
		float wheelValue = 0f;
		if (this.lastControllerType == ControllerType.Joystick)
		{
			if (stepWithGamePad)
			{
				if (this.player.GetAxis("MOUSE_SCROLLWHEEL") != 0f && !this.wheelPressed)
				{
					this.wheelPressed = true;
					this.wheelTimer = GameInput.wheelInterationTime;
					wheelValue = this.player.GetAxis("MOUSE_SCROLLWHEEL");
				}
				else if ((this.player.GetAxis("MOUSE_SCROLLWHEEL") == 0f || this.wheelTimer <= 0f) && this.wheelPressed)
				{
					this.wheelPressed = false;
				}
				else if (this.wheelPressed)
				{
					wheelValue = 0f;
				}
			}
			else
			{
				wheelValue = this.player.GetAxis("MOUSE_SCROLLWHEEL");
			}
		}
		else
		{
			wheelValue = this.player.GetAxis("MOUSE_SCROLLWHEEL");
		}
		if (rounded)
		{
			if (wheelValue > 0f)
			{
				wheelValue = 1f;
			}
			else if (wheelValue < 0f)
			{
				wheelValue = -1f;
			}
		}
		return wheelValue;
	}

	/// <summary>
	/// Maps 0, 1 and 2 to the LEFT, RIGHT and MIDDLE action names; any other index gives an empty
	/// name.
	/// </summary>
	private string GetActionByMouseBtn(int mouseBtnIndex)
	{
		string result = string.Empty;
		if (mouseBtnIndex == 0)
		{
			result = "LEFT";
		}
		else if (mouseBtnIndex == 1)
		{
			result = "RIGHT";
		}
		else if (mouseBtnIndex == 2)
		{
			result = "MIDDLE";
		}
		return result;
	}

	/// <summary>
	/// These raw button reads skip every blocker and check only that ReInput is ready.
	/// </summary>
	public bool GetMouseButtonDown(int mouseBtnIndex)
	{
		return ReInput.isReady && this.player.GetButtonDown(this.GetActionByMouseBtn(mouseBtnIndex));
	}

	public bool GetMouseButtonUp(int mouseBtnIndex)
	{
		return ReInput.isReady && this.player.GetButtonUp(this.GetActionByMouseBtn(mouseBtnIndex));
	}

	public bool GetMouseButton(int mouseBtnIndex)
	{
		return ReInput.isReady && this.player.GetButton(this.GetActionByMouseBtn(mouseBtnIndex));
	}

	/// <summary>
	/// True once the button has been held longer than HoldTime (0.2 s), read straight from Rewired
	/// with no blockers.
	/// </summary>
	public bool GetMouseButtonHold(int mouseBtnIndex)
	{
		return ReInput.isReady && this.player.GetButtonTimePressed(this.GetActionByMouseBtn(mouseBtnIndex)) > this.HoldTime;
	}

	/// <summary>
	/// Clears click, drag and hold state for all buttons and for touch; click timing fields and
	/// waitingMouseUp keep their values.
	/// </summary>
	public void ResetMouseInput()
	{
		this.touchDragging = false;
		this.touchLastDragging = false;
		this.touchHold = false;
		for (int i = 0; i < 3; i++)
		{
			this.mouseClick[i].Reset();
		}
		this.touch = false;
	}

	/// <summary>
	/// A touch drag takes priority: while one runs this returns the touch start, otherwise the
	/// press position of the given button.
	/// </summary>
	public Vector3 GetDragStart(GameInput.MouseClickSide mouseClickSide = GameInput.MouseClickSide.LEFT)
	{
		if (this.touchDragging)
		{
			return this.lastTouch;
		}
		return this.mouseClick[(int)mouseClickSide].lastClick;
	}

	public bool IsDragging(GameInput.MouseClickSide mouseClickSide = GameInput.MouseClickSide.LEFT)
	{
		// The On and Is queries from here on share one gate: they return false while any disabler
		// is registered or while mouse input is requested off.
		return (this.mouseClick[(int)mouseClickSide].dragging || this.touchDragging) && this.inputDisablers.Count == 0 && !this.mustDisableMouseInput;
	}

	public bool OnDragStart(GameInput.MouseClickSide mouseClickSide = GameInput.MouseClickSide.LEFT)
	{
		// True only on the first frame dragging is set, found by comparing it with lastDragging
		// from the previous Update.
		return ((this.mouseClick[(int)mouseClickSide].dragging && !this.mouseClick[(int)mouseClickSide].lastDragging) || (this.touchDragging && !this.touchLastDragging)) && this.inputDisablers.Count == 0 && !this.mustDisableMouseInput;
	}

	public bool OnDragStop(GameInput.MouseClickSide mouseClickSide = GameInput.MouseClickSide.LEFT)
	{
		return ((!this.mouseClick[(int)mouseClickSide].dragging && this.mouseClick[(int)mouseClickSide].lastDragging) || (!this.touchDragging && this.touchLastDragging)) && this.inputDisablers.Count == 0 && !this.mustDisableMouseInput;
	}

	public bool IsHold(GameInput.MouseClickSide mouseClickSide = GameInput.MouseClickSide.LEFT)
	{
		return (this.mouseClick[(int)mouseClickSide].hold || this.touchHold) && this.inputDisablers.Count == 0 && !this.mustDisableMouseInput;
	}

	public bool OnSecondaryClickDown()
	{
		return this.mouseClick[1].down && this.inputDisablers.Count == 0 && !this.mustDisableMouseInput;
	}

	public bool OnSecondaryClickUp()
	{
		return this.mouseClick[1].up && this.inputDisablers.Count == 0 && !this.mustDisableMouseInput;
	}

	public bool OnSecondaryClick()
	{
		return this.mouseClick[1].click && this.inputDisablers.Count == 0 && !this.mustDisableMouseInput;
	}

	public bool OnMiddleClick()
	{
		return this.mouseClick[2].click && this.inputDisablers.Count == 0 && !this.mustDisableMouseInput;
	}

	/// <summary>
	/// Returns true on the frame the right button is pressed, until some caller marks it handled.
	/// Because button-down lasts one frame, the next call without a press clears the handled flag
	/// for the following press. Disablers are not checked.
	/// </summary>
	public bool OnUCPEvent(string Caller)
	{
		bool result;
		if (GameInput.Get().GetMouseButtonDown(1))
		{
			if (!this.eventUCPhandled)
			{
				result = true;
				return result;
			}
		}
		else
		{
			this.eventUCPhandled = false;
		}
		result = false;
		return result;
	}

	public void setUCPEventHandled()
	{
		this.eventUCPhandled = true;
		AudioManager.Ref.Play("STARMAP_CLICK", null, false, new object[0]);
	}

	/// <summary>
	/// Reads the raw right-button release, so only the applied disableMouseInput flag matters;
	/// disablers and waitingMouseUp are not checked.
	/// </summary>
	public bool OnSecondaryClickRelease()
	{
		return !this.disableMouseInput && this.GetMouseButtonUp(1);
	}

	public bool OnClickDown()
	{
		return this.mouseClick[0].down && this.inputDisablers.Count == 0 && !this.mustDisableMouseInput;
	}

	public bool OnClickUp()
	{
		return this.mouseClick[0].up && this.inputDisablers.Count == 0 && !this.mustDisableMouseInput;
	}

	public bool OnClick(object interestedObject)
	{
		// Lets a click through when there are no disablers, or when interestedObject is itself one
		// of them, so an object that disabled input still receives its own clicks. Example: with
		// disablers {A}, OnClick(A) can be true while OnClick() is false.
		return (this.mouseClick[0].click || this.touch) && (this.inputDisablers.Count == 0 || (this.inputDisablers.Contains(interestedObject) && !this.mustDisableMouseInput));
	}

	public bool OnClick()
	{
		return (this.mouseClick[0].click || this.touch) && this.inputDisablers.Count == 0 && !this.mustDisableMouseInput;
	}

	public bool OnDoubleClick()
	{
		return this.mouseClick[0].doubleClick && this.inputDisablers.Count == 0 && !this.mustDisableMouseInput;
	}

	public bool OnTripleClick()
	{
		return this.mouseClick[0].tripleClick && this.inputDisablers.Count == 0 && !this.mustDisableMouseInput;
	}

	/// <summary>
	/// Mouse zoom counts on the frame a right click completes; touch zoom counts while exactly two
	/// touches are down.
	/// </summary>
	public bool IsZoomActive()
	{
		return (this.mouseClick[1].click || this.TouchCount == 2) && this.inputDisablers.Count == 0 && !this.mustDisableMouseInput;
	}

	/// <summary>
	/// Desktop-wide pointer position from SDL, counted from the top-left of the display rather than
	/// the window; GetInputPosition converts it before use.
	/// </summary>
	public static Vector2 CursorPosition
	{
		get
		{
			int mouseX;
			int mouseY;
			SDL.SDL_GetGlobalMouseState(out mouseX, out mouseY);
			return new Vector2(mouseX, mouseY);
		}
	}

	/// <summary>
	/// Uses the first touch point if any touch is active. Otherwise it uses Input.mousePosition
	/// when eye gaze is not tracked, and the SDL desktop position converted to Unity screen space
	/// when it is.
	/// </summary>
	public Vector3 GetInputPosition()
	{
		if (this.TouchCount > 0)
		{
			return this.touchPoint[0];
		}
		if (!EyeTracking.GetGazeTrackingStatus().IsTrackingEyeGaze)
		{
			return Input.mousePosition;
		}
		Vector2 cursorPosition = GameInput.CursorPosition;
		return CoordinateConverter.DisplaySpaceToUnityScreenSpace(cursorPosition);
	}

	public int GetTouchCount()
	{
		return this.TouchCount;
	}

	public int GetLastTouchCount()
	{
		return this.lastTouchCount;
	}

	/// <summary>
	/// With two touches this is half the finger spacing. Otherwise it is the vertical distance of
	/// the mouse from where the right button was pressed. Example: a right press at y = 300 with
	/// the pointer now at y = 360 gives 60, and moving below the press point gives a negative
	/// value.
	/// </summary>
	public float GetZoomDistance()
	{
		if (this.TouchCount == 2)
		{
			return (this.touchPoint[0] - this.touchPoint[1]).magnitude * 0.5f;
		}
		return Input.mousePosition.y - this.zoomCenter.y;
	}

	public Vector3 GetZoomPosition()
	{
		return this.zoomCenter;
	}

	public void SetInitialMapsEnabled()
	{
		this.SetMapStatesById(true, "NAVIGATION");
	}

	/// <summary>
	/// Does nothing until ReInput is ready; mapId is passed straight to Rewired.
	/// </summary>
	public void SetMapStatesById(bool state, string mapId)
	{
		if (!ReInput.isReady)
		{
			return;
		}
		this.player.controllers.maps.SetMapsEnabled(state, mapId);
	}

	/// <summary>
	/// Each matching joystick clears all of player 0's joysticks before it is added, so only the
	/// last one found in ReInput's list stays assigned. A joystick with the skipped hardware name
	/// is never added.
	/// </summary>
	public void FilterVirtualsAndAssignJoysticks()
	{
		foreach (Controller current in ReInput.controllers.Controllers)
		{
			if (current.type == ControllerType.Joystick && !(current.hardwareName == "vJoy - Virtual Joystick"))
			{
				this.player.controllers.ClearControllersOfType(ControllerType.Joystick);
				this.player.controllers.AddController(current, false);
			}
		}
	}

	public bool HasJoystickConnected()
	{
		foreach (Controller current in this.player.controllers.Controllers)
		{
			if (current.type == ControllerType.Joystick)
			{
				return true;
			}
		}
		return false;
	}

	/// <summary>
	/// Keeps the previous value when Rewired reports no last active controller, so the type changes
	/// only on actual input.
	/// </summary>
	private void UpdateLastActiveControllerType()
	{
		if (!ReInput.isReady)
		{
			return;
		}
		Controller lastActiveController = this.player.controllers.GetLastActiveController();
		if (lastActiveController != null)
		{
			this.lastControllerType = lastActiveController.type;
		}
	}

	/// <summary>
	/// PlayerPrefs.DeleteAll removes every stored preference, not just bindings, before the default
	/// maps for controllerType are reloaded.
	/// </summary>
	public void ResetByDefault(ControllerType controllerType)
	{
		PlayerPrefs.DeleteAll();
		this.controlMappingCustom.LoadDefaultMaps(controllerType, false);
	}

	/// <summary>
	/// Must run before the enum-based GetAction and GetActionDown, which return false for actions
	/// missing from these dictionaries. It always reads keyboard bindings of controller 0, so the
	/// stored text shows keyboard keys even while a gamepad is active.
	/// </summary>
	public void UpdateStringMappings()
	{
		foreach (GameInput.StrategyActions strategyActions in Enum.GetValues(typeof(GameInput.StrategyActions)))
		{
			if (strategyActions != GameInput.StrategyActions.NONE)
			{
				this.strategyActionMapping[strategyActions] = this.GetKeyAssignedForAction(strategyActions.ToString(), ControllerType.Keyboard, 0);
			}
		}
		foreach (GameInput.TacticalActions tacticalActions in Enum.GetValues(typeof(GameInput.TacticalActions)))
		{
			if (tacticalActions != GameInput.TacticalActions.NONE)
			{
				this.tacticalActionMapping[tacticalActions] = this.GetKeyAssignedForAction(tacticalActions.ToString(), ControllerType.Keyboard, 0);
			}
		}
	}

	/// <summary>
	/// Returns null for an action not yet mapped, and the localized FE_NONE text when the stored
	/// binding text is "None".
	/// </summary>
	public string GetKeyForAction(GameInput.TacticalActions action)
	{
		if (!this.tacticalActionMapping.ContainsKey(action))
		{
			return null;
		}
		if (this.tacticalActionMapping[action] == "None")
		{
			return Localization.Get().GetText("FE_NONE");
		}
		return this.tacticalActionMapping[action].ToString();
	}

	public string GetKeyForAction(GameInput.StrategyActions action)
	{
		if (!this.strategyActionMapping.ContainsKey(action))
		{
			return null;
		}
		if (this.strategyActionMapping[action] == "None")
		{
			return Localization.Get().GetText("FE_NONE");
		}
		return this.strategyActionMapping[action].ToString();
	}

	public string GetKeyAssignedForAction(string actionName, ControllerType controllerType = ControllerType.Keyboard, int controllerId = 0)
	{
		return this.controlMappingCustom.GetIdentifierKey(actionName, controllerType, controllerId);
	}

	public string GetKeyAssignedForActionOfLastController(string actionName)
	{
		return this.controlMappingCustom.GetIdentifierKeyLast(actionName);
	}

	public bool GetActionDownWithoutBlockers(string action)
	{
		return ReInput.isReady && this.player.GetButtonDown(action);
	}

	public bool GetActionWithoutBlockers(string action)
	{
		return ReInput.isReady && this.player.GetButton(action);
	}

	public float GetAxisWithoutBlockers(string action)
	{
		if (!ReInput.isReady)
		{
			return 0f;
		}
		return this.player.GetAxis(action);
	}

	/// <summary>
	/// Unlike GetAxisWithoutBlockers, this returns 0 while invalidators or disablers block input;
	/// the keyboard flag is not checked.
	/// </summary>
	public float GetMovement(string axisName)
	{
		if (this.IsInputDisabled(null) || !ReInput.isReady)
		{
			return 0f;
		}
		return this.player.GetAxis(axisName);
	}

	/// <summary>
	/// Only the keyboard flag is checked here, not disablers or invalidators.
	/// </summary>
	public bool GetAnyAction()
	{
		if (!ReInput.isReady)
		{
			return false;
		}
		if (this.IsKeyboardDisabled())
		{
			return false;
		}
		return this.player.GetAnyButton();
	}

	/// <summary>
	/// The string overloads check both kinds of blocker and the keyboard flag on top of the Rewired
	/// read.
	/// </summary>
	public bool GetAction(string action)
	{
		return ReInput.isReady && this.player.GetButton(action) && !this.IsInputDisabled(null) && !this.IsKeyboardDisabled() && !this.IsKeyboardDisabled();
	}

	public bool GetActionDown(string action)
	{
		return ReInput.isReady && this.player.GetButtonDown(action) && !this.IsInputDisabled(null) && !this.IsKeyboardDisabled();
	}

	public bool GetActionUp(string action)
	{
		return ReInput.isReady && this.player.GetButtonUp(action) && !this.IsInputDisabled(null) && !this.IsKeyboardDisabled();
	}

	/// <summary>
	/// Only invalidators can block this one; disablers and the keyboard flag are ignored, so
	/// navigation keeps working while objects hold input.
	/// </summary>
	public bool GetNavigationActionDown(string action)
	{
		return ReInput.isReady && this.player.GetButtonDown(action) && !this.HasInputInvalidator();
	}

	/// <summary>
	/// This looks up the enum name as the action name, as GetActionDown does.
	/// </summary>
	public bool GetAction(GameInput.StrategyActions action)
	{
		if (action == GameInput.StrategyActions.NONE)
		{
			return false;
		}
		if (!this.strategyActionMapping.ContainsKey(action))
		{
			return false;
		}
		if (!ReInput.isReady)
		{
			return false;
		}
		return this.player.GetButton(action.ToString()) && !this.IsInputDisabled(null) && !this.IsKeyboardDisabled();
	}

	public bool GetActionDown(GameInput.StrategyActions action)
	{
		if (action == GameInput.StrategyActions.NONE)
		{
			return false;
		}
		if (!this.strategyActionMapping.ContainsKey(action))
		{
			return false;
		}
		if (!ReInput.isReady)
		{
			return false;
		}
		return this.player.GetButtonDown(action.ToString()) && !this.IsInputDisabled(null) && !this.IsKeyboardDisabled();
	}

	public bool GetAction(GameInput.TacticalActions action)
	{
		if (action == GameInput.TacticalActions.NONE)
		{
			return false;
		}
		if (!this.tacticalActionMapping.ContainsKey(action))
		{
			return false;
		}
		if (!ReInput.isReady)
		{
			return false;
		}
		return this.player.GetButton(action.ToString()) && !this.IsInputDisabled(null) && !this.IsKeyboardDisabled() && !this.IsKeyboardDisabled();
	}

	public bool GetActionDown(GameInput.TacticalActions action)
	{
		if (action == GameInput.TacticalActions.NONE)
		{
			return false;
		}
		if (!this.tacticalActionMapping.ContainsKey(action))
		{
			return false;
		}
		if (!ReInput.isReady)
		{
			return false;
		}
		return this.player.GetButtonDown(action.ToString()) && !this.IsInputDisabled(null) && !this.IsKeyboardDisabled();
	}

	/// <summary>
	/// Reads Unity's KeyCode state directly, outside the Rewired maps, but still checks the
	/// blockers and the keyboard flag.
	/// </summary>
	public bool GetKeyUp(KeyCode keyCode)
	{
		return Input.GetKeyUp(keyCode) && !this.IsInputDisabled(null) && !this.IsKeyboardDisabled();
	}

	public bool GetKey(KeyCode keyCode)
	{
		return Input.GetKey(keyCode) && !this.IsInputDisabled(null) && !this.IsKeyboardDisabled();
	}

	public bool GetKeyDown(KeyCode keyCode)
	{
		return Input.GetKeyDown(keyCode) && !this.IsInputDisabled(null) && !this.IsKeyboardDisabled();
	}

	public bool IsAnyKeyPressed()
	{
		if (!ReInput.isReady)
		{
			return false;
		}
		if (this.IsKeyboardDisabled())
		{
			return false;
		}
		return this.player.GetAnyButton();
	}

	/// <summary>
	/// Both methods first check that the game and its message sink exist, so calling them before
	/// the game is up does nothing.
	/// </summary>
	public void RegisterGameObservers()
	{
		if (this.MessagerExist())
		{
			VelnotoGame.Get().MsgSink.RegisterObserver<MessageGuidedTutorial>(this, -1);
		}
	}

	public void UnregisterGameObservers()
	{
		if (this.MessagerExist())
		{
			VelnotoGame.Get().MsgSink.UnregisterObserver<MessageGuidedTutorial>(this, -1);
		}
	}

	private bool MessagerExist()
	{
		return !(VelnotoGame.Get() == null) && VelnotoGame.Get().MsgSink != null;
	}

	/// <summary>
	/// Any tutorial step other than S00_NoTutorial turns off all three map groups; with no
	/// tutorial, strategy and navigation are turned on and tactical stays off.
	/// </summary>
	public void OnMessage(Message message)
	{
		if (message.IsType<MessageGuidedTutorial>())
		{
			MessageGuidedTutorial.Step currentStep = message.Cast<MessageGuidedTutorial>().CurrentStep;
			MessageGuidedTutorial.Step step = currentStep;
			if (step != MessageGuidedTutorial.Step.S00_NoTutorial)
			{
				this.SetMapStatesById(false, "TACTICAL_ACTIONS");
				this.SetMapStatesById(false, "STRATEGY_ACTIONS");
				this.SetMapStatesById(false, "NAVIGATION");
			}
			else
			{
				this.SetMapStatesById(false, "TACTICAL_ACTIONS");
				this.SetMapStatesById(true, "STRATEGY_ACTIONS");
				this.SetMapStatesById(true, "NAVIGATION");
			}
		}
	}

	/// <summary>
	/// Duplicates are skipped; delegates compare equal when they share target and method, so the
	/// same method on the same object is added once.
	/// </summary>
	public void AddInputInvalidator(GameInput.InputInvalidator invalidatorMethod)
	{
		if (!this.inputInvalidators.Contains(invalidatorMethod))
		{
			this.inputInvalidators.Add(invalidatorMethod);
		}
	}

	public void RemoveInputInvalidator(GameInput.InputInvalidator invalidatorMethod)
	{
		this.inputInvalidators.Remove(invalidatorMethod);
	}

	/// <summary>
	/// Calls the delegates in order and stops at the first one that returns true.
	/// </summary>
	private bool HasInputInvalidator()
	{
		foreach (GameInput.InputInvalidator current in this.inputInvalidators)
		{
			if (current())
			{
				return true;
			}
		}
		return false;
	}

	public bool IsTouchEnabled()
	{
		return this.TouchEnabled;
	}

	public bool IsCursorDisabled()
	{
		return this.mustDisableMouseInput;
	}

	public bool IsKeyboardDisabled()
	{
		return this.disableKeyboard;
	}

	/// <summary>
	/// Invalidators override everything; after them, ignore exempts its own entry even when other
	/// disablers exist. Example: with disablers {A, B}, IsInputDisabled(A) is false and
	/// IsInputDisabled(null) is true.
	/// </summary>
	public bool IsInputDisabled(object ignore = null)
	{
		if (this.inputInvalidators.Count > 0 && this.HasInputInvalidator())
		{
			return true;
		}
		if (ignore != null && this.inputDisablers.Contains(ignore))
		{
			return false;
		}
		return this.inputDisablers.Count > 0;
	}

	public bool ContainsDisabler(object disabler)
	{
		return this.inputDisablers.Contains(disabler);
	}

	/// <summary>
	/// Passing true only records the request, and Update applies it once no left or touch drag is
	/// active. Passing false clears both flags at once, so the next Update resumes click
	/// processing.
	/// </summary>
	public void DisableMouseInput(bool setToDisabled)
	{
		this.mustDisableMouseInput = setToDisabled;
		if (!this.mustDisableMouseInput)
		{
			this.disableMouseInput = false;
		}
	}

	public void DisableKeyboard(bool value)
	{
		this.disableKeyboard = value;
	}

	public void DisableMouseWheel(bool value)
	{
		this.disableMouseWheel = value;
	}

	public void DisableMouseDrag(bool value)
	{
		this.disableMouseDrag = value;
	}

	/// <summary>
	/// The HashSet counts repeated requests by one object once, so a single release frees it.
	/// </summary>
	public void RequestDisableInput(object byObj)
	{
		if (!this.inputDisablers.Contains(byObj))
		{
			this.inputDisablers.Add(byObj);
		}
	}

	public void ReleaseDisableInput(object byObj)
	{
		if (this.inputDisablers.Contains(byObj))
		{
			this.inputDisablers.Remove(byObj);
		}
	}

	/// <summary>
	/// Clears every disabler and flag at once, including those held by other objects; invalidator
	/// callbacks stay registered.
	/// </summary>
	public void ReleaseAllInputLocks()
	{
		this.inputDisablers.Clear();
		this.disableMouseInput = false;
		this.disableMouseWheel = false;
		this.disableMouseDrag = false;
		this.disableKeyboard = false;
		this.mustDisableMouseInput = false;
	}

	/// <summary>
	/// Initialises SDL with the subsystem flag 32u only when SDL does not already report it as
	/// initialised; Start calls this once for the singleton.
	/// </summary>
	private void StartSDL()
	{
		if (SDL.SDL_WasInit(32u) != 32u)
		{
			SDL.SDL_Init(32u);
		}
	}

	/// <summary>
	/// The pixel step per axis is (axis + build-up) × GamepadSpeed (default 50, floored at 10) × 10
	/// × deltaTime, scaled further by the motion warp's SpeedMultiplier while gaze is tracked.
	/// Example: axis 1, speed 50 and a 16 ms frame give 1 × 50 × 0.16 = 8 px, but axis 0.1 gives
	/// 0.8, which the int cast truncates to 0. Vertical is subtracted because SDL desktop y grows
	/// downward.
	/// </summary>
	private void MoveMouse(float horizontal, float vertical)
	{
		float cursorSpeed = this.tobiiSettings.GetFloat("GamepadSpeed", 50f);
		if (cursorSpeed < 10f)
		{
			cursorSpeed = 10f;
		}
		if (this.currentSpeedAccum.magnitude != 0f)
		{
			horizontal += this.currentSpeedAccum.x;
			vertical += this.currentSpeedAccum.y;
		}
		int x;
		int mouseY;
		SDL.SDL_GetGlobalMouseState(out x, out mouseY);
		if (EyeTracking.GetGazeTrackingStatus().IsTrackingEyeGaze)
		{
			SDL.SDL_WarpMouseGlobal(x + (int)(horizontal * cursorSpeed * this.gamepadMotionWarp.SpeedMultiplier * (10f * GameTime.deltaTime)), mouseY - (int)(vertical * cursorSpeed * this.gamepadMotionWarp.SpeedMultiplier * (10f * GameTime.deltaTime)));
		}
		else
		{
			SDL.SDL_WarpMouseGlobal(x + (int)(horizontal * cursorSpeed * (10f * GameTime.deltaTime)), mouseY - (int)(vertical * cursorSpeed * (10f * GameTime.deltaTime)));
		}
	}

	/// <summary>
	/// SDL_Quit shuts down all SDL subsystems, not only the one started in StartSDL.
	/// </summary>
	private void StopSDL()
	{
		if (SDL.SDL_WasInit(32u) == 32u)
		{
			SDL.SDL_Quit();
		}
	}

	/// <summary>
	/// Only the first GameInput sharing its GameObject with an InputManager claims the singleton;
	/// other copies stay idle because Start and OnDestroy check instance.
	/// </summary>
	private void Awake()
	{
		if (GameInput.instance == null && base.GetComponent<InputManager>() != null)
		{
			GameInput.instance = this;
		}
	}

	/// <summary>
	/// Rewired player 0 must be fetched before FilterVirtualsAndAssignJoysticks and
	/// SetInitialMapsEnabled, which both use it; gamepadMotionWarp is added here and switched on
	/// and off by Update.
	/// </summary>
	private void Start()
	{
		if (!this.m_Initialised && GameInput.instance == this)
		{
			this.lastTouchCount = 0;
			this.TouchCount = 0;
			this.TouchEnabled = false;
			this.m_Initialised = true;
			this.disableMouseWheel = false;
			this.disableMouseDrag = false;
			this.player = ReInput.players.GetPlayer(0);
			this.StartSDL();
			this.strategycontrols = UserSettings.GetSettings(UserSettings.Type.StrategyControls);
			this.tacticalControls = UserSettings.GetSettings(UserSettings.Type.TacticalControls);
			this.alternateMovement = this.strategycontrols.GetBool("Alternate Movement", false);
			this.tobiiSettings = UserSettings.GetSettings(UserSettings.Type.Accessibility);
			this.gamepadMotionWarp = base.gameObject.AddComponent<GamepadMotionWarp>();
			this.quickShortcuts = base.GetComponent<QuickShortcuts>();
			this.controlMappingCustom = base.GetComponent<Keybinding.ControlMappingCustom>();
			this.FilterVirtualsAndAssignJoysticks();
			this.SetInitialMapsEnabled();
		}
	}

	private void Update()
	{
		if (this.m_Initialised)
		{
			// wheelTimer counts down only here, so the repeat delay in Wheel follows frame time.
			if (this.wheelTimer > 0f)
			{
				this.wheelTimer -= GameTime.deltaTime;
			}
			this.UpdateLastActiveControllerType();
			// While a gamepad was the last device used, its stick, buttons and wheel become cursor
			// motion and simulated events. This runs before the mouse-disable check below, so it
			// continues while mouse input is off.
			if (this.lastControllerType == ControllerType.Joystick)
			{
				this.gamepadMotionWarp.enabled = true;
				this.SpeedTweaking();
				this.SimulateMouseMovement();
				this.SimulateMouseClicks();
				this.SimulateScrollWheel();
			}
			else
			{
				this.gamepadMotionWarp.enabled = false;
			}
		}
		// Mouse disabling waits until no left or touch drag is in progress, so a running drag
		// finishes before state is reset. Once applied, later frames return early below and skip
		// all click tracking.
		if (this.mustDisableMouseInput && !this.disableMouseInput && !this.mouseClick[0].dragging && !this.touchDragging)
		{
			if (!this.disableMouseInput)
			{
				this.ResetMouseInput();
			}
			this.disableMouseInput = true;
		}
		else if (this.disableMouseInput)
		{
			this.waitingMouseUp = false;
			return;
		}
		// On the frame disabling is first applied, processing still continues from here with
		// freshly reset state.
		this.lastTouchCount = this.TouchCount;
		for (int i = 0; i < 3; i++)
		{
			// One-frame click flags are cleared first, so click, doubleClick and tripleClick are
			// each true for exactly one processed Update.
			this.mouseClick[i].ResetClick();
		}
		this.touch = false;
		// touchStarted marks the first finger going down (0 to 1). touchEnded marks the last finger lifting (1
		// to 0). isTouching is true while any finger is down.
		bool touchStarted = this.lastTouchCount == 0 && this.TouchCount == 1;
		bool touchEnded = this.lastTouchCount == 1 && this.TouchCount == 0;
		bool isTouching = this.TouchCount > 0;
		Vector3 inputPosition = this.GetInputPosition();
		// A touch counts as a click when the last finger lifts within DeadZone of where the first
		// one landed.
		if (touchStarted)
		{
			this.lastTouch = inputPosition;
			this.lastTimeTouch = GameTime.time;
		}
		else if (touchEnded && Vector3.Distance(this.lastTouch, inputPosition) < this.DeadZone)
		{
			this.touch = true;
		}
		for (int j = 0; j < 3; j++)
		{
			this.mouseClick[j].down = false;
			this.mouseClick[j].up = false;
			if (this.GetMouseButtonDown(j))
			{
				this.waitingMouseUp = true;
				this.mouseClick[j].down = true;
				this.mouseClick[j].lastClick = Input.mousePosition;
				// Triple is tested before the double-click time moves forward. Example: with
				// presses at 0.0, 0.2 and 0.4 s, the second press is a double (0.2 < 0.3) and
				// stamps lastDoubleClickTime 0.2; the third is a triple (0.4 − 0.2 < 0.3) and also
				// a double again.
				if (GameTime.time - this.mouseClick[j].lastDoubleClickTime < this.doubleClickTime)
				{
					this.mouseClick[j].tripleClick = true;
				}
				if (GameTime.time - this.mouseClick[j].lastTimeClick < this.doubleClickTime)
				{
					this.mouseClick[j].doubleClick = true;
					this.mouseClick[j].lastDoubleClickTime = GameTime.time;
				}
				this.mouseClick[j].lastTimeClick = GameTime.time;
			}
			else if (this.GetMouseButtonUp(j) && this.waitingMouseUp)
			{
				this.waitingMouseUp = false;
				this.mouseClick[j].up = true;
				if (Vector3.Distance(this.mouseClick[j].lastClick, Input.mousePosition) < this.DeadZone)
				{
					this.mouseClick[j].click = true;
				}
			}
			this.mouseClick[j].lastDragging = this.mouseClick[j].dragging;
			// A drag starts when the held pointer moves beyond DeadZone from the press; hold is
			// decided at that moment, or while the pointer stays still, once the press is older
			// than HoldTime. Releasing the button, or disableMouseDrag, ends both.
			if (this.GetMouseButton(j) && !this.disableMouseDrag)
			{
				if (!this.mouseClick[j].dragging && Vector3.Distance(this.mouseClick[j].lastClick, inputPosition) > this.DeadZone)
				{
					this.mouseClick[j].hold = (GameTime.time - this.mouseClick[j].lastTimeClick > this.HoldTime);
					this.mouseClick[j].dragging = true;
				}
				else if (!this.mouseClick[j].dragging && !this.mouseClick[j].hold)
				{
					this.mouseClick[j].hold = (GameTime.time - this.mouseClick[j].lastTimeClick > this.HoldTime);
				}
			}
			else if (this.mouseClick[j].dragging || this.mouseClick[j].hold)
			{
				this.mouseClick[j].dragging = false;
				this.mouseClick[j].hold = false;
			}
		}
		// Touch drag follows the mouse logic but also needs waitingMouseUp to be set.
		this.touchLastDragging = this.touchDragging;
		if (isTouching && this.waitingMouseUp)
		{
			if (!this.touchDragging && Vector3.Distance(this.lastTouch, inputPosition) > this.DeadZone)
			{
				this.touchHold = (GameTime.time - this.lastTimeTouch > this.HoldTime);
				this.touchDragging = true;
			}
			else if (!this.touchDragging && !this.touchHold)
			{
				this.touchHold = (GameTime.time - this.lastTimeTouch > this.HoldTime);
			}
		}
		else if (this.touchDragging || this.touchHold)
		{
			this.touchDragging = false;
			this.touchHold = false;
		}
		bool isPinching = this.TouchCount == 2;
		// zoomEnded is true only on the frame two-finger zoom ends. That frame resets touch drag and
		// re-anchors lastTouch, so the remaining finger is not read as a drag from the old start
		// point.
		bool zoomEnded = !isPinching && this.zoomLastActive;
		this.zoomLastActive = isPinching;
		// A right press anchors the mouse zoom centre used by GetZoomDistance; during a pinch the
		// centre follows the midpoint of the two touches.
		if (this.GetMouseButtonDown(1))
		{
			this.zoomCenter = this.GetInputPosition();
		}
		else if (isPinching)
		{
			this.zoomCenter = (this.touchPoint[0] + this.touchPoint[1]) * 0.5f;
		}
		else if (zoomEnded)
		{
			this.touchDragging = false;
			this.touchLastDragging = false;
			this.touchHold = false;
			this.lastTouch = inputPosition;
			this.lastTimeTouch = GameTime.time;
		}
	}

	/// <summary>
	/// Only the singleton shuts SDL down, matching the instance check in Start.
	/// </summary>
	private void OnDestroy()
	{
		if (GameInput.instance == this)
		{
			this.StopSDL();
		}
	}

	/// <summary>
	/// Start reads this from the Alternate Movement strategy setting; AlternateMovement changes
	/// only this field.
	/// </summary>
	public bool IsMovementAlternated()
	{
		return this.alternateMovement;
	}

	public void AlternateMovement(bool value)
	{
		this.alternateMovement = value;
	}

	/// <summary>
	/// Scales the input position to fractions of the window size. Example: x = 960 on a 1920-wide
	/// screen gives 0.5; z is left unchanged.
	/// </summary>
	public Vector3 GetViewportInput()
	{
		Vector3 inputPosition = this.GetInputPosition();
		inputPosition.x /= Screen.width;
		inputPosition.y /= Screen.height;
		return inputPosition;
	}

	/// <summary>
	/// Clearing waitingMouseUp makes the next release of any button produce no up or click, and
	/// ends touch drag tracking until the next press.
	/// </summary>
	public void CancelClick()
	{
		this.waitingMouseUp = false;
	}

	public Player GetPlayer()
	{
		return this.player;
	}
}
