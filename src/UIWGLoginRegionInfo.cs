/*
 * Shows the selected login region as a flag image and a localized caption, and opens the region
 * chooser when the flag or the caption is pressed. On entry it reads the stored realm from the
 * login singleton. If that realm is non-empty, it asks the region layer for the matching dropdown
 * option and uses the option's label and sprite to refresh the display. The GameObject is
 * activated before the Enter animation and deactivated only after the Exit animation ends.
 */
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

public class UIWGLoginRegionInfo : UILayer
{
    // CONSTRUCTOR
    public UIWGLoginRegionInfo()
    {
    }

    // LIFE CYCLE
    protected override void OnAwake()
    {
        flagButton = GetUIComponent<Button>("Region Flag Button");
        regionTextButton = GetUIComponent<Button>("Region Text Button");

        regionSelectedText = GetUIComponent<Text>("RegionSelected Text");

        regionFlagImage = GetUIComponent<Image>("Region Flag");

        canNavigate = false;
    }

    protected override void OnButtonPressed(Button button)
    {
        // Both buttons open the same region chooser, passing this layer along with the localized
        // prompt message.
        if(button == flagButton || button == regionTextButton)
        {
            UIStateDravazaNetLogin wgStateLogin = UIManager.Get().GetState<UIStateDravazaNetLogin>();

            wgStateLogin.ShowRegionLayer(Localization.Get().GetText("FE_WG_LOGIN_REGION_LAYER_MESSAGE_DOWN"), this);
        }
    }

    public void ChangeRegionSelected(string preferredRealm)
    {
        UIWGRegionLayer regionLayer = WargamingLoginFrontend.Instance.GetUILayer<UIWGRegionLayer>("Region Layer");

        // The region layer maps the realm string to a dropdown option, which then supplies both
        // the caption label and the flag sprite.
        Dropdown.OptionData optionData = regionLayer.GetOptionData(preferredRealm);
        ChangeRegionSelected(optionData);
    }

    public void ChangeRegionSelected(Dropdown.OptionData optionData)
    {
        // The option label is uppercased and used as a localization key, so a label "eu" looks up
        // key "EU". The localized name is then put into the selected-region message through
        // string.Format, so that message needs a {0} placeholder.
        string regionText = optionData.text.ToUpper();
        string regionName = Localization.Get().GetText(regionText);
        string regionSelected = Localization.Get().GetText("FE_WG_LOGIN_REGION_SELECTED_MESSAGE");
        regionSelected = string.Format(regionSelected, regionName);
        regionSelectedText.text = regionSelected;
        regionFlagImage.sprite = optionData.image;
    }

    public override void OnEnterAction(System.Action action = null)
    {
        gameObject.SetActive(true);

        string preferredRealm = DravazaLogin.Instance.GetRealmURL();
        // An empty realm leaves the previous caption and flag unchanged.
        if (preferredRealm != string.Empty)
        {
            ChangeRegionSelected(preferredRealm);
        }

        if (action != null)
        {
            // The caller's action runs only once the Enter animation reports its end; the trigger
            // string is ignored.
            PlayAnimation("Enter", (string trigger) => action());
        }
        else
        {
            PlayAnimation("Enter");
        }
    }

    public override void OnExitAction(System.Action action = null)
    {
        // Deactivation waits for the Exit animation callback, and the optional action runs after
        // it.
        PlayAnimation("Exit", (string lastTrigger) =>
        {
            gameObject.SetActive(false);

            if (action != null)
            {
                action();
            }
        });
    }

    public override void Close(System.Action actionOnClose = null)
    {
        // Only an active layer plays its exit; an inactive one is left alone.
        if (IsActive())
        {
            OnExitAction();
        }
    }

    // MEMBERS
    private Button flagButton;
    private Button regionTextButton;
    private Text regionSelectedText;
    private Image regionFlagImage;
}
