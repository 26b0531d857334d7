/*
 * Runs the main menu screen as a UI state. It adds the menu movie, turns the AutoTurn gameplay
 * setting off and saves it, and controls an account-link element whose visibility depends on a
 * lookup. The lookup starts when the network layer reports a log-on, and again whenever the menu
 * is presented from another state after that. A realm request leads to a bound-account request,
 * and the element is shown only when the answer is -1.
 */
using UnityEngine;
using System;
using Newtonsoft.Json.Linq;

public class UIStateMainMenu : UIState
{
    private SWFMainMenu swfMainMenu;
    private bool hasSkiped;
	private bool networkLayerLogOn;

    public UIStateMainMenu():base(string.Empty)
    { }

    public override void OnPushed(UIState from)
    {
        swfMainMenu = AddSWF<SWFMainMenu>(string.Empty);
        hasSkiped = false;

		SettingsGroup gpSettings = UserSettings.GetSettings(UserSettings.Type.Gameplay);
		gpSettings.Set("AutoTurn", false);
		UserSettings.Save();

        if (NetworkLayer.Get() != null)
        {
			// Subscribed here and removed in OnPopped, so a popped menu stops handling log-on
			// events.
			NetworkLayer.Get().onLoggedOnAction += OnNetworkLayerLogOn;
        }
    }

    public override void OnDemoted(UIState by)
    {
        base.OnDemoted(by);

		// The watermark is hidden while another state covers the menu and shown again when the
		// menu returns.
		if(UIVersion.Ref.watermarkShowMode == UIVersion.WatermarkShowMode.OnlyInMainMenu)
			UIVersion.Ref.Hide();
    }

    public override void OnPopped(UIState to)
    {
        base.OnPopped(to);

        if (NetworkLayer.Get() != null)
        {
            NetworkLayer.Get().onLoggedOnAction -= OnNetworkLayerLogOn;
        }
    }

	public override void OnPresented(UIState from)
	{
		base.OnPresented(from);

		if(UIVersion.Ref.watermarkShowMode == UIVersion.WatermarkShowMode.OnlyInMainMenu)
			UIVersion.Ref.Show();

		if(from != null && networkLayerLogOn)
		{
			RequestWargamingAccountID();
		}
	}

	public void PlayStartAnimation()
    {
        swfMainMenu.PlayStartAnimation();
    }

	public void OnAnimDelayFinished()
	{
		hasSkiped = true;
	}

    public override bool OnEscape()
    {
        // Escape only ever skips the intro animation, and only once; it is always reported as
        // handled.
        if (!hasSkiped)
            SkipIntroAnimation();
        return true;
    }

    public void SkipIntroAnimation()
    {
		hasSkiped = true;
        swfMainMenu.SkipAnimation();
    }

    public void MainMenuAnimationEnd()
    { }


    public void RequestWargamingAccountID()
    {
        // Hidden before the request; since the failure handler does nothing, it stays hidden when
        // the realm lookup fails.
        swfMainMenu.SetWGNetVisibility(false);
        DravazaLogin.Instance.RequestRealmDetectAPI(
            OnRequestRealmDetectAPISuccess,
            OnRequestRealmDetectAPIFailure);

    }

    void OnRequestRealmDetectAPIFailure(WWW www, DravazaLogin.HTTPResponseError[] errors)
    { }

    void OnRequestRealmDetectAPISuccess(JObject jobject)
    {
        DravazaLogin.Instance.RequestBindedDravazaAccountIDAsync(WargamingAccountIDResponse);
    }

	void OnNetworkLayerLogOn()
	{
		networkLayerLogOn = true;
		RequestWargamingAccountID();
	}

    void WargamingAccountIDResponse(int accountID)
    {
        bool visible = false;
        if (accountID == -1)
        {
            visible = true;
        }
        swfMainMenu.SetWGNetVisibility(visible);
    }
}
