/*
 * UI state that, on being pushed, calls ClearUntil for the starmap state and does nothing else.
 */
using UnityEngine;
using Backend;
using Backend.Civilizations;

public class UIStateOnlyTopBar : UIState {
    public UIStateOnlyTopBar() : base("UIStateOnlyTopBar") { }

    public UIStateOnlyTopBar(string stateName) : base(stateName) { }
    
    public override void OnPushed(UIState from)
    {
        ClearUntil<UIStateStarmap>(false);
    }
}
