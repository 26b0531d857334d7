/*
 * Fades in a look-at IK while the race-selection flag is set, easing LookAtWeight toward 1 and
 * scaling the body, head and eyes weights by it.
 */
using UnityEngine;
using RootMotion.FinalIK;

public class CharacterAnimatorEventListener : MonoBehaviour
{
  public bool RaceSelection;
  float LookAtWeight = 0;
  public LookAtIK lookAt;
  public float BodyWeight = .25f;
  public float HeadWeight = .75f;
  public float EyesWeight = 1f;

  void OnSubAnimState()
  {
  }

  void Speak()
  {
  }

  void ActionEnded()
  {
  }

  void Update()
  {
    if (RaceSelection)
    {
      if (LookAtWeight < 1)
      {
        // Each frame moves a share of 2·deltaTime of the remaining gap: at 60 fps the first step
        // is 0 → about 0.033, so the head weight is about 0.025.
        LookAtWeight = Mathf.Lerp(LookAtWeight, 1f, 2f * Time.deltaTime);

        if (lookAt != null)
        {
          lookAt.solver.bodyWeight = LookAtWeight * BodyWeight;
          lookAt.solver.headWeight = LookAtWeight * HeadWeight;
          lookAt.solver.eyesWeight = LookAtWeight * EyesWeight;
        } 
      }
    }
  }
}
