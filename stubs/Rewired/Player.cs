// Stand-in for Rewired's Player: only the members the game calls. A player owns the keyboard and the mouse and their maps
// (the defaults of the scene's data, or maps read back from XML); an action's value is read from the element maps bound
// to it in the enabled map categories. Its save data are its maps.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Rewired
{
	public class Player
	{
		public int id { get; private set; }
		public string name { get; private set; }
		public readonly ControllerHelper controllers;

		internal Player(int id, string name)
		{
			this.id = id;
			this.name = name;
			controllers = new ControllerHelper();
			foreach (Controller controller in controllers.Controllers.ToArray())
				controllers.maps.LoadDefaultMaps(controller.type);
		}

		// The element maps of the action in the enabled maps.
		IEnumerable<ActionElementMap> Elements(string actionName)
		{
			InputAction action = ReInput.mapping.GetAction(actionName);
			return action == null ? Enumerable.Empty<ActionElementMap>() : controllers.maps.Enabled().SelectMany(m => m.maps).Where(e => e.actionId == action.id);
		}

		// The value of the element pushed furthest.
		public float GetAxis(string actionName) { return Elements(actionName).Select(e => e.Value()).OrderByDescending(Math.Abs).FirstOrDefault(); }
		public bool GetButton(string actionName) { return Elements(actionName).Any(e => e.Value() != 0f); }
		public bool GetButtonDown(string actionName) { return Elements(actionName).Any(e => e.Down()); }
		public bool GetButtonUp(string actionName) { return Elements(actionName).Any(e => e.Up()); }
		public bool GetAnyButton() { return controllers.maps.Enabled().SelectMany(m => m.maps).Any(e => e.Value() != 0f); }
		public double GetButtonTimePressed(string actionName) { return Elements(actionName).Where(e => e.Value() != 0f).Select(e => ReInput.TimePressed(e.Key())).DefaultIfEmpty().Max(); }

		public PlayerSaveData GetSaveData(bool userAssignableMapsOnly)
		{
			return new PlayerSaveData(controllers.maps.All(userAssignableMapsOnly).Select(m => new ControllerMapSaveData(m)).ToList());
		}

		public sealed class ControllerHelper
		{
			readonly List<Controller> controllers = new List<Controller> { ReInput.controllers.Keyboard, ReInput.controllers.Mouse };

			internal ControllerHelper()
			{
				maps = new MapHelper(this);
			}

			public readonly MapHelper maps;
			public readonly PollingHelper polling = new PollingHelper();

			public IEnumerable<Controller> Controllers { get { return controllers; } }
			public IList<Joystick> Joysticks { get { return controllers.FindAll(c => c is Joystick).ConvertAll(c => (Joystick)c); } }

			public Controller GetLastActiveController() { return controllers.Contains(ReInput.lastActive) ? ReInput.lastActive : null; }
			/// <summary>
			/// This stub ignores removeFromOtherPlayers, so the controller stays with any other
			/// player that has it; Rewired takes it away from all other players when the flag is
			/// true.
			/// </summary>
			public void AddController(Controller controller, bool removeFromOtherPlayers) { if (!controllers.Contains(controller)) controllers.Add(controller); }
			public void ClearControllersOfType(ControllerType controllerType) { controllers.RemoveAll(c => c.type == controllerType); }
			public bool ContainsController(ControllerType controllerType, int controllerId) { return controllers.Exists(c => c.type == controllerType && c.id == controllerId); }
			public T GetController<T>(int controllerId) where T : Controller { return (T)controllers.Find(c => c is T && c.id == controllerId); }

			// The player's maps, and which map categories are enabled (all its maps of a category together).
			public sealed class MapHelper
			{
				readonly ControllerHelper owner;
				readonly List<ControllerMap> maps = new List<ControllerMap>();
				readonly HashSet<int> enabled = new HashSet<int>(ReInput.mapping.MapCategories.Where(c => c.enabledAtStart).Select(c => c.id));

				internal MapHelper(ControllerHelper owner) { this.owner = owner; }

				internal IEnumerable<ControllerMap> Enabled() { return maps.Where(m => enabled.Contains(m.categoryId)); }

				internal IEnumerable<ControllerMap> All(bool userAssignableOnly)
				{
					return maps.Where(m => !userAssignableOnly || ReInput.mapping.GetMapCategory(m.categoryId).userAssignable);
				}

				// The scene's default maps of that controller type, for each such controller the player owns, in place of its maps.
				public void LoadDefaultMaps(ControllerType controllerType)
				{
					maps.RemoveAll(m => m.controller.type == controllerType);
					foreach (Controller controller in owner.controllers.Where(c => c.type == controllerType))
						maps.AddRange(ReInput.mapping.DefaultMaps(controllerType).Select(m => m.Copy(controller)));
				}

				public void SetMapsEnabled(bool state, string categoryName)
				{
					InputMapCategory category = ReInput.mapping.MapCategories.FirstOrDefault(c => c.name == categoryName);
					if (category == null) return;
					if (state) enabled.Add(category.id);
					else enabled.Remove(category.id);
				}

				public bool ContainsMapInCategory(ControllerType controllerType, int categoryId) { return maps.Exists(m => m.controller.type == controllerType && m.categoryId == categoryId); }

				public ControllerMap GetFirstMapInCategory(ControllerType controllerType, int controllerId, int categoryId)
				{
					return maps.Find(m => m.controller.type == controllerType && m.controller.id == controllerId && m.categoryId == categoryId);
				}

				public void ClearMaps(ControllerType controllerType, bool userAssignableOnly)
				{
					maps.RemoveAll(m => m.controller.type == controllerType && All(userAssignableOnly).Contains(m));
				}

				// Each map read back takes the place of the controller's map of its category and layout.
				public void AddMapsFromXml(ControllerType controllerType, int controllerId, List<string> xmlStrings)
				{
					Controller controller = owner.controllers.Find(c => c.type == controllerType && c.id == controllerId);
					if (controller == null) return;
					foreach (string xml in xmlStrings)
					{
						ControllerMap map = ControllerMap.FromXml(controller, xml);
						maps.RemoveAll(m => m.controller == controller && m.categoryId == map.categoryId && m.layoutId == map.layoutId);
						maps.Add(map);
					}
				}

				public T[] GetMapSaveData<T>(int controllerId, bool userAssignableMapsOnly) where T : ControllerMapSaveData
				{
					T[] data = All(userAssignableMapsOnly).Where(m => m.controller.id == controllerId).Select(m => new ControllerMapSaveData(m)).OfType<T>().ToArray();
					return data.Length == 0 ? null : data;
				}
			}

			public sealed class PollingHelper
			{
				internal PollingHelper() { }

				// A mouse's first button gone down (or axis moved); no game pad is connected.
				public ControllerPollingInfo PollControllerForFirstElementDown(ControllerType controllerType, int controllerId)
				{
					// Only the mouse is polled in this stub, and a keyboard gives an empty result;
					// Rewired polls the named controller of any type.
					return controllerType == ControllerType.Mouse ? ReInput.controllers.Mouse.Poll() : new ControllerPollingInfo();
				}
			}
		}
	}

	public class PlayerSaveData
	{
		internal PlayerSaveData(List<ControllerMapSaveData> maps) { AllControllerMapSaveData = maps; }

		/// <summary>
		/// This stub always gives an empty list; Rewired's save data carries the player's input
		/// behaviors here.
		/// </summary>
		public IEnumerable<InputBehavior> inputBehaviors { get { return new InputBehavior[0]; } }
		public IEnumerable<ControllerMapSaveData> AllControllerMapSaveData { get; private set; }
	}

	public class ControllerMapSaveData
	{
		internal ControllerMapSaveData(ControllerMap map)
		{
			this.map = map;
			mapType = map.GetType();
			mapTypeString = map.controller.mapTypeString;
			controllerHardwareIdentifier = map.controller.hardwareIdentifier;
		}

		public ControllerMap map { get; protected set; }
		public Type mapType { get; protected set; }
		public string mapTypeString { get; protected set; }
		public string controllerHardwareIdentifier { get; protected set; }
	}

	public class JoystickMapSaveData : ControllerMapSaveData
	{
		JoystickMapSaveData(ControllerMap map) : base(map) { }

		public Guid joystickHardwareTypeGuid { get; protected set; }
	}

	public class JoystickCalibrationMapSaveData
	{
		public CalibrationMap map { get; private set; }
		public ControllerType controllerType { get; private set; }
		public string hardwareIdentifier { get; private set; }
		public Guid joystickHardwareTypeGuid { get; private set; }
	}
}
