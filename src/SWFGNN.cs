/*
 * Drives a Flash movie in both directions. Host code calls methods here that forward to named SWF
 * functions through CallSWFMethod. The movie in turn calls public methods such as BlackFadeEnded,
 * OnEnterEndCallback and OnJokeAnimationEnded, and each of these fires whichever delegate the host
 * has set. OnUpdate counts elapsed time and asks for the skip button once a key is pressed or five
 * seconds pass, and Reset restarts that count. Without a game stage at construction, the class
 * skips its timing and uses a fixed year.
 */
using System.Collections.Generic;

public class SWFGNN : SWFMovie, IMessageReceiver
{
	public delegate void DelegateCallback();

	private float time;

	private float timerToSkip = 1f;

	/// <summary>
	/// Set to false at construction when no game stage exists. That turns off OnUpdate's timing and
	/// the universe lookup for the year.
	/// </summary>
	private bool playingOnGame = true;

	public DelegateCallback onStarEndDelegate;

	public DelegateCallback onBlackFadeEnded;

	public DelegateCallback showSkipButtonCallback;

	public System.Action onJokeAnimationEnd;

	public SWFGNN(string swfPath)
		: base(swfPath, Scaleform.ScaleModeType.SM_ShowAll)
	{
		if (GameStage.Ref == null)
		{
			playingOnGame = false;
		}
	}

	public void FadeToBlack()
	{
		CallSWFMethod("FadeToBlack");
	}

	public void BlackFadeEnded()
	{
		if (onBlackFadeEnded != null)
		{
			onBlackFadeEnded();
		}
	}

	public void ShowMessage(string title, string text = "", string portraitIdentifier = "generic", bool reset = false)
	{
		timerToSkip = 1f;
		// The SWF function receives text before title, the reverse of this method's parameter
		// order.
		CallSWFMethod("ShowMessage", text, title, GetCurrentYear(), portraitIdentifier, reset);
	}

	private int GetCurrentYear()
	{
		int result = 2015;
		if (playingOnGame)
		{
			result = Backend.Core.Client.GetUniverse().CurrentYear;
		}
		return result;
	}

	public override void OnUpdate()
	{
		base.OnUpdate();
		if (playingOnGame)
		{
			time += UnityEngine.Time.deltaTime;
			if (timerToSkip >= 0f)
			{
				timerToSkip -= UnityEngine.Time.deltaTime;
			}
			// This test runs every frame, so once five seconds have passed the callback fires on
			// every update until Reset zeroes time. A key press made while Escape is held does not
			// count.
			if ((!GameInput.Get().GetKey(UnityEngine.KeyCode.Escape) && GameInput.Get().IsAnyKeyPressed()) || time >= 5f)
			{
				if (showSkipButtonCallback != null)
				{
					showSkipButtonCallback();
				}
			}
		}
	}

	public void OnEnterEndCallback()
	{
		Stop();
		if (onStarEndDelegate != null)
		{
			onStarEndDelegate();
		}
	}

	public void ResetScreen()
	{
		CallSWFMethod("ResetScreen");
	}

	public void ShowSubtitle(string subtitle)
	{
		CallSWFMethod("UpdateSubtitles", subtitle);
	}

	public void ShowImage(string image)
	{
		// An empty name is sent as "empty", the same value HideImage passes.
		if (image == string.Empty)
		{
			image = "empty";
		}
		CallSWFMethod("UpdateEventType", image);
	}

	public void ChangeSide(string side)
	{
		CallSWFMethod("UpdateCameraSide", side);
	}

	public void ShowBadJoke(string badJoke)
	{
		CallSWFMethod("UpdateBadJoke", badJoke);
	}

	public void HideImage()
	{
		ShowImage("empty");
	}

	public void GoToAndPlay(int frame)
	{
		CallSWFMethod("gotoAndPlay", frame);
	}

	public void GoToAndStop(int frame)
	{
		CallSWFMethod("gotoAndStop", frame);
	}

	public void Stop()
	{
		CallSWFMethod("Stop");
	}

	public void ShowSkipButton(bool show)
	{
		UIManager.Get().GetState<UIStateGNN>().ShowSkipButton(show);
	}

	public void SetRankingData(List<KeyValuePair<int, int>> bestScores, string title, string subtitle)
	{
		FlashString.Clear();
		FlashString.Append(title);
		FlashString.Append(subtitle);
		// Builds an outer struct holding the title, the subtitle and one inner struct per score,
		// in list order, each with race name, colour, icon index and score.
		FlashString.PushStruct();
		for (int i = 0; i < bestScores.Count; i++)
		{
			Backend.Civilizations.MajorCivilization majorCivilization = Backend.Core.Client.GetUniverse().GetCivilizationByID(bestScores[i].Key) as Backend.Civilizations.MajorCivilization;
			FlashString.PushStruct();
			FlashString.Append(majorCivilization.race.Name);
			FlashString.Append(majorCivilization.race.color);
			FlashString.Append(majorCivilization.race.iconIndexInUI);
			FlashString.Append(bestScores[i].Value);
			FlashString.PopStruct();
		}
		FlashString.PopStruct();
		CallSWFMethod("SetRankingData", FlashString.ToString());
	}

	public void OnJokeAnimationEnded()
	{
		if (onJokeAnimationEnd != null)
		{
			onJokeAnimationEnd();
		}
	}

	public void Reset()
	{
		time = 0f;
		CallSWFMethod("ResetScreen");
	}
}
