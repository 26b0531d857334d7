/*
 * Tutorial action that clears any fleet selection and then opens the known settlements screen,
 * which is the UIStateKnownPlanets state.
 */
using Backend.Core;
using Backend.Settlements;

namespace Backend.Tutorials
{

  /// <summary>
  /// Open the Known Settlements Management screen
  /// </summary>
  public class OpenKnownSettlementsManagerAction : TriggerableActionBase
  {

    public Universe localUniverse;

    public OpenKnownSettlementsManagerAction()
    {

    }

    /// <summary>
    /// Keeps the given universe; the parameterless constructor leaves localUniverse null.
    /// </summary>
    public OpenKnownSettlementsManagerAction(Universe universe)
    {

      localUniverse = universe;

    }

    public override void Execute()
    {

      VisualFleet.RequestUnselectAllVisualFleets();

      UIManager.Get().PushState<UIStateKnownPlanets>();
    }
  }
}
