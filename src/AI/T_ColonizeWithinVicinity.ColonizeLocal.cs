namespace AI {
	using Backend.Fleets;
	using Backend.Galaxy;
	using System.Collections.Generic;
	using System.Linq;

	public partial class T_ColonizeWithinVicinity : Task {
		/// <summary>
		/// A colony ship orbiting in a star system that holds a listed, untaken planet without
		/// hostiles settles the best such planet first (on the spot or after a local move), before
		/// ships are matched with targets across the galaxy. The ships used are added to usedShips.
		/// </summary>
		private void ucpColonizeLocal(List<Ship> usedShips, float lifeSupportBonus) {
			bool foodPicky = (float)planner.player.civilization.GetRacialPerkValue("perk_food_consumption_modifier") < 1f && lifeSupportBonus < 1f;
			foreach (Ship ship in planner.player.awareness.GetColonyShips()) {
				Fleet fleet = ship.GetFleet();
				if (fleet == null || fleet.orbiting == null || usedShips.Contains(ship)) {
					continue;
				}
				Star star = fleet.orbiting.GetStar();
				PlanetEntry entry = planner.player.blackboard.PlanetsToColonize.FirstOrDefault(p =>
					p.status == PlanetEntry.PlanetEntryStatus.NONE && p.rating > 0f && p.kpd.HomeStar == star &&
					(!foodPicky || ProductionGrid.GetTotalProductionPoints(p.kpd.PlanetBase, ProductionSquare.SquareType.Food, planner.player.civilization) >= 1f) &&
					planner.player.awareness.GetPathHostileFirepower(fleet, p.kpd.PlanetBase) == 0f);
				if (entry == null) {
					continue;
				}
				if (fleet.orbiting == entry.kpd.PlanetBase) {
					planner.player.Send(new ActionColonize(ship, entry.kpd.PlanetBase));
					entry.status = PlanetEntry.PlanetEntryStatus.COLONIZED;
				} else if (this.fm.Move(new ShipList(ship), entry.kpd.PlanetBase, MoveType.Colonize, MoveFlags.Report, SelectFlags.ColonyShips)) {
					entry.status = PlanetEntry.PlanetEntryStatus.ACCEPTED;
				} else {
					continue;
				}
				usedShips.Add(ship);
			}
		}
	}
}
