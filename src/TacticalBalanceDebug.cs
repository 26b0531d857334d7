using UnityEngine;
using Improbable;
using Improbable.Collections;
using Improbable.Core;
using Improbable.Unity.Common.Assets;
using Improbable.Unity.Common.Cache;
using Improbable.Unity.Common.Core;
using Improbable.Unity.Common.Core.Runtime;
using Improbable.Unity.Common.GameLogic.Lifecycle;
using Improbable.Unity.Common.Input;
using Improbable.Unity.Common.Messaging;
using Improbable.Unity.Common.GameLogic;
using Improbable.Unity.Core.Assets;
using Improbable.Unity.Core.Entities;
using Improbable.Unity.Core.EntityQueries;
using Improbable.Unity.Visualizer;
using Improbable.Worker;
using Improbable.Player;
using Improbable.Behaviours;
using Improbable.Cowboy;
using Improbable.Stats;
using Improbable.Metadata;

/// <summary>
/// Receives messages but ignores every one, because OnMessage is empty.
/// </summary>
public class TacticalBalanceDebug : MonoBehaviour, IMessageReceiver {

    public void OnMessage(Message message) {
    }
}
