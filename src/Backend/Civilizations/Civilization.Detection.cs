using System.Collections.Generic;
using System.Linq;
using System;
using Backend.Core;
using Backend.Settlements;
using Backend.Fleets;
using Backend.Galaxy;
using UnityEngine;
using Backend.Diplomacy;
using Backend.Research;
using Backend.RandomEvents;
using Backend.Leaders;
using Backend.Achievements;
using AI;

namespace Backend.Civilizations
{
	/// <summary>
	/// Abstract definition of a Civilization
	/// </summary>
	public abstract partial class Civilization : ObjectBase, IActionHandler, IChecksum
	{
		/// <summary>
		/// Called when a navigation node is detected by one of the civilization's scanners.
		/// </summary>
		public virtual void OnNavigationNodeDetection(NavigationNode node, IPositionScanner scanner)
		{
			//When start of game is too lazy to auto-explore, let's explore stuff around the scanner
            if ( (node is Star) && (!IsStarKnown(node as Star)))
			{
				// Exploring here makes the star known before the detection handling below runs.
				node.Explore(scanner, this);
			}

			if (node is Anomaly)
			{
				OnAnomalyDetected(node as Anomaly, scanner);
			}
			else if(node is AntaranSpawnPortal)
			{
				OnAntaranSpawnDetected(node as AntaranSpawnPortal, scanner);
			}		
			else if (node.GetScannersCount(this) == 1)
			{
                RefreshKnownNodeData(node as CelestialBody);

                universe.DispatchMessage(new MessageOnNodeDetection(this, node, scanner));
			}
		}

        public void OnNavigationNodeDetectionLost(NavigationNode node, IPositionScanner scanner)
        {
            if (node is Anomaly)
            {
                // This is not actually a detection event, as it means (a) the scan expired and (b)
                // the anomaly was not consumed during the scanner's lifetime.
                // So it is incorrect to say the civ "detected" it again. It is only "scanned" out.
                OnAnomalyDetected(node as Anomaly, scanner);
            }
            else if (node is AntaranSpawnPortal)
            {
                // Not a detection event, see above comments for Anomaly.
                OnAntaranSpawnDetected(node as AntaranSpawnPortal, scanner);
            }
            else {
                RefreshKnownNodeData(node as CelestialBody);

                universe.DispatchMessage(new MessageOnNodeDetection(this, node, scanner));
            }
        }

	    public virtual void ScanNavigationNodesInRange(IPositionScanner scanner)
	    {
	        if (!universe.isCreated)
	            return; // GameSerializationHelper.cs is assigning player owner's detection, resulting in this call.

	        // A deleted scanner, or one owned by another civilization, stays invalid. That makes
	        // the loops below end any detection it still holds.
	        bool isValidScanner = !scanner.IsDeleted() && scanner.GetOwner().ID == ID;

	        // Every star in the universe is evaluated, and explored stars are evaluated again
	        // below together with their discovered children and wormhole endpoints.
	        foreach (var star in universe.Stars)
	        {
	            EvaluateScanDetection(scanner, isValidScanner, star);
	        }

	        foreach (var star in ExploredStars)
	        {
	            EvaluateScanDetection(scanner, isValidScanner, star);
	            foreach (NavigationNode node in star.Childs)
	            {
	                // Undiscovered children are skipped entirely, so their detection state is
	                // neither started nor ended here.
	                if (!node.WasDiscovered(this))
	                    continue;

                    EvaluateScanDetection(scanner, isValidScanner, node);

	                foreach (var endPoint in node.GetAllInterstelarEndPoints())
	                {
                        EvaluateScanDetection(scanner, isValidScanner, endPoint);
	                }
	            }
	        }

	        foreach (var anomaly in universe.anomalies)
	        {
	            // Consumed anomalies are skipped, so any detection they hold is not ended by this
	            // scan.
	            if (anomaly.consumed)
	                continue;

	            EvaluateScanDetection(scanner, isValidScanner, anomaly);
	        }
	    }

	    public void ScanEnemyFleetsInRange(IPositionScanner scanner)
	    {
	        bool isValidScanner = !scanner.IsDeleted() && scanner.GetOwner().ID == ID;
	        foreach (Civilization civ in universe.civilizations)
	        {
	            if (civ.ID == ID)
	                continue;

	            foreach (Fleet fleet in civ.fleets)
	            {
	                EvaluateScanDetection(scanner, isValidScanner, fleet);
	            }
	        }
	    }

