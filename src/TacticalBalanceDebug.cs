/*
 * Receives messages but ignores them all; OnMessage is empty.
 */
using UnityEngine;

public class TacticalBalanceDebug : MonoBehaviour, IMessageReceiver {

    public void OnMessage(Message message) {
    }
}
