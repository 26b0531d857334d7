/*
 * Lets the user pick a realm and a URL from two dropdowns, then sends the matching entries of the
 * realms and url arrays to the login state to request a redeem code. Dropdown positions are used
 * directly as array positions. Option labels are stored as text keys at awake and are translated
 * again from those keys whenever localization ends. Back and Escape close the login state, while
 * Unbind and Realm leave this layer and open other layers.
 */
using System;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
 
public class UIWGDebugReedemCodeLayer : UILayer
{
    private const string testDomain = "https://test-domain.example";
    private const string testRealm = "brilalio";

    // OPTION VALUES
	private string[] realms = new string[] {"eu", "ru", "na", "sg", "brilalio"};
	private string[] url = new string[] {"https://test-domain.example", "https://main-domain.example"};

    // TEXT IN OPTIONS
    private string[] textKeyInOptions;

    private string domainTyped = "https://test-domain.example";
    private Button nextButton;
    private Button backButton;
    private Button unbindButton;
    private Button realmButton;

    private Dropdown realmDropdown;
    private Dropdown urlDropDown;

    private Image flagImage;
    private int realmSelectedIndex = 0;
    private int urlSelectedIndex = 0;
 
    protected override void OnAwake()
    {
        realmDropdown = GetUIComponent<Dropdown>("Dropdown");
        urlDropDown = GetUIComponent<Dropdown>("URL Dropdown");
        backButton  = GetUIComponent<Button>("Back Button");
        nextButton  = GetUIComponent<Button>("Next Button");
        unbindButton  = GetUIComponent<Button>("Unbind Button");
        realmButton = GetUIComponent<Button>("Realm Button");
        flagImage   = GetUIComponent<Image>("Flag");

        RemoveRealmOption("FE_WG_LOGIN_REGION_BRILALIO");
        RemoveRealmOption("FE_WG_LOGIN_REGION_SOUTHKOREA");

        // Keys are captured after the two removals and before the first translation overwrites
        // option text, so textKeyInOptions[i] stays the key for options[i].
        textKeyInOptions = realmDropdown.options.Select(m => m.text).ToArray();
        LocalizateOptionsText();
		SetPreferredRealmOption();
        RegistryInputListener(KeyCode.Escape, InputListener.ButtonState.DOWN, OnEscapeInput);
    }
	
	/// <summary>
	/// Selects the option at the preferred realm's position in realms; an empty preference leaves
	/// the selection alone, and any exception is logged rather than thrown.
	/// </summary>
	private void SetPreferredRealmOption() {
		try {
			string preferredRealm = DravazaLogin.Instance.GetPreferredRealm();
			if (String.IsNullOrEmpty(preferredRealm)) return;
			int index = Array.IndexOf(realms, preferredRealm);
			realmDropdown.value = index;
			if (GetUIComponent<Image>("Flag") != null) {
				GetUIComponent<Image>("Flag").sprite = realmDropdown.options[index].image;
			}
		}
		catch ( Exception ex ) {
			Debug.LogException(ex);
		}
	}

    /// <summary>
    /// FirstOrDefault returns null when no option has this text, so the Remove call finds nothing
    /// to remove.
    /// </summary>
    private void RemoveRealmOption(string realmTextKey)
    {
        var toRemove = realmDropdown.options.FirstOrDefault(m => m.text == realmTextKey);
        realmDropdown.options.Remove(toRemove);
    }

    /// <summary>
    /// Stores the chosen positions for RequestReedemCode and shows the chosen option's image as the
    /// flag.
    /// </summary>
    protected override void OnDropdownValueChange(Dropdown dropdown, int value)
    {
        if (dropdown == realmDropdown)
        {
            realmSelectedIndex = value;
            if (flagImage != null)
            {
                flagImage.sprite = realmDropdown.options[value].image;
            }
        }
        else if (dropdown == urlDropDown)
        {
            urlSelectedIndex = value;
        }
    }

    /// <summary>
    /// Returns the option at the position of realm in realms, or null when the code is not listed;
    /// for example, "ru" gives options[1].
    /// </summary>
    public Dropdown.OptionData GetOptionData(string realm)
    {
        Dropdown.OptionData optionData = null;
        for (int i = 0; i < realms.Length; i++ )
        {
            if (realms[i] == realm)
            {
                optionData = realmDropdown.options[i];
            }
        }

        if (optionData == null)
        {
            for (int i = 0; i < realms.Length; i++)
            {
                if (realms[i] == realm)
                {
                    optionData = realmDropdown.options[i];
                }
            }
        }
        return optionData;
    }
 
