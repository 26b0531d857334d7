// Stand-in for the Rewired input library on a machine without game pads: only the members the game calls. Rewired is
// ready while an InputManager exists; the keyboard and the mouse are there but nothing is pressed, no joystick is
// connected, no action, category or map is defined (the editor data is not here) and no controller event fires.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Rewired
{
	public class InputManager : MonoBehaviour
	{
		void Awake() { ReInput.isReady = true; }
		void OnDestroy() { ReInput.isReady = false; }
	}

	public class ControllerStatusChangedEventArgs : EventArgs
	{
		public int controllerId { get; private set; }
	}

	public static class ReInput
	{
		public static bool isReady { get; internal set; }
		public static bool unityJoystickIdentificationRequired { get { return false; } }

		public static readonly ControllerHelper controllers = new ControllerHelper();
		public static readonly PlayerHelper players = new PlayerHelper();
		public static readonly MappingHelper mapping = new MappingHelper();

		public static event Action<ControllerStatusChangedEventArgs> ControllerConnectedEvent;
		public static event Action<ControllerStatusChangedEventArgs> ControllerPreDisconnectEvent;
		public static event Action<ControllerStatusChangedEventArgs> ControllerDisconnectedEvent;

		public sealed class PlayerHelper
		{
			readonly List<Player> all = new List<Player> { new Player(0, "Player0") };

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

		public sealed class ConflictCheckingHelper
		{
			internal ConflictCheckingHelper() { }

			public bool DoesElementAssignmentConflict(ElementAssignmentConflictCheck conflictCheck) { return false; }
			public void RemoveElementAssignmentConflicts(ElementAssignmentConflictCheck conflictCheck) { }
		}

		public sealed class MappingHelper
		{
			internal MappingHelper() { }

			public IList<InputMapCategory> MapCategories { get { return new InputMapCategory[0]; } }
			public IEnumerable<InputMapCategory> UserAssignableMapCategories { get { return new InputMapCategory[0]; } }

			public IList<InputLayout> MapLayouts(ControllerType controllerType) { return new InputLayout[0]; }
			public InputMapCategory GetMapCategory(int mapCategoryId) { return null; }
			public InputCategory GetActionCategory(string name) { return null; }
			public IEnumerable<InputAction> ActionsInCategory(int categoryId) { return new InputAction[0]; }
			public InputAction GetAction(string name) { return null; }
			public IList<InputBehavior> GetInputBehaviors(int playerId) { return new InputBehavior[0]; }
		}
	}
}
