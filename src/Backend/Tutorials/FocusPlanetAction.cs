/*
 * A tutorial action that, when executed, moves the galaxy stage's camera onto the planet whose ID
 * it stores.
 */
using System;
using Backend.Core;

namespace Backend.Tutorials
{
	public class FocusPlanetAction : TriggerableActionBase
	{
		public int planetID;
		public Universe localUniverse;

		public FocusPlanetAction() {}

		public FocusPlanetAction(Universe universe, System.Object planetID)
		{
			// Any object whose text form is an integer works, so "42" or 42 both give 42; other
			// text makes int.Parse throw FormatException.
			this.planetID = int.Parse(planetID.ToString());
			localUniverse = universe;
		}

		public override void Execute()
		{
			StageGalaxyView stageGalaxyView = GameStage.Ref.GetStage<StageGalaxyView>();
			stageGalaxyView.SetCameraOnPlanet(planetID);
		}
	}
}
