// Stand-in for Rewired's controllers and maps (no game pad, no maps on this machine): only the members the game
// calls. Polling finds no key or element; no map holds an element, so assignments change nothing.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Rewired
{
	public abstract class Controller
	{
		public int id { get; protected set; }
		public ControllerType type { get; protected set; }
		public string hardwareName { get; protected set; }
		public string hardwareIdentifier { get; protected set; }
		public string mapTypeString { get; protected set; }
	}

	public sealed class Keyboard : Controller
	{
		internal Keyboard()
		{
			type = ControllerType.Keyboard;
			hardwareName = hardwareIdentifier = mapTypeString = "Keyboard";
		}

		public IList<ControllerPollingInfo> PollForAllKeys() { return new ControllerPollingInfo[0]; }
		public double GetKeyTimePressed(KeyCode key) { return 0; }

		public static bool IsModifierKey(KeyCode keyCode) { return KeyCodeToModifierKeyFlags(keyCode) != ModifierKeyFlags.None; }

		public static ModifierKeyFlags KeyCodeToModifierKeyFlags(KeyCode keyCode)
		{
			switch (keyCode)
			{
				case KeyCode.LeftShift: return ModifierKeyFlags.LeftShift;
				case KeyCode.RightShift: return ModifierKeyFlags.RightShift;
				case KeyCode.LeftControl: return ModifierKeyFlags.LeftControl;
				case KeyCode.RightControl: return ModifierKeyFlags.RightControl;
				case KeyCode.LeftAlt: return ModifierKeyFlags.LeftAlt;
				case KeyCode.RightAlt: return ModifierKeyFlags.RightAlt;
				default: return ModifierKeyFlags.None;
			}
		}

		public static string ModifierKeyFlagsToString(ModifierKeyFlags flags) { return flags.ToString().Replace(", ", " + "); }
	}

	public sealed class Mouse : Controller
	{
		internal Mouse()
		{
			type = ControllerType.Mouse;
			hardwareName = hardwareIdentifier = mapTypeString = "Mouse";
		}
	}

	public sealed class Joystick : Controller
	{
		Joystick() { type = ControllerType.Joystick; }

		public Guid hardwareTypeGuid { get; private set; }

		public void ImportCalibrationMapFromXmlString(string xml) { }
		public JoystickCalibrationMapSaveData GetCalibrationMapSaveData() { return new JoystickCalibrationMapSaveData(); }
	}

	public class CalibrationMap
	{
		public string ToXmlString() { return string.Empty; }
	}

	// No map is defined on this machine, so a map never holds an element map.
	public class ControllerMap
	{
		public int id { get; protected set; }
		public int categoryId { get; protected set; }
		public int layoutId { get; protected set; }
		public IEnumerable<ActionElementMap> AllMaps { get { return new ActionElementMap[0]; } }

		public bool ReplaceOrCreateElementMap(ElementAssignment assignment) { return false; }
		public bool DeleteElementMap(int elementMapId) { return false; }
		public string ToXmlString() { return string.Empty; }
	}

	public class JoystickMap : ControllerMap { }

	public class ActionElementMap
	{
		ActionElementMap() { }

		public int id { get; private set; }
		public int actionId { get; private set; }
		public KeyCode keyCode { get; private set; }
		public string elementIdentifierName { get; private set; }
		public ControllerElementType elementType { get; private set; }
		public AxisType axisType { get; private set; }
		public Pole axisContribution { get; private set; }
		public bool invert { get; private set; }
	}

	public struct ControllerPollingInfo
	{
		public bool success { get; private set; }
		public ControllerElementType elementType { get; private set; }
		public KeyCode keyboardKey { get; private set; }
		public int elementIdentifierId { get; private set; }
		public string elementIdentifierName { get; private set; }
		public Pole axisPole { get; private set; }
	}

	public struct ElementAssignment
	{
		public ElementAssignment(ControllerType type, ControllerElementType elementType, int elementIdentifierId, AxisRange axisRange, KeyCode keyboardKey,
			ModifierKeyFlags modifierKeyFlags, int actionId, Pole axisContribution, bool invert, int elementMapId) { }
	}

	public struct ElementAssignmentConflictCheck
	{
		public ElementAssignmentConflictCheck(int playerId, ControllerType controllerType, int controllerId, int controllerMapId, ControllerElementType elementType,
			int elementIdentifierId, AxisRange axisRange, KeyCode keyboardKey, ModifierKeyFlags modifierKeyFlags, int actionId, Pole axisContribution, bool invert,
			int elementMapId) { }
	}
}
