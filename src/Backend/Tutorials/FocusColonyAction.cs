/*
 * A tutorial action that focuses the camera on a colony's planet and then opens that planet's
 * view.
 */
namespace Backend.Tutorials
{
    public class FocusColonyAction : TriggerableActionBase
    {
        public int colonyID;
        public Core.Universe localUniverse;

        public FocusColonyAction() { }

        public FocusColonyAction(Core.Universe universe, object colonyID)
        {
            this.colonyID = int.Parse(colonyID.ToString());
            this.localUniverse = universe;
        }

        public override void Execute()
        {
            // The object is looked up by ID and cast with as, so an object that is not a planet
            // yields null.
            Galaxy.Planet targetPlanet = localUniverse.GetObject(colonyID) as Galaxy.Planet;
            Core.Client.Get().DispatchMessage(new MessageCameraFocuser(targetPlanet, new System.Collections.Generic.List<int>()));
            // The planet view is sent after the camera focus and asks to wait for the camera.
            Core.Client.Get().DispatchMessage(new MessageEnterPlanetView(targetPlanet, true));
        }
    }
}