    protected override void OnButtonPressed(Button button)
    {
        if (button == backButton)
        {
            OnBackButton();
        }
        else if (button == nextButton)
        {
            RequestReedemCode();
        }
        else if (button == unbindButton)
        {
            RequestUnbindAccount();
        }
        else if (button == realmButton)
        {
            RequestChangeRealm();
        }
    }
 
    /// <summary>
    /// The preferred realm is applied again on every entry. unbindButton becomes interactable after
    /// the caller's action runs, so it overrides any change that action made.
    /// </summary>
    public override void OnEnterAction(Action action = null)
    {
        SetActive(true);
		SetPreferredRealmOption();
        PlayAnimation("Enter", delegate (string s)
        {
            EnableInput();
            EnableButtons();
            EnableInputFields();
            if (action != null) { action(); }
            unbindButton.interactable = true;
        });
    }
 
    /// <summary>
    /// Interaction is disabled and the blur layer hidden before the Exit animation starts, so
    /// nothing can be pressed while the layer leaves.
    /// </summary>
    public override void OnExitAction(Action action = null)
    {
        DisableInput();
        DisableButtons();
        DisableInputFields();
        WargamingLoginFrontend.Instance.HideBlurLayer();
        PlayAnimation("Exit", delegate (string trigger)
        {
            if (action != null) { action(); }
            SetActive(false);
        });
    }
 
    public Dropdown.OptionData[] GetOptions()
    {
        return realmDropdown.options.ToArray();
    }

    public void LocalizateOptionsText()
    {
        for(int i = 0; i < realmDropdown.options.Count; i++)
        {
            realmDropdown.options[i].text = Localization.Get().GetText(textKeyInOptions[i]);
        }
    }
    
    protected override void OnLocalizateEnd()
    {
        LocalizateOptionsText();
    }

    private void OnBackButton()
    {
        UIStateDravazaNetLogin state = UIManager.Get().GetState<UIStateDravazaNetLogin>();
        state.Close();
        OnExitAction();
    }

    private void RequestReedemCode()
    {
        string domainName = domainTyped;
        if (String.IsNullOrEmpty(domainName))
        {
            domainName = testDomain;
        }
        // The realm sent is the realms entry at the selected realm position; both indices stay at
        // 0 until a dropdown change is reported.
        domainName = url[urlSelectedIndex];
        string realm = realms[realmSelectedIndex];
        UIStateDravazaNetLogin state = UIManager.Get().GetState<UIStateDravazaNetLogin>();
        state.RequestReedemCode(domainName, realm);

        OnExitAction();
    }

    private void RequestUnbindAccount()
    {
        OnExitAction();
        WargamingLoginFrontend.Instance.ShowUnbindAccountLayer();
    }

    /// <summary>
    /// The close handler is subscribed before the region layer is shown, so a close from that layer
    /// reaches OnRegionLayerCloseButton.
    /// </summary>
    private void RequestChangeRealm()
    {
        OnExitAction();
        UIStateDravazaNetLogin state = UIManager.Get().GetState<UIStateDravazaNetLogin>();
        WargamingLoginFrontend.Instance.GetUILayer<UIWGRegionLayer>("Region Layer").onCloseButton += OnRegionLayerCloseButton;
        state.ShowRegionLayer(Localization.Get().GetText("FE_WG_LOGIN_REGION_LAYER_MESSAGE_DOWN"), this);
    }

    void OnEscapeInput()
    {
        UIStateDravazaNetLogin state = UIManager.Get().GetState<UIStateDravazaNetLogin>();
        state.Close();
        OnExitAction();
    }

    /// <summary>
    /// Unsubscribes itself first, so each Realm press leads to at most one call, then closes the
    /// login state if it exists.
    /// </summary>
    void OnRegionLayerCloseButton()
    {
        WargamingLoginFrontend.Instance.GetUILayer<UIWGRegionLayer>("Region Layer").onCloseButton -= OnRegionLayerCloseButton;
        UIStateDravazaNetLogin state = UIManager.Get().GetState<UIStateDravazaNetLogin>();
        if (state != null) state.Close();
    }
}
