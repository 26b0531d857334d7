/*
 * Shows a region-selection layer with a dropdown of realms and a flag image for the current
 * choice. Each dropdown index maps to an entry in two parallel arrays: regionURL is sent with the
 * request, and realms matches the preferred realm. OnAwake removes two options, caches the
 * remaining option texts as localization keys, translates them and preselects the preferred realm.
 * Next sends an optional ticket data size and the chosen realm, then exits. Back and Escape exit
 * and invoke onCloseButton.
 */
using System;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

public class UIWGRegionLayer : UILayer
{
    private int lastValueSelected;
    /// <summary>
    /// Index i of regionURL and of realms both stand for dropdown option i, so the order of both
    /// arrays must match the options that are left after removal.
    /// </summary>
    private string[] regionURL = new string[] { "eu", "ru", "na", "asia", "ngd" };
    private string[] realms = new string[] { "eu", "ru", "us", "sg", "ngd" };
    private string[] textKeyInOptions;
    /// <summary>
    /// Raw text from the data-size field, which is hidden. It stays empty unless something edits
    /// the field, and an empty value means no size is sent.
    /// </summary>
    private string dataSizeTyped = string.Empty;
    private static MessageSink messages = new MessageSink();
    private Button nextButton;
    private Button backButton;
    private Dropdown realmDropdown;
    private InputField dataSizeInputField;
    private Image flagImage;
    private Text messageText;

    public UIWGRegionLayer()
    {
    }

    public static MessageSink Messages
    {
        get
        {
            return UIWGRegionLayer.messages;
        }
    }

    public Action onCloseButton;

    protected override void OnAwake()
    {
        this.realmDropdown = base.GetUIComponent<Dropdown>("Dropdown");
        this.backButton = base.GetUIComponent<Button>("Back Button");
        this.nextButton = base.GetUIComponent<Button>("Next Button");
        this.flagImage = base.GetUIComponent<Image>("Flag");
        this.messageText = base.GetUIComponent<Text>("Message Text Down");

        // The options are removed before textKeyInOptions is captured, so the cached keys line up
        // with the options that remain.
        RemoveRealmOption("FE_WG_LOGIN_REGION_NGD");
        RemoveRealmOption("FE_WG_LOGIN_REGION_SOUTHKOREA");

        this.dataSizeInputField = base.GetUIComponent<InputField>("DataSize");
        this.dataSizeInputField.gameObject.SetActive(false);

        // At this point the option texts are still keys. They are cached so that later
        // relocalization reads keys rather than text that has already been translated.
        this.textKeyInOptions = this.realmDropdown.options.Select(m => m.text).ToArray();
        LocalizateOptionsText();
        SetPreferredRealmOption();

        base.RegistryInputListener(KeyCode.Escape, UILayer.InputListener.ButtonState.DOWN, OnEscapeInput);
    }

    public void OnDestroy()
    {
        base.UnregistryInputListener(KeyCode.Escape, UILayer.InputListener.ButtonState.DOWN);
    }

    private void SetPreferredRealmOption()
    {
        try
        {
            string realm = DravazaLogin.Instance.GetPreferredRealm();
            if (string.IsNullOrEmpty(realm))
            {
                return;
            }

            // A realm that is not in the array gives -1, and any exception from the lookups below
            // is logged rather than thrown.
            int realmIndex = Array.IndexOf(this.realms, realm);
            this.realmDropdown.value = realmIndex;
            this.GetUIComponent<Image>("Flag").sprite = this.realmDropdown.options[realmIndex].image;
        }
        catch (Exception ex)
        {
            Debug.LogException(ex);
        }
    }

    private void RemoveRealmOption(string realmTextKey)
    {
        // A missing key gives null, and removing null leaves the options unchanged.
        var optionData = this.realmDropdown.options.FirstOrDefault(m => m.text == realmTextKey);
        this.realmDropdown.options.Remove(optionData);
    }

    protected override void OnDropdownValueChange(Dropdown dropdown, int value)
    {
        if (dropdown == this.realmDropdown)
        {
            lastValueSelected = value;
            flagImage.sprite = realmDropdown.options[value].image;
        }
    }

