/*
 * Runs the login front end's account-binding check and the optional redeem-code fetch, and turns
 * the results into front-end popups. Pushing the state locks game and mouse input, and popping it
 * closes the front end and releases both locks. RunCheckForBoundDravazaAccountBehave stores the
 * caller's callbacks and runs two requests in a chain: realm detection first, then the
 * external-credentials lookup. A failure from either request goes to OnFailure, which picks one
 * popup by error type. After a bind succeeds, the flow either closes the front end or requests a
 * redeem code, whose result or failure ends in a popup that closes the front end.
 */
using System;
using System.Linq;
using Newtonsoft.Json.Linq;
using UnityEngine;

public class UIStateDravazaNetLogin : UIState
{
    #region Contructor

    public UIStateDravazaNetLogin()
        : base(string.Empty)
    {
    }

    #endregion

    #region UIstate

    /// <summary>
    /// Escape does nothing else in this state; it only returns true.
    /// </summary>
    public override bool OnEscape()
    {
        return true;
    }

    /// <summary>
    /// The input lock is keyed on this instance and must be matched by the release in OnPopped, or
    /// game input stays disabled after the state leaves.
    /// </summary>
    public override void OnPushed(UIState from)
    {
        GameInput.Get().RequestDisableInput(this);
        GameInput.Get().DisableMouseInput(true);
    }

    /// <summary>
    /// Closes the front-end request first, then undoes both input locks taken in OnPushed.
    /// </summary>
    public override void OnPopped(UIState to)
    {
        WargamingLoginFrontend.Instance.CloseRequest();
        GameInput.Get().ReleaseDisableInput(this);
        GameInput.Get().DisableMouseInput(false);
    }

    #endregion

    #region AccountProcedure

    /// <summary>
    /// Callbacks stored per run; a later call to RunCheckForBoundDravazaAccountBehave overwrites
    /// them, so only the latest caller is notified.
    /// </summary>
    private Action success;
    private Action failure;

    /// <summary>
    /// Null defaults mean no callback runs. Only a successful realm detection moves on to
    /// CheckForDravazaBindedAccount, and failures from both requests are routed to OnFailure.
    /// </summary>
    public void RunCheckForBoundDravazaAccountBehave(Action success = null, Action failure = null)
    {
        GameInput.Get().RequestDisableInput(this);
        this.success = success;
        this.failure = failure;

        WargamingLoginFrontend.Instance.ShowCheckWargamingAccountPopup();
        DravazaLogin.Instance.RequestRealmDetectAPI(OnRequestRealmDetectAPISuccess, OnFailure);
    }


    public void ShowInOptions()
    {
        // A saved ID of -1 marks an unbound account, which decides between the unbind layer and
        // the login layer.
        bool isBinded = DravazaLogin.Instance.GetSavedDravazaAccountID() != -1;

        if (isBinded)
        {
            WargamingLoginFrontend.Instance.ShowUnbindAccountLayer();
        }
        else
        {
            WargamingLoginFrontend.Instance.ShowLoginExistingAccountLayer();
        }
    }

    private void OnRequestRealmDetectAPISuccess(JObject jobject)
    {
        // The JSON body is not inspected, because a successful response is enough to continue.
        // Passing false keeps the animation of the popup that was just shown.
        CheckForDravazaBindedAccount(false);
    }

    /// <summary>
    /// Both branches show the activation popup for 2 seconds and then run the success callback. In
    /// the redeem path, RequestReedemCode is called instead of CloseRequest, so the front end stays
    /// open until the redeem popup's buttons close it through OnReedemButton.
    /// </summary>
    public void OnDravazaNetAccountBindRequestSuccess()
    {
        if (DravazaLogin.Instance.IsReedemCodeFlowEnabled())
        {
            WargamingLoginFrontend.Instance.ShowAccountActivationSuccesPopup(2f,
                () =>
                {
                    if (success != null)
                    {
                        success();
                    }
                    RequestReedemCode();
                }
                );
        }
        else
        {
            WargamingLoginFrontend.Instance.ShowAccountActivationSuccesPopup(2f,
                () =>
                {
                    if (success != null)
                    {
                        success();
                    }
                    WargamingLoginFrontend.Instance.CloseRequest();
                }
                );
        }

    }

