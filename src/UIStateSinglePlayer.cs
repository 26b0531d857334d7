/*
 * Menu state hosting SWFSinglePlayer. Pushing it adds the movie and loads non-tutorial YAML data,
 * presenting it fills the screen with fresh save flags, and escaping resets the camera to the
 * intro and pops the state.
 */
using Backend;
using Scaleform;
using UnityEngine;


public class UIStateSinglePlayer : UIState
{
    SWFSinglePlayer swfOptions;

    public UIStateSinglePlayer() : base(string.Empty)
    {

    }

    public override void OnPushed(UIState from)
    {
        // The movie is created on push, so swfOptions is set before OnPresented calls FillScreen.
        this.swfOptions = AddSWF<SWFSinglePlayer>();        
        Backend.Core.Universe.LoadYAMLs(false);
    }

    public override void OnPresented(UIState from)
    {
        this.swfOptions.FillScreen();
    }

    public override bool OnEscape()
    {
        MainMenuController.Get().SetCameraState(MainMenuController.CameraState.Intro);
        UIManager.Get().PopState<UIStateSinglePlayer>(true);
        return true;
    }
}
