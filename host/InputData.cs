// The boot scene's Rewired data, which its InputManager holds: the action categories the code enables by name and the
// options screen lists (its gamepad tab lists categories 1, 2 and 7 by id), each action the code reads, and a plain
// default key or mouse element for each: "ACTION=Key" a button, "ACTION=Key/Key" an axis's positive and negative keys,
// "ACTION~Element" an axis on a whole mouse axis, "ACTION~" an axis only a game pad would move.
using System;
using System.Collections.Generic;
using System.Linq;
using Rewired;

static class InputData
{
	public static void Fill(InputManager input)
	{
		Category(input, 1, "NAVIGATION", false, "CONFIRM=Return", "CANCEL=Escape", "ADVANCE=Insert", "NEXT_ITEM=PageDown", "PREVIOUS_ITEM=PageUp", "START=Home",
			"QUICK_SAVE=F5", "SHORTCUT_BUTTON_ONE=F1", "SHORTCUT_BUTTON_TWO=F2", "SHORTCUT_BUTTON_THREE=F3", "SHORTCUT_BUTTON_FOUR=F4");
		Category(input, 2, "MOUSE", true, "LEFT=Left Mouse Button", "RIGHT=Right Mouse Button", "MIDDLE=Mouse Button 3", "MOUSE_SCROLLWHEEL~Mouse Wheel",
			"MOVE_HORIZONTAL~", "MOVE_VERTICAL~");
		Category(input, 3, "STRATEGY_ACTIONS", false, Keys(typeof(GameInput.StrategyActions), "E F R D P V O N K G X C B U T J Delete Y A Z Backspace Pause"));
		Category(input, 4, "TACTICAL_ACTIONS", false, Keys(typeof(GameInput.TacticalActions),
			"Tab H Q M Space Equals Minus I L W S Alpha1 Alpha2 Alpha3 Alpha4 Alpha5 Keypad1 Keypad2 Keypad3 Keypad4 Keypad5 Keypad6 Keypad7 Keypad8"));
		Category(input, 5, "TOBII", true, "GAZE_BUTTON_PRIMARY=F9", "GAZE_BUTTON_PRIMARY=Mouse Button 4");
		Category(input, 7, "CAMERA", true, "CAMERA_MOVE_HORIZONTAL=RightArrow/LeftArrow", "CAMERA_MOVE_VERTICAL=UpArrow/DownArrow", "CAMERA_MODIFIER=LeftControl");
	}

	// The actions named by the game's enum (but NONE), with their keys in its order.
	static string[] Keys(Type actions, string keys)
	{
		return Enum.GetNames(actions).Where(name => name != "NONE").Zip(keys.Split(' '), (name, key) => name + "=" + key).ToArray();
	}

	static void Category(InputManager input, int id, string name, bool enabledAtStart, params string[] actions)
	{
		input.AddCategory(id, name, enabledAtStart);
		var added = new HashSet<string>();
		foreach (string entry in actions)
		{
			string[] parts = entry.Split('=', '~');
			if (added.Add(parts[0]))
				input.AddAction(id, parts[0], entry.Contains('~') || entry.Contains('/') ? InputActionType.Axis : InputActionType.Button);
			string[] elements = parts[1].Split('/');
			for (int i = 0; i < elements.Length && elements[i] != string.Empty; i++)
				input.AddDefault(elements[i].Contains("Mouse") ? ControllerType.Mouse : ControllerType.Keyboard, parts[0], elements[i], i == 0 ? Pole.Positive : Pole.Negative);
		}
	}
}
