/*
 * Drives per-key lighting on a Logitech keyboard through LedCSharp, with a single manager kept in
 * the static self. Initialize builds a 7-by-22 grid of LogitechKey cells, row by row, using
 * FillKeyboard, FillKeyboardRange and EndFillRow. It also records the first cell placed for each
 * key code in keyMapping. A lookup by key code resolves through keyMapping to a grid position and
 * then into the grid, where callers set colours. Update, Clear, OnAppFocus and OnDestroy return
 * early unless initialized is set.
 */
using UnityEngine;
using System.Collections.Generic;
using LedCSharp;

public class LogitechKeyboardManager : MonoBehaviour {
	
	const int KB_ROWS = 7;
	const int KB_COLUMNS = 22;

	/// <summary>
	/// Set by the first Awake; Available dereferences it, so a manager must have woken before
	/// anyone calls Available.
	/// </summary>
	static LogitechKeyboardManager self;
	static int LOGI_DEVICETYPE_ALL = 7;

	/// <summary>
	/// OnAppFocus updates this and Available reports it.
	/// </summary>
	bool appFocus = true;
	bool initialized = false;
	LogitechKey[,] keyboard;
	/// <summary>
	/// Holds only the first cell placed for each code, and None is never added. Later cells with
	/// the same code, such as the second NUM_PLUS, the second NUM_ZERO or the extra ENTER and SPACE
	/// columns, exist only in the grid, so a lookup lands on the leftmost, topmost cell.
	/// </summary>
	Dictionary<LGKey, LogitechKey> keyMapping = new Dictionary<LGKey, LogitechKey>();
	/// <summary>
	/// Write cursor, used only while Initialize fills the grid.
	/// </summary>
	int row = 0;
	int column = 0;

	public static LogitechKeyboardManager Get() {

		return self;
	}
	public static bool Available() {

		return self.appFocus;
	}

	public bool Initialized { get { return initialized; } }

	/// <summary>
	/// A second manager destroys its whole GameObject and returns before Initialize, so the SDK is
	/// set up once.
	/// </summary>
	void Awake() {

		if (self != null) {

			Destroy(gameObject);
			return;
		}
		
		self = this;

		Initialize();
	}

