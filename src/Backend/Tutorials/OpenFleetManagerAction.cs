/*
 * Tutorial action that clears any fleet selection and then pushes the fleet management UI state.
 */
using Backend.Core;
using UnityEngine;

namespace Backend.Tutorials
{

  /// <summary>
  /// Open the Fleet Management screen
  /// </summary>
  public class OpenFleetManagerAction : TriggerableActionBase
  {

    public Universe localUniverse;

    public OpenFleetManagerAction()
    {

    }

    /// <summary>
    /// Keeps the given universe; the parameterless constructor leaves localUniverse null.
    /// </summary>
    public OpenFleetManagerAction(Universe universe)
    {

      localUniverse = universe;

    }

    public override void Execute()
    {

      VisualFleet.RequestUnselectAllVisualFleets();

      UIManager.Get().PushState<UIStateFleetManagement>();

    }
  }
}
