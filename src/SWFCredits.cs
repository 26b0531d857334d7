/*
 * Runs the credits screen. When added, it switches to the credits music and turns a pipe-separated
 * credits text file from the external asset path into FlashString entries for the movie. When the
 * movie reports the end, it grants an achievement and leaves through the current state's escape
 * handling. Removal restores the main menu music.
 */
using Backend;
using Backend.Achievements;
using UnityEngine;
using Backend.Core;

public class SWFCredits : SWFMovie
{
    public SWFCredits(string swfPath) : base(swfPath, Scaleform.ScaleModeType.SM_ShowAll)
    {
    }

    public override void OnAdded(UIState byState)
    {
        base.OnAdded(byState);
        AudioManager.Ref.Play("MUSIC_CREDITS_MAIN_THEME");

        FillScreen();
    }

    public void OnCreditsEnded()
    {
        Client.Get().SetAchievement(AchievementType.ACH_LIFE_WATCH_CREDITS);
        OnBackClicked();
    }

    private void FillScreen()
    {
        FlashString.Clear();

        // Each line is "type|value", where type is the integer value of a Types member.
        using (System.IO.StreamReader file = new System.IO.StreamReader("" + AssetManager.Get().GetExternalPath() + "Localization/credits.txt"))
        {
            string line;
            int type;
            string value;
            bool firstType = true;

            while ((line = file.ReadLine()) != null)
            {
                // A line without a pipe or with a non-numeric prefix makes the index or int.Parse
                // throw.
                type = int.Parse(line.Split('|')[0]);
                value = line.Split('|')[1];

                if ((int)Types.TITLE == type)
                {
                    // Before every TITLE except on the very first line, two empty PERSON entries
                    // are added as spacing.
                    if (firstType == false)
                    {
                        FlashString.PushStruct();
                        FlashString.Append((int)Types.PERSON);
                        FlashString.Append(string.Empty);
                        FlashString.PopStruct();

                        FlashString.PushStruct();
                        FlashString.Append((int)Types.PERSON);
                        FlashString.Append(string.Empty);
                        FlashString.PopStruct();
                    }
                }

                firstType = false;

                FlashString.PushStruct();
                FlashString.Append(type);
                // PERSON and CENTER_PERSON values are literal names; TITLE and SUBTITLE values are
                // localization keys.
                FlashString.Append((type == (int)Types.PERSON || type == (int)Types.CENTER_PERSON) ? value : Localization.Get().GetText(value));
                FlashString.PopStruct();
            }

            file.Close();
        }

        Debug.Log(FlashString.ToString());
        CallSWFMethod("FillScreen", FlashString.ToString());
    }

    public override void OnRemoved(UIState byState)
    {
        base.OnRemoved(byState);
        AudioManager.Ref.Play("MUSIC_MAIN_MENU");
    }

    public void OnBackClicked()
    {      
        UIManager.Get().GetCurrentState().OnEscape();
    }

    /// <summary>
    /// Member values 0 to 3 match the type field in the credits file.
    /// </summary>
    private enum Types
    {
        TITLE,
        SUBTITLE, 
        PERSON,
        CENTER_PERSON
    }
}
