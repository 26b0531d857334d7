/*
 * Sets the attached camera's field of view each frame from FOVObject's local position times
 * FOVFactor, using z normally and y in Diplomacy mode. In Diplomacy mode it also swaps between the
 * normal and intro backgrounds, and their black bars when both are assigned. OnPreRenderer chooses
 * the mode and calls Update so the change applies at once.
 */
using UnityEngine;

public class FOVToCamera: MonoBehaviour {

	public Transform FOVObject;

	public float FOVFactor = 1.0f;

	public bool Diplomacy = false;
	public GameObject NormalBackground = null;
	public GameObject IntroBackground = null;
	bool activeIntro = false;
	bool activeNormal = false;

	public GameObject NormalBlackBars;
	public GameObject IntroBlackBars;
	public float NormalFOVSwitch = 20f;

	// Update is called once per frame
	void Update () {
		if (!Diplomacy)
		{
			GetComponent<Camera>().fieldOfView = (FOVObject.transform.localPosition.z * FOVFactor);
		}
		else
		{
			GetComponent<Camera>().fieldOfView = (FOVObject.transform.localPosition.y  * FOVFactor);

			// This runs when the normal background is showing but normal mode is not requested,
			// and switches to the intro set.
			if (NormalBackground.activeInHierarchy == true && activeNormal == false )
			{
				NormalBackground.SetActive(false);
				IntroBackground.SetActive(true);

				if (NormalBlackBars && IntroBlackBars)
				{
					NormalBlackBars.SetActive(false);
					IntroBlackBars.SetActive(true);
				}
			}

			if (IntroBackground.activeInHierarchy == true && activeIntro == false )
			{
				NormalBackground.SetActive(true);
				IntroBackground.SetActive(false);

				if (NormalBlackBars && IntroBlackBars)
				{
					NormalBlackBars.SetActive(true);
					IntroBlackBars.SetActive(false);
				}
			}
		}
	}

	public void OnPreRenderer(bool playIntroduction)
	{
		if (playIntroduction)
		{
			activeIntro = true;
			activeNormal = false;
		}
		else
		{
			activeIntro = false;
			activeNormal = true;
		}

		Update();
	}
}
