/*
 * Diplomacy screen state. When pushed, it clears the UI stack back to the starmap, loads the
 * diplomacy SWF and hides the tutorial, which is shown again when another state demotes it. Escape
 * ends the diplomacy stage, and the keyboard scheme lights keys for known civilizations.
 */
using System.Linq;
using Backend;

public class UIStateDiplomacy : UIState
{
    #region PrivateFields
    SWFDiplomacy swfDiplomacy;
    #endregion PrivateFields

    #region PublicMethods

    public UIStateDiplomacy() : base(string.Empty)
	{
    }

    public override void OnPushed(UIState from)
    {
        ClearUntil<UIStateStarmap>();

        // swfDiplomacy is only assigned here, and LoadDiplomacyData and ApplyKeyboardScheme
        // dereference it, so OnPushed must run before either.
        swfDiplomacy = AddSWF<SWFDiplomacy>("DiplomacyView/");

        UIManager.Get().HideTutorial();
    }

    public override void OnDemoted(UIState by)
    {
        base.OnDemoted(by);

        UIManager.Get().ShowTutorial();
    }


    public override bool OnEscape()
    {
        GameStage.Ref.GetStage<StageDiplomacyView>().End();
        return true;
    }

    public void LoadDiplomacyData()
    {
        swfDiplomacy.SendDiplomacyData();
    }
    #endregion PublicMethods

    #region Keyboard
	protected override void ApplyKeyboardScheme()
	{
		base.ApplyKeyboardScheme();

        LogitechKeyboardManager.Get().GetKeys(LedCSharp.LGKey.ESC, 0, 14).ForEach(k => k.Set(LGColors.GENERIC_LightBlue));

        // Uses half the major civilizations, rounded up: 7 civilizations give 4 columns, so
        // entries 0-3 go on row 0 and every entry from 4 on goes to row 1.
        int columns = UnityEngine.Mathf.CeilToInt(Backend.Core.Client.GetUniverse().Civilizations.Where(m => m.IsMajorCivilization()).Count() / 2f);
        int ri = 0;
        for (int i = 0; i < swfDiplomacy.knownCivs.Length; i++) {
            if (i == columns) {
                ri++;
            }
            // A -1 entry leaves its key unlit but still takes its slot in the grid.
            if(swfDiplomacy.knownCivs[i] == -1) {
                continue;
            }
            LogitechKeyboardManager.Get().GetKey(LedCSharp.LGKey.ONE, ri, i % columns).Set(Utils.IntToColor((uint)swfDiplomacy.knownCivs[i]));
        }
        ri = 0;
        for (int i = 0; i < swfDiplomacy.knownIndp.Length; i++) {
            if (i == columns) {
                ri++;
            }
            if (swfDiplomacy.knownIndp[i] == -1) {
                continue;
            }
            LogitechKeyboardManager.Get().GetKey(LedCSharp.LGKey.A, ri, i % columns).Set(LGColors.GENERIC_White_BigBangSeed);
        }

        // Flush is called once, after every key colour has been set.
        LogitechKeyboardManager.Get().Flush();
	}
	#endregion Keyboard
}
