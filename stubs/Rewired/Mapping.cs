// Stand-in for Rewired's mapping data and enums: only the members the game calls (plain data; none is defined on this
// machine).
using System;

namespace Rewired
{
	public class InputAction
	{
		public int id { get; private set; }
		public string name { get; private set; }
		public string descriptiveName { get; private set; }
		public string positiveDescriptiveName { get; private set; }
		public string negativeDescriptiveName { get; private set; }
		public InputActionType type { get; private set; }
		public bool userAssignable { get; private set; }
	}

	public class InputMapCategory
	{
		public int id { get; private set; }
		public string name { get; private set; }
		public bool userAssignable { get; private set; }
	}

	public class InputCategory
	{
		public int id { get; private set; }
	}

	public class InputLayout
	{
		public int id { get; private set; }
	}

	public class InputBehavior
	{
		public int id { get; private set; }

		public string ToXmlString() { return string.Empty; }
		public bool ImportXmlString(string xml) { return false; }
	}

	public enum ControllerType { Keyboard, Mouse, Joystick, Custom }
	public enum ControllerElementType { Axis, Button }
	public enum InputActionType { Axis, Button }
	public enum AxisType { Normal, Split }
	public enum AxisRange { Full, Positive, Negative }
	public enum Pole { Positive, Negative }

	[Flags]
	public enum ModifierKeyFlags { None = 0, LeftShift = 1, RightShift = 2, LeftControl = 4, RightControl = 8, LeftAlt = 16, RightAlt = 32 }
}
