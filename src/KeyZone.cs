/*
 * Keyboard regions as distinct bits: numpad, keypad, function keys, arrows.
 */
using UnityEngine;

public enum KeyZone
{
	Numpad   = 0x1,
	Keypad   = 0x2,
	Funcpad  = 0x4,
	Arrows   = 0x8,
}