	void Initialize() {

		initialized = false; //Para testes na hora de submeter à steam, usamos isso para impedir que o Logitech dê problema. Em outras ocasiões só deixar este "initialized" como TRUE pra poder testar
		// When this block runs, the current lighting is saved first so it can be restored later,
		// then every key goes dark and the grid is rebuilt from row 0, column 0.
		if (initialized) {

			LogitechGSDK.LogiLedSetTargetDevice(LOGI_DEVICETYPE_ALL);
			LogitechGSDK.LogiLedSaveCurrentLighting();
			LogitechGSDK.LogiLedSetLighting(0, 0, 0);

			row = 0;
			column = 0;
			keyboard = new LogitechKey[KB_ROWS, KB_COLUMNS];
			keyMapping.Clear();

			//Row 1
			FillKeyboard(LGKey.None, KB_COLUMNS);
			// Row 1 is 22 None cells, so here EndFillRow pads nothing and only moves the cursor to
			// the next row.
			EndFillRow();

			//Row 2
			FillKeyboard(LGKey.None);
			FillKeyboard(LGKey.ESC);
			FillKeyboard(LGKey.None);
			// Range fills follow LGKey's integer order, and every value from the start code to the
			// end code inclusive takes one column.
			FillKeyboardRange(LGKey.F1, LGKey.F10);

			FillKeyboardRange(LGKey.F11, LGKey.F12);
			FillKeyboard(LGKey.PRINT_SCREEN);
			FillKeyboard(LGKey.SCROLL_LOCK);
			FillKeyboard(LGKey.PAUSE_BREAK);
			EndFillRow();

			//Row 3
			FillKeyboard(LGKey.None);
			FillKeyboard(LGKey.TILDE);
			FillKeyboardRange(LGKey.ONE, LGKey.BACKSPACE);

			FillKeyboard(LGKey.INSERT);
			FillKeyboard(LGKey.HOME);
			FillKeyboard(LGKey.PAGE_UP);

			FillKeyboard(LGKey.NUM_LOCK);
			FillKeyboard(LGKey.NUM_SLASH);
			FillKeyboard(LGKey.NUM_ASTERISK);
			FillKeyboard(LGKey.NUM_MINUS);
			EndFillRow();

			//Row 4
			FillKeyboard(LGKey.None);
			FillKeyboardRange(LGKey.TAB, LGKey.CLOSE_BRACKET);
			FillKeyboard(LGKey.BACKSLASH);

			FillKeyboard(LGKey.KEYBOARD_DELETE);
			FillKeyboard(LGKey.END);
			FillKeyboard(LGKey.PAGE_DOWN);

			FillKeyboardRange(LGKey.NUM_SEVEN, LGKey.NUM_NINE);
			FillKeyboard(LGKey.NUM_PLUS);
			EndFillRow();

			//Row 5
			FillKeyboard(LGKey.None);
			FillKeyboard(LGKey.CAPS_LOCK);
			FillKeyboardRange(LGKey.A, LGKey.APOSTROPHE);
			FillKeyboard(LGKey.ENTER, 2);
			FillKeyboard(LGKey.None, 3);

			FillKeyboardRange(LGKey.NUM_FOUR, LGKey.NUM_SIX);
			FillKeyboard(LGKey.NUM_PLUS);
			EndFillRow();

			//Row 6
			FillKeyboard(LGKey.None);
			FillKeyboard(LGKey.LEFT_SHIFT);
			FillKeyboardRange(LGKey.Z, LGKey.RIGHT_SHIFT);
			// RIGHT_SHIFT was already placed at the end of the Z range, so this second cell stays
			// out of keyMapping.
			FillKeyboard(LGKey.RIGHT_SHIFT);
			FillKeyboard(LGKey.None, 2);
			FillKeyboard(LGKey.ARROW_UP);
			FillKeyboard(LGKey.None);

			FillKeyboardRange(LGKey.NUM_ONE, LGKey.NUM_THREE);
			FillKeyboard(LGKey.NUM_ENTER);
			EndFillRow();

			//Row 7
			FillKeyboard(LGKey.None);
			FillKeyboard(LGKey.LEFT_CONTROL);
			FillKeyboard(LGKey.LEFT_WINDOWS);
			FillKeyboard(LGKey.LEFT_ALT);
			FillKeyboard(LGKey.SPACE, 6);
			FillKeyboard(LGKey.RIGHT_ALT);
			FillKeyboard(LGKey.RIGHT_WINDOWS);
			FillKeyboard(LGKey.APPLICATION_SELECT);
			FillKeyboard(LGKey.RIGHT_CONTROL);
			FillKeyboard(LGKey.None);
			FillKeyboard(LGKey.ARROW_LEFT);
			FillKeyboard(LGKey.ARROW_DOWN);
			FillKeyboard(LGKey.ARROW_RIGHT);
			FillKeyboard(LGKey.NUM_ZERO);
			FillKeyboard(LGKey.NUM_ZERO);
			FillKeyboard(LGKey.NUM_PERIOD);
			FillKeyboard(LGKey.NUM_ENTER);
			EndFillRow();
		}
	}

	/// <summary>
	/// Restores the lighting saved in Initialize before shutting the SDK down.
	/// </summary>
	public void OnDestroy() {

		if (initialized) {
		
			LogitechGSDK.LogiLedRestoreLighting();
			LogitechGSDK.LogiLedShutdown();
		}
	}

	/// <summary>
	/// Regaining focus while already focused does nothing. Otherwise, gaining focus saves the
	/// current lighting and losing it restores the saved lighting.
	/// </summary>
	public void OnAppFocus(bool value) {

		if (!initialized)
			return; 

		if (value && appFocus) return;
		
		appFocus = value;
		
		if (value) {
			
			LogitechGSDK.LogiLedSaveCurrentLighting();
		} else {
			
			LogitechGSDK.LogiLedRestoreLighting();
		}
	}

