/// <summary>
/// Modal options state. Pushing it adds SWFInGameOptions, fills it according to fromTactical, turns
/// blur on and hides the galaxy view's fleet icons. Escape pops the state and shows the icons
/// again. When the state was opened from tactical, popping it tells the tactical combat screen that
/// it has returned from options.
/// </summary>
public class UIStateInGameOptions : UIState
{
	private SWFInGameOptions swfInGameOptions;
	private bool fromTactical;

	public UIStateInGameOptions() : this(false)
	{
	}

	public UIStateInGameOptions(bool fromTactical)
		: base("UIStateInGameOptions")
	{
		this.fromTactical = fromTactical;
		Modal = true;
	}

	public override void OnPushed(UIState from)
	{
		this.swfInGameOptions = base.AddSWF<SWFInGameOptions>(string.Empty);
		this.swfInGameOptions.FillInGameOptions(this.fromTactical);
		base.Blur(true, new SWFMovie[0]);
		GameStage.Ref.GetStage<StageGalaxyView>().fleetIcons2D.hideIcons = true;
	}

	public override void OnPopped(UIState to)
	{
		if (this.fromTactical)
		{
			UIManager.Get().GetState<UIStateTactical>(0, string.Empty).SWFTacticalCombat.OnReturnFromOptions();
		}
	}

	public override bool OnEscape()
	{
		UIManager.Get().PopState(this);
		GameStage.Ref.GetStage<StageGalaxyView>().fleetIcons2D.hideIcons = false;
		return true;
	}
}
