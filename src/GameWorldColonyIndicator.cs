/*
 * Galaxy-view indicator for a colony: it anchors itself to the galaxy view's object for the
 * colonized planet, can take the owning race's color, and on click steers the galaxy camera to
 * that planet.
 */
using Backend.Settlements;
using UnityEngine;

public class GameWorldColonyIndicator : GameWorldIndicator {

	public GameWorldColonyIndicator() {
	}

	override public void RefreshVisual() {
		base.RefreshVisual();
		StageGalaxyView galaxyView = GameStage.Ref.GetStage<StageGalaxyView>();
		this.visualObj = galaxyView.planets[ ( this.trackedObj.obj as Colony ).ColonizedPlanet.ID ].transform;
	}

	public Colony GetContext() {
		return this.trackedObj.obj as Colony;
	}

	override public uint GetColor() {
		// The owner's race color is used only when the link table enables NationColor for this
		// indicator type's name; otherwise the base white is returned.
		if ( LinkTable.Get().GetLinkAsBool( type.ToString(), (int) LinkTable.IndicatorData.NationColor ) ) {
			Colony colony = trackedObj.obj as Colony;
			uint color = colony.Owner.race.color;
			return color;
		}

		return base.GetColor();
	}

	override public void OnClick() {
		StageGalaxyView galaxyView = GameStage.Ref.GetStage<StageGalaxyView>();
		var tform = galaxyView.planets[ ( this.trackedObj.obj as Colony ).ColonizedPlanet.ID ].transform;
		var position = tform.position;
		// The camera moves only when the planet is off camera or the zoom shows the whole galaxy,
		// so clicking a planet already in view does nothing.
		if( false == Utils.IsVisibleOnCamera( position ) || galaxyView.galaxyCameraController.IsZoomShowingGalaxy() )
			galaxyView.galaxyCameraController.StartTransitionTo( position, 0f );
	}
}