	    public void EvaluateScanDetection(IPositionScanner scanner, bool isValidScanner, Fleet fleet, bool iAmMoving = false)
	    {
	        // A fleet counts as seen only when the scanner is valid and the fleet passes the
	        // visibility test for orbiting unknown planets or stars.
	        bool isScanningShipValid = isValidScanner && IsFleetVisibleBy(fleet, scanner);
	        bool isAlreadyDetected = fleet.IsAlreadyDetectedBy(scanner);
	        bool iAmMovingUCP = iAmMoving;
	        if (isScanningShipValid && !isAlreadyDetected)
	        {
                fleet.DetectionBeganBy(scanner, iAmMoving);
            }
	        else if (!iAmMovingUCP && !isScanningShipValid && isAlreadyDetected)
	        {
	            fleet.DetectionEndedBy(scanner);
	        }
        }

	    public void EvaluateScanDetection(IPositionScanner scanner, bool isValidScanner, NavigationNode node)
	    {
	        bool isScanningShipValid = isValidScanner && IsCelestialBodyVisibleBy(node as CelestialBody, scanner);
	        bool isAlreadyDetected = node.IsAlreadyDetectedBy(scanner);

	        if (isScanningShipValid && !isAlreadyDetected)
	        {
	            node.DetectionBeganBy(scanner);
	        }
	        else if (!isScanningShipValid && isAlreadyDetected)
	        {
	            node.DetectionEndedBy(scanner);
	        }
	    }

	    public bool IsCelestialBodyVisibleBy(CelestialBody body, IPositionScanner scanner)
        {
            if (body == null || scanner == null)
            {
                universe.ReportError("Invalid Parameter!");
                return false;
            }

            if (body is Star)
            {
                return scanner.DetectPosition(body);
            }

            // Force check for all anomalies to make sure they're properly registered regardless of visibility
            if (!(body is Anomaly) && !body.WasDiscovered(scanner.GetOwner()) && !(body is AntaranSpawnPortal))
            {
                return false;
            }

            // Anomalies always get seen regardless of tech.
            if (!(body is Anomaly) && !IsStarKnown(body.Root as Star) && !(body is AntaranSpawnPortal))
            {
                bool haveWormholes = false;
                // We know the star if we have any discovered and explored wormholes leading to it.
                var wormholes = body.GetAllInterstelarEndPoints();
                if (wormholes.Count() > 0)
                {
                    haveWormholes = true;
                }

                bool hasPositiveKnownWormhole = false;
                foreach (var wormholeEndPoint in wormholes)
                {
                    if (IsStarKnown(wormholeEndPoint.Root as Star))
                    {
                        hasPositiveKnownWormhole = true;
                    }
                }

                if (haveWormholes && !hasPositiveKnownWormhole)
                {
                    return false;
                }

            }

            // Stars are checked against the body itself, while other bodies are checked only by
            // their position.
            return scanner.DetectPosition(body.Position);
        }

        public bool IsFleetVisibleBy(Fleet fleet, IPositionScanner scanner)
        {
            if (fleet.orbiting != null)
            {
                // Don't detect fleets orbiting non-surveyed planets, GU-7098
                if (fleet.orbiting is Planet || fleet.orbiting is Star)
                {
                    if (!IsNavigationNodeKnown(fleet.orbiting))
                        return false;
                }
            }
            return scanner.DetectPosition(fleet);
        }

		/// <summary>
		/// Determines whether the specified celestial body is visible.
		/// </summary>
		/// <returns><c>true</c>, if the celestial body is visible, <c>false</c> otherwise.</returns>
		/// <param name="body">The celestial body to check.</param>
		/// <param name="seenBy">The scanner that sees the body, if any.</param>
		public bool IsCelestialBodyVisible(CelestialBody body, out IPositionScanner seenBy)
		{
			seenBy = null;

			if (!IsStarKnown(body.Root as Star))
				return false;

			return IsPositionVisible(body, out seenBy);
		}

		/// <summary>
		/// Determines whether the specified detectable is visible.
		/// </summary>
		/// <returns><c>true</c>, if the detectable is visible, <c>false</c> otherwise.</returns>
		/// <param name="detectable">The object to check.</param>
		/// <param name="seenBy">The scanner that sees the object, if any.</param>
		protected virtual bool IsPositionVisible(IPositionDetectable detectable, out IPositionScanner seenBy)
		{
			seenBy = null;

			foreach (var fleet in fleets)
			{
				if (fleet.IsDeleted())
					continue;

				if (fleet.DetectPosition(detectable))
				{
					seenBy = fleet;
					return true;
				}
			}

			foreach (var colony in colonies)
			{
				if (colony.DetectPosition(detectable))
				{
					seenBy = colony;
					return true;
				}
			}

			foreach (var dev in developments)
			{
				if (dev.DetectPosition(detectable))
				{
					seenBy = dev;
					return true;
				}
			}

			return false;
		}