	/// <summary>
	/// Writes times cells at the cursor, moving one column right for each. Once the cursor is
	/// outside the grid, the remaining cells are dropped silently: with column at 20,
	/// FillKeyboard(X, 3) fills columns 20 and 21 and skips the third.
	/// </summary>
	void FillKeyboard(LGKey keyCode, int times = 1) {

		for (int i = 0; i < times; ++i) {
			
			if (row >= KB_ROWS || column >= KB_COLUMNS)
				return;
		
			LogitechKey key = new LogitechKey();
			key.keyCode = keyCode;
			key.row = row;
			key.column = column;
			
			keyboard[row, column] = key;
			if (keyCode != LGKey.None && !keyMapping.ContainsKey(keyCode))
				keyMapping.Add(keyCode, key);
			++column;
		}
	}
	void FillKeyboardRange(LGKey keyCodeStart, LGKey keyCodeEnd) {

		for (int i = (int)keyCodeStart; i <= (int)keyCodeEnd; ++i) {

			FillKeyboard((LGKey)i, 1);
		}
	}
	/// <summary>
	/// Pads the rest of the row with None so every cell of a finished row holds a LogitechKey, then
	/// moves to column 0 of the next row. With column at 15, this adds 7 blanks.
	/// </summary>
	void EndFillRow() {

		FillKeyboard(LGKey.None, KB_COLUMNS - column);

		column = 0;
		++row;
	}

	public void Clear() {

		if (!initialized)
			return;
		
		for (int i = 0; i < KB_ROWS; ++i) {
			for (int j = 0; j < KB_COLUMNS; ++j) {
				
				GetKey(i, j).Reset();
			}
		}
	}
	/// <summary>
	/// Calls Update on all 154 cells every frame once initialized.
	/// </summary>
	void Update() {

		if (!initialized)
			return;
		
		for (int i = 0; i < KB_ROWS; ++i) {
			for (int j = 0; j < KB_COLUMNS; ++j) {
				
				GetKey(i, j).Update();
			}
		}
	}

