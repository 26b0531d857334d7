/*
 * Queued popup request for one civilization, holding a title, message, header image path, audio
 * key and buttons; IsClientRelevant keeps it only for the local civilization. Constructors without
 * buttons add a single Done button. Those with a params array use exactly the given buttons. Only
 * the two taking headerPath replace the generic header.
 */
using System.Collections.Generic;
using Backend.Core;

public class MessagePopup : Backend.Core.MessageQueueable
{
    public int civID;
    public string title;
    public string message;
    public List<ButtonData> buttonDataList;
    public string headerPath = "assets/popupHeaders/generic.png";
    /// <summary>
    /// Stays null in the constructors without an audioKey parameter.
    /// </summary>
    public string audioKey;

    /// <summary>
    /// For example, new MessagePopup(2, "T", "M") picks this overload over the params ones and gets
    /// one button with text key POPUP_DONE_BUTTON and ID OnPopupDone.
    /// </summary>
    public MessagePopup(int civID, string title, string message) : base(true)
    {
        this.civID = civID;
        this.title = title;
        this.message = message;
        buttonDataList = new List<ButtonData>();
        buttonDataList.Add(new ButtonData("POPUP_DONE_BUTTON", "OnPopupDone"));
    }

    public MessagePopup(int civID, string title, string message, string audioKey) : base(true)
    {
        this.civID = civID;
        this.title = title;
        this.message = message;
        this.audioKey = audioKey;
        buttonDataList = new List<ButtonData>();
        buttonDataList.Add(new ButtonData("POPUP_DONE_BUTTON", "OnPopupDone"));
    }

    public MessagePopup(int civID, string title, string message, params ButtonData[] buttons) : base(true)
    {
        this.civID = civID;
        this.title = title;
        this.message = message;
        // An explicitly empty array leaves no buttons at all, and a null array makes the List
        // constructor throw ArgumentNullException.
        buttonDataList = new List<ButtonData>(buttons);
    }

    public MessagePopup(int civID, string title, string message, string audioKey, params ButtonData[] buttons) : base(true)
    {
        this.civID = civID;
        this.title = title;
        this.message = message;
        this.audioKey = audioKey;
        buttonDataList = new List<ButtonData>(buttons);
    }

    public MessagePopup(int civID, string title, string message, string headerPath, string audioKey, params ButtonData[] buttons) : base(true)
    {
        this.civID = civID;
        this.title = title;
        this.message = message;
        this.audioKey = audioKey;
        this.headerPath = headerPath;
        buttonDataList = new List<ButtonData>(buttons);
    }

    public MessagePopup(int civID, string title, string message, string headerPath, string audioKey) : base(true)
    {
        this.civID = civID;
        this.title = title;
        this.message = message;
        this.audioKey = audioKey;
        this.headerPath = headerPath;
        buttonDataList = new List<ButtonData>();
        buttonDataList.Add(new ButtonData("POPUP_DONE_BUTTON", "OnPopupDone"));
    }

    public override bool IsClientRelevant()
    {
        return (Backend.Core.Client.GetLocalCivilizationID() == civID);
    }
}