		/// <summary>
		/// Updates which objects are visible by this major civilization.
		/// This should be done after any supply change. 
		/// Visibility is determined by standing fleets, colonies and developments.
		/// </summary>
        public void UpdateOverallVisibility()
        {
            // Omniscient is one per universe not dependent on a node, so on new exploration
            // has to be checked separately.
            if (IsOmniscient())
            {
                ScanEnemyFleetsInRange(omniscientModule);
                ScanNavigationNodesInRange(omniscientModule);
            }

            foreach (var fleet in fleets)
            {
                ScanEnemyFleetsInRange(fleet);
                ScanNavigationNodesInRange(fleet);
            }

            foreach (var colony in colonies)
            {
                ScanEnemyFleetsInRange(colony);
                ScanNavigationNodesInRange(colony);
            }

            foreach (NodeDevelopment development in developments)
            {
                ScanEnemyFleetsInRange(development);
                ScanNavigationNodesInRange(development);
            }
        }

		/// <summary>
		/// Called when an enemy Fleet is detected.
		/// May enforce visibility for other fleets in the AOR
		/// </summary>
		public virtual void OnEnemyFleetDetected(Fleet fleet, IPositionScanner detectedBy, bool isFleetMoving)
        {
            var scannerCount = fleet.GetScannersCount(this);
            // The fleet is recorded and the message sent only when the first of this
            // civilization's scanners sees it.
            if (scannerCount == 1)
            {
                objectsInVisibilityRange.Add(fleet);

                fleet.visible.Set(index);
                universe.DispatchMessage(new MessageOnFleetDetection(fleet, this.ID, detectedBy, isFleetMoving));
            }
		}

		/// <summary>
		/// Called when an enemy Fleet is no longer detected.
		/// May remove visibility from other fleets in the AOR
		/// </summary>
		public void OnEnemyFleetLost(Fleet fleet, IPositionScanner lostBy)
		{
            var scannerCount = fleet.GetScannersCount(this);
            // Visibility is removed only after the last scanner loses the fleet.
            if (scannerCount == 0)
            {
                objectsInVisibilityRange.Remove(fleet);

                fleet.visible.Clear(index);

                // We're not deleted because projectile hit and fleet blew up or whatever.
                if (!fleet.IsDeleted())
                {
                    universe.DispatchMessage(new MessageOnFleetDetection(fleet, this.ID, lostBy, false));
                }
            }
		}

		/// <summary>
		/// Gets a value indicating whether the civilization has the "Omniscience" racial perk
		/// </summary>
		/// <value><c>true</c> if this instance is omniscient; otherwise, <c>false</c>.</value>
		public virtual bool IsOmniscient()
        {
            // The perk value is cast to bool, so a null or non-bool value would throw here.
            return omniscientModule != null || (bool)GetRacialPerkValue("perk_omniscience");
        }

		/// <summary>
		/// Determines whether this instance has pending fleet orders
		/// </summary>
		/// <returns><c>true</c> if this instance has pending orders, <c>false</c> otherwise</returns>
		public bool HasPendingFleetOrders()
		{
			for (int i = 0; i < fleets.Count; ++i)
			{
				if (fleets[i].HasPendingOrders())
					return true;
			}

			return false;
		}

		/// <summary>
		/// Proceeds to move all of the civilization's own fleets that have pending orders.
		/// </summary>
		internal virtual void ForceMoveFleets()
		{
			// The loop runs over a copy, because processing movement can change the fleets list.
			List<Fleet> workFleet = new List<Fleet>(fleets);
			foreach (Fleet f in workFleet)
			{
				if (f.IsDeleted())
					continue;

				// Fleets owned by another civilization are skipped, even if they appear in this
				// list.
				if (f.owner == null || f.owner.ID != this.ID)
					continue;

                if (f.HasPendingOrders())
				    f.ProcessMovement();
			}
		}

