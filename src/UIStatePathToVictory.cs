/*
 * UI state for the path-to-victory screen over the starmap. Pushing it clears states back to the
 * starmap, builds the victory SWF, subscribes to guided-tutorial messages and hides 2D fleet
 * icons; presenting turns blur on, popping turns it off and restores icons, and unloading
 * unsubscribes. Escape closes the movie and pops the state.
 */
using LedCSharp;
using Velnoto;

public class UIStatePathToVictory : UIState
{
    SWFPathToVictory swfPathToVictory;

    public UIStatePathToVictory()
        : base(string.Empty)
    {
    }

    public override void OnPushed(UIState from)
    {
        ClearUntil<UIStateStarmap>(false);
        // Builds the screen in normal mode; callers can pass true for end-game content.
        SetEndGameMode(false);
        VelnotoGame.Get().MsgSink.RegisterObserver<MessageGuidedTutorial>(this, -1);
        // Hidden here and restored in OnPopped, so the two must stay paired.
        GameStage.Ref.GetStage<StageGalaxyView>().fleetIcons2D.hideIcons = true;
    }

    /// <summary>
    /// Each call adds the SWF through AddSWF and fills all its sections, with value choosing
    /// end-game victories, civ data and mode.
    /// </summary>
    public void SetEndGameMode(bool value)
    {
        swfPathToVictory = AddSWF<SWFPathToVictory>(string.Empty, true, false);
        swfPathToVictory.PopulateVictories(value);
        swfPathToVictory.FillVictoryDetails();
        swfPathToVictory.FillScreen();
        swfPathToVictory.FillCivsData(value);
        swfPathToVictory.FillTimeLineData();
        swfPathToVictory.SetEndGameMode(value);
    }

    public override void OnPresented(UIState from)
    {
        this.Blur(true, new SWFMovie[] { GetSWF<SWFEmpireTopBar>(), GetSWF<SWFMultiplayerBar>() });
    }

    public override void OnPopped(UIState to)
    {
        Blur(false);
        GameStage.Ref.GetStage<StageGalaxyView>().fleetIcons2D.hideIcons = false;
    }

    public override void OnUnload()
    {
        // Matches the registration in OnPushed with the same -1 argument.
        VelnotoGame.Get().MsgSink.UnregisterObserver<MessageGuidedTutorial>(this, -1);
        base.OnUnload();
    }

    public override bool OnEscape()
    {
        // The movie is closed before the state pops; returning true marks Escape as handled.
        swfPathToVictory.Close();
        PopState();
        return true;
    }

    protected override void ApplyKeyboardScheme()
    {
        base.ApplyKeyboardScheme();

        // Esc to go back to starmap
        LogitechKeyboardManager.Get().GetKeys(LGKey.ESC, 0, 14).ForEach(delegate(LogitechKey k)
        {
            k.Set(LGColors.GENERIC_LightBlue, 1.0f);
        });

        // Civ selected
        if (swfPathToVictory.showKnownCivs)
        {
            // Z key i mirrors slot i of knownCivs; slots holding -1 are skipped, so their key is
            // not set.
            for (int i = 0; i < swfPathToVictory.knownCivs.Length; ++i)
            {
                if (swfPathToVictory.knownCivs[i] == -1) continue;

                // The civ value, cast to uint, is turned into the key colour by Utils.IntToColor.
                LogitechKeyboardManager.Get().GetKey(LGKey.Z, i).Set(Utils.IntToColor((uint)swfPathToVictory.knownCivs[i]), 1.0f);
            }
        }

        // Flush runs after every key colour above is set.
        LogitechKeyboardManager.Get().Flush();
    }

    public override void OnMessage(Message message)
    {
        if (message.IsType<MessageGuidedTutorial>())
        {
            MessageGuidedTutorial m = message.Cast<MessageGuidedTutorial>();
            // Any earlier guided tutorial is disabled in both branches; a new one starts only when
            // the SWF accepts the widget key.
            if (swfPathToVictory.IsValidWidgetKeyToFocus(m.widgetToFocusKey))
            {
                swfPathToVictory.DisableGuidedTutorial();
                swfPathToVictory.StartGuidedTutorial(m);
            }
            else
            {
                swfPathToVictory.DisableGuidedTutorial();
            }
        }
        // Base handling runs for every message, including tutorial ones.
        base.OnMessage(message);
    }
}
