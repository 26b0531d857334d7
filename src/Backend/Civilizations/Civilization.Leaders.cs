/*
 * Manages a civilization's leaders and their bonuses, plus a few other empire helpers: checking
 * blueprint names, expelling another civilization's fleets from claimed territory, perk-adjusted
 * biome factors and a random technology gift. Leaders sit in two lists: contactedLeaders holds
 * leaders that have made contact but are not yet resolved, and leaders holds hired or held ones;
 * GetLeader searches both. Hiring, holding and ProcessUnhandledLeaders move a leader out of
 * contactedLeaders, while dismissal or an expired hold returns it to the universe pool. Bonus
 * lookups take hired leaders empire-wide, or leaders posted to a star system's colonies or fleets,
 * and most changes end with a MessageRefreshEmpire dispatch.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Backend.AI;
using Backend.Core;
using Backend.Diplomacy;
using Backend.Fleets;
using Backend.Galaxy;
using Backend.Leaders;
using Backend.Notifications;
using Backend.Research;
using Backend.Settlements;
using Backend.Tutorials;
using UnityEngine;

namespace Backend.Civilizations
{
	public abstract partial class Civilization : ObjectBase, IActionHandler, IChecksum
	{
		public enum TaxationLevels
		{
			Zero,
			Ten,
			Twenty,
			Thirty,
			Fourty,
			Fifty
		}

		public enum TransactionType
		{
			UNSPECIFIED,
			COLONY_STRUCTURE,
			STAR_BASE,
			COLONY_SHIP,
			MILITARY_SHIP,
			CIVILIAN_SHIP,
			SHIP_UPGRADE,
			EMBASSY,
			NON_AGGRESSION_PACT,
			OPEN_BORDERS,
			DEFENSIVE_PACT,
			OFFENSIVE_PACT,
			SHARE_CHARTS,
			RESEARCH_TREATY,
			TRADE_TREATY,
			TECH_TRADE,
			GMF_SHARE,
			GIFT,
			COLONY_EMERGENCY,
			ESPIONAGE,
			LEADERSHIP,
			MINOR_INVEST,
		}

		public bool IsBlueprintNameAvailable(string name)
		{
			bool isAvailable = true;
			// A name is taken if a non-obsolete available blueprint already uses it.
			isAvailable &= !shipBuilder.availableBlueprints.Any(b => b.GetName() == name && !b.IsObsolete());
			// Ships in existing fleets also reserve their blueprint's name and the name of its
			// final upgrade, even if that blueprint is obsolete.
			isAvailable &= !fleets.Any(f => f.Ships.Any(s => s.blueprint.GetName() == name || s.blueprint.FinalUpgrade != null && s.blueprint.FinalUpgrade.GetName() == name));

			// Queued items can wrap a blueprint in a mass or race production item, so the
			// blueprint is taken out of each of those wrappers before the name check.
			List<ShipBlueprint> blueprintsInQueue = new List<ShipBlueprint>();
			foreach (Colony colony in Colonies)
			{
				foreach (IBuildable buildable in colony.ProductionQueue.Select(q => q.Buildable).ToList())
				{
					if (buildable as ShipBlueprint != null)
					{
						blueprintsInQueue.Add(buildable as ShipBlueprint);
					}
					else if (buildable as ShipMassProductionItem != null)
					{
						blueprintsInQueue.Add((buildable as ShipMassProductionItem).Blueprint);
					}
					else if (buildable as ShipRaceProductionItem != null)
					{
						blueprintsInQueue.Add((buildable as ShipRaceProductionItem).Blueprint);
					}
				}
			}
			isAvailable &= !blueprintsInQueue.Any(b => b.GetName() == name || b.FinalUpgrade != null && b.FinalUpgrade.GetName() == name);

			return isAvailable;
		}

		/// <summary>
		/// Finds the border of this civilization's claimed territory and gathers the expelled
		/// civilization's fleets at claimed stars and on claimed nodes outside them, then sends
		/// each selected fleet past the border along its path home.
		/// </summary>
		public void DeportAllFleetsFrom(Civilization expeledCiv)
		{
			// find part of territory that is going to be purged
			HashSet<NavigationNode> territoryDirtyBorder = new HashSet<NavigationNode>();

			HashSet<Fleet> fullFleetList = new HashSet<Fleet>();
			foreach (Star star in claimedStars)
			{
				fullFleetList.UnionWith(star.GetOrbitingFleets(expeledCiv));
				foreach (NavigationNode node in star.GetNodesConnectedToOtherStars())
				{
					int claimedInterstelarCount = 0;
					// The endpoints are copied into a list so their count can be compared with the
					// number claimed once the loop ends.
					List<NavigationNode> interstelarEnpoints = new List<NavigationNode>(node.GetAllInterstelarEndPoints());
					foreach (NavigationNode inodes in interstelarEnpoints)
					{
						// An endpoint at an unclaimed star that is still claimed by this
						// civilization marks territory beyond the claimed stars, so it becomes
						// part of the border.
						if (!claimedStars.Contains(inodes.GetStar()) && inodes.ClaimedBy(this))
						{
							fullFleetList.UnionWith(inodes.GetOrbitingFleets(expeledCiv));
							territoryDirtyBorder.Add(inodes);
							claimedInterstelarCount++;
						}
					}

					// A claimed node becomes a border node when at least one of its interstellar
					// endpoints was not counted above. For example, with three endpoints and two
					// counted, the node is added; with all three counted, it is not.
					if (node.ClaimedBy(this) && claimedInterstelarCount < interstelarEnpoints.Count)
					{
						territoryDirtyBorder.Add(node);
					}
				}
			}

			// The filter is a lazy iterator, so it runs as this loop consumes it, one fleet at a
			// time.
			IEnumerable<Fleet> fleetsToExpel = FilterRealFleetsToExpel(fullFleetList, territoryDirtyBorder);
			foreach (var f in fleetsToExpel)
			{
				DeportFleetToEmpireBorder(f, new List<NavigationNode>(territoryDirtyBorder));
			}
		}

		/// <summary>
		/// Yields fleets from fullFleetList, skipping any that are not orbiting a node. A fleet
		/// orbiting a node outside borderNodes is yielded. A fleet sitting on a border node is
		/// yielded only if its last node belongs to a claimed star or is claimed by this
		/// civilization.
		/// </summary>
		public IEnumerable<Fleet> FilterRealFleetsToExpel(IEnumerable<Fleet> fullFleetList, HashSet<NavigationNode> borderNodes)
		{
			foreach (var fleet in fullFleetList)
			{
				if (fleet.orbiting == null)
				{
					continue;
				}
				if (!borderNodes.Contains(fleet.orbiting))
				{
					yield return fleet;
				}

				NavigationNode commingFrom = fleet.lastNode;
				if (claimedStars.Contains(commingFrom.Root as Star) || commingFrom.ClaimedBy(this))
				{
					yield return fleet;
				}
			}
		}

		/// <summary>
		/// Moves the fleet out of the border zone along the path it would take to its owner's main
		/// colony, so it ends up just outside the border in the direction of home.
		/// </summary>
		public void DeportFleetToEmpireBorder(Fleet f, List<NavigationNode> borderNodes)
		{
			if (f.IsDeleted())
			{
				return;
			}

			Colony capital = f.owner.GetMainColony();
			if (capital == null)
			{
				return; //We don't have capital left.
			}

			// based on plotting a path. if it contains any of the border node the fleet should be expelled
			List<NavigationNode> path = f.PlotPath(capital.ColonizedPlanet);
			// A path of two or fewer nodes means the fleet is next to its own capital, which the
			// border logic does not allow for, so an error is reported and nothing moves.
			if (path.Count <= 2)
			{
				universe.ReportError("We are too close to our main colony, it can't be possible!");
				return;
			}

			// The last two nodes of the path are never checked. Each point where the path goes
			// from a border node to a non-border node teleports the fleet onto that step.
			for (int i = 0; i < path.Count - 2; i++)
			{
				NavigationNode cur = path[i];
				NavigationNode next = path[i + 1];
				if (borderNodes.Contains(cur) && !borderNodes.Contains(next))
				{
					// change to current node and go to new
					f.Teleport(cur, next);
				}
			}
		}

		public bool HasNonAgressionDealWith(Civilization victim)
		{
			// All three conditions must hold: the civilizations are not hostile, a relationship
			// exists, and that relationship has a truce.
			return !IsHostileTo(victim) && HasRelationshipWith(victim) && GetRelationshipWith(victim).HasTruce();
		}

		public virtual bool CanBeInvaded()
		{
			return false;
		}

		/// <summary>
		/// Aquatic races treat ocean and terran worlds as gaia and swamp worlds as terran before
		/// the biome's farming factor is read. For planets suitable for a colony, the adaptive perk
		/// then adds to any nonzero factor, capped at 1. Example: 0.6 + 0.25 gives 0.85, while 0.9
		/// + 0.25 gives 1.0. A factor of 0 stays 0.
		/// </summary>
		public float GetPerkFarmingFactorOverride(Planet planet)
		{
			var planetBiomeKey = planet.biome.key;
			if ((bool)GetRacialPerkValue("perk_aquatic"))
			{
				if (planetBiomeKey == "biome_ocean" || planetBiomeKey == "biome_terran")
				{
					planetBiomeKey = "biome_gaia";
				}
				else if (planetBiomeKey == "biome_swamp")
				{
					planetBiomeKey = "biome_terran";
				}
			}

			float viableFarmingFactor = SerializedData<PlanetBiomeType>.Get(planetBiomeKey).viableFarmingFactor;
			if (planet.IsSuitableForColony() && viableFarmingFactor != 0)
			{
				viableFarmingFactor = Math.Min(viableFarmingFactor + (float)GetRacialPerkValue("perk_adaptive"), 1.0f);
			}
			return viableFarmingFactor;
		}

		/// <summary>
		/// Same biome remapping and adaptive bonus as the farming version, applied to the industry
		/// factor.
		/// </summary>
		public float GetPerkIndustryFactorOverride(Planet planet)
		{
			var planetBiomeKey = planet.biome.key;
			if ((bool)GetRacialPerkValue("perk_aquatic"))
			{
				if (planetBiomeKey == "biome_ocean" || planetBiomeKey == "biome_terran")
				{
					planetBiomeKey = "biome_gaia";
				}
				else if (planetBiomeKey == "biome_swamp")
				{
					planetBiomeKey = "biome_terran";
				}
			}

			float viableIndustryFactor = SerializedData<PlanetBiomeType>.Get(planetBiomeKey).viableIndustryFactor;
			if (planet.IsSuitableForColony() && viableIndustryFactor != 0)
			{
				viableIndustryFactor = Math.Min(viableIndustryFactor + (float)GetRacialPerkValue("perk_adaptive"), 1.0f);
			}
			return viableIndustryFactor;
		}

		public IEnumerable<Leader> Leaders
		{
			get
			{
				return leaders;
			}
		}

		public int LeadersCount
		{
			get
			{
				return leaders.Count;
			}
		}

		/// <summary>
		/// Contacted leaders are searched first, then hired and held ones; the result is null if
		/// neither list has the ID.
		/// </summary>
		internal Leader GetLeader(int leaderID)
		{
			Leader leader = contactedLeaders.FirstOrDefault(x => x.ID == leaderID);
			if (leader == null)
			{
				leader = leaders.FirstOrDefault(x => x.ID == leaderID);
			}
			
			return leader;
		}
		
		/// <summary>
		/// Per turn: held leaders warn the player one turn before leaving and are collected at zero
		/// turns left; hired leaders move one travel step. Removal waits until after the loop
		/// because changing leaders inside the foreach would throw. Post integrity is checked last,
		/// on the pruned list.
		/// </summary>
		internal void ProcessLeadersOnTurn()
		{
			List<Leader> leaderToRemove = new List<Leader>();
			foreach (Leader leader in leaders)
			{
				if (leader.deleted)
				{
					continue;
				}
				
				if (leader.OnHold)
				{
					if (leader.TurnsLeftToLeave == 1)
					{
						AppendNotification(new NotificationScripted(SerializedData<NotificationType>.Get("notification_leader_to_leave"), null, new string[] { leader.Name }));
					}
					else if (leader.TurnsLeftToLeave == 0)
					{
						leaderToRemove.Add(leader);
					}
				}

				if(leader.Hired)
				{
					if (leader.IsTravelling)
					{
						leader.DoTravelStep();
					}
					universe.DispatchMessage(new MessageRefreshEmpire(ID));
				}
			}

			foreach (Leader leader in leaderToRemove)
			{
				leaders.Remove(leader);
				
				universe.ReturnLeaderToPool(leader);
				AppendNotification(new NotificationScripted(SerializedData<NotificationType>.Get("notification_leader_left"), null, new string[] { leader.Name }));
			}

			CheckPostTypeIntegrity();
		}

		/// <summary>
		/// Recalls any stationed leader whose allowed post type no longer matches the post it
		/// holds. Leaders still travelling or without a post are left alone until they arrive.
		/// </summary>
		private void CheckPostTypeIntegrity()
		{
			foreach (Leader leader in leaders)
			{
				if (!leader.HasPostAssigned || leader.IsTravelling)
				{
					continue;
				}
					
				if (leader.PostTypeAllowed != leader.PostAssigned.GetPostType())
				{
					DoLeaderRecall(leader);
				}
			}
		}
			
		private void DoLeaderRecall(Leader leader)
		{
			Civilization self = this;

			leader.Recall();
			
			universe.DispatchMessage(new MessageRefreshEmpire(self.ID));
		}
		
		/// <summary>
		/// The result is a negative total, since salaries are an expense. For example, hired
		/// salaries of 3 and 5 give -8. Held leaders cost nothing.
		/// </summary>
		public float CalculateTotalLeadersUpkeep()
		{
			float totalUpkeep = 0.0f;
			foreach (Leader leader in leaders)
			{
				if(leader.Hired)
				{
					totalUpkeep -= leader.GetSalary(this);
				}
			}
			return totalUpkeep;
		}

		public bool HasGeneralLeaderBonus(string bonusKey)
		{
			foreach (Leader leader in leaders)
			{
				if (!leader.Hired)
				{
					continue;
				}
				
				if (leader.HasApplicableBonus(bonusKey))
				{
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// Returns the highest value among hired leaders, starting from defaultValue, so a leader
		/// value below the default never wins. For example, with default 0 and leaders at 0.1 and
		/// 0.2, the result is 0.2.
		/// </summary>
		public float GetGeneralLeaderBonusValue(string bonusKey, float defaultValue = 0)
		{
			float bonus = defaultValue;
			foreach (Leader leader in leaders)
			{
				if (!leader.Hired)
				{
					continue;
				}

				float currentBonus = leader.GetApplicableBonusValue(bonusKey, defaultValue);
				if (currentBonus > bonus)
				{
					bonus = currentBonus;
				}
			}
			return bonus;
		}

		/// <summary>
		/// Colonies in revolt or under blockade do not count, even if a leader is assigned to them.
		/// </summary>
		public bool HasAnyStarSystemColonyLeader(Star star)
		{
			foreach (Colony colony in star.GetColonies(this))
			{
				if (colony.IsInRevolt)
				{
					continue;
				}
					
				if (colony.IsBlockaded)
				{
					continue;
				}
				
				Leader leader = colony.GetAssignedLeader();
				
				if (leader != null)
				{
					return true;
				}
			}

			return false;
		}

		/// <summary>
		/// Orbiting fleets are checked first. Transit fleets that are also orbiting are skipped in
		/// the second pass.
		/// </summary>
		public bool HasAnyFleetLeader(Star star)
		{
			foreach (var fleet in star.GetOrbitingFleets(this, false))
			{
				if (fleet.deleted)
				{
					continue;
				}

				if (FleetHelper.GetAssignedLeaders(fleet).Count > 0)
				{
					return true;
				}
			}
			
			foreach (var fleet in star.TransitFleets)
			{
				if (fleet.deleted)
				{
					continue;
				}
					
				if (fleet.orbiting != null)  // ignore orbiting
				{
					continue;
				}
					
				
				if (FleetHelper.GetAssignedLeaders(fleet).Count > 0)
				{
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// Returns the first assigned leader of the first qualifying fleet, using the same order
		/// and filters as HasAnyFleetLeader, or null.
		/// </summary>
		public Leader GetFleetLeaderInStarSystem(Star star)
		{
			Leader result = null;
			
			foreach (var fleet in star.GetOrbitingFleets(this, false))
			{
				if (fleet.deleted)
				{
					continue;
				}

				if (FleetHelper.GetAssignedLeaders(fleet).Count > 0)
				{
					result = FleetHelper.GetAssignedLeaders(fleet)[0];
					return result;
				}
			}
			
			foreach (var fleet in star.TransitFleets)
			{
				if (fleet.deleted)
				{
					continue;
				}
					
				if (fleet.orbiting != null)  // ignore orbiting
				{
					continue;
				}
					
				
				if (FleetHelper.GetAssignedLeaders(fleet).Count > 0)
				{
					result = FleetHelper.GetAssignedLeaders(fleet)[0];
					break;
				}
			}
			
			return result;
		}

		public bool HasStarSystemLeaderBonus(Star star, string bonusKey)
		{
			foreach (Colony colony in star.GetColonies(this))
			{
				if (colony.IsInRevolt)
				{
					continue;
				}
					
				if (colony.IsBlockaded)
				{
					continue;
				}
				
				Leader leader = colony.GetAssignedLeader();
				if (leader == null)
				{
					continue;
				}
				
				if (leader.HasApplicableBonus(bonusKey))
				{
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// Same maximum-from-default rule as GetGeneralLeaderBonusValue, but only over leaders of
		/// this civilization's colonies in the star system that are neither in revolt nor
		/// blockaded.
		/// </summary>
		public float GetStarSystemLeaderBonusValue(Star star, string bonusKey, float defaultValue = 0)
		{
			float bonus = defaultValue;
			foreach (Colony colony in star.GetColonies(this))
			{
				if (colony.IsInRevolt)
				{
					continue;
				}
					
				if (colony.IsBlockaded)
				{
					continue;
				}
				
				Leader leader = colony.GetAssignedLeader();
				if (leader == null)
				{
					continue;
				}

				float currentBonus = leader.GetApplicableBonusValue(bonusKey, defaultValue);
				if (currentBonus > bonus)
				{
					bonus = currentBonus;
				}
			}
			return bonus;
		}

		public Leader GetStarSystemLeader(Star star)
		{
			foreach (Colony colony in star.GetColonies(this))
			{
				if (colony.IsInRevolt)
				{
					continue;
				}
					
				if (colony.IsBlockaded)
				{
					continue;
				}
				
				Leader leader = colony.GetAssignedLeader();
				if (leader != null)
				{
					return leader;
				}
			}
			return null;
		}

		/// <summary>
		/// Only the leaders list is touched; contactedLeaders and the universe pool are left alone.
		/// </summary>
		public void OnLeaderLost(Leader leader)
		{
			leaders.Remove(leader);
        }

		private void DoAssignLeader(Leader leader, Leader.IAssignment assignment)
		{
			Civilization self = this;

			// ReportWarning's return value decides whether to bail out, so the early return
			// happens only when it returns true.
			if (leader == null && universe.ReportWarning("Trying to assign an invalid leader."))
			{
				return;
			}

			if(!leaders.Contains(leader) && universe.ReportWarning("Trying to assign a leader that doesn't belong to the civilization pool."))
			{
				return;
			}

			leader.Assign(assignment);

			universe.DispatchMessage(new MessageRefreshEmpire(self.ID));
		}

		/// <summary>
		/// Records the contact on both sides. The contact message is shown only on a client during
		/// the player's turn, and the first-leader tutorial is sent if it should show again. Always
		/// returns true here; subclasses can override this.
		/// </summary>
		internal virtual bool DoLeaderContact(Leader contacted)
		{
			contactedLeaders.Add(contacted);
			contacted.OnContactingCivilization(this);
			
			if(!universe.IsServer && Client.Get().IsPlayerTurn())
			{
				universe.DispatchMessage(new MessageOnLeaderContacted(this, contacted));
			}

			if (tutorials.ShouldShowAgain("advice_first_leader"))
			{
				Client.Send(new ActionShowTutorial(ID, true, "advice_first_leader"));
			}

			return true;
		}

		/// <summary>
		/// Hiring charges the leader's current cost and moves the leader from contactedLeaders into
		/// leaders. If the civilization cannot pay, the offer is not dropped: the leader is put on
		/// hold instead, through DoHoldLeader.
		/// </summary>
		internal void DoHireLeader(int leaderID)
		{
			Leader leader = GetLeader(leaderID);
			
			if (leader != null)
			{
				if (leader.Hired && universe.ReportWarning("This leader was already hired."))
				{
					return;
				}
				
				if (billionCredits >= leader.GetCost(this))
				{
					billionCredits -= leader.GetCost(this);
					if (contactedLeaders.Contains(leader))
					{
						contactedLeaders.Remove(leader);
					}
							
					if (!leaders.Contains(leader))
					{
						leaders.Add(leader);
					}
							
					leader.OnHiredByCivilization(this);

					universe.DispatchMessage(new MessageOnLeaderEvent(leader, MessageOnLeaderEvent.Type.Hired));
					universe.DispatchMessage(new MessageRefreshEmpire(ID));
				}
				else
				{
					universe.ReportWarning(Name + " has not enought credits to hire leader " + leader.Name + "(Cost: " + leader.GetCost(this) + "; BC: " + billionCredits +")");
					DoHoldLeader(leaderID);
				}
			}
			else
			{
				universe.ReportWarning("Accepting a leader that doesn't exist in our contaced leaders pool? can't be possible. Dig in to it.");
			}
		}
		
		/// <summary>
		/// Takes the leader out of both lists and notifies it. Unlike DoDismissLeader, it does not
		/// return the leader to the universe pool or dispatch messages.
		/// </summary>
		internal void RemoveLeader(Leader leader)
		{
			if (contactedLeaders.Contains(leader))
			{
				contactedLeaders.Remove(leader);
			}
               
			if (leaders.Contains(leader))
			{
				leaders.Remove(leader);
			}

			leader.OnDismissedByCivilization(this);
		}

		/// <summary>
		/// The dismissed event is dispatched before the leader is notified and returned to the
		/// universe pool, then the empire view is refreshed.
		/// </summary>
		internal void DoDismissLeader(int leaderID)
		{
			Civilization self = this;

			Leader leader = GetLeader(leaderID);
					
			if (leader != null)
			{
				if (contactedLeaders.Contains(leader))
				{
					contactedLeaders.Remove(leader);
				}
                
				if (leaders.Contains(leader))
				{
					leaders.Remove(leader);
				}
							
				universe.DispatchMessage(new MessageOnLeaderEvent(leader, MessageOnLeaderEvent.Type.Dismissed));
						
				leader.OnDismissedByCivilization(this);
				
				universe.ReturnLeaderToPool(leader);
						
				universe.DispatchMessage(new MessageRefreshEmpire(self.ID));
			}
			else
			{
				universe.ReportWarning("Dissmising a leader that doesn't exist in our contaced leaders pool? can't be possible. Dig in to it.");
			}
		}
		
		internal void DoHoldLeader(int leaderID)
		{
			Leader leader = GetLeader(leaderID);
					
			if (leader != null)
			{
				contactedLeaders.Remove(leader);
				AutoResolveContactedLeader(leader);
			}
			else
			{
				universe.ReportWarning("Dissmising a leader that doesn't exist in our contaced leaders pool? can't be possible. Dig in to it.");
			}
				
		}

		/// <summary>
		/// Resolves every pending contact as hold or return-to-pool, then empties the list
		/// afterwards, because removing items inside the foreach would throw.
		/// </summary>
		internal void ProcessUnhandledLeaders()
		{
			foreach (Leader leader in contactedLeaders)
			{
				AutoResolveContactedLeader(leader);
			}

			contactedLeaders.Clear();
		}
		
		/// <summary>
		/// Once the civilization holds as many leaders as universe.LeadersMatchMax allows, extra
		/// leaders go back to the pool. Otherwise the leader joins leaders on hold, unless it is
		/// already there.
		/// </summary>
		private void AutoResolveContactedLeader(Leader leader)
		{
			if (LeadersCount >= universe.LeadersMatchMax)
			{
				universe.ReturnLeaderToPool(leader);
				return;
			}
                
			if (!leaders.Contains(leader))
			{
				leaders.Add(leader);
				leader.OnHoldedByCivilization(this);
			}
		}

		/// <summary>
		/// Grants one random technology branch. The random generator is seeded from the turn plus
		/// the universe's initial seed, so every peer picks the same result. Candidates are
		/// researchable technologies other than the one being researched, plus completed
		/// technologies that still offer a branch other than -1.
		/// </summary>
		internal void GiftApplicationFromLeader()
		{
			var r = new GameRandom(universe.turn + universe.GetInitialSeed());
			List<Technology> technologies = new List<Technology>();
			technologies.AddRange(research.GetResearchableTechnologies());
			technologies.Remove(research.CurrentResearch);
			foreach (Technology technology in research.completedBranches.Keys)
            {
                if (research.GetAvailableBranches(technology).Any(b => b != -1) && !technologies.Contains(technology))
                {
                    technologies.Add(technology);
                }
            }

			Technology tech = null;

			if (technologies.Count > 0)
			{
				int techIndex = r.Next(0, technologies.Count);
				tech = technologies[techIndex];
			}

			if (tech == null)
			{
				return;
			}

			int branchToUnlock = -1;
            List<int> availableBranches = research.GetAvailableBranches(tech);
			if (availableBranches.Count > 0)
			{
				// branchToUnlock stores an index into availableBranches, not a branch value. For
				// example, with availableBranches [2, 5] and a roll of 1, branch 5 is unlocked.
				int branchIndex = r.Next(0, availableBranches.Count);
				branchToUnlock = branchIndex;
			}
			else
			{
				return;
			}

			TreeNode treeNode = new TreeNode(tech, this, availableBranches[branchToUnlock]);
			// When the gift is the technology already being researched and it has at most one
			// branch left, every branch is unlocked at once.
			bool unlockAllBranches = research.CurrentResearch != null && research.CurrentResearch.key == treeNode.technology.key && availableBranches.Count <= 1;
			Technology originalResearch = research.CurrentResearch;

            // Only the local player sees the reward popup. A branch of -1 is shown under the
            // technology's own name; any other branch is shown under the name of its first unlock.
            if (IsLocal())
            {
                string name;
				if (availableBranches[branchToUnlock] != -1)
				{
				    name = treeNode.technology.GetUnlocks(this, availableBranches[branchToUnlock]).First().GetName();
				}
				else
				{
					name = treeNode.technology.Name;
				}
				
                var message = Localization.Get().GetText("ANOMALY_ONVISITED_REWARD_TECH");
                var msg = StringEnrichment.Format(message, "<br><br>" + StringEnrichment.Get().StrColor(name, StringEnrichment.ColorKey.RESEARCH));

                var data = new ResearchComponent.NewTechData
                {
                    tecnologyKey = treeNode.technology.key,
                    newTechOrigin = ResearchComponent.NewTechOrigin.ANOMALY,
                    branch = availableBranches[branchToUnlock]
                };

                Client.Get().DispatchMessage(new MessagePopup(ID, "<font color='#b1a0c7'>" + Localization.Get().GetText("ANOMALY_ONVISITED_REWARD_TITLE") + "</font>", msg, "assets/popup_headers/anomaly_tech_reward.png", "ANOMALY_REWARD_TECH", new[]
                {
                    new ButtonData("POPUP_DONE_BUTTON", "OnPopupDone", UIStatePopup.LaunchResearchScreen, data)
                }));
            }

			// This is evaluated before UnlockTech runs. If the gift was not the current research,
			// or it still has several branches, the research in progress before the gift is
			// restored afterwards.
			bool hasSwitchedResearch = research.CurrentResearch != tech || research.GetAvailableBranches(tech).Count > 1;
			research.UnlockTech(treeNode, availableBranches[branchToUnlock], unlockAllBranches);
			if (hasSwitchedResearch)
			{
				research.CurrentResearch = originalResearch;
			}
		}

		public virtual void OnTacticalBattleWon(Civilization other, NavigationNode battleNode) { }

		public virtual void OnTacticalBattleLose(Civilization other, NavigationNode battleNode) { }
    }
}