		/// <summary>
		/// Behavior for civilization after ending up a turn
		/// </summary>
		internal override void OnTurn()
		{
            // Fleet upkeep is cached before the balance is processed. It is cached again at the
            // end of the turn because the steps in between can change fleets.
            CacheFleetSupportCostReduction();
            CacheNetFleetUpkeep();
			ProcessBalance();

			totalProductionAgg += GetTotalProduction();
			totalProductionAggNoTrade += GetTotalProduction(false);
			totalFoodProductionAgg += GetTotalLifeProduction();

			uint stars;
			// Research points are truncated to uint. A negative value would wrap around.
			List<TechApplication> techs = research.Process((uint)CalculateResearchPoints(), out stars);

			if (techs.Count > 0)
				UpdateKnowledge(techs);

			// Only the first plague aimed at this civilization collects its research points.
			var plague = universe.activeRandomEvents.Where(r => r is PlagueEvent && r.targetCiv == this).Cast<PlagueEvent>().FirstOrDefault();
			if (plague != null)
			{
                plague.rpObtained += (int)plague.targetColony.GetResearchPoints();
			}

			// Only the first supernova touching one of this civilization's stars collects research
			// from its colonies and developments there.
			var supernova = universe.activeRandomEvents.Where(r => r is SupernovaEvent && r.targetStar.GetCivilizations().Contains(this)).Cast<SupernovaEvent>().FirstOrDefault();
			if (supernova != null)
			{
                foreach(var colony in supernova.targetStar.GetColonies(this))
					supernova.rpObtained += (int)colony.GetResearchPoints();
                foreach (var dev in supernova.targetStar.GetDevelopments(this))
                    supernova.rpObtained += (int)dev.GetResearchOutput();
			}

            // Food is rebalanced before the colonies process their turn, so they grow using the
            // current deltas.
            RebalanceStarSystemFood();
			ProcessSettlementsOnTurn();

			ProcessLeadersOnTurn();
			OnAchievementEvent(AchievementEventType.PLAY_TURN);

            CacheNetFleetUpkeep();
        }

        /// <summary>
        /// Recalculates data that must be up to date once the turn has ended.
        /// </summary>
        internal virtual void OnPostTurn()
        {
            // Food is rebalanced again after the turn so the shown balance matches the state at
            // the end of the turn.
            RebalanceStarSystemFood(); //Expose the real food balance of system, check black system issue GU-1724
            ProcessFoiledMissions(); //Expose infiltration missions results on turn calculation
            CheckEconomicVictory(); //Check economic victory and update GSM data
        }

        private void ProcessSettlementsOnTurn()
        {
            // The loop runs backwards with a bounds check because a colony's OnTurn can remove
            // colonies from the list.
            for (int i = colonies.Count - 1; i >= 0; --i)
            {
                if (i >= colonies.Count)
                    continue;

                if (colonies[i].IsDeleted())
                {
                    continue;
                }

                colonies[i].OnTurn();
            }

            // The loop runs over a copy, because a development's OnTurn can change the list.
            var divinations = developments.ToList();
            foreach (var divination in divinations)
            {
                divination.OnTurn();
            }
        }

        /// <summary>
        /// Balance the collective system food pot to favour growth in colonies that are not at 100% population.
        /// </summary>
        private void RebalanceStarSystemFood()
        {
            List<Star> colonizedStars = this.GetColonizedStars();
            foreach (Star star in colonizedStars)
            {
                this.BalanceSystemFood(star);
            }
        }

        /// <summary>
        /// Check for capitals who can reach Stock Exchange Technology, calculates value to S.E. Score, starts S.E. victory if applicable
        /// </summary>
        private void CheckEconomicVictory()
        {
            if(universe.interstellarStockExchanges.ContainsKey(this.ID))
            {
                universe.interstellarStockExchanges[this.ID].CheckEconomicVictoryAccomplishment();
                universe.interstellarStockExchanges[this.ID].RefreshGSMData();
            }
        }

        /// <summary>
		/// Refreshes only the known objects in visibility range.
		/// </summary>
        public void RefreshVisibleKnownNodes()
        {
            foreach(KnownNodeData knownNodeData in this.knownNavigationNodes.Values)
            {
                if (knownNodeData.IsSourceInScanRangeBy(this))
                {
                    knownNodeData.Refresh();

                    if (knownNodeData is KnownPlanetData)
                    {
                        universe.DispatchMessage(new MessageRefreshPlanet(knownNodeData.ID, this,
                            MessageRefreshPlanet.RefreshType.All));
                    }
                }
            }
        }
		
