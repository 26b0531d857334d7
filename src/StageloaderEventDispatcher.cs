using UnityEngine;
using Backend;
using GameCore;

/// <summary>
/// G3 staging focused monobehaviour
/// </summary>
public class StageloaderEventDispatcher : MonoBehaviour
{
    public Stage stage;

    void Awake()
    {
        // Registers its stage and removes itself; Destroy takes effect at the end of the frame, so
        // the camera line below still runs.
        GameStage.Ref.Add(stage);
        Destroy(gameObject);

        // Race against the camera itself.
        stage.cameraObj = GameStage.Ref.cameraObj;
    }

	// Update is called once per frame
	void Update () {
	}
}
