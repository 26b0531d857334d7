/*
 * Guesses the Caps Lock state from GUI key-down events, flipping it on the Caps Lock key and
 * correcting it from each typed letter.
 */
using UnityEngine;

public class CapsLockOnHelper : MonoBehaviour
{
    void OnGUI()
    {
        if (Event.current.type.Equals(EventType.KeyDown))
        {
            if (Event.current.keyCode == KeyCode.CapsLock)
            {
                isCapslockOn = !isCapslockOn;
            }

            var c = Event.current.character;
			var isLower = 'a' <= c && c <= 'z';
			var isUpper = 'A' <= c && c <= 'Z';
			var isAlphabet = isLower || isUpper;
			if (isAlphabet)
			{
				// Upper case without Shift, or lower case with Shift, means Caps Lock is on.
				isCapslockOn = isUpper != Event.current.shift;
			}
        }
    }

    public bool IsCapsLockOn()
    {
        return isCapslockOn;
    }

    private bool isCapslockOn = false;
}