	/// <summary>
	/// Only digits map, and they map to numpad keys: '7' gives NUM_SEVEN. Any other character stays
	/// None, which keyMapping never holds, so it logs and returns null.
	/// </summary>
	public LogitechKey GetKey(char charKey) {

		LGKey key = LGKey.None;

		switch (charKey) {

		case '1': key = LGKey.NUM_ONE; break;
		case '2': key = LGKey.NUM_TWO; break;
		case '3': key = LGKey.NUM_THREE; break;
		case '4': key = LGKey.NUM_FOUR; break;
		case '5': key = LGKey.NUM_FIVE; break;
		case '6': key = LGKey.NUM_SIX; break;
		case '7': key = LGKey.NUM_SEVEN; break;
		case '8': key = LGKey.NUM_EIGHT; break;
		case '9': key = LGKey.NUM_NINE; break;
		case '0': key = LGKey.NUM_ZERO; break;
		}

		return GetKey(key, 0);
	}
	/// <summary>
	/// Does no bounds check: row must be 0 to 6 and column 0 to 21, or the array indexer throws.
	/// </summary>
	public LogitechKey GetKey(int row, int column) {

		var key = keyboard[row, column];
		return key;
	}
	/// <summary>
	/// The offset moves right from the key's first cell along the same row; an unmapped code logs
	/// and returns null.
	/// </summary>
	public LogitechKey GetKey(LGKey keyCode, int offset = 0) {

		LogitechKey key;
		if (!keyMapping.TryGetValue(keyCode, out key)) {
			Debug.Log("No key instance found for " + keyCode + " key code");
			return null;
		}

		return GetKey(key.row, key.column + offset);
	}
	public LogitechKey GetKey(LGKey keyCode, int rowOffset, int columnOffset) {

		LogitechKey key;
		if (!keyMapping.TryGetValue(keyCode, out key)) {
			Debug.Log("No key instance found for " + keyCode + " key code");
			return null;
		}

		return GetKey(key.row + rowOffset, key.column + columnOffset);
	}
	/// <summary>
	/// Colours only the key's first cell, so wide keys like ENTER or SPACE keep their other cells
	/// unchanged.
	/// </summary>
	public void SetKey(LGKey keyCode, Color c, float intensity = 1f) {

		var key = GetKey(keyCode, 0);
		key.Set(c, intensity);
	}
	/// <summary>
	/// Colours length cells to the right with t = i / length, so the last cell never reaches cEnd:
	/// a length of 4 gives 0, 0.25, 0.5 and 0.75.
	/// </summary>
	public void SetKeys(LGKey keyCode, int length, Color cStart, Color cEnd, float intensity = 1f) {

		var start = GetKey(keyCode, 0);
		for (int i = 0; i < length; ++i) {

			var key = GetKey(start.row, start.column + i);
			key.Set(Color.Lerp(cStart, cEnd, (float)i / length), intensity);
		}
	}
	public void SetKeys(LGKey keyCode, int length, int min, int max, int current, Color color, float baseIntensity, float fullIntensisty, bool pulseOnEnd = true) {

		var start = GetKey(keyCode, 0);

		// Reduces to current / (max - min), with min not subtracted from current. Example: min 0,
		// max 10, current 5 and length 4 give 0.5.
		float fillPercent = (length / ((float)max - min)) * current  / length;

		for (int i = 0; i < length; ++i) {

			float distPercent = (float)i / length;
			// Continuing the example, distPercent 0 and 0.25 fall below 0.5 and get full
			// intensity, while 0.5 and 0.75 get the base intensity. A fillPercent of 0 keeps every
			// key at base.
			float intensity = (fillPercent > 0 && distPercent < fillPercent) ? fullIntensisty : baseIntensity;

			var key = GetKey(start.row, start.column + i);
			key.Set(color, intensity);

			// Every key in the bar is set to pulse once current equals max.
			if (current == max && pulseOnEnd)
				key.Pulse = true;
		}
	}
	public void SetKeys(char[] keys, Color color, float intensity = 1f) {

		for (int i = 0; i < keys.Length; ++i) {

			GetKey(keys[i]).Set(color, intensity);
		}
	}
	public void Flush() {

	}

	/// <summary>
	/// Collects a rectangle row by row, starting at start's first cell and spanning rowLength rows
	/// down and columnLength columns right.
	/// </summary>
	public List<LogitechKey> GetKeys(LGKey start, int rowLength, int columnLength) {

		List<LogitechKey> keys = new List<LogitechKey>(rowLength * columnLength);
		LogitechKey key = GetKey(start);
		for (int i = 0; i < rowLength; ++i) {
			for (int j = 0; j < columnLength; ++j) {

				keys.Add(GetKey(key.row + i, key.column + j));
			}
		}

		return keys;
	}
	/// <summary>
	/// Tests KeyZone as bit flags, so combined zones append their keys in the order Numpad, Keypad,
	/// Funcpad, Arrows, with no duplicate removal.
	/// </summary>
	public List<LogitechKey> GetKeys(KeyZone zone) {

		List<LogitechKey> keys = new List<LogitechKey>();
		if ((zone & KeyZone.Numpad) != 0) {

			// The 3-by-3 block from NUM_SEVEN, plus the first NUM_ZERO cell.
			keys.AddRange(GetKeys(LGKey.NUM_SEVEN, 3, 3));
			keys.Add(GetKey(LGKey.NUM_ZERO));
		}
		if ((zone & KeyZone.Keypad) != 0) {

			keys.AddRange(GetKeys(LGKey.TILDE, 5, 14));
		}
		if ((zone & KeyZone.Funcpad) != 0) {

			keys.AddRange(GetKeys(LGKey.INSERT, 3, 3));
		}
		if ((zone & KeyZone.Arrows) != 0) {
			
			keys.Add(GetKey(LGKey.ARROW_UP));
			keys.Add(GetKey(LGKey.ARROW_DOWN));
			keys.Add(GetKey(LGKey.ARROW_LEFT));
			keys.Add(GetKey(LGKey.ARROW_RIGHT));
		}

		return keys;
	}
}
