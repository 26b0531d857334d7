/*
 * A Unity component that creates a Client on Awake; OnStageAdded makes the given stage GameStage's
 * current one.
 */
using Backend.Core;
using UnityEngine;

public class FakeCinematicLauncher : MonoBehaviour
{
    public FakeCinematicLauncher()
    {
    }

    public virtual void Awake()
    {
        var client = new Client(null);
    }

    public virtual void Start()
    {
    }

    private void OnStageAdded(Stage stage)
    {
        GameStage.Ref.SetCurrent(stage);
    }

    public virtual void Update()
    {
    }
}
