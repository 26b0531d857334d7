/*
 * Galaxy-view indicator for a fleet. RefreshVisual anchors it to the 3D fleet icon that the galaxy
 * view holds for the fleet's visual counterpart. If the fleet manager is not tracking the fleet,
 * only a warning is logged and visualObj keeps its current value. A click always transitions the
 * camera to the fleet's backend position, converted into galaxy space.
 */
using Backend.Fleets;
using UnityEngine;

public class GameWorldFleetIndicator : GameWorldIndicator {

	public GameWorldFleetIndicator() {
	}

	override public void RefreshVisual() {
		base.RefreshVisual();
		StageGalaxyView galaxyView = GameStage.Ref.GetStage<StageGalaxyView>();

		Backend.Fleets.Fleet fleet = GetContext();
		if ( fleet == null ) {
			Reporter.LogError( "GameWorldFleetIndicator error: Fleet context is null!!!" );
			return;
		}

		if ( galaxyView.fleetsManager.IsFleetTracked( fleet ) ) {
			VisualFleet visualFleet = galaxyView.fleetsManager.GetVisualFleet( fleet );
			FleetIconStarSystem2 systemFleetIcon = galaxyView.fleetIcons3D.GetFleetIcon( visualFleet );
			// With no icon for this visual fleet, visualObj becomes null, and UpdateIndicators
			// then skips the indicator for that frame.
			this.visualObj = systemFleetIcon == null ? null : systemFleetIcon.transform;
		}
		else if ( fleet != null )
			Debug.LogWarning( "T" + fleet.universe.turn + ": WorldFleetIndicator (" + type + ") <Fleet not found>:" + fleet.ToString() );
	}

	public Fleet GetContext() {
		return this.trackedObj.obj as Fleet;
	}

	override public uint GetColor() {
		if ( LinkTable.Get().GetLinkAsBool( type.ToString(), (int) LinkTable.IndicatorData.NationColor ) ) {
			Fleet fleet = trackedObj.obj as Fleet;
			// The owner's race color is used only when the link table enables NationColor for this
			// type; otherwise the base white is returned.
			uint color = fleet.owner.race.color;
			return color;
		}

		return base.GetColor();
	}

	override public void OnClick() {
		StageGalaxyView galaxyView = GameStage.Ref.GetStage<StageGalaxyView>();
		// The backend position is converted with Utils.Vec3ToInvVector3 and scaled by the galaxy
		// scale to get the world point the camera moves to.
		var position = Utils.Vec3ToInvVector3( this.GetContext().Position ) * galaxyView.setup.scaleGalaxy;
        galaxyView.galaxyCameraController.StartTransitionTo( position, 0f );
	}
}
