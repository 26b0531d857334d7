/*
 * Builds the generic popup UI: ButtonData bundles a button's text, ID, callback with its
 * parameter, and escape flag, and UIStatePopup hosts an SWF popup filled with localized,
 * hyperlinked and enriched text. Pushing the state creates the SWF and blurs the background.
 * Popping it removes the blur and tells the client the popup screen closed. The static Launch
 * methods open the research view, the ship blueprint editor or the empire management screen.
 */
using Backend.Galaxy;
using Backend.Fleets;
using Backend.Core;
using Backend.Civilizations;
using Backend.Research;

public struct ButtonData
{

    public string text;
    public string id;

    public ButtonCallback callback;
    public object callbackParam;

    public bool escapeDefault;

    public ButtonData(string text, string id, ButtonCallback callback = null, object callbackParam = null, bool escapeDefault = false)
    {
        this.text = text;
        this.id = id;

        this.callback = callback;
        this.callbackParam = callbackParam;

        this.escapeDefault = escapeDefault;
    }
}

public class UIStatePopup : UIState
{
    SWFPopup swfPopup;
    public static string Identifier = "GenericMessagePopup";

    public UIStatePopup() : base(string.Empty)
    {
        this.Modal = true;
    }

    /// <summary>
    /// Call this only after OnPushed, since swfPopup is null before then and the last call would
    /// throw NullReferenceException. The message is a localization key, while the title is passed
    /// on unchanged.
    /// </summary>
    public void Fill(string title, string message, string headerPath, string audioKey, params ButtonData[] buttons)
    {
        // Hyperlinks are inserted into the localised text before it is parsed, as the parse would
        // take the link markers for icon keys.
        message = HyperLinkHelper.ToHyperLink(Localization.Get().GetText(message), -1);
		message = StringEnrichment.Get().Parse(message);
        swfPopup.Fill(title, message, headerPath, audioKey, buttons);
    }

    public override void OnPushed(UIState from)
    {
        swfPopup = AddSWF<SWFPopup>(string.Empty);
        Blur(true);
    }

    public override void OnPopped(UIState to)
    {
        Blur(false);
        Backend.Core.Client.Get().OnMessage(new MessageOnScreenClosed(UIStatePopup.Identifier));
    }

    public override bool OnEscape()
    {
        // Escape is always reported as handled: the popup's escape-default button gets the first
        // chance, and only if that fails is the popup closed.
        if (!swfPopup.TryEscapeDefault())
        {
            UIManager.Get().ClosePopup();
        }

        return true;
    }

    public static void LaunchResearchScreen(object param)
    {
        string researchKey = string.Empty;
        ResearchComponent.NewTechOrigin researchOrigin = ResearchComponent.NewTechOrigin.NORMAL;
        int realmIndex = -1;
        // A string is used as the tech key alone, and NewTechData also supplies origin and branch;
        // any other value keeps an empty key, NORMAL origin and branch -1.
        if (param is string)
        {
            researchKey = param as string;
        }
        else if (param is ResearchComponent.NewTechData)
        {
            ResearchComponent.NewTechData techdata = param as ResearchComponent.NewTechData;
            researchKey = techdata.tecnologyKey;
            researchOrigin = techdata.newTechOrigin;
            realmIndex = techdata.branch;
        }
        
        GameStage.Ref.SetCurrent<StageResearchView>();
        GameStage.Ref.GetStage<StageResearchView>().Launch( StageResearchView.ResearchState.TECH_COMPLETED, researchKey ,realmIndex , researchOrigin);
    }

    public static void LaunchShipBlueprintEditor(object param)
    {
        Backend.Core.Client.Get().DispatchMessage(new MessageShipBlueprintEditor());
    }

    public static void LaunchISEScreen(object param)
    {
        UIManager.Get().PushState<UIStateEmpireManagement>();
        Backend.Core.Client.GetLocalPlayerCivilization().hasVisitedInvestmentScreen = true;
    }
}
