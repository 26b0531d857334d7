/*
 * Popup movie that turns a player's battle-mode choice into gameplay settings. When Done is
 * clicked, it saves those settings, resumes the pending attack by passing cmd to the combat
 * movie's AttackPopupOk, and then closes the current state through OnEscape.
 */
using UnityEngine;
using Scaleform;

public class SWFTacticalPreferencesPopup : SWFMovie
{
    /// <summary>
    /// The settings group is fetched once when the popup is created and written through on every
    /// Done click.
    /// </summary>
    private SettingsGroup gameplaySettings = UserSettings.GetSettings(UserSettings.Type.Gameplay);

    public SWFTacticalPreferencesPopup(string swfPath)
        : base(swfPath)
    {
        Priority = 2;
        AlwaysOnTop = true;
    }

    /// <summary>
    /// Forwarded unchanged to AttackPopupOk, so whoever opens the popup must set it beforehand.
    /// </summary>
    public string cmd = string.Empty;

    public void Open()
    {
        CallSWFMethod("Open");
    }

    public void OnDoneClicked(int selectedMode, bool dontShowAgain)
    {
        // Mode 0 enables AI and mode 1 disables it, and both reset a tactical camera (3) to
        // strategic (1). Mode 2 forces the tactical camera with AI. Any other value leaves both
        // keys unchanged.
        switch (selectedMode)
        {
            case 0:
                if(gameplaySettings.GetInt("StartCameraMode", -1) == 3)
                {
                    gameplaySettings.Set("StartCameraMode", 1); // Strategic
                }
                gameplaySettings.Set("EnableAI", true);
                break;
            case 1:
                if (gameplaySettings.GetInt("StartCameraMode", -1) == 3)
                {
                    gameplaySettings.Set("StartCameraMode", 1); // Strategic
                }
                gameplaySettings.Set("EnableAI", false);
                break;
            case 2:
                gameplaySettings.Set("StartCameraMode", 3);  // Tactical
                gameplaySettings.Set("EnableAI", true);
                break;
            default:
                break;
        }
        // The checkbox is inverted, so ticking "don't show again" stores false.
        gameplaySettings.Set("ShowFirstBattlePopup", dontShowAgain ? false : true);

        // Saving happens before the attack resumes, so the chosen mode is stored before combat
        // continues.
        UserSettings.Save();

        UIManager.Get().GetState<UIStateCombat>().SWFCombat.AttackPopupOk(cmd);
        UIManager.Get().GetCurrentState().OnEscape();
    }
}
