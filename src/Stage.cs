/*
 * Base component for game stages. It localises displayName on Start, gives subclasses empty
 * virtual lifecycle hooks, and removes itself from GameStage.Ref when destroyed.
 */
using UnityEngine;

public class Stage : MonoBehaviour, IMessageReceiver
{
  public string displayName;
  public Transform cameraObj;
  public bool useMainCamera;
  public UUIState uiPrefab;
  protected bool executingTransition;

  public virtual void Start()
  {
    // After Start, displayName holds whatever the localisation lookup returns for the value set in
    // the Inspector.
    this.displayName = Localization.Get().GetText(this.displayName);
  }

  public bool IsTransitioning()
  {
    return this.executingTransition;
  }

  public virtual void OnStageLoaded()
  {
  }

  public virtual void OnStagePreEnable()
  {
  }

  public virtual void OnStageEnabled()
  {
  }

  public virtual void OnStageDisabled()
  {
  }

  public virtual void Update()
  {
  }

  public virtual void End()
  {
  }

  /// <summary>
  /// Subclasses that override OnStageDestroyed must call base to keep the removal from
  /// GameStage.Ref.
  /// </summary>
  private void OnDestroy()
  {
    this.OnStageDestroyed();
  }

  public virtual void OnStageDestroyed()
  {
    if (!(GameStage.Ref != null))
      return;
    GameStage.Ref.Remove(this);
  }

  public virtual void OnMessage(Message message)
  {
  }
}
