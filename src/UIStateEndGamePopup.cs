/*
 * Shows the end-of-game popup and plays its audio. On escape it either finishes the game or passes
 * escape to the council state. The constructor stores the popup text, image path, audio key and
 * civilization, and OnPushed fills the popup and starts the audio. RequestContinuePlaying sets the
 * flag that OnEscape reads to make that choice.
 */
#region

using Backend;
using Backend.Civilizations;
using Backend.Core;
using UnityEngine;

#endregion

public class UIStateEndGamePopup : UIState {
    public static string Identifier = "UIStateEndGamePopup";

    private SWFVictoryPopup swfVictoryPopup;

    private string title = string.Empty;
    private string description = string.Empty;
    private string imagePath = string.Empty;
    private string audioKey;
    private MajorCivilization civilization;
    private AudioSourceConfig audioSourceConfig;
    private bool continuePlaying;

    public UIStateEndGamePopup(string title, string description, string imagePath, string audioKey, MajorCivilization civ) : base(string.Empty) {
        Debug.Log("title: " + title);
        Debug.Log("description: " + description);
        Debug.Log("imagePath: " + imagePath);
        Debug.Log("victoryAudio: " + audioKey);
        this.title = title;
        this.description = description;
        this.imagePath = imagePath;
        this.audioKey = audioKey;
        this.civilization = civ;
    }

    public override void OnPushed(UIState from) {
        Modal = true;

        swfVictoryPopup = AddSWF<SWFVictoryPopup>();
        swfVictoryPopup.Fill(title, description, imagePath, civilization);
        // Holds "Russian/" when the voice language is Russian and is empty otherwise. It is passed
        // with the title-cased race name to the audio call.
        string speakerRaceName = Localization.Get().GetCurrentVoiceLanguage().Name == "Russian" ? "Russian/" : string.Empty;

        string shieldResource = Utils.ToTitleCase(civilization.race.filename);
        audioSourceConfig = AudioManager.Ref.Play(audioKey, null, false, shieldResource, speakerRaceName);
    }

    public override bool OnEscape() {
        if (audioSourceConfig != null) {
            audioSourceConfig.Stop();
        }
        // The popup is popped before the game finishes or the council state handles escape.
        PopState();
        // Without a continue request the game finishes using the popup's title screen. Otherwise
        // escape is passed to the council state when UIManager returns one.
        if (!continuePlaying) {
            var game = VelnotoGame.Get();
            game.FinishGame(swfVictoryPopup.titleScreen);
        } else {
            if (UIManager.Get().GetState<UIStateGalacticCouncil>() != null) {
                UIManager.Get().GetState<UIStateGalacticCouncil>().OnEscape();
            }
        }

        return true;
    }

    public override void OnPopped(UIState to) {
        // Let listeners know that the victory splash has been closed
        Client.Get().DispatchMessage(new MessageOnScreenClosed(Identifier));
    }

    public void RequestContinuePlaying() {
        if (NetworkLayer.Get().IsSinglePlayer() && Client.GetLocalPlayerCivilization().IsAlive)
        {
            // going to only allow to "Continue Playing" in single player games while your player is still alive
            continuePlaying = true;
        }
    }
}