		/// <summary>
		/// Clears ShipBlueprints flag (IsNew, IsUpgraded)
		/// </summary>
		public void ClearShipBlueprintsFlags()
		{
			foreach (var blueprint in knownBlueprints)
			{
				blueprint.isUpgraded = false;
				blueprint.isNew = false;
			}

			foreach (var baseBlueprint in availableBaseBlueprints)
			{
				baseBlueprint.isUpgraded = false;
				baseBlueprint.isNew = false;
			}
		}

        /// <summary>
        /// Manage supply pool to equilibrate food based on colony population.
        /// </summary>
        /// <param name="star">Star</param>
        /// <param name="reportToFrontEnd">Inform the SetFoodDelta of back to front changes</param>
        public void BalanceSystemFood(Star star, bool reportToFrontEnd = true)
        {
            Colony capitol = Colony.GetSystemCapitol(star, this);
            if (capitol != null)
            {
                float colonyFoodPoints = 0f;
                float colonyConsumption = 0f;
                float colonyLifePoointsRequired = 0f;
                //First we must give food to the small colonies who have lost pop
                //Otherwise they won't grow back
                List<Colony> planets = star.GetColonies(this).OrderByDescending(m => m.GetNetFoodPoints()).ToList();

                for(int i = 0; i < planets.Count; i++)
                {
                    //Ignore blockades
                    if (planets[i].IsBlockaded)
                        continue;

                    colonyFoodPoints += planets[i].GetFoodProduction();
                    colonyConsumption += planets[i].GetFoodConsumption();
                    colonyLifePoointsRequired += planets[i].GetRequiredLifePoints();
                }
                //Planets at full population
                List<Colony> lackingPlanets = planets.Where(m => !m.IsBlockaded && m.Population == m.MaxPopulation).ToList();
                //Colonies with extreme hunger
                List<Colony> emergencyPlanets = planets.Where(m => !m.IsBlockaded && m.Population == 1).ToList();

                //Give food to the smallest colonies first
                if (colonyFoodPoints < colonyConsumption)
                {
                    for (int i = 0; i < emergencyPlanets.Count; i++)
                    {
                        // A single-population colony takes up to its full consumption from the pot
                        // before the others get anything. When the pot runs dry it gets what is
                        // left and its delta is negative.
                        float consumption = Math.Min(emergencyPlanets[i].GetFoodConsumption(), colonyFoodPoints);
                        colonyFoodPoints -= consumption;
                        colonyConsumption -= consumption;
                        emergencyPlanets[i].SetFoodDelta(consumption - emergencyPlanets[i].GetFoodConsumption(), reportToFrontEnd);
                        // Removing the colony here keeps the proportional split below from feeding
                        // it a second time. colonyConsumption has already been reduced by the same
                        // amount.
                        planets.Remove(emergencyPlanets[i]);
                    }

                    if (colonyFoodPoints > 0)
                    {
                        //the shortfall is distributed proportionally between the remaining planets
                        for (int i = 0; i < planets.Count; i++)
                        {
                            // The food left after the emergency colonies are served is shared in
                            // proportion to each colony's consumption. For example, 4 food left
                            // with consumptions 2 and 6 (total 8) gives 1 and 3, so the deltas are
                            // -1 and -3.
                            float shortfallPoints = colonyFoodPoints * (planets[i].GetFoodConsumption() / colonyConsumption);
                            planets[i].SetFoodDelta(shortfallPoints - planets[i].GetFoodConsumption(), reportToFrontEnd);
                        }
                    }
                    else
                    {
                        for (int i = 0; i < planets.Count; i++)
                        {
                            planets[i].SetFoodDelta(-planets[i].GetFoodConsumption(), reportToFrontEnd);
                        }
                    }
                }
                else
                {
                    //Distribute food to all colonies
                    for (int i = 0; i < planets.Count; i++)
                    {
                        // Each colony's consumption is taken out of both totals. Whatever remains
                        // in colonyFoodPoints is the surplus handed out below.
                        colonyFoodPoints -= planets[i].GetFoodConsumption();
                        colonyConsumption -= planets[i].GetFoodConsumption();
                        planets[i].SetFoodDelta(0f, reportToFrontEnd);
                    }

                    // Blockaded colonies count toward the consumption taken out here but were left
                    // out of the totals earlier. This can leave colonyConsumption nonzero.
                    if (colonyConsumption != 0f)
                    {
                        UnityEngine.Debug.LogWarning("In a supposedly well supplied system, some colonies may no be fully supplied at this point and should.");
                    }
                    //Everyone is fed, distribute excess food to colonies not at 100% pop.
                    if (lackingPlanets.Count > 0 && planets.Count == lackingPlanets.Count)
                    {
                        for (int i = 0; i < lackingPlanets.Count; i++)
                        {
                            if (lackingPlanets[i].IsBlockaded)
                                continue;

                            // Divides the spare food by each colony's share of the required life
                            // points over all fed colonies. For example, 6 spare food with
                            // required points 2 and 4 gives 2 and 4. If the total required is
                            // zero, the float division yields NaN or infinity.
                            float foodGain = colonyFoodPoints * (lackingPlanets[i].GetRequiredLifePoints() / colonyLifePoointsRequired);
                            lackingPlanets[i].SetFoodDelta(foodGain, reportToFrontEnd);
                        }
                    }
                    else
                    {
                        //remove the colonies at full population from the list and divide with the rest
                        for (int i = 0; i < lackingPlanets.Count; i++)
                        {
                            colonyLifePoointsRequired -= lackingPlanets[i].GetRequiredLifePoints();
                            planets.Remove(lackingPlanets[i]);
                        }

                        for (int i = 0; i < planets.Count; i++)
                        {
                            if (planets[i].IsBlockaded)
                                continue;

                            // By this point the full-population colonies' required points have
                            // already been subtracted, so the surplus is split only among colonies
                            // still growing. For example, 9 spare food with required points 1 and
                            // 2 gives 3 and 6.
                            float foodGain = colonyFoodPoints * (planets[i].GetRequiredLifePoints() / colonyLifePoointsRequired);
                            planets[i].SetFoodDelta(foodGain, reportToFrontEnd);
                        }
                    }
                }
            }
            else
            {
                // With no system capital there is no shared pot. Each colony keeps its own net
                // food as its delta.
                foreach (var colony in star.GetColonies(this).OrderByDescending(m => m.GetNetFoodPoints()))
                {
                    colony.SetFoodDelta(colony.GetNetFoodPoints(), reportToFrontEnd);
                }
            }
        }

