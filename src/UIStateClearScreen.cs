/// <summary>
/// UI state that calls Clear as soon as it is pushed.
/// </summary>
public class UIStateClearScreen : UIState
{
	public UIStateClearScreen() : base("UIStateClearScreen")
	{
	}

	public UIStateClearScreen(string stateName) : base(stateName)
	{
	}

	public override void OnPushed(UIState from)
	{
		Clear();
	}
}
