/*
 * Modal save screen: on push it blurs, adds the save movie with cloud saving off and fills the
 * screen; on pop it clears cloud usage; Escape pops "inGameSave".
 */
using Backend;

public class UIStateInGameSave: UIState
{
	public UIStateInGameSave() : base("UIStateInGameSave")
	{
		Modal = true;
	}


	#region Life Cycle
	public override void OnPushed(UIState from)
	{
		Blur (true);
		swfInGameSave = AddSWF<SWFInGameSave>("", true);
		swfInGameSave.OnSaveToSteamCloud (false);
		swfInGameSave.FillScreen ();
	}

	public override void OnPopped(UIState to)
	{
		TimelineManager.Get ().SetCloudUsage (false);
	}

	public override bool OnEscape()
	{
		UIManager.Get().PopState("inGameSave", true);
		return true;
	}
	#endregion

	#region Members & Constants

	private SWFInGameSave swfInGameSave	= null;


	#endregion
}
