/*
 * Base MonoBehaviour for a UI screen. On Awake it scans its own child hierarchy once and caches
 * every Graphic, Selectable and ScrollRect in a fixed array. It then wires buttons, input fields,
 * toggles, dropdowns and existing drag entries to empty virtual hooks, localizes the texts and
 * hides itself. Each frame, Update polls registered key callbacks and Tab navigation, but only
 * while the object is active in the hierarchy and EnableInput has been called, because Init leaves
 * input off. Animation triggers are hashed and remembered as lastTrigger, so an animation event
 * that calls OnAnimationEventEnd can dispatch the end callback registered for that trigger.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

#pragma warning disable 0067

/// <summary>
/// Unity adds an Animator when this component is attached; Init stores it in animatorController,
/// and PlayAnimation and ResetAllAnimatorControllerTriggers depend on it being present.
/// </summary>
[RequireComponent(typeof(Animator))]
public abstract class UILayer : MonoBehaviour, IUIScreen
{
	/// <summary>
	/// Carries the entering layer twice: in the inherited data field and in a typed field that
	/// GetUILayer returns without a cast.
	/// </summary>
	public class MessageOnUILayerEnter : Message
	{
		private UILayer owner;

		public MessageOnUILayerEnter(UILayer owner)
		{
			// The identifier is whatever this message's ToString() yields, so it matches other
			// instances of the same message type.
			identifier = ToString();
			data = owner;
			this.owner = owner;
		}

		public UILayer GetUILayer()
		{
			return owner;
		}
	}

	/// <summary>
	/// Mirror of the enter message for a layer that is leaving; it fills the same fields the same
	/// way.
	/// </summary>
	public class MessageOnUILayerExit : Message
	{
		private UILayer owner;

		public MessageOnUILayerExit(UILayer owner)
		{
			identifier = ToString();
			data = owner;
			this.owner = owner;
		}

		public UILayer GetUILayer()
		{
			return owner;
		}
	}

	/// <summary>
	/// Maps a key code plus press edge to one callback, and is polled by CheckInput from the owning
	/// layer's Update.
	/// </summary>
	public class InputListener
	{
		public enum ButtonState
		{
			DOWN,
			UP
		}

		/// <summary>
		/// Snapshots of the registered keys for each state, rebuilt after every add or remove so
		/// polling walks an array; each stays null until its state gets a first registration.
		/// </summary>
		private KeyCode[] downKeys;
		private KeyCode[] upKeys;

		/// <summary>
		/// Outer key is the press edge, inner key the key code, so each key holds at most one
		/// callback per edge.
		/// </summary>
		private Dictionary<ButtonState, Dictionary<KeyCode, Action>> listener = new Dictionary<ButtonState, Dictionary<KeyCode, Action>>();

		public InputListener()
		{
		}

		public void RegistryInputListener(KeyCode keycode, ButtonState buttonState, Action callback)
		{
			if (!listener.ContainsKey(buttonState))
			{
				listener.Add(buttonState, new Dictionary<KeyCode, Action>());
			}
			// A key already bound for this edge, or a null callback, is rejected with only a
			// warning; to replace a binding, unregister it first.
			if (!listener[buttonState].ContainsKey(keycode) && callback != null)
			{
				listener[buttonState].Add(keycode, callback);
				UpdateInputKeysArrays(buttonState);
			}
			else
			{
				Debug.LogWarning("[DUILayer] RegistryInputListener() Can not registry a just registry listener! unregistry first!");
			}
		}

		public void UnregistryInputListener(KeyCode keycode, ButtonState buttonStates)
		{
			if (listener.ContainsKey(buttonStates) && listener[buttonStates].ContainsKey(keycode))
			{
				listener[buttonStates].Remove(keycode);
				UpdateInputKeysArrays(buttonStates);
			}
		}

		/// <summary>
		/// Every key in the snapshot arrays has a matching dictionary entry, because the arrays are
		/// rebuilt from those same entries, so the lookups before Invoke cannot miss.
		/// </summary>
		public void CheckInput()
		{
			if (downKeys != null && downKeys.Length > 0)
			{
				for (int index = 0; index < downKeys.Length; index++)
				{
					if (Input.GetKeyDown(downKeys[index]))
					{
						listener[ButtonState.DOWN][downKeys[index]].Invoke();
					}
				}
			}
			if (upKeys != null && upKeys.Length > 0)
			{
				for (int index = 0; index < upKeys.Length; index++)
				{
					if (Input.GetKeyUp(upKeys[index]))
					{
						listener[ButtonState.UP][upKeys[index]].Invoke();
					}
				}
			}
		}

		/// <summary>
		/// Only the array for the edge that changed is rebuilt; the other snapshot is left as it
		/// was.
		/// </summary>
		private void UpdateInputKeysArrays(ButtonState buttonState)
		{
			switch (buttonState)
			{
				case ButtonState.DOWN:
					downKeys = listener[buttonState].Keys.ToArray();
					break;
				case ButtonState.UP:
					upKeys = listener[buttonState].Keys.ToArray();
					break;
			}
		}
	}

	/// <summary>
	/// CheckUserInputs only ever picks NONE or DOWN; the other directions are handled only inside
	/// GetSelectableOnNavigateDirection.
	/// </summary>
	private enum NavigateDirection
	{
		NONE,
		UP,
		DOWN,
		LEFT,
		RIGHT
	}

	protected UIState owner;

	private InputListener inputListener;

	/// <summary>
	/// Hover colour written to a button's texts by OnPointerEnterButton; the pre-hover colours are
	/// kept in originalTextColorMap.
	/// </summary>
	protected Color textHoverColor = new Color(22.0F / 255, 248.0F / 255, 221.0F / 255, 1f);

	/// <summary>
	/// Tab is the default advance key; SetNextNavigateInputKeys can replace it and rebuilds allKeys
	/// to match.
	/// </summary>
	private KeyCode[] nextValidKeyCode = {KeyCode.Tab};
	private KeyCode[] upNavigateKeyCode = {KeyCode.UpArrow};
	private KeyCode[] downNavigateKeyCode = {KeyCode.DownArrow};
	private KeyCode[] leftNavigateKeyCode = {KeyCode.LeftArrow};
	private KeyCode[] rightNavigateKeyCode = {KeyCode.RightArrow};
	/// <summary>
	/// Duplicate-free union of every navigation key array; a press of any of these starts
	/// navigation handling in CheckUserInputs.
	/// </summary>
	private KeyCode[] allKeys;

	/// <summary>
	/// Next free slot in uiComponents, advanced by AddUIComponent.
	/// </summary>
	private int childCount;

	/// <summary>
	/// Caches Animator hashes by trigger name; animationEndCallback is keyed by those hashes, so
	/// both maps use the same integer for a trigger.
	/// </summary>
	private Dictionary<string, int> hashedTriggers = new Dictionary<string, int>();
	private Dictionary<int, Action<string>> animationEndCallback = new Dictionary<int, Action<string>>();

	/// <summary>
	/// Colours captured in Init before any hover, used to undo the hover colour; textPositionsMap
	/// likewise holds each text's position before the font offset.
	/// </summary>
	private Dictionary<Text, Color> originalTextColorMap = new Dictionary<Text, Color>();
	private Dictionary<Text, Vector3> textPositionsMap = new Dictionary<Text, Vector3>();

	/// <summary>
	/// Fixed-size cache filled once in Init; every lookup helper searches only this array, not the
	/// live hierarchy.
	/// </summary>
	private Component[] uiComponents;
	private Selectable firstSelectable;

	/// <summary>
	/// Maps each Text to the content it had when the map was built; that content is used as the
	/// localization key.
	/// </summary>
	private Dictionary<Text, string> keysMap = new Dictionary<Text, string>();

	/// <summary>
	/// Init sets this to false, so keyboard handling stays off until EnableInput is called.
	/// </summary>
	private bool inputActive = true;

	/// <summary>
	/// Name of the most recent trigger from PlayAnimation; OnAnimationEventEnd reads it to choose
	/// which callback to run.
	/// </summary>
	protected string lastTrigger = string.Empty;

	protected Animator animatorController;

	protected bool isInit;

    /// <summary>
    /// Looked up only on the direct parent during Init, and stays null when there is no parent or
    /// the parent has no helper.
    /// </summary>
    private CapsLockOnHelper capsLockHelper;

    /// <summary>
    /// When false, registered key callbacks still run but Tab and arrow navigation is skipped.
    /// </summary>
    protected bool canNavigate = true;

	protected UILayer()
	{
	}

	public UIState Owner
	{
		get { return owner; }
	}

	public string Name
	{
		get { return gameObject.name; }
	}

	/// <summary>
	/// Reads activeSelf, so it can report true while a parent is hidden; setting it goes through
	/// SetActive so the activation hooks run.
	/// </summary>
	public bool Visible
	{
		get { return gameObject.activeSelf; }
		set { SetActive(value); }
	}

	public void SetOwner(UIState state)
	{
		owner = state;
	}

	public string GetSWFPath()
	{
		return string.Empty;
	}

	// IUIScreen

	public virtual void OnPopped(UIState byState) { }

	public virtual void OnInit()
	{ }

	public virtual void OnDeinit()
	{ }

	/// <summary>
	/// Order matters: Init must fill uiComponents before LocalizeTexts and SetActive look up texts
	/// and buttons, and the final SetActive(false) starts every layer hidden.
	/// </summary>
	private void Awake()
	{
		Init();
		OnAwake();
		LocalizeTexts();
		SetActive(false);
	}

	protected virtual void OnAwake() { }

	private void Start()
	{
		OnStart();
	}

	protected virtual void OnStart() { }

	public void OnUpdateEx() { }

	public virtual void OnUpdate() { }

	/// <summary>
	/// The hook runs before the GameObject changes state, so OnInactivated still sees an active
	/// object and OnActivated sees an inactive one.
	/// </summary>
	public void SetActive(bool active)
	{
		if (active)
		{
			OnActivated();
		}
		else
		{
			OnInactivated();
		}
		gameObject.SetActive(active);
	}

	protected virtual void OnActivated()
    {
        RidiculousFixInputCaret();
    }

    /// <summary>
    /// Also repairs carets when the object is enabled by some path other than SetActive.
    /// </summary>
    void OnEnable()
    {
        RidiculousFixInputCaret();
    }

	/// <summary>
	/// Restores each cached button's text colours so a hover colour is not left on when the screen
	/// is hidden while the pointer is over a button.
	/// </summary>
	protected virtual void OnInactivated()
	{
        // Fix pointer exit que se queda aveces despues de cerrar la screen (como al usar la licencia)
        IEnumerable<Button> buttons = GetUIComponents<Button>();
        for (int i = 0; i < buttons.Count(); i++)
        {
            Button button = buttons.ElementAt(i);
            OnPointerExitButton(button);
        }
	}

	/// <summary>
	/// Collects components including inactive children (the true argument), then wires events by
	/// concrete type, then builds the navigation key set and the colour cache, and finally turns
	/// input off.
	/// </summary>
	private void Init()
	{
		animatorController = gameObject.GetComponent<Animator>();
		Graphic[] uiGraphics = transform.GetComponentsInChildren<Graphic>(true);
		Selectable[] uiSelectables = transform.GetComponentsInChildren<Selectable>(true);
		ScrollRect[] uiScrollRects = transform.GetComponentsInChildren<ScrollRect>(true);
		EventTrigger[] uiEventTriggers = transform.GetComponentsInChildren<EventTrigger>(true);

		// Capacity equals exactly the number of AddUIComponent calls below; EventTriggers are
		// iterated but not stored, so GetUIComponents never returns them.
		uiComponents = new Component[uiGraphics.Length + uiSelectables.Length + uiScrollRects.Length];
		for (int i = 0; i < uiGraphics.Length; i++)
		{
			AddUIComponent(uiGraphics[i]);
		}
		for (int i = 0; i < uiSelectables.Length; i++)
		{
			// Exact type comparison: a subclass of Button, InputField, Toggle or Dropdown gets
			// none of this wiring, but it is still cached below.
			Type type = uiSelectables[i].GetType();

			if (type == typeof(Button))
			{
				Button button = uiSelectables[i] as Button;

				// The lambda captures this iteration's button, so each listener reports its own
				// button to OnButtonPressed.
				button.onClick.AddListener(() => { OnButtonPressed(button); });

				// Obtenemos el trigger del boton si existe caso contrario lo creamos
				EventTrigger buttonEventTrigger = button.gameObject.GetComponent<EventTrigger>();
				// An EventTrigger already on the object is reused and the new entries are
				// appended, so any entries it already had keep working.
				if (!button.gameObject.GetComponent<EventTrigger>())
				{
					buttonEventTrigger = button.gameObject.AddComponent<EventTrigger>();
				}

				//Pointer Enter
				EventTrigger.Entry pointerEnterEntry = new EventTrigger.Entry();
				pointerEnterEntry.eventID = EventTriggerType.PointerEnter;
				pointerEnterEntry.callback.AddListener(PointerEnter);
				buttonEventTrigger.triggers.Add(pointerEnterEntry);

				//Pointer Exit
				EventTrigger.Entry pointerExitEntry = new EventTrigger.Entry();
				pointerExitEntry.eventID = EventTriggerType.PointerExit;
				pointerExitEntry.callback.AddListener(PointerExit);
				buttonEventTrigger.triggers.Add(pointerExitEntry);

			}
			else if (type == typeof(InputField))
			{
				InputField inputField = uiSelectables[i] as InputField;
				inputField.onValueChange.AddListener((value) =>
				{
					OnInputFieldValueChange(inputField, value);
				});

				inputField.onEndEdit.AddListener((value) =>
				{
					OnInputFieldEditEnd(inputField, value);
				});

				// Obtenemos el trigger del input si existe caso contrario lo creamos
				EventTrigger inputfieldEventTrigger = inputField.gameObject.GetComponent<EventTrigger>();
				if (!inputField.gameObject.GetComponent<EventTrigger>())
				{
					inputfieldEventTrigger = inputField.gameObject.AddComponent<EventTrigger>();
				}
				EventTrigger.Entry updateSelectedEntry = new EventTrigger.Entry();
				// Selecting an input field routes through Select to the virtual OnSelect.
				updateSelectedEntry.eventID = EventTriggerType.Select;
				updateSelectedEntry.callback.AddListener(Select);
				inputfieldEventTrigger.triggers.Add(updateSelectedEntry);
			}
			else if (type == typeof(Toggle))
			{
				Toggle toggle = (uiSelectables[i] as Toggle);

				EventTrigger toggleEventTrigger = toggle.gameObject.GetComponent<EventTrigger>();
				if (toggleEventTrigger == null)
				{
					toggleEventTrigger = toggle.gameObject.AddComponent<EventTrigger>();
				}

				EventTrigger.Entry entry2 = new EventTrigger.Entry();
				// Toggles are reported on pointer click through TogglePressed, not through their
				// value-changed event.
				entry2.eventID = EventTriggerType.PointerClick;
				entry2.callback.AddListener(TogglePressed);
				toggleEventTrigger.triggers.Add(entry2);
			}
			else if (type == typeof(Dropdown))
			{
				Dropdown dropdown = uiSelectables[i] as Dropdown;
				dropdown.onValueChanged.AddListener((int value) =>
				{
					OnDropdownValueChange(dropdown, value);
				});
			}

			AddUIComponent(uiSelectables[i]);

		}
		for (int i = 0; i < uiScrollRects.Length; i++)
		{
			AddUIComponent(uiScrollRects[i]);
		}
		for (int i = 0; i < uiEventTriggers.Length; i++)
		{
			// Only EventTriggers that already have a Drag entry are hooked to OnDrag; no Drag
			// entry is created for the others.
			EventTrigger.Entry dragEntry = uiEventTriggers[i].triggers.FirstOrDefault(m => m.eventID == EventTriggerType.Drag);
			if (dragEntry != null)
			{
				dragEntry.callback.AddListener((BaseEventData baseEventData) => { OnDrag(baseEventData); });
			}
		}

		// Defaults to the first cached Selectable in hierarchy order; SetFirstSelectable can
		// override it.
		firstSelectable = GetUIComponents<Selectable>().FirstOrDefault();

		#region Teclas de navegacion
		List<KeyCode> tmp = new List<KeyCode>();
		tmp.AddRange(nextValidKeyCode);
		tmp.AddRange(upNavigateKeyCode);
		tmp.AddRange(downNavigateKeyCode);
		tmp.AddRange(leftNavigateKeyCode);
		tmp.AddRange(rightNavigateKeyCode);
		tmp = tmp.Distinct().ToList();
		allKeys = tmp.ToArray();
		#endregion

		#region Cacheado de posiciones y colores de textos
		IEnumerable<Text> uiTexts = GetUIComponents<Text>();
		for (int i = 0; i < uiTexts.Count(); i++)
		{
			Text text = uiTexts.ElementAt(i);
			// Texts stop being raycast targets, so pointer raycasts are not caught by them.
			if (text.raycastTarget) { text.raycastTarget = false; }
			
			//Guardamos el color que tenia inicialmente cada texto
			originalTextColorMap.Add(text, text.color);
		}
		#endregion

		inputListener = new InputListener();

		// Input starts off even though the layer is about to be hidden, so a subclass must call
		// EnableInput before keys do anything.
		DisableInput();


        if(transform.parent != null)
        {
            capsLockHelper = transform.parent.GetComponent<CapsLockOnHelper>();
        }

	}

	/// <summary>
	/// A null argument is ignored, so the current first selectable can't be cleared through this
	/// method.
	/// </summary>
	public void SetFirstSelectable(Selectable firstSelectable)
	{
		if (firstSelectable != null)
		{
			this.firstSelectable = firstSelectable;
		}
	}

	public Selectable GetFirstSelectable()
	{
		return firstSelectable;
	}

	/// <summary>
	/// No bounds check here; it relies on Init's array size matching the number of calls.
	/// </summary>
	private void AddUIComponent(Component component)
	{
		uiComponents[childCount] = component;
		childCount++;
	}

    public Component GetUIComponent(Type type, string gameObjectName)
	{

		// Matches by GameObject name and by type or subclass; when several objects share a name,
		// the first in cache order wins, and null is returned if none matches.
		return uiComponents.FirstOrDefault(m => m.gameObject.name == gameObjectName && (m.GetType() == type || m.GetType().IsSubclassOf(type)));

	}
	public T GetUIComponent<T>(string gameObjectName) where T : Component
	{

		T result = uiComponents.FirstOrDefault(m => m.gameObject.name == gameObjectName && (m.GetType() == typeof(T) || m.GetType().IsSubclassOf(typeof(T)))) as T;

		return result;

	}

	/// <summary>
	/// Returns an empty sequence before Init has run or when nothing matches; the result is a lazy
	/// query over the cache, so callers that use Count() and ElementAt(i) re-run the filter each
	/// time.
	/// </summary>
	public IEnumerable<T> GetUIComponents<T>() where T : Component
	{
		if (uiComponents != null)
		{
			var uiComponentsOfType = uiComponents.Where(m => m.GetType() == typeof(T) || m.GetType().IsSubclassOf(typeof(T)));

			if (uiComponentsOfType.Count() > 0)
			{
				return uiComponents.Where(m => m.GetType() == typeof(T) || m.GetType().IsSubclassOf(typeof(T))).Cast<T>();
			}
		}

		return Enumerable.Empty<T>();
	}

	public Component[] GetUIComponents()
	{
		return uiComponents;
	}

	/// <summary>
	/// Meant to be called by an animation event of this name. It acts on lastTrigger, so if another
	/// trigger was played before the event fired, the newer trigger's callback runs. Callbacks are
	/// not removed after they run, so they fire again on later ends.
	/// </summary>
	private void OnAnimationEventEnd()
	{
		if (hashedTriggers.ContainsKey(lastTrigger))
		{
			var hashed = hashedTriggers[lastTrigger];

			if (animationEndCallback.ContainsKey(hashedTriggers[lastTrigger]))
			{
				animationEndCallback[hashed].Invoke(lastTrigger);
			}
		}

		OnAnimationEnd(lastTrigger);
	}

	//OnGUI puede estar habilitado aun si esta componente esta desactivado por un UIlayer padre.
	//Debemos comprobar si este UILayer esta activo
	public bool IsActive()
	{
		return gameObject.activeInHierarchy;
	}

	/// <summary>
	/// pointerPress is the object that received the press, so the Toggle is taken from that object
	/// rather than from the trigger owner.
	/// </summary>
	private void TogglePressed(BaseEventData baseEventData)
	{
		PointerEventData t = baseEventData as PointerEventData;
		GameObject target = t.pointerPress;

		OnTogglePressed(target.GetComponent<Toggle>());
	}

    private void UpdateSelected(BaseEventData baseEventData)
    {
    }

    /// <summary>
    /// Passes the newly selected object's Selectable to OnSelect.
    /// </summary>
    private void Select(BaseEventData baseEventData)
	{
		OnSelect(baseEventData.selectedObject.GetComponent<Selectable>());
	}

    protected virtual void OnSelect(Selectable selectable)
    {}

	/// <summary>
	/// Only objects that have a Button get the hover colour, but OnPointerEnter is called for every
	/// target, including null.
	/// </summary>
	private void PointerEnter(BaseEventData baseEventData)
	{
		PointerEventData t = baseEventData as PointerEventData;
		GameObject target = t.pointerEnter;

		if (t.pointerEnter != null && t.pointerEnter.GetComponent<Button>())
		{
			OnPointerEnterButton(t.pointerEnter.GetComponent<Button>());
		}

		OnPointerEnter(target);
	}

	/// <summary>
	/// Reads pointerEnter from the event as the object being left; the colour is restored only when
	/// that object has a Button.
	/// </summary>
	private void PointerExit(BaseEventData baseEventData)
	{
		PointerEventData t = baseEventData as PointerEventData;
		GameObject target = t.pointerEnter;

		if (target != null && target.GetComponent<Button>())
		{
			OnPointerExitButton(target.GetComponent<Button>());
		}

		OnPointerExit(target);
	}

	protected virtual void OnPointerEnter(GameObject pointerExitGameObject) { }

	protected virtual void OnPointerExit(GameObject pointerExitGameObject) { }

	protected virtual void OnAnimationEnd(string lastTrigger) { }

	protected virtual void OnAnimationStart (string lastTrigger) { }

	protected virtual void OnButtonPressed(Button button) { }

	protected virtual void OnTogglePressed(Toggle toggle) { }

	protected virtual void OnInputFieldValueChange(InputField inputField, string value) { }

	protected virtual void OnInputFieldEditEnd(InputField inputField, string value) { }

	protected virtual void OnDropdownValueChange(Dropdown dropdown, int value) { }

	protected virtual void OnDrag(BaseEventData baseEventData) { }




	/// <summary>
	/// Input is handled before the subclass's OnUpdate in the same frame.
	/// </summary>
	private void Update()
	{
		CheckUserInputs();

		OnUpdate();
	}

	/// <summary>
	/// Example: with A selected and Tab pressed, the direction is DOWN and A's down neighbour B
	/// becomes selected. An arrow key leaves the direction at NONE, so no target is found, and its
	/// only effect is to select firstSelectable when nothing is selected.
	/// </summary>
	private void CheckUserInputs()
	{
		if (!IsActive() || !inputActive)
		{
			return;
		}

		//Input "normales" + Callbacks
		inputListener.CheckInput();

		// Registered key callbacks above have already run, even when no navigation key was
		// pressed.
		if(!AnyNavigationInputKeyDown() || !canNavigate)
		{
			return;
		}

		NavigateDirection navigateDirection = NavigateDirection.NONE;
		Selectable targetSelectable = null;
		if (AnyKeyDown(nextValidKeyCode))
		{
			navigateDirection = NavigateDirection.DOWN;
		}

		targetSelectable = GetSelectableOnNavigateDirection(navigateDirection);

		// Falls back to firstSelectable only when nothing at all is selected, which gives keyboard
		// users a starting point.
		if (targetSelectable == null && EventSystem.current.currentSelectedGameObject == null && firstSelectable != null)
		{
			EventSystem.current.SetSelectedGameObject(firstSelectable.gameObject);
		}

		// Caso especial, solo buscamos cambiar el boton seleccionado si solo puede ser un boton (No input fields)
		if (EventSystem.current.currentSelectedGameObject != null && EventSystem.current.currentSelectedGameObject.GetType() == typeof(Button))
		{
			return;
		}

		// A target is applied only when navigation found one; otherwise the current selection
		// stays as it is.
		if (targetSelectable != null)
		{
			EventSystem.current.SetSelectedGameObject(targetSelectable.gameObject);
		}
	}

	private bool AnyNavigationInputKeyDown()
	{
		return AnyKeyDown(allKeys);
	}

	/// <summary>
	/// Uses Unity's own navigation neighbours of the selected Selectable; NONE, or a selected
	/// object with no Selectable, yields null.
	/// </summary>
	private Selectable GetSelectableOnNavigateDirection(NavigateDirection navigateDirection)
	{
		if (EventSystem.current.currentSelectedGameObject == null)
		{
			return null;
		}

		Selectable currentSelectableObject = EventSystem.current.currentSelectedGameObject != null ? EventSystem.current.currentSelectedGameObject.GetComponent<Selectable>() : null;
		Selectable nextSelectableObject = null;
		if (currentSelectableObject != null)
		{
			switch (navigateDirection)
			{
				case NavigateDirection.UP:
					nextSelectableObject = currentSelectableObject.FindSelectableOnUp();
					break;
				case NavigateDirection.DOWN:
					nextSelectableObject = currentSelectableObject.FindSelectableOnDown();
					break;
				case NavigateDirection.LEFT:
					nextSelectableObject = currentSelectableObject.FindSelectableOnLeft();
					break;
				case NavigateDirection.RIGHT:
					nextSelectableObject = currentSelectableObject.FindSelectableOnRight();
					break;
			}
		}

		return nextSelectableObject;
	}

	/// <summary>
	/// Uses GetKeyDown, so the result is true only on the frame a key goes down, not while it is
	/// held.
	/// </summary>
	private bool AnyKeyDown(KeyCode[] keys)
	{
		for (var i = 0; i < keys.Length; i++)
		{
			if (Input.GetKeyDown(keys[i]))
			{
				return true;
			}
		}

		return false;
	}

	/// <summary>
	/// Hashes each trigger name once and serves later calls from the cache.
	/// </summary>
	private int GetHashedTrigger(string trigger)
	{
		if (!hashedTriggers.ContainsKey(trigger))
		{
			hashedTriggers.Add(trigger, Animator.StringToHash(trigger));
		}

		return hashedTriggers[trigger];
	}

	/*
	 * Lanza un trigger de animacion asi como realizar lo necesario para poder escuchar
	 * Cuando termina la animacion (Poniendo un event en el clip de animacion llamado OnAnimationEventEnd)
	 */
	public void PlayAnimation(string trigger, Action<string> callback = null)
	{
		// lastTrigger is updated after the trigger is set, and before OnAnimationStart, which
		// receives the new name.
		animatorController.SetTrigger(GetHashedTrigger(trigger));
		lastTrigger = trigger;
		if (callback != null)
		{
			RegistryAnimationEndCallback(trigger, callback);
		}

		OnAnimationStart(lastTrigger);
	}

	/// <summary>
	/// Registering again for the same trigger replaces the earlier callback instead of adding a
	/// second one.
	/// </summary>
	public void RegistryAnimationEndCallback(string trigger, Action<string> callback)
	{
		int hashedTrigger = GetHashedTrigger(trigger);
		if (!animationEndCallback.ContainsKey(hashedTrigger))
		{
			animationEndCallback.Add(hashedTriggers[trigger], callback);
		}
		else
		{
			animationEndCallback[hashedTrigger] = callback;
		}
	}

	private void RemoveAllListeners()
	{
		foreach (Button button in GetUIComponents<Button>())
		{
			button.onClick.RemoveAllListeners();
		}

		foreach (InputField inputField in GetUIComponents<InputField>())
		{
			inputField.onEndEdit.RemoveAllListeners();
		}

		foreach (EventTrigger eventTrigger in GetUIComponents<EventTrigger>())
		{
			eventTrigger.triggers.Clear();
		}
	}

	/// <summary>
	/// The key map is built only on the first call, so later calls, for example after a language
	/// change, still look up the original authored keys even though the texts now show translated
	/// strings.
	/// </summary>
	public void LocalizeTexts()
	{
		IEnumerable<Text> uiTexts = GetUIComponents<Text>();
		if (keysMap.Count <= 0)
		{
			CreateLocalizationKeyMap(uiTexts);
		}

		for (int i = 0; i < uiTexts.Count(); i++)
		{
			Text text = uiTexts.ElementAt(i);
			if (keysMap.ContainsKey(text))
			{
				// Each mapped text is replaced with the current language's string for its key.
				string value = Localization.Get().GetCurrentLanguage().GetText(keysMap[text]);
				text.text = value;
			}
		}

		// Font offsets are applied after translation; the offset fix always starts from the cached
		// original positions.
		ApplyFontTopOffsetFix();

		OnLocalizateEnd();
	}

    // Cuando se termina de localizar, para aplicar cambios posterior a los que realiza la logica base de localize texts
    protected virtual void OnLocalizateEnd()
    { }

    /// <summary>
    /// Texts that are empty when the map is first built get no key, so LocalizeTexts never changes
    /// them.
    /// </summary>
    private void CreateLocalizationKeyMap(IEnumerable<Text> uiTexts)
	{
		for (int i = 0; i < uiTexts.Count(); i++)
		{
			Text text = uiTexts.ElementAt(i);
			if (text.text != string.Empty)
			{
				keysMap.Add(text, text.text);
			}
		}
        
	}

	/// <summary>
	/// Clears the text only for an exact InputField when asked, then makes the object the
	/// EventSystem selection.
	/// </summary>
	public void SelectAction(Selectable selectableObject, bool cleanText = false)
	{
		if (selectableObject.GetType() == typeof(InputField) && cleanText)
		{
			((InputField)selectableObject).text = string.Empty;
		}

		EventSystem.current.SetSelectedGameObject(selectableObject.gameObject);
	}

	public virtual void OnEnterAction(Action action = null) { }
	/// <summary>
	/// The default exit hides the layer through SetActive(false), which runs OnInactivated first.
	/// </summary>
	public virtual void OnExitAction(Action action = null)
	{
		SetActive(false);
	}

	public void DisableButtons()
	{
		GetUIComponents<Button>().ToList().ForEach(m => { m.interactable = false; });
	}
	public void EnableButtons()
	{
		GetUIComponents<Button>().ToList().ForEach(m => { m.interactable = true; });
	}

	public void EnableInputFields()
	{
		GetUIComponents<InputField>().ToList().ForEach(m => m.interactable = true);
	}

	public void DisableInputFields()
	{
		GetUIComponents<InputField>().ToList().ForEach(m => m.interactable = false);
	}

	/// <summary>
	/// Only toggles the flag; it does not change any button or input field interactable state.
	/// </summary>
	public void EnableInput()
	{
		inputActive = true;
	}
	
	public void DisableInput()
	{
		inputActive = false;
	}

	public virtual void Close(Action actionOnClose = null) { }

	public virtual void Reset() { }

	/// <summary>
	/// Establece las teclas que avanzaran a los objetos seleccionables.
	/// </summary>
	/// <param name="newNextNavigateInputKeys">Las nuevas teclas que avanzaran a los objetos seleccionables</param>
	protected void SetNextNavigateInputKeys(KeyCode[] newNextNavigateInputKeys)
	{
		nextValidKeyCode = newNextNavigateInputKeys;
		// allKeys must be rebuilt here; otherwise the new keys would never start navigation
		// handling.
		allKeys = nextValidKeyCode.Concat(upNavigateKeyCode).Concat(downNavigateKeyCode).Concat(leftNavigateKeyCode).Concat(rightNavigateKeyCode).Distinct().ToArray();
	}

	/// <summary>
	/// Forwards to this layer's InputListener, so the binding fires only while this layer is active
	/// and input is enabled.
	/// </summary>
	public void RegistryInputListener(KeyCode keycode, InputListener.ButtonState buttonState, Action callback)
	{
		inputListener.RegistryInputListener(keycode, buttonState, callback);
	}

	public void UnregistryInputListener(KeyCode keycode, InputListener.ButtonState buttonState)
	{
		inputListener.UnregistryInputListener(keycode, buttonState);
	}

	/// <summary>
	/// Each call appends a new entry, so registering the same event type twice makes the callback
	/// run twice.
	/// </summary>
	protected void RegistryEventTriggerListener(Selectable uiSelectableComponent, EventTriggerType eventTriggerType, Action<BaseEventData> callback)
	{
		EventTrigger eventTrigger = uiSelectableComponent.gameObject.GetComponent<EventTrigger>();
		if (eventTrigger == null)
		{
			eventTrigger = uiSelectableComponent.gameObject.AddComponent<EventTrigger>();
		}
		EventTrigger.Entry entry = new EventTrigger.Entry();
		entry.eventID = eventTriggerType;
		UnityEngine.Events.UnityAction<BaseEventData> unityAction = delegate (BaseEventData baseEventData) { callback(baseEventData); };
		entry.callback.AddListener(unityAction);
		eventTrigger.triggers.Add(entry);
	}

	protected void UnRegistryEventTriggerListener(Selectable uiSelectableComponent, EventTriggerType eventTriggerType)
	{
	}

	/// <summary>
	/// Looks for a child named after the field plus " Input Caret", gives its renderer the default
	/// UI material with a white texture, then detaches and reattaches it to the same parent.
	/// </summary>
	protected void RidiculousFixInputCaret()
	{
		IEnumerable<InputField> inputFields = GetUIComponents<InputField>();
		for (int i = 0; i < inputFields.Count(); i++)
		{
			InputField inputField = inputFields.ElementAt(i);
			Transform caret = inputField.transform.FindChild(inputField.transform.name + " Input Caret");
			if (caret != null)
			{
				caret.GetComponent<CanvasRenderer>().SetMaterial(Graphic.defaultGraphicMaterial, Texture2D.whiteTexture);

				Transform parent = caret.parent;
				Vector3 pos = caret.localPosition;
				Quaternion rot = caret.localRotation;
				Vector3 scale = caret.localScale;
				// Detaching keeps the world position, which changes the local values, so the saved
				// local position, rotation and scale are written back after reattaching.
				caret.SetParent(null);
				caret.SetParent(parent);
				caret.localPosition = pos;
				caret.localRotation = rot;
				caret.localScale = scale;
			}
		}


	}

	/// <summary>
	/// Clears every trigger parameter, so a trigger set earlier and not yet consumed cannot fire a
	/// transition later.
	/// </summary>
	protected void ResetAllAnimatorControllerTriggers()
	{
		AnimatorControllerParameter[] parameters = animatorController.parameters;
		for (int i = 0; i < parameters.Length; i++)
		{
			if (parameters[i].type == AnimatorControllerParameterType.Trigger)
			{
				animatorController.ResetTrigger(parameters[i].nameHash);
			}
		}
	}

	/// <summary>
	/// Example: a text first found at y=10 whose font offset is 3 moves to y=7; a second call again
	/// gives 7, not 4, because it always starts from the position cached the first time.
	/// </summary>
	protected virtual void ApplyFontTopOffsetFix()
	{
		float offset = 0f;
		IEnumerable<Text> uiTexts = GetUIComponents<Text>();
		for (int i = 0; i < uiTexts.Count(); i++)
		{
			Text text = uiTexts.ElementAt(i);
			// Texts with no font are neither moved nor cached.
			if (text.font == null)
			{
				continue;
			}

			RectTransform rt = text.rectTransform;

			offset = GetFontTopOffset(text.font.name);

			if (!textPositionsMap.ContainsKey(text))
			{
				Vector3 oriTextPos = new Vector3(rt.localPosition.x, rt.localPosition.y, rt.localPosition.z);
				textPositionsMap.Add(text, oriTextPos);
			}
			float x = textPositionsMap[text].x;
			float y = textPositionsMap[text].y;
			float z = textPositionsMap[text].z;

			rt.localPosition = new Vector3(x, y - offset, z);
		}
	}

	/// <summary>
	/// Reads the third entry of the link list for the font name and parses it as a float; returns 0
	/// when there is no list, the list is too short, the name or the entry is empty.
	/// </summary>
	public float GetFontTopOffset(string fontName)
	{
		int FONT_TOP_OFFSET_CELL = 2;
		List<string> linkList = LinkTable.Get().GetLinkList(fontName);
		if (linkList != null && !string.IsNullOrEmpty(fontName))
		{
			if (FONT_TOP_OFFSET_CELL < linkList.Count)
			{
				string offsetAsStr = linkList[FONT_TOP_OFFSET_CELL];
				if (!string.IsNullOrEmpty(offsetAsStr))
				{
					return float.Parse(offsetAsStr);
				}
			}
		}
		return 0f;
	}

	#region button color
	/// <summary>
	/// Disabled buttons keep their normal colour; every Text under the button, including inactive
	/// ones, gets the hover colour.
	/// </summary>
	protected void OnPointerEnterButton(Button button)
	{
		if(button == null || !button.IsInteractable())
		{
			return;
		}

		Text[] texts = button.gameObject.GetComponentsInChildren<Text>(true);
		for (int i = 0; i < texts.Length; i++)
		{
			texts[i].color = textHoverColor;
		}
	}

	/// <summary>
	/// There is no interactable check, so colours are restored on disabled buttons too; texts
	/// created after Init are not in the map and keep their current colour.
	/// </summary>
	protected void OnPointerExitButton(Button button)
	{
		Text[] texts = button.gameObject.GetComponentsInChildren<Text>(true);
		for (int i = 0; i < texts.Length; i++)
		{
			if (originalTextColorMap.ContainsKey(texts[i]))
			{
				texts[i].color = originalTextColorMap[texts[i]];
			}
		}
	}


    #endregion

	#region control data

	public bool IsCapsLockOn()
	{
        // No esta seteado el helper
        if(capsLockHelper == null)
        {
            // Without a helper found in Init, caps lock is reported as off.
            return false;
        }
        return capsLockHelper.IsCapsLockOn();
	}

	#endregion

}