        /// <summary>
        /// Auto merges all fleets for a civilization.
        /// </summary>
        public void AutoMergeFleets()
        {
            // The loop runs over a copy, because merging can remove fleets from the list.
            foreach (var fleet in fleets.ToList())
            {
                AutoMergeFleet(fleet);
            }
        }

        /// <summary>
        /// Auto merges a specified fleet for a civilization.
        /// </summary>
        /// <param name="f">Fleet to merge</param>
        public void AutoMergeFleet(Fleet f)
        {
            if (f.owner.ID != ID)
            {
                UnityEngine.Debug.LogWarning("Trying to merge a fleet to fleets from a different owner!");
                return;
            }

            foreach (var f2 in fleets.ToList())
            {
                if (f == null || f2 == null)
                    continue;

                if (f.ID == f2.ID)
                    continue;

                if (f.IsDeleted() || f2.IsDeleted())
                    continue;

                // Fleets merge only when their auto-merge status matches.
                if (f.AutoMergeValidStatus != f2.AutoMergeValidStatus)
                    continue;

                // f is merged into each eligible f2 in turn. The deleted check stops further
                // merges once f is gone.
                if (f2.CanMergeWith(f))
                {
                    f2.Merge(f);
                }
            }
        }

        /// <summary>
        /// Calculates the total income rate after tech bonuses.
        /// </summary>
        /// <returns>Total calculated income.</returns>
        public float CalculateTotalIncome()
		{
            // The difficulty multiplier applies to raw and blockade income only, not to diplomatic
            // credits.
            return (CalculateRawIncome() + CalculateIncomeFromBlockades()) * GetDifficultyMultiplier(DifficultyMultiplierType.CREDITS)
                + diplomacy.GetCreditsIncome();
        }

        /// <summary>
		/// Calculates the total upkeep rate.
		/// </summary>
		/// <returns>Total calculated upkeep.</returns>
		public float CalculateTotalUpkeep()
		{
			float totalUpkeep = CalculateUpKeep() + diplomacy.GetCreditsUpkeep();
			return totalUpkeep;
		}

		/// <summary>
		/// Gets the known, non-obsolete ship blueprints with the given hull type.
		/// </summary>
		public List<ShipBlueprint> GetShipBluePrintsByHullType(string hull)
		{
			return knownBlueprints.Where(m => m.hull.key.Equals(hull) && !m.IsObsolete()).ToList();
		}

