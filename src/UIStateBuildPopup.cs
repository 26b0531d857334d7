using UnityEngine;

/// <summary>
/// Modal popup that shows what a given worker ship can build.
/// </summary>
public class UIStateBuildPopup : UIState
{
    private SWFBuildPopup swfPopup;

    // Default constructor
    public UIStateBuildPopup() : base(string.Empty)
    {
        Modal = true;
    }

    public override void OnPushed(UIState from)
    {
        // Must do in OnPushed, because otherwise it will be destroyed before fillScreen is going to be called
        swfPopup = AddSWF<SWFBuildPopup>();
    }

    /// <summary>
    /// Blurs the screen behind the popup once it is shown.
    /// </summary>
    public override void OnPresented(UIState from)
    {
        Blur(true);
    }

    /// <summary>
    /// Requires OnPushed to have run first, since swfPopup is only created there.
    /// </summary>
    public void OpenPopup(Backend.Fleets.Ship worker)
    {
        swfPopup.Fill(worker);
    }

    /// <summary>
    /// Always reports escape as handled; the popup closes only when the base state did not consume
    /// it.
    /// </summary>
    public override bool OnEscape()
    {
        if (!base.OnEscape())
        {
            this.RemoveSWF<SWFBuildPopup>(true);
            UIManager.Get().PopState<UIStateBuildPopup>(true);
        }
        return true;
    }
}
