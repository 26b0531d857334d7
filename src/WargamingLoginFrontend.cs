/*
 * Runs the account-login front end: one instance, built lazily from a prefab under the UI canvas,
 * indexes every child UILayer by object name and opens, hides and localizes those layers on
 * request. Popup helpers write localized texts into a shared task popup and, after a delay, hide
 * it and run a follow-up action. Status checks show a checking popup, start an async credentials
 * request on DravazaLogin, and route success to the login UI state and failure to a handler that
 * picks one popup per error type. Several Show methods raise the shared blur layer, and
 * HideTaskPopup, HideConfirmPopup and Close lower it.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using System;
using Newtonsoft.Json.Linq;
using System.Net;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using UnityEngine.Events;
using static DravazaLogin;

public class WargamingLoginFrontend : MonoBehaviour, IMessageReceiver
{
    /// <summary>
    /// Seconds an error popup stays before it closes itself.
    /// </summary>
    public const float CLOSE_POPUP_TIME = 2f;

    /// <summary>
    /// Keyed by GameObject name and filled once in Awake; when two layers share a name, the first
    /// one found is kept.
    /// </summary>
    private Dictionary<string, UILayer> uiLayers = new Dictionary<string, UILayer>();

    //TASK POPUP
    private UIWGPopupHelperLayer taskPopup;

    //CONFIRM POPUP
    private UIWGLoginConfirmPopupLayer confirmPopup;

    //REEDEM CODE POPUP
    private UIWGReedemCodePopupLayer reedemCodePopup;

    //ACTIVATION ACCOUNT POUP
    private UIWGLoginActivationPopupLayer activationPopup;

    //RESPONSE FROM LAYER
    private UILayer fromUILayer;




    private WargamingLoginFrontend()
    {

    }

    /// <summary>
    /// Assigned both by Awake and by the Instance getter; IsInit reads it without creating
    /// anything.
    /// </summary>
    private static WargamingLoginFrontend instance = null;

    public static WargamingLoginFrontend Instance
    {
        get
        {
            // On first access the login prefab is instantiated under the object named "UI Canvas"
            // and kept across scene loads. Instantiating an active prefab runs its Awake, which
            // fills the layer table and assigns instance before GetComponent assigns it again.
            if (instance == null)
            {
                GameObject rootCanvas = GameObject.Find("UI Canvas");
                // Replaces the process-wide certificate validation callback with one that accepts
                // a server certificate only when no SSL policy error was reported, so any chain or
                // name mismatch fails the connection.
                System.Net.ServicePointManager.ServerCertificateValidationCallback = (sender, certificate, chain, sslPolicyErrors) => sslPolicyErrors == SslPolicyErrors.None;
                GameObject wargamingLoginPrefab = Instantiate(AssetManager.Get().Resource<GameObject>("ContentPrefabs/UI/Wargaming Login UI", true));
                wargamingLoginPrefab.transform.SetParent(rootCanvas.transform);
                // SetParent keeps the world position by default, so local position and scale are
                // reset afterwards to place the prefab at the canvas origin at unit size.
                wargamingLoginPrefab.transform.localPosition = Vector3.zero;
                wargamingLoginPrefab.transform.localScale = new Vector3(1, 1, 1);
                instance = wargamingLoginPrefab.GetComponent<WargamingLoginFrontend>();
                DontDestroyOnLoad(wargamingLoginPrefab);
            }

            return instance;
        }
    }

    /// <summary>
    /// Lets callers ask whether the front end exists without the getter's side effect of building
    /// it.
    /// </summary>
    public static bool IsInit()
    {
        return instance != null;
    }

    void Awake()
    {
        // The true argument includes inactive children, so layers disabled in the prefab are still
        // registered.
        UILayer[] uiLayers = transform.GetComponentsInChildren<UILayer>(true);

        for (int i = 0; i < uiLayers.Length; i++)
        {
            Add(uiLayers[i]);
        }

        // Each cached popup is null if its name is missing or its runtime type doesn't match the
        // requested type.
        taskPopup = GetUILayer<UIWGPopupHelperLayer>("Popup Helper Layer");
        confirmPopup = GetUILayer<UIWGLoginConfirmPopupLayer>("Confirm Popup Layer");
        reedemCodePopup = GetUILayer<UIWGReedemCodePopupLayer>("Reedem Code Popup Layer");
        activationPopup = GetUILayer<UIWGLoginActivationPopupLayer>("Activation Popup Layer");


        instance = this;

        // Added only when absent, so a prefab that already carries a FontLocalizator doesn't get a
        // second one.
        if (gameObject.GetComponent<FontLocalizator>() == null)
        {
            gameObject.AddComponent<FontLocalizator>();
        }

        // Paired with the unregister in OnDestroy; between the two, OnMessage receives
        // localization messages.
        Localization.Get().Messages.RegisterObserver(this);
    }

    public void OnDestroy()
    {
        Localization.Get().Messages.UnregisterObserver(this);
    }

    void Add(UILayer uiLayer)
    {
        string uiLayerName = uiLayer.gameObject.name;

        // Duplicate names are ignored rather than throwing from Dictionary.Add.
        if (uiLayers.ContainsKey(uiLayerName))
        {
            return;
        }

        this.uiLayers.Add(uiLayerName, uiLayer);
    }

    public UILayer GetUILayer(string uiLayerName)
    {
        if (!uiLayers.ContainsKey(uiLayerName))
        {
            return null;
        }

        return uiLayers[uiLayerName];
    }

    /// <summary>
    /// Returns the layer only when its runtime type is T or derives from T; a missing name and a
    /// type mismatch both give null. Example: a UIWGLoginBlurLayer stored as "Blur Layer" is
    /// returned for T = UIWGLoginBlurLayer and also for T = UILayer.
    /// </summary>
    public T GetUILayer<T>(string uiLayerName) where T : UILayer
    {
        T uiLayer = null;

        if (!uiLayers.ContainsKey(uiLayerName))
        {
            return null;
        }

        if (uiLayers[uiLayerName].GetType() == typeof(T) || uiLayers[uiLayerName].GetType().IsSubclassOf(typeof(T)))
        {
            uiLayer = (uiLayers[uiLayerName] as T);
        }

        return uiLayer;
    }




    /// <summary>
    /// These Show methods call OnEnterAction directly, with no blur and no check that the name
    /// exists.
    /// </summary>
    public void ShowLoginExistingAccountLayer()
    {
        GetUILayer("Login Existing Account Layer").OnEnterAction();
    }

    public void ShowNewAccountLayer()
    {
        GetUILayer("New Account Layer").OnEnterAction();
    }

    public void HideExistingAccountLayer()
    {
        UILayer uiLayer = GetUILayer("Login Existing Account Layer");

        // OnExitAction is only called on a layer that is currently active.
        if (uiLayer.IsActive())
        {
            uiLayer.OnExitAction();
        }
    }

    public void HideNewAccountLayer()
    {
        UILayer uiLayer = GetUILayer("New Account Layer");

        if (uiLayer.IsActive())
        {
            uiLayer.OnExitAction();
        }
    }

    public void ShowEULALayer()
    {
        GetUILayer("EULA Layer").OnEnterAction();
    }

    public void ShowUnbindAccountLayer()
    {
        GetUILayer("Unbind Account Layer").OnEnterAction();
    }

    /// <summary>
    /// Opens the region layer over the blur and remembers the requesting layer, which
    /// OnGetHTTPResponseAccountNotBinded later reads to choose where to return. If the layer is
    /// missing or of another type, nothing happens and fromUILayer keeps its previous value.
    /// </summary>
    public void ShowRegionLayer(string message, UILayer fromUILayer)
    {
        UIWGRegionLayer uiLayer = GetUILayer<UIWGRegionLayer>("Region Layer");

        if (uiLayer != null)
        {
            ShowBlurLayer();
            uiLayer.OnEnterAction();
            uiLayer.SetMessage(message);
            this.fromUILayer = fromUILayer;
        }

    }

    public void ShowUILayer<T>(string uiLayerName) where T : UILayer
    {
        // Goes through the typed lookup, so a name whose layer isn't a T gives null here.
        UILayer uiLayer = GetUILayer<T>(uiLayerName);
        uiLayer.OnEnterAction();
    }

    public void HideUILayer<T>(string uiLayerName) where T : UILayer
    {
        UILayer uiLayer = GetUILayer<T>(uiLayerName);

        if (uiLayer.IsActive())
        {
            uiLayer.OnExitAction();
        }
    }

    //TASK POPUP
    public void ShowTaskPopup(string titleText, string messageText)
    {
        // The blur is raised first so the popup shows above it.
        ShowBlurLayer();
        taskPopup.Show(titleText, messageText, true);
    }

    public void HideTaskPopup(Action actionOnCloseEnd = null)
    {
        // The blur is lowered whether or not the popup is active, but Hide, and so
        // actionOnCloseEnd, only runs for an active popup; an inactive popup means the action is
        // never called.
        HideBlurLayer();

        if (taskPopup.IsActive())
        {
            taskPopup.Hide(actionOnCloseEnd);
        }

    }

    //CONFIRM POPUP
    public void ShowConfirmPopup(string titleText, string messageText, string acceptButtonLabel, string backButtonLabel, Action onAcceptCallback = null, Action onBackCallback = null)
    {
        ShowBlurLayer();
        confirmPopup.Show(titleText, messageText, acceptButtonLabel, backButtonLabel, onAcceptCallback, onBackCallback);
    }

    //REEDEM CODE POPUP

    public void ShowReedemCodePopup(string content, Action onAcceptCallback = null, Action<string> onCopyCallback = null)
    {
        ShowBlurLayer();
        reedemCodePopup.Show(content, onAcceptCallback, onCopyCallback);
    }

    public void HideConfirmPopup()
    {
        // Unlike HideTaskPopup, the blur is lowered only when the confirm popup was actually
        // active.
        if (confirmPopup.IsActive())
        {
            HideBlurLayer();
            confirmPopup.Hide();
        }
    }

    //ACTIVATION ACCOUNT POPUP

    public void ShowActivationAccountPopup(Action onBackButtonCallback, Action onCheckActivationButtonCallback, Action onCreateNewAccountButtonCallback)
    {
        ShowBlurLayer();
        activationPopup.Show(onBackButtonCallback, onCheckActivationButtonCallback, onCreateNewAccountButtonCallback);
    }



    public void ShowBlurLayer()
    {
        // Both blur calls use the typed lookup of "Blur Layer", which the other popup methods rely
        // on.
        GetUILayer<UIWGLoginBlurLayer>("Blur Layer").Show();
    }

    public void HideBlurLayer()
    {
        GetUILayer<UIWGLoginBlurLayer>("Blur Layer").Hide();
    }






    public void LocalizeTexts()
    {
        // ToList takes a snapshot of the layer values before iterating over them.
        uiLayers.Values.ToList().ForEach(m => m.LocalizeTexts());
    }





    #region METHODS

    private void Close()
    {
        // Every layer is closed before the login state is popped, so the state below comes back
        // with the login UI already shut.
        uiLayers.Values.ToList().ForEach(m => m.Close());

        UIManager.Get().PopState<UIStateDravazaNetLogin>();

        // Checks the exact runtime type of the state now on top; only for the main menu is its WG
        // network entry refreshed, shown when no bound and active account exists.
        if (UIManager.Get().GetCurrentState().GetType() == typeof(SWFMainMenu))
        {
            bool wgNetVisibile = !DravazaLogin.Instance.HasBindedAndActiveDravazaAccount();

            UIManager.Get().GetState<UIStateMainMenu>().GetSWF<SWFMainMenu>().SetWGNetVisibility(wgNetVisibile);
        }

        HideBlurLayer();

        // Stops the timer for the 202 response so it doesn't fire after the front end has closed.
        DravazaLogin.Instance.StopResponse202TimeOutTimer();
    }

    private void Reset()
    {
        uiLayers.Values.ToList().ForEach(m => m.Reset());
    }

    #endregion



    #region REQUESTS

    /// <summary>
    /// Public entry to Close, passed as the callback that ends most failure flows.
    /// </summary>
    public void CloseRequest()
    {
        Close();
    }

    private void DeleteSaveDataRequest()
    {
        DravazaLogin.Instance.DeleteSaveDataRequest();
    }

    #endregion


    #region CALLBACKS

    /// <summary>
    /// Forwards the found account id to the login state so it can continue with the bound account.
    /// </summary>
    private void OnAccountBindCheckSuccess(int accountID)
    {
        UIStateDravazaNetLogin state = UIManager.Get().GetState<UIStateDravazaNetLogin>();
        state.OnDravazaAccountBindedFindedSuccess(accountID);
    }

    private void OnAccountActivationCheckSuccess(int accountID)
    {
        UIStateDravazaNetLogin state = UIManager.Get().GetState<UIStateDravazaNetLogin>();
        // Unlike the bind check, the id isn't forwarded; the state is only told that the bind
        // request succeeded.
        state.OnDravazaNetAccountBindRequestSuccess();
    }

    private void OnAccountBindCheckFailed(WWW www, HTTPResponseError[] errors)
    {
        // Error types are tested in a fixed order and only the first match is handled. Example: an
        // array holding both ACCOUNT_NOT_BINDED and WEBSITE_UNAVAILABLE shows the not-bound popup
        // only.
        if (errors.Any(m => m.GetHTTPResponseErrorType() == HTTPResponseErrorType.ACCOUNT_NOT_ACTIVATED))
        {
            // The activation popup's back, check and new-account buttons close the front end,
            // re-run the activation check, and open the new-account layer.
            ShowAccountNotActivatedPopup(CloseRequest, CheckAccountActivationStatus, ShowNewAccountLayer);
        }
        else if (errors.Any(m => m.GetHTTPResponseErrorType() == HTTPResponseErrorType.ACCOUNT_NOT_BINDED))
        {
            // After two seconds the user is sent back to the layer recorded by ShowRegionLayer.
            ShowAccountNotFindedPopup(2f, OnGetHTTPResponseAccountNotBinded);
        }
        else if (errors.Any(m => m.GetHTTPResponseErrorType() == HTTPResponseErrorType.STEAM_NETWORK_NOT_AVAILABLE))
        {
            ShowSteamNetworkNotAvailable(2f, () => { CloseRequest(); });
        }
        else if (errors.Any(m => m.GetHTTPResponseErrorType() == HTTPResponseErrorType.WEBSITE_UNAVAILABLE))
        {
            ShowWebsiteUnavailable(2f, () => { CloseRequest(); });
        }
        else if (errors.Any(m => m.GetHTTPResponseErrorType() == HTTPResponseErrorType.ERROR_404_NOT_FOUND))
        {
            
            // A 404 returns the user to the existing-account login form rather than closing.
            Action callback = () => {  ShowLoginExistingAccountLayer();};
            ShowError404Popup(2f, callback);
        }
        else if (errors.Any(m => m.GetHTTPResponseErrorType() == HTTPResponseErrorType.DNS_PROBE_FINISHED_BAD_CONFIG))
        {
            // DNS failures and SSL timeouts share the same network-error popup, then hide the task
            // popup and close.
            ShowNetworkConnectionErrorPopup(2f, () => { HideTaskPopup(); CloseRequest(); });
        }
        else if (errors.Any(m => m.GetHTTPResponseErrorType() == HTTPResponseErrorType.TIME_OUT_RESPONSE_202))
        {
            TimeOutResponse202Popup(2f, () => {
                Instance.HideTaskPopup();
                Instance.CloseRequest();
            });
        }
        else if(errors.Any(m => m.GetHTTPResponseErrorType() == HTTPResponseErrorType.SSL_CONNECTION_TIMEOUT))
        {
            ShowNetworkConnectionErrorPopup(2f, () => { HideTaskPopup(); CloseRequest(); });
        }
        else
        {
            // Reached for unlisted error types and for an empty error array, since Any is false
            // for every test.
            Action callback = () => { CloseRequest(); };
            ShowUnknownErrorPopup(2f, callback);
        }


        


    }

    #endregion




    #region CHANGE LANGUAGE

    /// <summary>
    /// Re-localizes every registered layer from the current localization, the same work
    /// LocalizeTexts does.
    /// </summary>
    public void ChangeLanguage(string newLanguageShort)
    {
        uiLayers.Values.ToList().ForEach(m => m.LocalizeTexts());
    }

    #endregion


    #region POPUP HELPER

    /// <summary>
    /// Looks up both keys, then only calls SetText on the task popup, not Show, and raises no blur.
    /// With showLoading false the loading indicator is hidden. After duration seconds the popup is
    /// hidden and action is passed to Hide.
    /// </summary>
    public void ShowWaitHideAndDoActionTaskPopup(string titleText, string messageText, float duration, Action action = null, bool showLoading = true)
    {
        string receivedTitleText = Localization.Get().GetText(titleText);
        string receivedMessageText = Localization.Get().GetText(messageText);

        taskPopup.SetText(receivedTitleText, receivedMessageText);
        
        if(!showLoading)
        {
            taskPopup.HideLoading();
        }

        taskPopup.RunWaitForSecondsAndDoAction(duration, () =>
        {
            taskPopup.Hide(action);
        });
    }

    /// <summary>
    /// The popup object is activated in both branches; with resetAnimation false only SetText is
    /// called instead of Show.
    /// </summary>
    public void ShowCheckSteamConectionPopup(bool resetAnimation = true)
    {
        string titleText = Localization.Get().GetText("FE_WG_POPUP_HELPER_CHECK_STEAM_CONECTION_TITLE");
        string messageText = Localization.Get().GetText("FE_WG_POPUP_HELPER_CHECK_STEAM_CONECTION_MESSAGE");

        taskPopup.gameObject.SetActive(true);

        if (resetAnimation)
        {
            taskPopup.Show(titleText, messageText, true);
        }
        else
        {
            taskPopup.SetText(titleText, messageText);
        }
    }

    public void ShowCheckGOGConectionPopup(bool resetAnimation = true)
    {
        string titleText = Localization.Get().GetText("FE_WG_POPUP_HELPER_CHECK_GOG_CONECTION_TITLE");
        string messageText = Localization.Get().GetText("FE_WG_POPUP_HELPER_CHECK_GOG_CONECTION_MESSAGE");

        taskPopup.gameObject.SetActive(true);

        if (resetAnimation)
        {
            taskPopup.Show(titleText, messageText, true);
        }
        else
        {
            taskPopup.SetText(titleText, messageText);
        }
    }

    /// <summary>
    /// Unlike the overload below, this one calls Close directly once the wait ends. A call with a
    /// single float argument binds here, because C# prefers the candidate that needs no default
    /// parameters filled in.
    /// </summary>
    public void ShowAccountFindedPopup(float duration)
    {
        string titleText = Localization.Get().GetText("FE_WG_LOGIN_POPUP_HELPER_BIND_ACCOUNT_FINDED_TITLE");
        string messageText = Localization.Get().GetText("FE_WG_LOGIN_POPUP_HELPER_BIND_ACCOUNT_FINDED_MESSAGE");

        taskPopup.SetText(titleText, messageText);
        taskPopup.HideLoading();

        taskPopup.RunWaitForSecondsAndDoAction(duration, Close);
    }

    public void ShowAccountFindedPopup(float duration, Action action = null)
    {
        ShowWaitHideAndDoActionTaskPopup("FE_WG_LOGIN_POPUP_HELPER_BIND_ACCOUNT_FINDED_TITLE", "FE_WG_LOGIN_POPUP_HELPER_BIND_ACCOUNT_FINDED_MESSAGE", duration, action, false);
    }

    public void ShowAccountActivationSuccesPopup(float duration, Action action = null)
    {
        ShowWaitHideAndDoActionTaskPopup("FE_WG_LOGIN_CONFIRM_POPUP_ACTIVATE_ACCOUNT_SUCCESS_TITLE", "FE_WG_LOGIN_CONFIRM_POPUP_ACTIVATE_ACCOUNT_SUCCESS_MESSAGE", duration, action, false);
    }

    public void ShowAccountNotFindedPopup(float duration, Action action = null)
    {
        ShowWaitHideAndDoActionTaskPopup("FE_WG_LOGIN_POPUP_HELPER_BIND_ACCOUNT_NOT_FINDED_TITLE", "FE_WG_LOGIN_POPUP_HELPER_BIND_ACCOUNT_NOT_FINDED_MESSAGE", duration, action, false);
    }

    /// <summary>
    /// The activation popup is shown first, then the task popup underneath it is hidden.
    /// </summary>
    public void ShowAccountNotActivatedPopup(Action onBack, Action onCheck, Action onNew)
    {
        ShowActivationAccountPopup(onBack, onCheck, onNew);
        HideTaskPopup();
    }

    public void ShowSteamNetworkNotAvailable(float duration, Action action = null)
    {
        ShowWaitHideAndDoActionTaskPopup("FE_WG_LOGIN_POPUP_HELPER_STEAM_NOT_AVAILABLE_TITLE", "FE_WG_LOGIN_POPUP_HELPER_STEAM_NOT_AVAILABLE_MESSAGE", duration, action, false);
    }

    public void ShowGOGNetworkNotAvailable(float duration, Action action = null)
    {
        ShowWaitHideAndDoActionTaskPopup("FE_WG_LOGIN_POPUP_HELPER_GOG_NOT_AVAILABLE_TITLE", "FE_WG_LOGIN_POPUP_HELPER_GOG_NOT_AVAILABLE_MESSAGE", duration, action, false);
    }

    public void ShowWebsiteUnavailable(float duration, Action action = null)
    {
        ShowWaitHideAndDoActionTaskPopup("FE_WG_LOGIN_POPUP_HELPER_WEBSITE_UNAVAILABLE_TITLE", "FE_WG_LOGIN_POPUP_HELPER_WEBSITE_UNAVAILABLE_MESSAGE", duration, action, false);
    }

    public void ShowError404Popup(float duration, Action action = null)
    {
        ShowWaitHideAndDoActionTaskPopup("FE_WG_LOGIN_POPUP_HELPER_ERROR_404_TITLE", "FE_WG_LOGIN_POPUP_HELPER_ERROR_404_MESSAGE", duration, action, false);
    }

    /// <summary>
    /// The error's object form is preferred over its text when filling the localized template; with
    /// no error the template is used as is.
    /// </summary>
    public void ShowBadRequestErrorPopup(float duration, Action action = null, HTTPResponseError error = null)
    {
        string message = Localization.Get().GetText("FE_WG_LOGIN_POPUP_HELPER_BAD_REQUEST_ERROR_MESSAGE");

        if(error != null)
        {
            if(error.GetErrorObject() != null)
            {
                message = StringEnrichment.Format(message, error.GetErrorObject().ToString());
            }
            else
            {
                message = StringEnrichment.Format(message, error.GetText());
            }
        }

        ShowWaitHideAndDoActionTaskPopup("FE_WG_LOGIN_POPUP_HELPER_BAD_REQUEST_ERROR_TITLE", message, duration, action, false);
    }

    public void ShowUnknownErrorPopup(float duration, Action action = null, HTTPResponseError error = null)
    {
        string message = Localization.Get().GetText("FE_WG_LOGIN_POPUP_HELPER_UNKNOWN_ERROR_MESSAGE");

        if(error != null)
        {
            if(error.GetErrorObject() != null)
            {
                message = StringEnrichment.Format(message, error.GetErrorObject().ToString());
            }
            else
            {
                message = StringEnrichment.Format(message, error.GetText());
            }
        }

        ShowWaitHideAndDoActionTaskPopup("FE_WG_LOGIN_POPUP_HELPER_UNKNOWN_ERROR_TITLE", message, duration, action, false);
    }

    public void ShowGenericError(float duration, Action action = null, HTTPResponseError error = null)
    {
        string message = Localization.Get().GetText("FE_WG_LOGIN_POPUP_HELPER_GENERIC_ERROR_MESSAGE");

        if (error != null)
        {
            if (error.GetErrorObject() != null)
            {
                message = StringEnrichment.Format(message, error.GetErrorObject().ToString());
            }
            else
            {
                message = StringEnrichment.Format(message, error.GetText());
            }
        }

        ShowWaitHideAndDoActionTaskPopup("FE_WG_LOGIN_POPUP_HELPER_GENERIC_ERROR_TITLE", message, duration, action, false);
    }

    public void TimeOutResponse202Popup(float duration, Action action = null){
        ShowWaitHideAndDoActionTaskPopup("FE_WG_LOGIN_POPUP_HELPER_RESPONSE_202_TITLE", "FE_WG_LOGIN_POPUP_HELPER_RESPONSE_202_MESSAGE", duration, action, false);
    }

    public void ShowNetworkConnectionErrorPopup(float duration, Action action = null)
    {
        ShowWaitHideAndDoActionTaskPopup("FE_WG_LOGIN_POPUP_HELPER_NETWORK_CONNECTION_ERROR_TITLE", "FE_WG_LOGIN_POPUP_HELPER_NETWORK_CONNECTION_ERROR_MESSAGE", duration, action, false);
    }

    public void ShowExternalAlreadyBound(float duration, Action action = null)
    {
        ShowWaitHideAndDoActionTaskPopup("FE_WG_LOGIN_POPUP_HELPER_BIND_ACCOUNT_ERROR_EXTERNAL_ALREADY_BOUND_TITLE", "FE_WG_LOGIN_POPUP_HELPER_BIND_ACCOUNT_ERROR_EXTERNAL_ALREADY_BOUND_MESSAGE", duration, action, false);
    }

    /// <summary>
    /// Unlike the Steam and GOG variants, this doesn't activate the popup object before either
    /// branch.
    /// </summary>
    public void ShowCheckWargamingAccountPopup(bool resetAnimation = true)
    {
        string titleText = Localization.Get().GetText("FE_WG_LOGIN_POPUP_HELPER_CHECK_WARGAMING_ACCOUNT_TITLE");
        string messageText = Localization.Get().GetText("FE_WG_LOGIN_POPUP_HELPER_CHECK_WARGAMING_ACCOUNT_MESSAGE");

        if (resetAnimation)
        {
            taskPopup.Show(titleText, messageText, true);
        }
        else
        {
            taskPopup.SetText(titleText, messageText);
        }
    }

    public void ShowBindingAccountRequestPopup()
    {
        string titleText = Localization.Get().GetText("FE_WG_LOGIN_POPUP_HELPER_BINDING_ACCOUNT_TITLE");
        string messageText = Localization.Get().GetText("FE_WG_LOGIN_POPUP_HELPER_BINDING_ACCOUNT_MESSAGE");
        ShowTaskPopup(titleText, messageText);
    }

    public void ShowUnbindingAccountPopup()
    {
        string titleText = Localization.Get().GetText("FE_WG_LOGIN_POPUP_HELPER_UNBINDING_ACCOUNT_TITLE");
        string messageText = Localization.Get().GetText("FE_WG_LOGIN_POPUP_HELPER_UNBINDING_ACCOUNT_MESSAGE");
        ShowTaskPopup(titleText, messageText);
    }

    /// <summary>
    /// The saved account email is inserted into the localized message template.
    /// </summary>
    public void ShowCreatingNewAccountPopup()
    {
        string titleText = Localization.Get().GetText("FE_WG_LOGIN_POPUP_HELPER_CREATING_ACCOUNT_TITLE");
        string messageText = Localization.Get().GetText("FE_WG_LOGIN_POPUP_HELPER_CREATING_ACCOUNT_MESSAGE");
        messageText = StringEnrichment.Format(messageText, DravazaLogin.Instance.GetSavedDravazaAccountEmail());
        ShowTaskPopup(titleText, messageText);
    }

    public void ShowUnbindAccountSuccessPopup(float duration, Action action = null)
    {
        ShowWaitHideAndDoActionTaskPopup("FE_WG_LOGIN_POPUP_HELPER_UNBIND_ACCOUNT_SUCCESS_TITLE", "FE_WG_LOGIN_POPUP_HELPER_UNBIND_ACCOUNT_SUCCESS_MESSAGE", duration, action, false);
    }

    public void ShowBindAccountSuccessPopup(float duration, Action action = null)
    {
        ShowWaitHideAndDoActionTaskPopup("FE_WG_LOGIN_POPUP_HELPER_BIND_ACCOUNT_SUCCESS_TITLE", "FE_WG_LOGIN_POPUP_HELPER_BIND_ACCOUNT_SUCCESS_MESSAGE", duration, action, false);
    }

    public void ShowInvalidClientPopup(float duration, Action action = null)
    {
        ShowWaitHideAndDoActionTaskPopup("FE_WG_LOGIN_UNBIND_ACCOUNT_INVALID_CLIENT_TITLE", "FE_WG_LOGIN_UNBIND_ACCOUNT_INVALID_CLIENT_MESSAGE", duration, action, false);
    }


    #endregion

    #region CHECK CALLBACK

    /// <summary>
    /// Shows the checking popup, then requests credentials; success goes to
    /// OnAccountBindCheckSuccess and any failure to OnAccountBindCheckFailed.
    /// </summary>
    public void CheckCurrentAccountStatus(bool resetAnimation = true)
    {
        ShowCheckWargamingAccountPopup(resetAnimation);
        DravazaLogin.Instance.RequestExternalCredentialsAsync(OnAccountBindCheckSuccess, OnAccountBindCheckFailed);
    }

    public void CheckAccountActivationStatus()
    {
        ShowCheckWargamingAccountPopup();
        // Same request and failure path as CheckCurrentAccountStatus, but success reports a
        // completed bind instead of a found account.
        DravazaLogin.Instance.RequestExternalCredentialsAsync(OnAccountActivationCheckSuccess, OnAccountBindCheckFailed);
    }

    #endregion

    #region Debug

    public void ShowDebugReedemCodeLayer()
    {
        GetUILayer("DebugReedemCodeLayer").OnEnterAction();
    }

    #endregion
    /// <summary>
    /// Matches the exact type, so only a UIWGNewAccountLayer origin returns to the new-account
    /// form; a null origin or any other layer goes to the existing-account form. fromUILayer is
    /// cleared so a later call doesn't reuse it.
    /// </summary>
    public void OnGetHTTPResponseAccountNotBinded()
    {
        HideBlurLayer();

        if (fromUILayer != null && fromUILayer.GetType() == typeof(UIWGNewAccountLayer))
        {
            ShowNewAccountLayer();
        }
        else
        {
            ShowLoginExistingAccountLayer();
        }

        fromUILayer = null;
    }

    public void OnMessage(Message message)
    {
        // Only main-language changes are handled; any other message is ignored.
        if (message is Localization.MessageOnMainLanguageChanged)
        {
            LocalizeTexts();
        }
    }
}
