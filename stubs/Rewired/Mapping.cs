// Stand-in for Rewired's mapping data and enums: only the members the game calls. The actions and categories are the
// editor data the scene gives its InputManager; each action category has the map category of its name and id.
using System;

namespace Rewired
{
	public class InputAction
	{
		internal InputAction(int id, int categoryId, string name, InputActionType type)
		{
			this.id = id;
			this.categoryId = categoryId;
			this.name = descriptiveName = name;
			this.type = type;
		}

		public int id { get; private set; }
		public int categoryId { get; private set; }
		public string name { get; private set; }
		public string descriptiveName { get; private set; }
		public string positiveDescriptiveName { get { return string.Empty; } }
		public string negativeDescriptiveName { get { return string.Empty; } }
		public InputActionType type { get; private set; }
		public bool userAssignable { get { return true; } }
	}

	public class InputMapCategory
	{
		internal InputMapCategory(int id, string name, bool enabledAtStart)
		{
			this.id = id;
			this.name = name;
			this.enabledAtStart = enabledAtStart;
		}

		public int id { get; private set; }
		public string name { get; private set; }
		public bool userAssignable { get { return true; } }
		internal bool enabledAtStart { get; private set; }
	}

	public class InputCategory
	{
		internal InputCategory(int id) { this.id = id; }

		public int id { get; private set; }
	}

	public class InputLayout
	{
		public int id { get; private set; }
	}

	// No input behavior is defined in the scene's data.
	public class InputBehavior
	{
		public int id { get; private set; }

		public string ToXmlString() { return string.Empty; }
		public bool ImportXmlString(string xml) { return false; }
	}

	public enum ControllerType { Keyboard, Mouse, Joystick, Custom }
	public enum ControllerElementType { Axis, Button }
	public enum InputActionType { Axis, Button }
	public enum AxisType { None, Normal, Split }
	public enum AxisRange { Full, Positive, Negative }
	public enum Pole { Positive, Negative }

	[Flags]
	public enum ModifierKeyFlags { None = 0, LeftShift = 1, RightShift = 2, LeftControl = 4, RightControl = 8, LeftAlt = 16, RightAlt = 32 }
}
