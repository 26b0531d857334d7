/*
 * Shows and hides a telemetry popup in response to messages. Awake finds the popup among the
 * children, including inactive ones, and subscribes to show and close messages. OnDestroy
 * unsubscribes the same two types so that a destroyed object stops receiving them. OnMessage sends
 * each message by type either to ShowPopup, which passes the message's title and text to the
 * popup, or to HidePopup.
 */
using System.Linq;
using UnityEngine;



public class TelemetryFrontend : MonoBehaviour, IMessageReceiver
{
    UITelemetryPopup uiTelemetryPopup = null;

    void Awake()
    {
        uiTelemetryPopup = gameObject.GetComponentsInChildren<UITelemetryPopup>(true).FirstOrDefault();
        Telemetry.Messages.RegisterObserver<Telemetry.MessageTelemetryFrontendShowPopup>(this);
        Telemetry.Messages.RegisterObserver<Telemetry.MessageTelemetryFrontendClosePopup>(this);
    }


    void OnDestroy()
    {
        Telemetry.Messages.UnregisterObserver<Telemetry.MessageTelemetryFrontendShowPopup>(this);
        Telemetry.Messages.UnregisterObserver<Telemetry.MessageTelemetryFrontendClosePopup>(this);
    }

    public void OnMessage(Message message)
    {
        if (message.IsType<Telemetry.MessageTelemetryFrontendShowPopup>())
        {
            var messageTelemetryFrontendShowPopup = message as Telemetry.MessageTelemetryFrontendShowPopup;
            ShowPopup(messageTelemetryFrontendShowPopup);
        }
        else if (message.IsType<Telemetry.MessageTelemetryFrontendClosePopup>())
        {
            var messageTelemetryFrontendClosePopup = message as Telemetry.MessageTelemetryFrontendClosePopup;
            HidePopup(messageTelemetryFrontendClosePopup);
        }
    }


    public void ShowPopup(Telemetry.MessageTelemetryFrontendShowPopup messageTelemetryFrontendShowPopup)
    {
        string title = messageTelemetryFrontendShowPopup.GetPopupTitle();
        string message = messageTelemetryFrontendShowPopup.GetPopupMessage();
        uiTelemetryPopup.Show(title, message);
    }

    public void HidePopup(Telemetry.MessageTelemetryFrontendClosePopup messageTelemetryFrontendClosePopup)
    {
        uiTelemetryPopup.Close();
    }

    public void ChangeOrder()
    {
        Transform parent = this.gameObject.transform.parent;
        // Detaching and reattaching to the same parent moves this object to the end of the
        // parent's children, so it draws above its siblings. Local position, rotation and scale
        // are then reset because reparenting keeps the world transform.
        transform.SetParent(null);
        transform.SetParent(parent);
        transform.localPosition = Vector3.zero;
        transform.localRotation = Quaternion.identity;
        transform.localScale = Vector3.one;
    }
}
