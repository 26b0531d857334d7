/// <summary>
/// UI screen contract with a name, owning UIState, visibility, init and deinit hooks, two update
/// hooks and a SWF path.
/// </summary>
public interface IUIScreen
{
	string Name { get; }

	UIState Owner
	{
		get;
	}

	bool Visible
	{
		get;
	}

	void OnPopped(UIState byState);

	void OnInit();

	void OnDeinit();

	void OnUpdateEx();

	void OnUpdate();

	string GetSWFPath();

	void SetOwner(UIState state);
}
