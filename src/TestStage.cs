using UnityEngine;
using Improbable.Unity.Common.Core.Runtime;
using Improbable.Unity.Common.Core;
using Improbable.Unity.Visualizer;
using Improbable.Collections;
using Improbable.Corelibrary.Transforms;
using Improbable.Unity.Common.GameLogic.Lifecycle;
using Improbable.Core;
using Improbable.Unity.Common.Core.GameLogic;
using Improbable.Unity.Common.GameLogic;
using Improbable.Cowboy;
using Improbable.ScreenshotUploader;
using Improbable.Infiltration;
using Improbable.Behaviours;
using Improbable.Stats;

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
