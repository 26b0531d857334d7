/*
 * Flashes a gradient on a ship's materials. StartUpgradeFX resets a timer that rises six times
 * faster than it falls, and each frame the timer value is written to every material that has the
 * factor property. Rising stops once the timer reaches 1; it then falls below zero and is reset to
 * 0.
 */
using UnityEngine;

public class ShipUpgradeFX : MonoBehaviour {
  float UpgradeSpeed = 2;
  bool Upgrading = false;
  float UpgradeTimer = 0;
  void Start() {
    foreach(Material mat in GetComponent<Renderer>().materials)
      if(mat.HasProperty("_BlankSelectionGradient"))
        mat.SetTexture("_BlankSelectionGradient", AssetManager.Get().Resource<Texture>("ContentPrefabs/ShipBlueprintView/ShipUpgradeGradient.tga"));
  }

  void Update() {
    // With UpgradeSpeed 2, the timer rises at 12 per second and reaches 1 in about 0.08 s, then
    // falls at 2 per second and takes about 0.5 s to return to 0.
    if(Upgrading || UpgradeTimer >= 0) {
      if(Upgrading && UpgradeTimer < 1)
        UpgradeTimer += (Time.deltaTime * UpgradeSpeed * 6.0f);
      else
      {
        Upgrading = false;
        UpgradeTimer -= (Time.deltaTime * UpgradeSpeed);
      }

      foreach(Material mat in GetComponent<Renderer>().materials)
        if(mat.HasProperty("_BlankSelectionFactor"))
          mat.SetFloat("_BlankSelectionFactor", UpgradeTimer);
    } else
      UpgradeTimer = 0;
  }

  public void StartUpgradeFX() {
    Upgrading = true;
    UpgradeTimer = 0;
  }
}