    private void RequestChangeRealm()
    {
        // The data size and the realm are set on DravazaLogin before the status check is started.
        SetEncryptedAppSessionTicketDataSize();
        // Send request
        DravazaLogin.Instance.SetRequestedRealm(this.regionURL[lastValueSelected]);
        WargamingLoginFrontend.Instance.ShowCheckGOGConectionPopup();
        WargamingLoginFrontend.Instance.CheckCurrentAccountStatus();
        WargamingLoginFrontend.Instance.HideExistingAccountLayer();
        WargamingLoginFrontend.Instance.HideNewAccountLayer();
        this.OnExitAction();
    }

    /// <summary>
    /// The realms array is searched first and regionURL second, and the last matching index wins.
    /// For example, "us" matches realms index 2 and "na" matches regionURL index 2. The method
    /// returns null when neither array contains the value.
    /// </summary>
    public Dropdown.OptionData GetOptionData(string realm)
    {
        Dropdown.OptionData optionData = null;
        for (int i = 0; i < realms.Length; i++)
        {
            if (realms[i] == realm)
            {
                optionData = realmDropdown.options[i];
            }
        }
        if (optionData == null)
        {
            for (int i = 0; i < regionURL.Length; i++)
            {
                if (regionURL[i] == realm)
                {
                    optionData = realmDropdown.options[i];
                }
            }
        }
        return optionData;
    }

    protected override void OnButtonPressed(Button button)
    {
        if (button == this.backButton)
        {
            this.RequestClose();
        }
        else if (button == this.nextButton)
        {
            this.RequestChangeRealm();
        }
    }

    public override void OnEnterAction(Action action = null)
    {
        base.SetActive(true);
        SetPreferredRealmOption();
        // Buttons and input are enabled only when the Enter animation completes, so a click cannot
        // arrive mid-animation.
        base.PlayAnimation("Enter", delegate(string s)
        {
            this.EnableButtons();
            this.EnableInput();
            if (action != null)
            {
                action();
            }
        });
        UIWGRegionLayer.messages.Dispatch(new UILayer.MessageOnUILayerEnter(this));
    }

    public override void OnExitAction(Action action = null)
    {
        // Input is disabled before the Exit animation starts. The exit message and the
        // deactivation run only after that animation finishes.
        this.DisableButtons();
        this.DisableInput();

        WargamingLoginFrontend.Instance.HideBlurLayer();
        base.PlayAnimation("Exit", delegate(string trigger)
        {
            if (action != null)
            {
                action();
            }
            UIWGRegionLayer.messages.Dispatch(new UILayer.MessageOnUILayerExit(this));
            base.SetActive(false);
        });
    }

    private void RequestClose()
    {
        this.OnExitAction();
        // onCloseButton runs right away, before the Exit animation has finished.
        if (onCloseButton != null)
        {
            onCloseButton();
        }
    }

    public Dropdown.OptionData[] GetOptions()
    {
        return this.realmDropdown.options.ToArray();
    }

    public void LocalizateOptionsText()
    {
        // Reads the keys cached in OnAwake, which assumes the options have not changed since then.
        for (int i = 0; i < this.realmDropdown.options.Count; i++)
        {
            this.realmDropdown.options[i].text = Localization.Get().GetText(textKeyInOptions[i]);
        }
    }

    protected override void OnLocalizateEnd()
    {
        LocalizateOptionsText();
    }

    protected override void OnInputFieldValueChange(InputField inputField, string value)
    {
        if (this.dataSizeInputField == inputField)
        {
            dataSizeTyped = value;
        }
    }

    protected override void OnInputFieldEditEnd(InputField inputField, string value)
    {
        if (this.dataSizeInputField == inputField)
        {
            dataSizeTyped = value;
        }
    }

    private void SetEncryptedAppSessionTicketDataSize()
    {
        uint size = 0;
        // TryParse rejects empty, negative, non-numeric and overflowing text. For example, "4096"
        // sets a size of 4096, while "-1" sends nothing.
        if (dataSizeTyped != string.Empty && uint.TryParse(dataSizeTyped, out size))
        {
            // only when parsing success
            DravazaLogin.Instance.SetRequestedEncryptedAppSessionTicketDataSize(uint.Parse(this.dataSizeTyped));
        }
    }

    private void OnEscapeInput()
    {
        this.RequestClose();
    }

    public void SetMessage(string message)
    {
        messageText.text = message;
    }
}
