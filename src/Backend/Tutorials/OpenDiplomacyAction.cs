/*
 * Tutorial action that, when executed, clears the fleet selection, makes the diplomacy view the
 * current stage and then launches it with -1.
 */
namespace Backend.Tutorials
{
    /// <summary>
    /// Opens the diplomacy window
    /// </summary>
    public class OpenDiplomacyAction : TriggerableActionBase
    {
        public Backend.Core.Universe localUniverse;

        public OpenDiplomacyAction()
        {
        }

        public OpenDiplomacyAction(Backend.Core.Universe universe)
        {
            this.localUniverse = universe;
        }

        public override void Execute()
        {
            // Dispatches a selection message carrying no fleet, which clears any selected fleet
            // before the stage changes.
            VisualFleet.RequestUnselectAllVisualFleets();
            GameStage.Ref.SetCurrent<StageDiplomacyView>();
            GameStage.Ref.GetStage<StageDiplomacyView>().Launch(-1);
        }
    } 
}
