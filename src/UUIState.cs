/*
 * Base for UI state components with empty virtual hooks; activateOnStage is restricted to Stage
 * subclasses.
 */
using UnityEngine;

public class UUIState : MonoBehaviour
{
  [TypeReferences.ClassExtends(typeof (Stage))]
  public TypeReferences.ClassTypeReference activateOnStage;

  public virtual void OnLoaded()
  {
  }

  public virtual void OnUnloaded()
  {
  }

  public virtual void OnShow()
  {
  }

  public virtual void OnHide()
  {
  }
}
