
/// <summary>
/// Message with an empty name that carries a visual fleet and a galaxy view state passed in at
/// construction, both exposed as read-only properties.
/// </summary>
public class MessageOnFleetAction : Message
{
    private VisualFleet fleet;
    private StageGalaxyView.State starSystemInitialState;
    

    public MessageOnFleetAction(StageGalaxyView.State initialState, VisualFleet fleet) : base(string.Empty)
    {
        this.starSystemInitialState = initialState;
        this.fleet = fleet;
    }

    public StageGalaxyView.State InitialState
    {
        get
        {
            return this.starSystemInitialState;
        }
    }

    public VisualFleet GetFleet
    {
        get
        {
            return this.fleet;
        }
    }
}
