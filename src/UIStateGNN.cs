/// <summary>
/// Hosts the SWFGNN movie and a skip button as a UI state. OnPushed creates both SWFs, hides the
/// tutorial and starts with the button hidden and unlabelled, so the button methods need OnPushed
/// to run first. OnDemoted shows the tutorial again. A "gnn" video-ended message, observed only if
/// a game stage existed at construction, starts the fade to black. Escape clears the skip callback,
/// then ends the view stage.
/// </summary>
public class UIStateGNN : UIState
{
	private SWFGNN swfGNN;

	private SWFBackButton swfNextButton;

	public SWFGNN GNN
	{
		get
		{
			return swfGNN;
		}
	}

	public UIStateGNN()
		: base(string.Empty)
	{
		if (GameStage.Ref != null)
		{
			Backend.Core.Client.Get().RegisterMessageObserver<MessageOnVideoEnded>(this, -1);
		}
	}

	public override void OnPushed(UIState from)
	{
		swfGNN = AddSWF<SWFGNN>(string.Empty, true, false);
		UIManager.Get().HideTutorial();
		swfNextButton = AddSWF<SWFBackButton>(string.Empty, true, false);
		ShowSkipButton(false);
		SetSkipButtonLabel(string.Empty);
	}

	public void ShowSkipButton(bool show)
	{
		swfNextButton.Visible = show;
	}

	public void SetSkipButtonLabel(string labelName)
	{
		swfNextButton.SetLabel(labelName);
	}

	public void SetOnSkipCallback(SWFBackButton.DelegateCallback OnSkipButton)
	{
		swfNextButton.onButtonCallback = OnSkipButton;
	}

	public override bool OnEscape()
	{
		swfNextButton.onButtonCallback = null;
		GameStage.Ref.GetStage<StageGNNView>().End();
		return true;
	}

	public override void OnMessage(Message message)
	{
		if (message.IsType<MessageOnVideoEnded>())
		{
			MessageOnVideoEnded messageOnVideoEnded = (MessageOnVideoEnded)message;
			if (messageOnVideoEnded.identifier == "gnn")
			{
				GNN.FadeToBlack();
			}
		}
	}

	public override void OnDemoted(UIState by)
	{
		base.OnDemoted(by);
		UIManager.Get().ShowTutorial();
	}
}
