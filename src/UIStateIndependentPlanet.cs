using Backend.Civilizations;
using Backend.Core;

/// <summary>
/// Modal popup with an independent civilization's planet, protector and investment options.
/// Closing it tells the sequencer that the popup it waits for is gone.
/// </summary>
public class UIStateIndependentPlanet : UIState
{
    public static string Identifier = "UIStateIndependentPlanet";

    private readonly IndependentCivilization civ;

    public UIStateIndependentPlanet(IndependentCivilization civ) : base(string.Empty)
    {
        this.civ = civ;
    }

    public override void OnPushed(UIState from)
    {
        Modal = true;
        AddSWF<SWFIndependentPlanet>().ShowInfo(civ);
    }

    public override bool OnEscape()
    {
        PopState();
        return true;
    }

    public override void OnPopped(UIState to)
    {
        Client.Get().DispatchMessage(new MessageOnScreenClosed(Identifier));
    }
}