		/// <summary>
		/// Gets the known, non-obsolete ship blueprints with the given template key.
		/// </summary>
		public List<ShipBlueprint> GetShipBlueprintsByTemplateKey(string templateKey)
		{
			return knownBlueprints.Where(m => !m.IsObsolete() && m.template != null && m.template.key.Equals(templateKey)).ToList();
		}

		/// <summary>
		/// Gets the default ship blueprints with the given template key.
		/// </summary>
		public List<ShipBlueprint> GetDefaultShipBlueprintsByTemplateKey(string templateKey)
		{
			return shipBuilder.defaultBlueprints.Where(m => m.template != null && m.template.key.Equals(templateKey)).ToList();
		}

		/// <summary>
		/// Gets the first known, non-obsolete ship blueprint with the given hull type.
		/// </summary>
		public ShipBlueprint GetShipBlueprintByHullType(string hull)
		{
			return GetShipBluePrintsByHullType(hull).FirstOrDefault();
		}

		/// <summary>
		/// Gets the single known, non-obsolete ship blueprint with the given template key.
		/// </summary>
		public ShipBlueprint GetShipBlueprintByTemplateKey(string key)
		{
			// SingleOrDefault throws when more than one blueprint matches the key.
			return GetShipBlueprintsByTemplateKey(key).SingleOrDefault();
		}

		/// <summary>
		/// Gets the single default ship blueprint with the given template key.
		/// </summary>
		public ShipBlueprint GetDefaultShipBlueprintByTemplateKey(string key)
		{
			// SingleOrDefault throws when more than one default blueprint matches the key.
			return GetDefaultShipBlueprintsByTemplateKey(key).SingleOrDefault();
		}

		/// <summary>
		/// Gets the military rating.
		/// </summary>
		/// <returns><c>The military rating</c>, as combination of all owned fleets, colonies and deployments firepower.</returns>
		public float GetMilitaryRating()
		{
			return GetFleetMilitaryRating() + GetColonyMilitaryRating() + GetNodeDevelopmentMilitaryRating();
		}

		/// <summary>
		/// Gets combined military rating from all civilization's fleets and the best defense structure in either colonies or node deployments.
		/// </summary>
		public float GetDefensiveMilitaryRating()
		{
			float colonyAverage = 0f;
			float nodeDevelopmentAverage = 0f;
			// Averages are used so the rating is not inflated by having many colonies. Each
			// average is zero when the list is empty, which avoids dividing by zero.
			if (Colonies.Count > 0)
				colonyAverage = (GetColonyMilitaryRating() / Colonies.Count);

			if(developments.Count > 0)	
				nodeDevelopmentAverage = (GetNodeDevelopmentMilitaryRating() / developments.Count);

			// Only the better of the two defense averages is added to fleet strength.
			return GetFleetMilitaryRating() + Math.Max(colonyAverage, nodeDevelopmentAverage);
		}

		/// <summary>
		/// Gets the fleet military rating.
		/// </summary>
		/// <returns><c>The fleet military rating</c>, as combination of all owned fleets' firepower.</returns>
		public float GetFleetMilitaryRating()
		{
			float rating = 0f;
			foreach (var fleet in fleets)
			{
				if (fleet.IsDeleted())
					continue;

				rating += FleetCombatHelper.GetFleetMilitaryFirepower(fleet);
			}
			return rating;
		}

		/// <summary>
		/// Returns total number of fleet military ships.
		/// </summary>
		public int GetFleetMilitaryCount()
		{
			int sum = 0;
			foreach (var fleet in fleets)
			{
				if (fleet.IsDeleted())
					continue;

				sum += fleet.GetMilitaryShipCount();
			}
			return sum;
		}

