/*
 * Tutorial action that clears any fleet selection and then opens the spy screen, which is the
 * UIStateEspionage state.
 */
using Backend.Core;

namespace Backend.Tutorials
{

  /// <summary>
  /// Open the Spy Management screen
  /// </summary>
  public class OpenSpyManagerAction : TriggerableActionBase
  {

    public Universe localUniverse;

    public OpenSpyManagerAction()
    {

    }

    /// <summary>
    /// Keeps the given universe; the parameterless constructor leaves localUniverse null.
    /// </summary>
    public OpenSpyManagerAction(Universe universe)
    {

      localUniverse = universe;

    }

    public override void Execute()
    {

      VisualFleet.RequestUnselectAllVisualFleets();

      UIManager.Get().PushState<UIStateEspionage>();

    }
  }
}