    public void OnDravazaAccountBindedFindedSuccess(int accountID)
    {
        // Shows the popup for 2 seconds, then notifies the stored success callback and closes the
        // front end.
        WargamingLoginFrontend.Instance.ShowAccountFindedPopup(2f,
                () =>
                {
                    if (success != null)
                    {
                        success();
                    }
                    WargamingLoginFrontend.Instance.CloseRequest();
                }
                );
    }

    /// <summary>
    /// Error types are tested in a fixed priority order, and only the first matching branch runs.
    /// For example, an array holding both ACCOUNT_NOT_BINDED and WEBSITE_UNAVAILABLE shows only the
    /// not-found popup. An empty array matches nothing and falls through to the unknown-error
    /// popup.
    /// </summary>
    private void OnFailure(WWW www, DravazaLogin.HTTPResponseError[] errors)
    {
        if (errors.Any(m => m.GetHTTPResponseErrorType() == DravazaLogin.HTTPResponseErrorType.ACCOUNT_NOT_ACTIVATED))
        {
            Action action = () =>
            {
                // The retry passes true so the check popup restarts its animation.
                CheckForDravazaBindedAccount(true);
            };

            // The popup receives three actions: closing the front end, retrying the bound-account
            // check, and opening the new-account layer.
            WargamingLoginFrontend.Instance.ShowAccountNotActivatedPopup(WargamingLoginFrontend.Instance.CloseRequest, action, WargamingLoginFrontend.Instance.ShowNewAccountLayer);
        }
        else if (errors.Any(m => m.GetHTTPResponseErrorType() == DravazaLogin.HTTPResponseErrorType.ACCOUNT_NOT_BINDED))
        {
            WargamingLoginFrontend.Instance.ShowAccountNotFindedPopup(2f, () =>
            {
                WargamingLoginFrontend.Instance.ShowLoginExistingAccountLayer();
            });
        }
        else if (errors.Any(m => m.GetHTTPResponseErrorType() == DravazaLogin.HTTPResponseErrorType.STEAM_NETWORK_NOT_AVAILABLE))
        {
            WargamingLoginFrontend.Instance.ShowSteamNetworkNotAvailable(2f, () =>
            {
                WargamingLoginFrontend.Instance.CloseRequest();
            });
        }
        else if (errors.Any(m => m.GetHTTPResponseErrorType() == DravazaLogin.HTTPResponseErrorType.GOG_NETWORK_NOT_AVAILABLE))
        {
            WargamingLoginFrontend.Instance.ShowGOGNetworkNotAvailable(2f, () =>
            {
                WargamingLoginFrontend.Instance.CloseRequest();
            });
        }
        else if (errors.Any(m => m.GetHTTPResponseErrorType() == DravazaLogin.HTTPResponseErrorType.WEBSITE_UNAVAILABLE))
        {
            Action action = () =>
            {
                WargamingLoginFrontend.Instance.ShowLoginExistingAccountLayer();
            };
            WargamingLoginFrontend.Instance.ShowWebsiteUnavailable(2f, action);
        }
        else if (errors.Any(m => m.GetHTTPResponseErrorType() == DravazaLogin.HTTPResponseErrorType.ERROR_404_NOT_FOUND))
        {
            Action action = () =>
            {
                WargamingLoginFrontend.Instance.ShowLoginExistingAccountLayer();
            };
            WargamingLoginFrontend.Instance.ShowError404Popup(2f, action);
        }
        else if (errors.Any(m => m.GetHTTPResponseErrorType() == DravazaLogin.HTTPResponseErrorType.BAD_REQUEST_400))
        {
            Action action = () =>
            {
                WargamingLoginFrontend.Instance.CloseRequest();
            };

            // The first BAD_REQUEST_400 entry is handed to the popup so that it can show that
            // error's details.
            DravazaLogin.HTTPResponseError error = errors.FirstOrDefault(m => m.GetHTTPResponseErrorType() == DravazaLogin.HTTPResponseErrorType.BAD_REQUEST_400);

            WargamingLoginFrontend.Instance.ShowBadRequestErrorPopup(2f, action, error);
        }
        else if (errors.Any(m => m.GetHTTPResponseErrorType() == DravazaLogin.HTTPResponseErrorType.DNS_PROBE_FINISHED_BAD_CONFIG))
        {
            // DNS and SSL timeout failures share the same network-error popup, and both hide the
            // task popup before closing.
            WargamingLoginFrontend.Instance.ShowNetworkConnectionErrorPopup(2f, () =>
            {
                WargamingLoginFrontend.Instance.HideTaskPopup();
                WargamingLoginFrontend.Instance.CloseRequest();
            });
        }
        else if (errors.Any(m => m.GetHTTPResponseErrorType() == DravazaLogin.HTTPResponseErrorType.TIME_OUT_RESPONSE_202))
        {
            WargamingLoginFrontend.Instance.TimeOutResponse202Popup(2f, () =>
            {
                WargamingLoginFrontend.Instance.HideTaskPopup();
                WargamingLoginFrontend.Instance.CloseRequest();
            });
        }
        else if (errors.Any(m => m.GetHTTPResponseErrorType() == DravazaLogin.HTTPResponseErrorType.SSL_CONNECTION_TIMEOUT))
        {
            WargamingLoginFrontend.Instance.ShowNetworkConnectionErrorPopup(2f, () =>
            {
                WargamingLoginFrontend.Instance.HideTaskPopup();
                WargamingLoginFrontend.Instance.CloseRequest();
            });
        }
        else
        {
            // The error is null when no entry has the UNKNOWN type, for example when the array is
            // empty, and it is passed on unchanged.
            DravazaLogin.HTTPResponseError error = errors.FirstOrDefault(m => m.GetHTTPResponseErrorType() == DravazaLogin.HTTPResponseErrorType.UNKNOWN);
            Action action = () =>
            {
                WargamingLoginFrontend.Instance.CloseRequest();
            };

            WargamingLoginFrontend.Instance.ShowUnknownErrorPopup(2f, action, error);
        }
    }