		/// <summary>
		/// Builds a debug report of the civilization's colonies.
		/// </summary>
		public string ucpColonyDebug()
		{
			string text = Name + ", colonies " + colonies.Count.ToString() + "\n";
			foreach (var colony in colonies)
			{
				text += "    " + colony.ToString() + ", pollution " + colony.ColonizedPlanet.GetPollutionPercentage().ToString("0.##");
				text += " : " + colony.autoCleanupPollution.ToString("0.##");
				text += ", morale " + ((float)colony.Morale).ToString("0.##");

				if (colony.CurrentProductionItem == null)
				{
					text += "\n";
				}
				else
				{
					text += ", building ";
					IBuildable buildable = colony.CurrentProductionItem.Buildable;
					if (buildable is ShipBlueprint)
						text += (buildable as ShipBlueprint).hull.key + "\n";
					else
						text += buildable.GetIdentifierAsString() + "\n";
				}

				text += "       Research " + ((float)colony.GetResearchPoints()).ToString("0.##") + " : " + ((float)colony.Researchers).ToString("0.##");
				text += ", Food " + ((float)colony.GetNetFoodPoints()).ToString("0.##") + " : " + ((float)colony.Farmers).ToString("0.##");
				text += ", Production " + ((float)colony.GetProductionPoints()).ToString("0.##") + " : " + ((float)colony.Workers).ToString("0.##");
				text += "\n        structures: " + colony.debugStructures();
				text += "\n";
			}
			return text;
		}

		/// <summary>
		/// Builds a debug report of the civilization's fleets.
		/// </summary>
		public string ucpFleetDebug()
		{
			string text = Name + ", command points ";
			// Support cost is negated, so a cost stored as a negative number prints as used
			// points.
			text += (CalculateTotalFleetSupportCost() * -1f).ToString("0") + "/";
			text += CalculateFleetSupport(true).ToString("0") + ", fleets ";
			text += fleets.Count.ToString() + "\n";
			foreach (var fleet in fleets)
			{
				if (fleet.IsDeleted())
					continue;

				text += "   " + fleet.ucpToString() + "\n";
				text += "      " + new ShipList(fleet.Ships).ToString() + "\n";
			}
			return text;
		}

		/// <summary>
		/// Builds a debug report of the civilization's non-obsolete blueprints and their firepower.
		/// </summary>
		public string ucpBlueprintDebug()
		{
			string text = Name + ": blueprints\n";
			List<ShipBlueprint> blueprints = new List<ShipBlueprint>();
			blueprints.AddRange(knownBaseBlueprints);
			blueprints.AddRange(knownBlueprints);
			// Distinct removes blueprints that appear in both the base list and the known list.
			foreach (var blueprint in blueprints.Distinct().ToList())
			{
				if (blueprint.IsObsolete())
					continue;

				float firepower = FleetCombatHelper.GetShipBlueprintMilitaryFirepower(blueprint, 1f);
				text += "  " + blueprint.ToDebug() + " = " + firepower.ToString("0.###") + "\n";
			}
			return text;
		}

		/// <summary>
		/// Gets the colonies military rating.
		/// </summary>
		/// <returns>Combined firepower of all civilization's colonies.</returns>
		public float GetColonyMilitaryRating()
		{
			float rating = 0f;
			foreach (var colony in Colonies)
			{
				if (colony.IsDeleted())
					continue;

				rating += colony.GetOrbitalDefenseRating();
			}
			return rating;
		}

		/// <summary>
		/// Gets the node developments military rating.
		/// </summary>
		/// <returns>Combined firepower of all civilization's node developments.</returns>
		public float GetNodeDevelopmentMilitaryRating()
		{
			float rating = 0f;
			foreach (var dev in developments)
			{
				if (dev.IsDeleted())
					continue;

				rating += dev.GetOrbitalDefenseRating();
			}
			return rating;
		}
        /// <summary>
        /// Gets the defensive military rating with allies.
        /// </summary>
        /// <returns>Defensive rating, with extra fleets from allies.</returns>
        public float GetDefensiveMilitaryRatingWithAllies()
		{
			float rating = GetDefensiveMilitaryRating();
			foreach (var ally in diplomacy.GetAllies())
				rating += ally.GetFleetMilitaryRating();

			return rating;
		}

		/// <summary>
		/// Gets the fleet military rating with allies.
		/// </summary>
		/// <returns>The fleet rating with allies.</returns>
		public float GetFleetMilitaryRatingWithAllies()
		{
			float rating = GetFleetMilitaryRating();
			foreach (var ally in diplomacy.GetAllies())
				rating += ally.GetFleetMilitaryRating();

			return rating;
		}

		/// <summary>
		///	Calculates total research points obtained. 
		/// </summary>
		/// <returns>RP obtained per turn.</returns>
		public virtual float CalculateResearchPoints()
		{
            float rs = CalculateFixedEmpireResearchPoints();

            //Apply research bonuses.
            rs *= 1f + GetGeneralLeaderBonusValue(LeaderBonus.TYPE_RESEARCH) / 100f;

            return rs;
		}
    }
}
