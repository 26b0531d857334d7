/*
 * Switches between the objects in CivShips from the keyboard: with MentatScene set, F1 to F12
 * select entries 0 to 11. In that mode ShowShips hides every entry, moves FinalCamera under the
 * selected entry's imported camera, resets the BlackFade on its black-FADER child, points the test
 * tool at the entry and starts it, then activates only that entry.
 */
using UnityEngine;

public class HideShowShips : MonoBehaviour {

    public GameObject[] CivShips;

    public bool MentatScene;

    public GameObject TestScript;

    public GameObject[] LightsSet;

    public GameObject FinalCamera;


    // Use this for initialization
	void Start () {
	
	}
	
	// Update is called once per frame
	void Update () {

        // Key input is read only while MentatScene is set.
        if (MentatScene)
        {
            if (Input.GetKeyUp(KeyCode.F1))
            {
                ShowShips(0);
            }

            if (Input.GetKeyUp(KeyCode.F2))
            {
                ShowShips(1);
            }

            if (Input.GetKeyUp(KeyCode.F3))
            {
                ShowShips(2);
            }

            if (Input.GetKeyUp(KeyCode.F4))
            {
                ShowShips(3);
            }

            if (Input.GetKeyUp(KeyCode.F5))
            {
                ShowShips(4);
            }

            if (Input.GetKeyUp(KeyCode.F6))
            {
                ShowShips(5);
            }

            if (Input.GetKeyUp(KeyCode.F7))
            {
                ShowShips(6);
            }

            if (Input.GetKeyUp(KeyCode.F8))
            {
                ShowShips(7);
            }

            if (Input.GetKeyUp(KeyCode.F9))
            {
                ShowShips(8);
            }

            if (Input.GetKeyUp(KeyCode.F10))
            {
                ShowShips(9);
            }

            if (Input.GetKeyUp(KeyCode.F11))
            {
                ShowShips(10);
            }

            if (Input.GetKeyUp(KeyCode.F12))
            {
                ShowShips(11);
            }
        }
	}

    void ChangeLights()
    {

    }

    void ShowShips(int Item)
    {
        if (!MentatScene)
        {
            // Hiding every entry first leaves the selected one as the only active object; Item
            // must be a valid index here.
            for (int i = 0; i < CivShips.Length; i++)
            {
                CivShips[i].SetActive(false);
            }

            CivShips[Item].SetActive(true);
        }
        else
        {
            // Here an Item at or beyond CivShips.Length is ignored, so keys past the entry count
            // do nothing.
            if (MentatScene && CivShips.Length > Item)
            {
                 // Parenting under the imported camera and zeroing the local position puts
                 // FinalCamera where that camera is and makes it follow it.
                 FinalCamera.transform.parent = CivShips[Item].GetComponent<MentatVisual>().ImportedCamera.transform;
                 FinalCamera.transform.localPosition = new Vector3(0, 0, 0);
                 // The camera takes the imported camera's orientation exactly.
                 FinalCamera.transform.localRotation = Quaternion.identity;

                 for (int i = 0; i < CivShips.Length; i++)
                 {
                     CivShips[i].SetActive(false);
                 }

                 FinalCamera.transform.FindChild("black-FADER").GetComponent<BlackFade>().Reset();

                 

                 TestScript.GetComponent<MentatResearchVisualTestTool>().mentatCharacter = CivShips[Item].gameObject;
                 // The tool receives its target before TestSceneStart runs, and the entry is
                 // activated only after that call.
                 TestScript.GetComponent<MentatResearchVisualTestTool>().TestSceneStart();

                 CivShips[Item].SetActive(true);
            }
        }
    }
}
