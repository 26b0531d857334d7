/*
 * Pressing Escape logs an error and quits. With DebugOn, each of F1 to F12 loads one scene by name
 * and then locks and hides the cursor.
 */
using UnityEngine;

public class UtilDiplomacyLoad : MonoBehaviour 
{
	public bool DebugOn = false;
	public bool ShowCursor = true;

	// Use this for initialization
	void Start () 
	{
		// When ShowCursor is true the cursor is left as it is.
		if(!ShowCursor)
		{
			ActivateCursor(true,false);
		}
	}
	
	// Update is called once per frame
	void Update () 
	{
		if(Input.GetKeyUp(KeyCode.Escape))
		{
			Debug.LogError("QUITTING GAME!!!! Closed because Escape was pressed. Handled by: UtilDiplomacyLoad");
			// Application.Quit has no effect in the Unity editor.
			Application.Quit(); //Yes I know if we call this it's because we want to quit
		}

		if(DebugOn) //SPECIAL KEYDOWN: LOADS SCENE BASED ON KEY PRESSED
		{
			if(Input.GetKeyUp(KeyCode.F1))
			{
				// The named scene must be in the build settings. The cursor change runs in the
				// same frame, before the new scene takes over.
				Application.LoadLevel("BuildArtShips_Alkari");
				ActivateCursor(true,false);
			}

			if(Input.GetKeyUp(KeyCode.F2))
			{
				Application.LoadLevel("BuildArtShips_Humans");
				ActivateCursor(true,false);
			}

			if(Input.GetKeyUp(KeyCode.F3))
			{
				Application.LoadLevel("BuildArtShips_Darlok");
				ActivateCursor(true,false);
			}

			if(Input.GetKeyUp(KeyCode.F4))
			{
				Application.LoadLevel("BuildArtShips_Mrrshan");
				ActivateCursor(true,false);
			}

			if(Input.GetKeyUp(KeyCode.F5))
			{
				Application.LoadLevel("BuildArtShips_Psilon");
				ActivateCursor(true,false);
			}

			if(Input.GetKeyUp(KeyCode.F6))
			{
				Application.LoadLevel("BuildArtShips_Sakkra");
				ActivateCursor(true,false);
			}

			if(Input.GetKeyUp(KeyCode.F7))
			{
				Application.LoadLevel("BuildArtShips_Klackon");
				ActivateCursor(true,false);
			}
			if(Input.GetKeyUp(KeyCode.F8))
			{
				Application.LoadLevel("BuildArtShips_Bulrathi");
				ActivateCursor(true,false);
			}
			if(Input.GetKeyUp(KeyCode.F9))
			{
				Application.LoadLevel("BuildArtShips_Silicoid");
				ActivateCursor(true,false);
			}
			if(Input.GetKeyUp(KeyCode.F10))
			{
				Application.LoadLevel("BuildArtShips_Meklar");
				ActivateCursor(true,false);
			}

			if(Input.GetKeyUp(KeyCode.F11))
			{
				Application.LoadLevel("BuildArtShips_Terran");
				ActivateCursor(true,false);
			}

			if(Input.GetKeyUp(KeyCode.F12))
			{
				Application.LoadLevel("BuildArtShips_Monsters");
				ActivateCursor(true,false);
			}
		}

	}

	//NOTE, I need this for location builds
	void ActivateCursor(bool Locked, bool ShowIt)
	{
		// Locked mode keeps the cursor at the centre of the game view.
		Cursor.lockState = (Locked)? CursorLockMode.Locked : CursorLockMode.None;
		Cursor.visible = ShowIt;
	}
}
