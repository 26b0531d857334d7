// Stand-in for Rewired's Player (no input on this machine): only the members the game calls. Nothing is pressed or
// moved; the player owns the keyboard and the mouse and has no maps, so there is nothing to save or load.
using System;
using System.Collections.Generic;

namespace Rewired
{
	public class Player
	{
		public int id { get; private set; }
		public string name { get; private set; }
		public readonly ControllerHelper controllers = new ControllerHelper();

		internal Player(int id, string name)
		{
			this.id = id;
			this.name = name;
		}

		public float GetAxis(string actionName) { return 0f; }
		public bool GetButton(string actionName) { return false; }
		public bool GetButtonDown(string actionName) { return false; }
		public bool GetButtonUp(string actionName) { return false; }
		public bool GetAnyButton() { return false; }
		public double GetButtonTimePressed(string actionName) { return 0; }

		public PlayerSaveData GetSaveData(bool userAssignableMapsOnly) { return new PlayerSaveData(); }

		public sealed class ControllerHelper
		{
			readonly List<Controller> controllers = new List<Controller> { ReInput.controllers.Keyboard, ReInput.controllers.Mouse };

			internal ControllerHelper() { }

			public readonly MapHelper maps = new MapHelper();
			public readonly PollingHelper polling = new PollingHelper();

			public IEnumerable<Controller> Controllers { get { return controllers; } }
			public IList<Joystick> Joysticks { get { return controllers.FindAll(c => c is Joystick).ConvertAll(c => (Joystick)c); } }

			public Controller GetLastActiveController() { return null; }
			public void AddController(Controller controller, bool removeFromOtherPlayers) { if (!controllers.Contains(controller)) controllers.Add(controller); }
			public void ClearControllersOfType(ControllerType controllerType) { controllers.RemoveAll(c => c.type == controllerType); }
			public bool ContainsController(ControllerType controllerType, int controllerId) { return controllers.Exists(c => c.type == controllerType && c.id == controllerId); }
			public T GetController<T>(int controllerId) where T : Controller { return (T)controllers.Find(c => c is T && c.id == controllerId); }

			public sealed class MapHelper
			{
				internal MapHelper() { }

				public void LoadDefaultMaps(ControllerType controllerType) { }
				public void SetMapsEnabled(bool state, string categoryName) { }
				public bool ContainsMapInCategory(ControllerType controllerType, int categoryId) { return false; }
				public ControllerMap GetFirstMapInCategory(ControllerType controllerType, int controllerId, int categoryId) { return null; }
				public void ClearMaps(ControllerType controllerType, bool userAssignableOnly) { }
				public void AddMapsFromXml(ControllerType controllerType, int controllerId, List<string> xmlStrings) { }
				public T[] GetMapSaveData<T>(int controllerId, bool userAssignableMapsOnly) where T : ControllerMapSaveData { return null; }
			}

			public sealed class PollingHelper
			{
				internal PollingHelper() { }

				public ControllerPollingInfo PollControllerForFirstElementDown(ControllerType controllerType, int controllerId) { return new ControllerPollingInfo(); }
			}
		}
	}

	public class PlayerSaveData
	{
		public IEnumerable<InputBehavior> inputBehaviors { get { return new InputBehavior[0]; } }
		public IEnumerable<ControllerMapSaveData> AllControllerMapSaveData { get { return new ControllerMapSaveData[0]; } }
	}

	public class ControllerMapSaveData
	{
		public ControllerMap map { get; protected set; }
		public Type mapType { get; protected set; }
		public string mapTypeString { get; protected set; }
		public string controllerHardwareIdentifier { get; protected set; }
	}

	public class JoystickMapSaveData : ControllerMapSaveData
	{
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
