// Stand-in for the Rewired input library: only the members the game calls. Rewired is ready while an InputManager exists;
// the manager holds the editor data the scene gives it (action categories with the map category of their name, actions,
// the keyboard's and the mouse's default maps) and makes the one player. The keyboard and the mouse are there, no
// joystick is connected and no controller event fires; conflicts are looked for among the player's maps of the controller.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Rewired
{
	public class InputManager : MonoBehaviour
	{
		internal readonly List<InputMapCategory> categories = new List<InputMapCategory>();
		internal readonly List<InputAction> actions = new List<InputAction>();
		internal readonly List<ControllerMap> defaults = new List<ControllerMap>();

		// The scene's data (not Rewired's API: what its editor holds): a category, its actions, and their default elements.
		public void AddCategory(int id, string name, bool enabledAtStart) { categories.Add(new InputMapCategory(id, name, enabledAtStart)); }

		public void AddAction(int categoryId, string name, InputActionType type) { actions.Add(new InputAction(actions.Count, categoryId, name, type)); }

		// A key (KeyCode name) or mouse element bound by default to the action (its positive or negative half for an axis).
		public void AddDefault(ControllerType controllerType, string actionName, string element, Pole pole = Pole.Positive)
		{
			InputAction action = actions.Find(a => a.name == actionName);
			Controller controller = controllerType == ControllerType.Keyboard ? (Controller)ReInput.controllers.Keyboard : ReInput.controllers.Mouse;
			ControllerMap map = defaults.Find(m => m.controller == controller && m.categoryId == action.categoryId);
			if (map == null)
				defaults.Add(map = new ControllerMap(controller, action.categoryId, 0));
			bool key = controllerType == ControllerType.Keyboard;
			int elementId = key ? (int)Enum.Parse(typeof(KeyCode), element) : Mouse.Element(element);
			bool axis = !key && elementId < 3;
			AxisRange range = action.type == InputActionType.Button || axis ? AxisRange.Full : pole == Pole.Positive ? AxisRange.Positive : AxisRange.Negative;
			map.ReplaceOrCreateElementMap(new ElementAssignment(controllerType, axis ? ControllerElementType.Axis : ControllerElementType.Button, elementId,
				axis ? AxisRange.Full : range, key ? (KeyCode)elementId : KeyCode.None, ModifierKeyFlags.None, action.id, pole, false, -1));
		}

		void Awake() { ReInput.Start(this); }
		void Update() { ReInput.Tick(); }
		void OnDestroy() { ReInput.isReady = false; }
	}

	public class ControllerStatusChangedEventArgs : EventArgs
	{
		public int controllerId { get; private set; }
	}

	public static class ReInput
	{
		static readonly Dictionary<KeyCode, float> pressed = new Dictionary<KeyCode, float>();
		static readonly KeyCode[] keysAndButtons = ((KeyCode[])Enum.GetValues(typeof(KeyCode))).Where(k => k != KeyCode.None).ToArray();
		internal static readonly KeyCode[] Keys = keysAndButtons.Where(k => k < KeyCode.Mouse0).ToArray();
		internal static Controller lastActive;

		public static bool isReady { get; internal set; }
		public static bool unityJoystickIdentificationRequired { get { return false; } }

		public static readonly ControllerHelper controllers = new ControllerHelper();
		public static readonly PlayerHelper players = new PlayerHelper();
		public static readonly MappingHelper mapping = new MappingHelper();

		public static event Action<ControllerStatusChangedEventArgs> ControllerConnectedEvent;
		public static event Action<ControllerStatusChangedEventArgs> ControllerPreDisconnectEvent;
		public static event Action<ControllerStatusChangedEventArgs> ControllerDisconnectedEvent;

		internal static void Start(InputManager manager)
		{
			mapping.manager = manager;
			pressed.Clear();
			lastActive = null;
			players.all.Clear();
			players.all.Add(new Player(0, "Player0"));
			isReady = true;
		}

		// Each frame: since when each key and mouse button is held, and which controller was used last.
		internal static void Tick()
		{
			foreach (KeyCode key in keysAndButtons)
			{
				if (!Input.GetKey(key))
					pressed.Remove(key);
				else if (!pressed.ContainsKey(key))
				{
					pressed[key] = Time.unscaledTime;
					lastActive = key < KeyCode.Mouse0 ? (Controller)controllers.Keyboard : controllers.Mouse;
				}
			}
		}

		internal static double TimePressed(KeyCode key)
		{
			float since;
			return pressed.TryGetValue(key, out since) ? Time.unscaledTime - since : 0.0;
		}

		internal static bool Held(ModifierKeyFlags flags)
		{
			return flags == ModifierKeyFlags.None || Keys.All(k => (Keyboard.KeyCodeToModifierKeyFlags(k) & flags) == 0 || Input.GetKey(k));
		}

		public sealed class PlayerHelper
		{
			internal readonly List<Player> all = new List<Player>();

			internal PlayerHelper() { }

			public IList<Player> AllPlayers { get { return all; } }

			public Player GetPlayer(int playerId) { return all.Find(p => p.id == playerId); }
		}

		public sealed class ControllerHelper
		{
			internal ControllerHelper() { }

			public readonly Keyboard Keyboard = new Keyboard();
			public readonly Mouse Mouse = new Mouse();
			public readonly ConflictCheckingHelper conflictChecking = new ConflictCheckingHelper();

			public IList<Joystick> Joysticks { get { return new Joystick[0]; } }
			public int joystickCount { get { return 0; } }
			public IEnumerable<Controller> Controllers { get { return new Controller[] { Keyboard, Mouse }; } }
		}

		// An assignment conflicts with the other element maps of the same element in the player's maps of that controller.
		public sealed class ConflictCheckingHelper
		{
			internal ConflictCheckingHelper() { }

			static List<KeyValuePair<ControllerMap, ActionElementMap>> Conflicts(ElementAssignmentConflictCheck check)
			{
				Player player = players.GetPlayer(check.playerId);
				return player.controllers.maps.All(false).Where(m => m.controller.type == check.controllerType && m.controller.id == check.controllerId)
					.SelectMany(m => m.maps.Where(e => e.id != check.elementMapId && e.SameElement(check)).Select(e => new KeyValuePair<ControllerMap, ActionElementMap>(m, e))).ToList();
			}

			public bool DoesElementAssignmentConflict(ElementAssignmentConflictCheck conflictCheck) { return Conflicts(conflictCheck).Count > 0; }

			public void RemoveElementAssignmentConflicts(ElementAssignmentConflictCheck conflictCheck)
			{
				foreach (var conflict in Conflicts(conflictCheck))
					conflict.Key.DeleteElementMap(conflict.Value.id);
			}
		}

		public sealed class MappingHelper
		{
			static readonly InputLayout[] layouts = { new InputLayout() };
			internal InputManager manager;

			internal MappingHelper() { }

			public IList<InputMapCategory> MapCategories { get { return manager.categories; } }
			public IEnumerable<InputMapCategory> UserAssignableMapCategories { get { return manager.categories.Where(c => c.userAssignable); } }

			public IList<InputLayout> MapLayouts(ControllerType controllerType) { return layouts; }
			public InputMapCategory GetMapCategory(int mapCategoryId) { return manager.categories.Find(c => c.id == mapCategoryId); }

			public InputCategory GetActionCategory(string name)
			{
				InputMapCategory category = manager.categories.Find(c => c.name == name);
				return category == null ? null : new InputCategory(category.id);
			}

			public IEnumerable<InputAction> ActionsInCategory(int categoryId) { return manager.actions.Where(a => a.categoryId == categoryId); }
			public InputAction GetAction(string name) { return manager.actions.Find(a => a.name == name); }
			public IList<InputBehavior> GetInputBehaviors(int playerId) { return new InputBehavior[0]; }

			internal IEnumerable<ControllerMap> DefaultMaps(ControllerType controllerType) { return manager.defaults.Where(m => m.controller.type == controllerType); }
		}
	}
}
