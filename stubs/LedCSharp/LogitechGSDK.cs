// Stand-in for the Logitech LED SDK wrapper (LedCSharp) on a machine without a Logitech keyboard: only the members
// the game calls; every call does nothing and reports failure.
namespace LedCSharp
{
	// In keyboard order, row by row, so a range of keys between two codes covers the keys between them on the board.
	public enum LGKey
	{
		None,
		ESC, F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12, PRINT_SCREEN, SCROLL_LOCK, PAUSE_BREAK,
		TILDE, ONE, TWO, THREE, FOUR, FIVE, SIX, SEVEN, EIGHT, NINE, ZERO, MINUS, EQUALS, BACKSPACE,
		INSERT, HOME, PAGE_UP, NUM_LOCK, NUM_SLASH, NUM_ASTERISK, NUM_MINUS,
		TAB, Q, W, E, R, T, Y, U, I, O, P, OPEN_BRACKET, CLOSE_BRACKET, BACKSLASH,
		KEYBOARD_DELETE, END, PAGE_DOWN, NUM_SEVEN, NUM_EIGHT, NUM_NINE, NUM_PLUS,
		CAPS_LOCK, A, S, D, F, G, H, J, K, L, SEMICOLON, APOSTROPHE, ENTER, NUM_FOUR, NUM_FIVE, NUM_SIX,
		LEFT_SHIFT, Z, X, C, V, B, N, M, COMMA, PERIOD, FORWARD_SLASH, RIGHT_SHIFT, ARROW_UP, NUM_ONE, NUM_TWO, NUM_THREE, NUM_ENTER,
		LEFT_CONTROL, LEFT_WINDOWS, LEFT_ALT, SPACE, RIGHT_ALT, RIGHT_WINDOWS, APPLICATION_SELECT, RIGHT_CONTROL,
		ARROW_LEFT, ARROW_DOWN, ARROW_RIGHT, NUM_ZERO, NUM_PERIOD
	}

	public static class LogitechGSDK
	{
		public static bool LogiLedSetTargetDevice(int targetDevice) { return false; }
		public static bool LogiLedSaveCurrentLighting() { return false; }
		public static bool LogiLedRestoreLighting() { return false; }
		public static bool LogiLedSetLighting(int redPercentage, int greenPercentage, int bluePercentage) { return false; }
		public static bool LogiLedSetLightingForKeyWithKeyName(LGKey keyCode, int redPercentage, int greenPercentage, int bluePercentage) { return false; }
		public static void LogiLedShutdown() { }
	}
}
