/*
 * Each time the object becomes visible, resets every LightFade in Lights and resets the root
 * node's rotation through MouseRotateRaceSelection.
 */
using UnityEngine;

public class RaceSelectionLightFade : MonoBehaviour
{
  public GameObject[] Lights;
  public Transform RootNode;
  public Quaternion InitialRot;

  void Start()
  {
    InitialRot = RootNode.transform.rotation;

  }

  void OnBecameVisible()
  {
    if (Lights.Length > 0)
    {
      foreach (GameObject lightObject in Lights)
      {
        lightObject.GetComponent<LightFade>().ResetLight();
      }
    }

    if (RootNode)
    {
      RootNode.GetComponent<MouseRotateRaceSelection>().ResetRotation();
    }
  }

  void Update()
  {

  }
}
