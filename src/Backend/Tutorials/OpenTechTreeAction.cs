using Backend.Core;
using Backend.Research;

namespace Backend.Tutorials
{
    /// <summary>
    /// Opens the research tech tree
    /// </summary>
    public class OpenTechTreeAction : TriggerableActionBase
    {
        /// <summary>
        /// local universe on which was installed the instance
        /// </summary>
        public Universe localUniverse;

        /// <summary>
        /// Default constructor
        /// </summary>
        public OpenTechTreeAction()
        {
        }

        /// <summary>
        /// Default Constructor with parameters
        /// </summary>
        /// <param name="universe">Universe.</param>
        public OpenTechTreeAction(Universe universe)
        {
            // Kept for the action's use; Execute does not read it.
            localUniverse = universe;
        }

        /// <summary>
        /// initiate the action to be performed
        /// </summary>
        public override void Execute()
        {
            //Clear Fleet selection
            VisualFleet.RequestUnselectAllVisualFleets();

            
            //Open tech tree
            GameStage.Ref.SetCurrent<StageResearchView>();
            // Fleets are unselected first so no fleet selection remains behind the research view,
            // which opens straight onto the tech tree with normal origin and no preselected tech
            // (-1).
            GameStage.Ref.GetStage<StageResearchView>().Launch(StageResearchView.ResearchState.TECH_TECHTREE, string.Empty, -1, ResearchComponent.NewTechOrigin.NORMAL);
        }
    }
}
