/*
 * Tutorial action that clears any fleet selection and then pushes the empire management UI state.
 */
using Backend.Core;

namespace Backend.Tutorials
{
  /// <summary>
  /// Open the empire manager screen
  /// </summary>
  public class OpenEmpireManagerAction : TriggerableActionBase
  {

    public Universe localUniverse;

    public OpenEmpireManagerAction()
    {

    }

    /// <summary>
    /// Keeps the given universe; the parameterless constructor leaves localUniverse null.
    /// </summary>
    public OpenEmpireManagerAction(Universe universe)
    {

      localUniverse = universe;

    }

    public override void Execute()
    {

      VisualFleet.RequestUnselectAllVisualFleets();

      UIManager.Get().PushState<UIStateEmpireManagement>();
    }
  }

}
