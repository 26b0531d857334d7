/*
 * Turns the object each frame to face the galaxy-view camera, whose transform it caches once the
 * current stage is StageGalaxyView.
 */
using UnityEngine;

public class BillboardFacingCamera : MonoBehaviour 
{
	private Transform trans;
	private bool isSetted;
	
	void Update()
	{
		if(isSetted)
		{
			transform.LookAt(trans.position);
		}
		else
		{
			if ( GameStage.Ref != null && GameStage.Ref.CurrentStage is StageGalaxyView )
			{
				trans = GameStage.Ref.cameraObj;
				isSetted = true;
			}
		}
	}
}
