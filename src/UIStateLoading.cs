/// <summary>
/// Loading state: shows the loading screen and turns the number of scenes loaded into its progress
/// bar. Escape does nothing while loading; once loading is complete a key press may enter the game,
/// as the screen decides.
/// </summary>
public class UIStateLoading : UIState
{
    private readonly int sceneCount;
    private SWFLoadingScreen swfLoadingScreen;

    public UIStateLoading(int sceneCount) : base("UIStateLoading")
    {
        this.sceneCount = sceneCount;
    }

    public override void OnPushed(UIState from)
    {
        Modal = true;
        swfLoadingScreen = AddSWF<SWFLoadingScreen>(string.Empty, true, false);
    }

    public void OnBeginLoading()
    {
        swfLoadingScreen.OnBeginLoading();
    }

    /// <summary>
    /// For example 3 scenes of 4 loaded shows 0.75.
    /// </summary>
    public void SetProgress(int scenesLoaded)
    {
        swfLoadingScreen.SetProgress(sceneCount > 0 ? (float)scenesLoaded / sceneCount : 1f);
    }

    public void OnLoadingComplete()
    {
        swfLoadingScreen.OnLoadingComplete();
    }

    public override void OnUpdate(bool isCurrentState)
    {
        base.OnUpdate(isCurrentState);
        if (isCurrentState && GameInput.Get() != null && GameInput.Get().IsAnyKeyPressed())
        {
            swfLoadingScreen.OnKeyPressed();
        }
    }

    public override bool OnEscape()
    {
        return true;
    }
}
