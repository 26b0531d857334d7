/*
 * Modal UI state that shows the ship upgrade popup over the galaxy view. OnPushed creates the
 * popup, blurs the scene and disables galaxy zoom. ShowUpgradePopup needs that popup and fills it
 * with upgradeable ships grouped by blueprint. OnPopped undoes the blur and zoom lock and empties
 * the ship list.
 */
using UnityEngine;
using System.Collections.Generic;
using Backend.Fleets;
using Backend.Core;

public class UIStateShipUpgradePopup : UIState {
	public static new string Identifier = "UIStateShipUpgradePopup";
	private SWFShipUpgradePopup swfShipUpgradePopup = null;
	/// <summary>
	/// Accumulates across ShowUpgradePopup calls until OnPopped clears it.
	/// </summary>
	private List<Ship> totalShips = new List<Ship>();
	
	public UIStateShipUpgradePopup() : base(string.Empty){
		Modal = true;
	}
	
	public override void OnPushed (UIState from) {
		swfShipUpgradePopup = AddSWF<SWFShipUpgradePopup>(string.Empty);
		Blur(true, swfShipUpgradePopup, GetSWF<SWFTooltip>());

		GameStage.Ref.GetStage<StageGalaxyView>().galaxyCameraController.setUserZoomInteraction(false);
    }

    public void ShowUpgradePopup(List<Ship> ships, bool selectFleetAfterUpgrade)
    {
		totalShips.AddRange(ships);
        List<ShipBlueprint> blueprints = new List<ShipBlueprint>();
		Dictionary<int, List<int>> blueprintIDVisualFleetIDMap = new Dictionary<int, List<int>>();
        // Example: ships 1 and 2 on upgradeable blueprint 7 and ship 3 on a blueprint with no
        // upgrade give blueprints [7] and the map {7: [1, 2]}; the map values are ship IDs.
        foreach (Ship s in totalShips)
        {
            if (s.blueprint.blueprintUpgradedBy != null)
            {
                ShipBlueprint currentBlueprint;
                currentBlueprint = blueprints.Find(p => p.ID == s.blueprint.ID);

                if (currentBlueprint == null)
                {
                    blueprints.Add(s.blueprint);
					
					blueprintIDVisualFleetIDMap[s.blueprint.ID] = new List<int>();
					blueprintIDVisualFleetIDMap[s.blueprint.ID].Add(s.ID);
                }
				else {
					blueprintIDVisualFleetIDMap[s.blueprint.ID].Add(s.ID);
				}
            }
        }

		swfShipUpgradePopup.Fill(blueprints, blueprintIDVisualFleetIDMap, selectFleetAfterUpgrade);
    }
    
    public override void OnPopped (UIState to){
		totalShips.Clear();
		Blur(false, swfShipUpgradePopup, GetSWF<SWFTooltip>());
		GameStage.Ref.GetStage<StageGalaxyView>().galaxyCameraController.setUserZoomInteraction(true);
	}

    public override bool OnEscape(){
		PopState();
		// Reports the closing under this state's Identifier after popping.
		Client.Get().DispatchMessage(new MessageOnScreenClosed(Identifier));
        return true;
    }
}
