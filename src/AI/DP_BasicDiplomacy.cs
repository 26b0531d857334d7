/*
 * Sets up diplomacy tasks and rebuilds the blackboard target lists that describe diplomatic aims.
 * OnBegin queues one major-civ diplomacy task for each other major civilization, one espionage
 * task, and one task for each independent civilization. Each Run then clears and refills several
 * lists. Improve-relationship targets are filled when all conflicts are to be avoided. Vote
 * targets are filled when diplomatic victory is the goal. Spy trade or demand targets are split by
 * whether a known civ is a listed enemy. All of this state lives on the player's blackboard, so
 * these lists are shared with anything else reading it.
 */
using System.Collections.Generic;
using System.Linq;
using Backend.Civilizations;
using Backend.Core;

namespace AI {
    [GameData]
    public class DP_BasicDiplomacy : Plan {


        public DP_BasicDiplomacy() { }

        public override void OnBegin() {
            MajorCivilization myCiv = (planner.player.civilization as MajorCivilization);
            // Civs are compared by ID, so the planner's own civilization never gets a task.
            foreach (var otherCiv in myCiv.universe.MajorCivilizations.Where(m => m.ID != myCiv.ID)) {
                planner.AddTask(new T_DiplomacyMajorCiv(otherCiv));
            }
            planner.AddTask(new T_Espionage());
            foreach (var ic in myCiv.universe.IndependentCivilizations) {
                planner.AddTask(new T_DiplomacyIndependentCiv(ic));
            }
        }

        public override void Run() {
            // Both lists are cleared before the conditional branches, so a skipped branch leaves
            // its list empty for this run instead of keeping last run's entries.
            player.blackboard.TargetVoteForMe.Clear();
            player.blackboard.TargetImproveRelationship.Clear();
            if (player.blackboard.AvoidAllConflicts) {
                AvoidAllConflicts();
            }
            if (player.blackboard.TargetVictoryCondition == Universe.VictoryType.Diplomatic) {
                FosterVotes();
            }

            player.blackboard.TargetTradeSpies.Clear();
            foreach (var race in player.civilization.GetKnownMajorCivilizations()) {
                if (!player.blackboard.TargetEnemies.Contains(race)) {
                    player.blackboard.TargetTradeSpies.Add(race);
                } else {
                    // engageStatus is indexed directly for every enemy. Enemies at war or in a
                    // cold war become demand targets. Enemies in any other state go into neither
                    // spy list.
                    if (player.blackboard.engageStatus[race] == EngageStatus.War || player.blackboard.engageStatus[race] == EngageStatus.ColdWar) {
                        player.blackboard.TargetDemandSpies.Add(race);
                    }
                }
            }
        }

        public void AvoidAllConflicts() {
            MajorCivilization myCiv = (planner.player.civilization as MajorCivilization);
            player.blackboard.TargetImproveRelationship.Clear();
            // A civ becomes an improve-relationship target only if every guard passes. It must not
            // be ours, must have a relationship with us, must not be at war with us, must have no
            // racial grudge, and must be listed as a threat.
            foreach (var civ in myCiv.universe.LiveMajorCivs) {
                if (myCiv == civ)
                    continue;
                if (!myCiv.HasRelationshipWith(civ))
                    continue;
                if (myCiv.GetRelationshipWith(civ).IsAtWar)
                    continue;
                if (myCiv.GetRelationshipWith(civ).RacesHaveGrudge())
                    continue;
                if (!player.blackboard.Threats.Contains(civ))
                    continue;
                player.blackboard.TargetImproveRelationship.Add(civ);
            }
        }

        public void FosterVotes() {
            MajorCivilization myCiv = (planner.player.civilization as MajorCivilization);

            MajorCivilization rivalCiv = null;
			// When the list is not null, the code expects at least two candidates and reads
			// indexes 0 and 1. For example, if our ID matches candidates[1], the rival is
			// candidates[0].
			List<MajorCivilization> candidates = myCiv.universe.galacticCouncil.GetCandidates();
			player.blackboard.TargetVoteForMe.Clear();
			// A null candidate list ends the method with TargetVoteForMe empty.
			if (candidates == null) {
				return;
			} else {
				if (myCiv.ID == candidates[0].ID) {
					rivalCiv = candidates[1];
				} else if (myCiv.ID == candidates[1].ID) {
					rivalCiv = candidates[0];
				} else {
					AILog("I'm not a candidate, but I'm trying to foster votes! - Aborting task.");
					return;
				}
			}
			if (rivalCiv == null) {
				Client.LogError("Diplomatic Endgame - rivalCiv is null!");
				return;
			}

            // Picks the friendliest third party that is not yet allied, among civs with positive
            // disposition only. For example, dispositions of 5 and 12 give the civ at 12.
            MajorCivilization toVoteTowards = player.civilization.universe.LiveMajorCivs
				    .Where(m => m != myCiv && m != rivalCiv &&
						    myCiv.HasRelationshipWith(m) && myCiv.GetRelationshipWith(m).GetCurrentDisposition() > 0 && !myCiv.diplomacy.AlliedWith(m))
				    .OrderByDescending(m => myCiv.GetRelationshipWith(m).GetCurrentDisposition())
				    .FirstOrDefault();
			// The Contains check keeps TargetDefensiveAllies free of duplicates. This list is not
			// cleared here, so entries carry over between runs.
			if (toVoteTowards != null && !player.blackboard.TargetDefensiveAllies.Contains(toVoteTowards)) {
                player.blackboard.TargetDefensiveAllies.Add(toVoteTowards);
            }

            // Among hostile third parties not already enemies, ascending order by defensive rating
            // picks the weakest one.
            MajorCivilization toVoteAgainst = player.civilization.universe.LiveMajorCivs
                    .Where(m => m != myCiv && m != rivalCiv &&
						    myCiv.HasRelationshipWith(m) && myCiv.GetRelationshipWith(m).GetCurrentDisposition() < 0 && !player.blackboard.TargetEnemies.Contains(m))
				    .OrderBy(m => m.GetDefensiveMilitaryRating())
				    .FirstOrDefault();
            // The civ chosen as toVoteAgainst goes into TargetVoteForMe. Because that list was
            // just cleared, it holds at most this one entry.
            if (toVoteAgainst != null && !player.blackboard.TargetVoteForMe.Contains(toVoteAgainst)) {
                player.blackboard.TargetVoteForMe.Add(toVoteAgainst);
            }
        }

        public override string ToString() {
            return "General Diplomacy";
        }
    }
}
