using UnityEngine;

/// <summary>
/// Passes Start and Update straight to Stage and adds no behaviour of its own.
/// </summary>
public class TestStage : Stage {

    // Use this for initialization
    public override void Start() {
        base.Start();
    }

    // Update is called once per frame
    public override void Update() {
        base.Update();
    }
}
