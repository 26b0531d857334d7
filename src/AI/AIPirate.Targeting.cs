/*
 * Steers pirate fleets against colonies of the given civilizations. DoPlay walks the fleets, and
 * GetTargets builds one Target per reachable colony holding its defending fleets, firepower,
 * priority and jump distance. DoPlay then keeps the best target the fleet is allowed to take on. A
 * fleet already at that target acts through Engage, which chooses between attacking fleets,
 * orbital defences, bombarding and blockading. Any other fleet may travel there or wander near its
 * home colony.
 */
using System.Collections.Generic;
using System.Linq;

namespace AI
{
    public partial class AIPirate
    {
        /// <summary>
        /// Orders the given fleets (with a home planet: only the fleets based there) against the
        /// colonies of the target civilizations within ENGAGE_MAX_TRAVEL star jumps. A fleet at a
        /// target attacks it; otherwise it heads for the best target it can beat, with the race's
        /// engage chance, or wanders around its home colony.
        /// </summary>
        private void DoPlay(List<Backend.Fleets.Fleet> fleets, List<Backend.Civilizations.Civilization> targetCivs, Backend.Galaxy.Planet home)
        {
            // With a home planet given, the pirate colony on it anchors wandering; without one
            // this is null.
            Backend.Civilizations.PirateColony homeColony = home != null ? pciv.pirateColonies.FirstOrDefault(pc => pc.planet == home) : null;
            GameRandom random = this.civilization.GetRandom(2);

            foreach (Backend.Fleets.Fleet f in fleets)
            {
                // Only fleets idle in orbit are considered, and with a home planet only those
                // whose origin is that planet.
                if (f.IsDeleted() || f.InTransit() || f.orbiting == null || (home != null && f.origin != home))
                {
                    continue;
                }
                if (!f.CanAttack() || f.CheckStatusAll(Backend.Fleets.FleetStatus.RequestSent))
                {
                    continue;
                }

                // Targets without firepower are always acceptable; the others must pass
                // ShouldTarget. Higher priority wins and ties go to the shorter distance, so an
                // undefended colony three jumps away beats a defended one a single jump away.
                Target best = GetTargets(f, targetCivs)
                    .Where(t => IsValidTarget(t, f) && (t.firepower <= 0f || ShouldTarget(f, t.firepower)))
                    .OrderByDescending(t => t.priority).ThenBy(t => t.distance).FirstOrDefault();

                if (best != null && best.node == f.orbiting)
                {
                    Engage(f, best);
                    continue;
                }

                if (!f.CanReceiveMoveAction())
                {
                    continue;
                }

                // The engage chance varies per fleet by up to ENGAGE_CHANCES_VARIABILITY around
                // ENGAGE_CHANCES_BASE. When the draw fails or there is no target, the fleet
                // wanders only if it has a home colony.
                float chance = ENGAGE_CHANCES_BASE + ((float)random.NextDouble() * 2f - 1f) * ENGAGE_CHANCES_VARIABILITY;
                Backend.Galaxy.NavigationNode dest = null;
                if (best != null && random.NextDouble() < chance)
                {
                    dest = best.node;
                }
                else if (homeColony != null)
                {
                    dest = PickWanderingTarget(homeColony);
                }

                // No move is sent to the node the fleet already orbits or to a node it cannot
                // reach.
                if (dest != null && dest != f.orbiting && f.CanTravelTo(dest))
                {
                    this.Send(new Backend.Fleets.ActionFleetMove(f, dest, null));
                }
            }
        }

        private List<Target> GetTargets(Backend.Fleets.Fleet f, List<Backend.Civilizations.Civilization> targetCivs)
        {
            var targets = new List<Target>();
            Backend.Galaxy.Star srcStar = f.orbiting.GetStar();
            foreach (Backend.Civilizations.Civilization civ in targetCivs)
            {
                foreach (Backend.Settlements.Colony colony in civ.Colonies)
                {
                    if (colony.IsDeleted())
                    {
                        continue;
                    }
                    int distance = GetStarSeparationLevels(srcStar, colony.Placement.GetStar(), this.civilization, false);
                    // Negative separations are dropped together with those beyond
                    // ENGAGE_MAX_TRAVEL.
                    if (distance < 0 || distance > ENGAGE_MAX_TRAVEL)
                    {
                        continue;
                    }
                    List<Backend.Fleets.Fleet> defenders = colony.Placement.GetOrbitingFleets(civ);
                    float firepower = Backend.Fleets.FleetCombatHelper.GetFleetsMilitaryFirepower(defenders) + colony.GetOrbitalDefenseRating();
                    // Undefended colonies come first: they can be blockaded or bombarded at once.
                    targets.Add(new Target(defenders, colony, firepower, defenders.Count == 0 ? 1 : 0, distance));
                }
            }
            return targets;
        }

        private void Engage(Backend.Fleets.Fleet f, Target target)
        {
            // All pirate fleets at the node are passed to the checks, so the decision weighs their
            // combined strength rather than this fleet alone.
            List<Backend.Fleets.Fleet> attackers = f.orbiting.GetOrbitingFleets(this.pciv);
            // Order of choice is defending fleets, then orbital defences, then bombardment, then
            // blockade; only the first matching case acts.
            if (target.fleets.Count > 0)
            {
                if (ShouldEngage(attackers, target.fleets, target.settlement))
                {
                    Attack(f, target.fleets[0]);
                }
            }
            else if (target.settlement.orbitalDefenses.Count > 0)
            {
                AttackOrbitalDefense(f, target.settlement);
            }
            else if (f.CanBombardAny())
            {
                Bombard(f, target.settlement);
            }
            else if (ShouldBlockade(attackers, target.settlement))
            {
                Blockade(f, target.settlement);
            }
        }
    }
}