    private void OnRealmDetectionFailure(DravazaLogin.HTTPResponseErrorType[] errors)
    {
        if (failure != null)
        {
            failure();
        }
    }

    /// <summary>
    /// The flag is false on the first check and true on a retry from the not-activated popup.
    /// </summary>
    private void CheckForDravazaBindedAccount(bool resetAnimation)
    {
        WargamingLoginFrontend.Instance.ShowCheckGOGConectionPopup(resetAnimation);
        DravazaLogin.Instance.RequestExternalCredentialsAsync(OnDravazaAccountBindedFindedSuccess, OnFailure);
    }

    #endregion

    #region Reedem Code

    public void RequestReedemCode()
    {
        // Uses the production URL and realm supplied by DravazaLogin.
        RequestReedemCode(DravazaLogin.Instance.GetReedemCodeProductionURL(), DravazaLogin.Instance.GetReedemCodeRealm());
    }

    public void RequestReedemCode(string domain, string realm)
    {
        // The request is sent before the blur and task popup are shown. The task popup stays up
        // until OnRedeemCodeRequestSuccess or OnRedeemCodeRequestFailure hides it.
        DravazaLogin.Instance.RequestReedemCode(domain, realm, OnRedeemCodeRequestSuccess, OnRedeemCodeRequestFailure);
        WargamingLoginFrontend.Instance.ShowBlurLayer();

        string title = Localization.Get().GetText("FE_WG_REEDEM_POPUP_HELPER_REQUEST_FREE_CODE_TITLE");
        string message = Localization.Get().GetText("FE_WG_REEDEM_POPUP_HELPER_REQUEST_FREE_CODE_MESSAGE");

        WargamingLoginFrontend.Instance.ShowTaskPopup(title, message);
    }

    private void OnRedeemCodeRequestSuccess(string reedemCode)
    {
        WargamingLoginFrontend.Instance.HideTaskPopup();
        // A null or empty code is replaced with placeholder text, so the popup never shows a blank
        // code.
        if (string.IsNullOrEmpty(reedemCode))
        {
            reedemCode = "Empty Reedem Code";
        }
        WargamingLoginFrontend.Instance.ShowReedemCodePopup(reedemCode, OnReedemButton, CopyToClipboard);
    }

