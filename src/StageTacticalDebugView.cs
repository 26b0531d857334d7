/// <summary>
/// Waiting stage of a tactical-only run: the game loads straight into it, and the sequencer
/// switches to the tactical view when a battle that is not simulated starts while it is current.
/// </summary>
public class StageTacticalDebugView : Stage
{
}
