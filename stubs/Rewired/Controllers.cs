// Stand-in for Rewired's controllers and maps: only the members the game calls. The keyboard and the mouse are this
// machine's, read through the engine's input (a key, a mouse button; the mouse's axes are the engine's axes); no game pad
// is connected. A map holds element maps (an element of the controller bound to an action), which assignments replace,
// create and delete, and which it writes to and reads from XML.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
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

		internal abstract string ElementName(int elementIdentifierId);

		// The key (or mouse button) an element is; None for an axis.
		internal abstract KeyCode Key(int elementIdentifierId, KeyCode keyboardKey);

		// The element's raw value: 1 for a button held, the axis's value for an axis.
		internal virtual float Raw(int elementIdentifierId) { return 0f; }
	}

	public sealed class Keyboard : Controller
	{
		internal Keyboard()
		{
			type = ControllerType.Keyboard;
			hardwareName = hardwareIdentifier = "Keyboard";
			mapTypeString = "KeyboardMap";
		}

		internal override string ElementName(int elementIdentifierId) { return ((KeyCode)elementIdentifierId).ToString(); }
		internal override KeyCode Key(int elementIdentifierId, KeyCode keyboardKey) { return keyboardKey; }

		// The keys held now.
		public IList<ControllerPollingInfo> PollForAllKeys()
		{
			return ReInput.Keys.Where(Input.GetKey).Select(k => new ControllerPollingInfo(this, ControllerElementType.Button, (int)k, k, Pole.Positive)).ToList();
		}

		public double GetKeyTimePressed(KeyCode key) { return ReInput.TimePressed(key); }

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

	// The mouse's elements: its three axes, then its buttons (KeyCode.Mouse0 and on).
	public sealed class Mouse : Controller
	{
		static readonly string[] elements = { "Mouse Horizontal", "Mouse Vertical", "Mouse Wheel", "Left Mouse Button", "Right Mouse Button",
			"Mouse Button 3", "Mouse Button 4", "Mouse Button 5", "Mouse Button 6", "Mouse Button 7" };
		static readonly string[] axes = { "Mouse X", "Mouse Y", "Mouse ScrollWheel" };

		internal Mouse()
		{
			type = ControllerType.Mouse;
			hardwareName = hardwareIdentifier = "Mouse";
			mapTypeString = "MouseMap";
		}

		internal static int Element(string name) { return Array.IndexOf(elements, name); }

		internal override string ElementName(int elementIdentifierId) { return elements[elementIdentifierId]; }
		internal override KeyCode Key(int elementIdentifierId, KeyCode keyboardKey) { return elementIdentifierId < axes.Length ? KeyCode.None : KeyCode.Mouse0 + elementIdentifierId - axes.Length; }
		internal override float Raw(int elementIdentifierId) { return elementIdentifierId < axes.Length ? Input.GetAxis(axes[elementIdentifierId]) : 0f; }

		// The first button gone down, else the first axis moved.
		internal ControllerPollingInfo Poll()
		{
			for (int i = axes.Length; i < elements.Length; i++)
				if (Input.GetKeyDown(Key(i, KeyCode.None)))
					return new ControllerPollingInfo(this, ControllerElementType.Button, i, KeyCode.None, Pole.Positive);
			for (int i = 0; i < axes.Length; i++)
				if (Raw(i) != 0f)
					return new ControllerPollingInfo(this, ControllerElementType.Axis, i, KeyCode.None, Raw(i) > 0f ? Pole.Positive : Pole.Negative);
			return new ControllerPollingInfo();
		}
	}

	public sealed class Joystick : Controller
	{
		Joystick() { type = ControllerType.Joystick; }

		public Guid hardwareTypeGuid { get; private set; }

		internal override string ElementName(int elementIdentifierId) { return string.Empty; }
		internal override KeyCode Key(int elementIdentifierId, KeyCode keyboardKey) { return KeyCode.None; }

		/// <summary>
		/// Empty body: the XML is ignored, unlike Rewired, which loads the joystick's calibration
		/// from it.
		/// </summary>
		public void ImportCalibrationMapFromXmlString(string xml) { }
		/// <summary>
		/// Returns a fresh default object instead of the joystick's calibration.
		/// </summary>
		public JoystickCalibrationMapSaveData GetCalibrationMapSaveData() { return new JoystickCalibrationMapSaveData(); }
	}

	public class CalibrationMap
	{
		/// <summary>
		/// Always the empty string, where Rewired writes the calibration map as XML.
		/// </summary>
		public string ToXmlString() { return string.Empty; }
	}

	// A controller's map of one category and layout.
	public class ControllerMap
	{
		static int lastId;
		internal readonly List<ActionElementMap> maps = new List<ActionElementMap>();

		internal ControllerMap(Controller controller, int categoryId, int layoutId)
		{
			id = ++lastId;
			this.controller = controller;
			this.categoryId = categoryId;
			this.layoutId = layoutId;
		}

		internal Controller controller { get; private set; }
		public int id { get; protected set; }
		public int categoryId { get; protected set; }
		public int layoutId { get; protected set; }
		public IEnumerable<ActionElementMap> AllMaps { get { return maps; } }

		// An assignment with the id of one of the map's element maps replaces that element map's element; else it adds one.
		public bool ReplaceOrCreateElementMap(ElementAssignment assignment)
		{
			ActionElementMap map = maps.Find(m => m.id == assignment.elementMapId);
			if (map == null)
				maps.Add(map = new ActionElementMap(controller));
			map.Set(assignment);
			// Always true, with no check of the assignment, unlike Rewired, which returns false
			// when it cannot replace or create the element map.
			return true;
		}

		public bool DeleteElementMap(int elementMapId) { return maps.RemoveAll(m => m.id == elementMapId) > 0; }

		internal ControllerMap Copy(Controller to)
		{
			var copy = new ControllerMap(to, categoryId, layoutId);
			foreach (ActionElementMap map in maps)
				copy.ReplaceOrCreateElementMap(map.Assignment(-1));
			return copy;
		}

		public string ToXmlString()
		{
			// Writes the stub's own compact format, which FromXml reads back; it is not Rewired's
			// map XML, so FromXml does not read XML from the real library.
			return new XElement("ControllerMap", new XAttribute("categoryId", categoryId), new XAttribute("layoutId", layoutId),
				maps.Select(m => m.ToXml())).ToString(SaveOptions.DisableFormatting);
		}

		internal static ControllerMap FromXml(Controller controller, string xml)
		{
			XElement root = XElement.Parse(xml);
			var map = new ControllerMap(controller, (int)root.Attribute("categoryId"), (int)root.Attribute("layoutId"));
			foreach (XElement element in root.Elements("ActionElementMap"))
				map.ReplaceOrCreateElementMap(ActionElementMap.FromXml(element));
			return map;
		}
	}

	public class JoystickMap : ControllerMap
	{
		JoystickMap() : base(null, 0, 0) { }
	}

	// An element of a controller bound to an action (a key with its modifiers, a button, an axis or its half).
	public class ActionElementMap
	{
		static int lastId;
		readonly Controller controller;
		int elementIdentifierId;
		ModifierKeyFlags modifierKeyFlags;
		AxisRange axisRange;

		internal ActionElementMap(Controller controller)
		{
			id = ++lastId;
			this.controller = controller;
		}

		public int id { get; private set; }
		public int actionId { get; private set; }
		public KeyCode keyCode { get; private set; }
		public string elementIdentifierName { get { return controller.ElementName(elementIdentifierId); } }
		public ControllerElementType elementType { get; private set; }
		public AxisType axisType { get { return elementType == ControllerElementType.Button ? AxisType.None : axisRange == AxisRange.Full ? AxisType.Normal : AxisType.Split; } }
		public Pole axisContribution { get; private set; }
		public bool invert { get; private set; }

		internal void Set(ElementAssignment a)
		{
			actionId = a.actionId;
			elementType = a.elementType;
			elementIdentifierId = a.elementIdentifierId;
			keyCode = a.keyboardKey;
			modifierKeyFlags = a.modifierKeyFlags;
			axisRange = a.axisRange;
			axisContribution = a.axisContribution;
			invert = a.invert;
		}

		internal ElementAssignment Assignment(int elementMapId)
		{
			return new ElementAssignment(controller.type, elementType, elementIdentifierId, axisRange, keyCode, modifierKeyFlags, actionId, axisContribution, invert, elementMapId);
		}

		// The same element of the controller (a key with the same modifiers; a button; an axis's overlapping half).
		internal bool SameElement(ElementAssignmentConflictCheck check)
		{
			if (controller.type == ControllerType.Keyboard)
				return keyCode == check.keyboardKey && modifierKeyFlags == check.modifierKeyFlags;
			return elementIdentifierId == check.elementIdentifierId && (axisRange == AxisRange.Full || check.axisRange == AxisRange.Full || axisRange == check.axisRange);
		}

		// What the element gives its action now: a button held gives 1 (-1 toward the negative pole), an axis its value
		// (a half of it toward the pole it is bound to).
		internal float Value()
		{
			float value;
			KeyCode key = controller.Key(elementIdentifierId, keyCode);
			if (key != KeyCode.None)
				value = Input.GetKey(key) && ReInput.Held(modifierKeyFlags) ? 1f : 0f;
			else
			{
				value = controller.Raw(elementIdentifierId);
				if (axisRange == AxisRange.Positive) value = Mathf.Max(value, 0f);
				else if (axisRange == AxisRange.Negative) value = -Mathf.Min(value, 0f);
			}
			if (axisRange != AxisRange.Full && axisContribution == Pole.Negative) value = -value;
			return invert ? -value : value;
		}

		internal bool Down() { return Input.GetKeyDown(controller.Key(elementIdentifierId, keyCode)) && ReInput.Held(modifierKeyFlags); }
		internal bool Up() { return Input.GetKeyUp(controller.Key(elementIdentifierId, keyCode)); }
		internal KeyCode Key() { return controller.Key(elementIdentifierId, keyCode); }

		internal XElement ToXml()
		{
			return new XElement("ActionElementMap", new XAttribute("actionId", actionId), new XAttribute("elementType", elementType),
				new XAttribute("elementIdentifierId", elementIdentifierId), new XAttribute("keyCode", keyCode), new XAttribute("modifierKeyFlags", modifierKeyFlags),
				new XAttribute("axisRange", axisRange), new XAttribute("axisContribution", axisContribution), new XAttribute("invert", invert));
		}

		internal static ElementAssignment FromXml(XElement e)
		{
			Func<string, Type, object> value = (name, type) => Enum.Parse(type, (string)e.Attribute(name));
			return new ElementAssignment(ControllerType.Custom, (ControllerElementType)value("elementType", typeof(ControllerElementType)), (int)e.Attribute("elementIdentifierId"),
				(AxisRange)value("axisRange", typeof(AxisRange)), (KeyCode)value("keyCode", typeof(KeyCode)), (ModifierKeyFlags)value("modifierKeyFlags", typeof(ModifierKeyFlags)),
				(int)e.Attribute("actionId"), (Pole)value("axisContribution", typeof(Pole)), (bool)e.Attribute("invert"), -1);
		}
	}

	public struct ControllerPollingInfo
	{
		internal ControllerPollingInfo(Controller controller, ControllerElementType elementType, int elementIdentifierId, KeyCode keyboardKey, Pole axisPole) : this()
		{
			success = true;
			this.elementType = elementType;
			this.elementIdentifierId = elementIdentifierId;
			this.keyboardKey = keyboardKey;
			elementIdentifierName = controller.ElementName(elementIdentifierId);
			this.axisPole = axisPole;
		}

		public bool success { get; private set; }
		public ControllerElementType elementType { get; private set; }
		public KeyCode keyboardKey { get; private set; }
		public int elementIdentifierId { get; private set; }
		public string elementIdentifierName { get; private set; }
		public Pole axisPole { get; private set; }
	}

	public struct ElementAssignment
	{
		internal readonly ControllerElementType elementType;
		internal readonly int elementIdentifierId, actionId, elementMapId;
		internal readonly AxisRange axisRange;
		internal readonly KeyCode keyboardKey;
		internal readonly ModifierKeyFlags modifierKeyFlags;
		internal readonly Pole axisContribution;
		internal readonly bool invert;

		public ElementAssignment(ControllerType type, ControllerElementType elementType, int elementIdentifierId, AxisRange axisRange, KeyCode keyboardKey,
			ModifierKeyFlags modifierKeyFlags, int actionId, Pole axisContribution, bool invert, int elementMapId)
		{
			// The controller type argument is dropped, while Rewired's assignment keeps it.
			this.elementType = elementType;
			this.elementIdentifierId = elementIdentifierId;
			this.axisRange = axisRange;
			this.keyboardKey = keyboardKey;
			this.modifierKeyFlags = modifierKeyFlags;
			this.actionId = actionId;
			this.axisContribution = axisContribution;
			this.invert = invert;
			this.elementMapId = elementMapId;
		}
	}

	public struct ElementAssignmentConflictCheck
	{
		internal readonly int playerId, controllerId, elementIdentifierId, elementMapId;
		internal readonly ControllerType controllerType;
		internal readonly AxisRange axisRange;
		internal readonly KeyCode keyboardKey;
		internal readonly ModifierKeyFlags modifierKeyFlags;

		public ElementAssignmentConflictCheck(int playerId, ControllerType controllerType, int controllerId, int controllerMapId, ControllerElementType elementType,
			int elementIdentifierId, AxisRange axisRange, KeyCode keyboardKey, ModifierKeyFlags modifierKeyFlags, int actionId, Pole axisContribution, bool invert,
			int elementMapId)
		{
			// controllerMapId, elementType, actionId, axisContribution and invert are ignored, and
			// the kept values are internal, where Rewired's check exposes its arguments as public
			// members.
			this.playerId = playerId;
			this.controllerType = controllerType;
			this.controllerId = controllerId;
			this.elementIdentifierId = elementIdentifierId;
			this.axisRange = axisRange;
			this.keyboardKey = keyboardKey;
			this.modifierKeyFlags = modifierKeyFlags;
			this.elementMapId = elementMapId;
		}
	}
}