    private void OnRedeemCodeRequestFailure(WWW www, DravazaLogin.HTTPResponseError[] errors)
    {
        string errorMessage = www.error;

        WargamingLoginFrontend.Instance.HideTaskPopup();

        if (www.text != string.Empty)
        {
            try
            {
                JObject jObject = null;
                // The body is parsed only when the header value is exactly "application/json". Any
                // other value, including one with extra parameters, skips the JSON details.
                if (www.responseHeaders.ContainsKey("CONTENT-TYPE") &&
                    www.responseHeaders["CONTENT-TYPE"] == "application/json")
                {
                    jObject = JObject.Parse(www.text);
                }

                if (jObject != null)
                {
                    if (jObject["realm"] != null)
                    {
                        // Only string entries of a "realm" array are appended, each one prefixed
                        // with ". ".
                        if (jObject["realm"].GetType() == typeof(JArray))
                        {
                            var realmArray = (JArray)jObject["realm"];
                            foreach (var jtoken in realmArray)
                            {
                                if (jtoken.Type == JTokenType.String)
                                {
                                    errorMessage += ". " + (string)jtoken;
                                }
                            }
                        }
                    }

                    if (jObject["status"] != null)
                    {
                        if ((string)jObject["status"] == "error")
                        {
                            if (jObject["message"] != null)
                            {
                                errorMessage += ". " + (string)jObject["message"];
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
            }
        }

        if (errors.Length > 0)
        {
            for (int i = 0; i < errors.Length; i++)
            {
                // Each error's text is appended directly after the previous text with no separator
                // in front, and a newline follows it.
                errorMessage += errors[i].GetText() + Environment.NewLine;
            }
        }

        string title = "Reedem code";
        var message = "Failed to get reedem code! Error: [{0}]";
        message = StringEnrichment.Format(message, errorMessage);

        string center = Localization.Get().GetText("FE_OK");
        string NULL = Localization.Get().GetText("FE_BACK");

        // Known error types replace both title and message with text keys. In every case, the
        // title and message are then looked up through GetText.
        if (errors.Any(m => m.GetHTTPResponseErrorType() == DravazaLogin.HTTPResponseErrorType.TIME_OUT_RESPONSE_202))
        {
            title = "FE_WG_LOGIN_POPUP_HELPER_RESPONSE_202_TITLE";
            message = "FE_WG_LOGIN_POPUP_HELPER_RESPONSE_202_MESSAGE";
        }
        else if (errors.Any(m => m.GetHTTPResponseErrorType() == DravazaLogin.HTTPResponseErrorType.ACCOUNT_NOT_BINDED))
        {
            title = "FE_WG_LOGIN_POPUP_HELPER_BIND_ACCOUNT_NOT_FINDED_TITLE";
            message = "FE_WG_LOGIN_POPUP_HELPER_BIND_ACCOUNT_NOT_FINDED_MESSAGE";
        }
        else if (errors.Any(m => m.GetHTTPResponseErrorType() == DravazaLogin.HTTPResponseErrorType.NOT_FREE_PROMO_CODES))
        {
            title = "FE_WG_REEDEM_POPUP_HELPER_NO_FREE_CODES_TITLE";
            message = "FE_WG_REEDEM_POPUP_HELPER_NO_FREE_CODES_MESSAGE";
        }

        title = Localization.Get().GetText(title);
        message = Localization.Get().GetText(message);

        // Both buttons call OnReedemButton, so either choice closes the front end.
        WargamingLoginFrontend.Instance.ShowConfirmPopup(title, message, center, NULL, OnReedemButton, OnReedemButton);
    }

    private void CopyToClipboard(string text)
    {
        // Filling a TextEditor, selecting all of it and calling Copy puts the text on the system
        // clipboard.
        TextEditor textEditor = new TextEditor() { content = new GUIContent(text) };
        textEditor.SelectAll();
        textEditor.Copy();
    }

    public void ShowDebugReedemCodeLayer()
    {
        WargamingLoginFrontend.Instance.ShowDebugReedemCodeLayer();
    }

    private void OnReedemButton()
    {
        Close();
    }

    #endregion

    #region Region

    public void ShowRegionLayer(string message, UILayer fromUILayer)
    {
        WargamingLoginFrontend.Instance.ShowRegionLayer(message, fromUILayer);
    }

    public void Close()
    {
        WargamingLoginFrontend.Instance.CloseRequest();
    }

    #endregion
}
