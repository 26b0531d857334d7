/*
 * For a tutorial key, carries a showAgain flag and a deQueue flag under the CloseTutorial action
 * type, marked immediate like the tutorial-showing action.
 */
namespace Backend.Tutorials
{
    [GameDataAttribute]
    public class ActionTutorialShowAgain : Backend.Core.GameAction
    {
        public bool showAgain;
        public string tutorialKey;
        public bool deQueue;

        public ActionTutorialShowAgain()
        {
        }

        public ActionTutorialShowAgain(bool deQueue, bool showAgain, string tutorialKey, int civOwnerID)
            : base(Backend.Core.ActionType.CloseTutorial, civOwnerID)
        {
            immediate = true;
            this.deQueue = deQueue;
            this.showAgain = showAgain;
            this.tutorialKey = tutorialKey;
        }
    }
}
