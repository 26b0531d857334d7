/*
 * Shows a hologram of the given ship under this object. SetHoloShip destroys the previous hologram
 * and loads the hull's hologram prefab with the owner's race name filled in. It then puts the
 * hologram on the Holographic layer and sets all four shield sides from the ship's shield
 * integrity.
 */
using UnityEngine;
using Backend;
using Backend.Tactical;

public class TacticalHolographicCamera : MonoBehaviour
{
	
	HolographicShip holographicShip;

	// Use this for initialization
	void Start () {
	
	}
	
	// Update is called once per frame
	void Update () {
	
	}
	
	
	public void SetHoloShip(TacticalShipVisual shipVisual)
	{
		TacticalShip ss = shipVisual.Ship;
		if (holographicShip != null)
		{
			Destroy(holographicShip.gameObject);
		}


        try
        {
            string civ = ss.owner.race.filename.ToLower(); 
            var hologram = ss.baseShip.blueprint.hull.hologram.Replace("%civ%", civ);
            holographicShip = Instantiate(AssetManager.Get().Resource<GameObject>(hologram, true)).GetComponent<HolographicShip>();
        }
        catch
        {
            // Any exception above retries the load with human in place of the race name.
            string civ = "human";
            var hologram = ss.baseShip.blueprint.hull.hologram.Replace("%civ%", civ);
            holographicShip = Instantiate(AssetManager.Get().Resource<GameObject>(hologram, true)).GetComponent<HolographicShip>();
        }
		

		holographicShip.gameObject.layer = LayerMask.NameToLayer("Holographic");
		holographicShip.transform.parent = this.gameObject.transform;

		for(int i = 0; i < 4; ++i)
		{
			holographicShip.shieldSides[i].material.SetFloat("_AddFactor", ss.shieldIntegrity);
		}	
	}
}
