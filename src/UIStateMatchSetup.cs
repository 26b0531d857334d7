/*
 * Builds the match setup screen as a UI state and mirrors it on an RGB keyboard. OnPushed clears
 * earlier movies, adds the setup movie, and adds a chat widget only outside single player. Custom
 * race editing runs as a separate pushed state, and Escape goes to the setup screen's back button.
 * ApplyKeyboardScheme lights Escape, one key block per eligible player and the galaxy seed digits,
 * then flushes.
 */
using UnityEngine;
using Backend.Core;
using Backend.MatchSetup;
using Backend.Notifications;
using Backend.Civilizations;
using System;
using LedCSharp;
using System.Linq;

public class UIStateMatchSetup : UIState
{
    private SWFMatchSetup       swfMatchSetup;
    private SWFChatWidget       swfChatWidget;
	private SWFCustomRacePopup  swfCustomRacePopup;

    public UIStateMatchSetup():base(string.Empty)
    {
	}

	public override void OnPushed(UIState from)
    {
		Clear();

        swfMatchSetup = AddSWF<SWFMatchSetup>(string.Empty);
        swfMatchSetup.InitializeDefaultValues();

        if (NetworkLayer.Get().GetMode() != NetworkLayer.Mode.SinglePlayer)
        {
            swfChatWidget = AddSWF<SWFChatWidget>(string.Empty);
            swfChatWidget.Clear();
            swfChatWidget.SetScreenPosition(SWFChatWidget.Align.CENTER, 1620, 0);
        }
        else if (movies.Contains(swfChatWidget))
        {
            RemoveSWF<SWFChatWidget>();
        }
    }

    public void OpenCustomRacePopup(string baseRace, bool isMatchSetup = false)
    {
		UIStateCustomRacePopup state = PushState(new UIStateCustomRacePopup()) as UIStateCustomRacePopup;
        state.OpenPopup(baseRace, isMatchSetup);
	}

    public override bool OnEscape()
    {
        base.OnEscape();
        swfMatchSetup.OnBtnBackClicked();
        return true;
    }

    /// <summary>
    /// Starting keys for the portrait blocks; there are nine, so at most nine players get one.
    /// </summary>
    public LGKey[] portraitKeys = new LGKey[] 
    { LGKey.ONE, LGKey.THREE, LGKey.FIVE, LGKey.SEVEN, LGKey.NINE, LGKey.D, LGKey.G, LGKey.J, LGKey.L };

    protected override void ApplyKeyboardScheme()
    {
        LogitechKeyboardManager.Get().GetKey(LGKey.ESC).Set(LGColors.GENERIC_LightBlue, 1.0f);

        if (swfMatchSetup != null && swfMatchSetup.Connected)
        {
            int portraitKeyIdx = 0;

            foreach (Player player in Client.GetUniverse().GetPlayers().Values)
            {
                // Once every starting key is used, the loop skips all remaining players.
                if (portraitKeyIdx == portraitKeys.Length)
                    continue;

                // Both race lookups must succeed; if either fails, a warning is logged and the
                // player is skipped without using up a key.
                if (!RaceType.Has(player.raceKey))
                {
                    Client.LogWarning("Race " + player.raceKey + " not found while applying keyboard schemes.");
                    continue;
                }
                
                RaceType race = Client.GetUniverse().GetRaceByKey(player.raceKey);
                if (race == null)
                {
                    Client.LogWarning("Race " + player.raceKey + " not found while applying keyboard schemes.");
                    continue;
                }

                // Only major civilizations and the random race get a block.
                if (race.type != "MajorCivilization" && race.key != "race_random")
                    continue;

                // The first block is 4 keys wide and later ones 2, each 2 rows high. For example,
                // the third eligible player gets FIVE with width 2.
                int size = portraitKeyIdx == 0 ? 4 : 2;
                LogitechKeyboardManager.Get().GetKeys(portraitKeys[portraitKeyIdx++], size, 2).ForEach(k =>
                {
                    k.Set(race.color.IntToColor(), 1.0f);
                });
            }
        }

        LogitechKeyboardManager.Get().GetKeys(KeyZone.Numpad).ForEach(k =>
        {
            k.Reset();
        });

        // The seed's digits become characters, so 4821 lights '4', '8', '2' and '1' in white.
        LogitechKeyboardManager.Get().SetKeys(Client.Config.galaxySeed.ToString().ToCharArray(), 
            LGColors.GENERIC_White_BigBangSeed, 
            1.0f);

        // Flush comes last, after every key colour has been set.
        LogitechKeyboardManager.Get().Flush();
    }
}
