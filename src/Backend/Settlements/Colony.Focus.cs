/*
 * Decides which of a colony's citizens farm, build or research, and writes the result onto the
 * planet's production grid. Each UpdateFocus method that gets past its checks builds a research,
 * food and industry list and ends with one AssignCitizens call per type. GetRequiredFarmers, which
 * the balanced, growth and food-production modes call first, also rewrites the food squares'
 * occupants as it searches for enough food. The modes take citizens from the heads of lists ranked
 * by one output, with the other two outputs as ascending tie-breaks, and remove each chosen
 * citizen from every list so nobody is placed twice.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Backend.Core;
using Backend.Galaxy;
using Backend.Leaders;

namespace Backend.Settlements
{
	public partial class Colony : Settlement, Leader.IAssignment
	{
		/// <summary>
		/// Clears every occupied food square, then seats citizens on food squares 0, 1, 2 … in
		/// order of best food output, with lower industry and then lower research output breaking
		/// ties. It stops when GetNetFoodPoints reaches the target, the food tiles run out, or the
		/// count reaches population minus Strikers. The target is FOOD_SURPLUS when withsurplus is
		/// set and 0 otherwise, so if net food already meets it the list comes back empty. The
		/// chosen citizens stay seated on those squares after return.
		/// </summary>
		public List<Citizen> GetRequiredFarmers(bool withsurplus = false)
		{
			List<Citizen> result = new List<Citizen>();
			var platingSurfaces = new List<Citizen>();
			List<ProductionSquare> foodSquares = this.ColonizedPlanet.productionGrid.squareListContainer[ProductionSquare.SquareType.Food];
			for (int i = 0; i < foodSquares.Count; i++) {
				if(foodSquares[i].Occupant!=null)
				{
					platingSurfaces.Add(foodSquares[i].Occupant);
					// The occupants cleared here are not put back; only the citizens seated by the
					// loop below end up on food squares.
					foodSquares[i].Occupant=null;
				}
			}
			// Built from the whole population, striking citizens included; only the count bound
			// below subtracts Strikers.
			var sortedPopulation = population.OrderByDescending(m => m.CalculateOutputType(ProductionSquare.SquareType.Food)).ThenBy(m => m.CalculateOutputType(ProductionSquare.SquareType.Industry)).ThenBy(m => m.CalculateOutputType(ProductionSquare.SquareType.Research)).ToList();
			int availableFarmingTiles = ProductionGrid.GetAvailableTiles(ColonizedPlanet, ProductionSquare.SquareType.Food, Owner);
			int withSurpus = withsurplus ? FOOD_SURPLUS : 0;
			// Each pass seats the next-ranked citizen on the next food square, so result.Count is
			// both the square index and the ranking index. Example: with 5 citizens, 1 striker and
			// 3 food tiles, at most min(4, 3) = 3 farmers are seated.
			while (((result.Count < population.Count - Strikers) && (result.Count < availableFarmingTiles)) && (GetNetFoodPoints() < withSurpus))
			{
				foodSquares[result.Count].Occupant=sortedPopulation[result.Count];
				result.Add(sortedPopulation[result.Count]);
			}


			return result;
		}

		/// <summary>
		/// Keeps farmer, worker and researcher counts level, starting from the minimum farmers that
		/// GetRequiredFarmers returns. While the colony is below MaxPopulation and someone can
		/// farm, each pass picks the job whose count lags, and when no count lags it compares the
		/// grid yields of the next research, food and industry squares. Otherwise only industry and
		/// research alternate. Anyone left unplaced goes to research, and strikers are then spread
		/// by a lagging-count rule.
		/// </summary>
		private void UpdateFocusBalanced()
		{
			int availableFarmingTiles = ProductionGrid.GetAvailableTiles(ColonizedPlanet, ProductionSquare.SquareType.Food, Owner);
			int availableProductionTiles = ProductionGrid.GetAvailableTiles(ColonizedPlanet, ProductionSquare.SquareType.Industry, Owner);
			List<Citizen> researchers = new List<Citizen>();
			List<Citizen> workers = new List<Citizen>();
			Citizen citizen = null;
			// These farmers are fixed before anyone else is ranked and are never reconsidered for
			// other jobs.
			List<Citizen> assignedFarmers = GetRequiredFarmers();
			List<Citizen> strikers = population.Where((Citizen c) => c.OnStrike).ToList();
			// sortedResearchers has no output filter, so it holds every citizen not yet placed and
			// serves as the catch-all list.
			List<Citizen> sssignablePopulation = population.Where((Citizen c) => !c.OnStrike && !assignedFarmers.Contains(c)).ToList();
			List<Citizen> sortedResearchers = sssignablePopulation.OrderByDescending((Citizen m) => m.CalculateOutputType(ProductionSquare.SquareType.Research)).ThenBy((Citizen m) => m.CalculateOutputType(ProductionSquare.SquareType.Food)).ThenBy((Citizen m) => m.CalculateOutputType(ProductionSquare.SquareType.Industry)).ToList();
			// Citizens whose industry output (or, below, farming output) is zero for an argument
			// of 1 are left out, so they can only end up in research.
			List<Citizen> sortedWorkers = sssignablePopulation.Where((Citizen m) => m.CalculateIndustryOutput(1) != 0f).OrderByDescending((Citizen m) => m.CalculateOutputType(ProductionSquare.SquareType.Industry)).ThenBy((Citizen m) => m.CalculateOutputType(ProductionSquare.SquareType.Food)).ThenBy((Citizen m) => m.CalculateOutputType(ProductionSquare.SquareType.Research))
				.ToList();
			List<Citizen> sortedFarmers = sssignablePopulation.Where((Citizen m) => m.CalculateFarmingOutput(1) != 0f).OrderByDescending((Citizen m) => m.CalculateOutputType(ProductionSquare.SquareType.Food)).ThenBy((Citizen m) => m.CalculateOutputType(ProductionSquare.SquareType.Research)).ThenBy((Citizen m) => m.CalculateOutputType(ProductionSquare.SquareType.Industry))
				.ToList();
			ProductionSquare.SquareType squareType = ProductionSquare.SquareType.None;
			// Extra farmers beyond the break-even set are only added in this branch; the else
			// branch leaves food at the GetRequiredFarmers minimum.
			if (population.Count < MaxPopulation && sortedFarmers.Count > 0)
			{
				bool canAssignWorkers = workers.Count < availableProductionTiles && sortedWorkers.Count != 0;
				bool canAssignFarmers = assignedFarmers.Count < availableFarmingTiles && sortedFarmers.Count != 0;
				while ((canAssignWorkers || canAssignFarmers) && sssignablePopulation.Count > 0)
				{
					// Research is forced when researchers trail both others, industry when workers
					// trail researchers and also trail farmers or farming is closed, and food
					// symmetrically; if none holds, squareType stays None and the yields decide.
					if ((canAssignWorkers || canAssignFarmers) && researchers.Count < assignedFarmers.Count && researchers.Count < workers.Count)
					{
						squareType = ProductionSquare.SquareType.Research;
					}
					else if (canAssignWorkers && (workers.Count < assignedFarmers.Count || !canAssignFarmers) && workers.Count < researchers.Count)
					{
						squareType = ProductionSquare.SquareType.Industry;
					}
					else if (canAssignFarmers && (assignedFarmers.Count < workers.Count || !canAssignWorkers) && assignedFarmers.Count < researchers.Count)
					{
						squareType = ProductionSquare.SquareType.Food;
					}
					// Example: with 2 farmers, 0 workers and 0 researchers no count rule fires,
					// and since farmers lead both, the second branch compares research square 0
					// with industry square 0, Industry winning ties. After a worker is placed,
					// researchers trail both so Research is forced, giving 2/1/1, which again
					// reaches the second branch at index 1.
					if (squareType == ProductionSquare.SquareType.None)
					{
						int researchOutput = ColonizedPlanet.productionGrid.GetSquare(researchers.Count, ProductionSquare.SquareType.Research).output;
						int foodOutput = -1;
						int industryOutput = -1;
						if (!canAssignWorkers || (workers.Count > assignedFarmers.Count && workers.Count > researchers.Count))
						{
							// This reads the food grid at the farmers' index (only while a farmer
							// can be placed: a full food row has no square there), and the
							// comparison below picks Food on equal yields.
							foodOutput = canAssignFarmers ? ColonizedPlanet.productionGrid.GetSquare(assignedFarmers.Count, ProductionSquare.SquareType.Food).output : -1;
							squareType = ((researchOutput <= foodOutput && canAssignFarmers) ? ProductionSquare.SquareType.Food : ProductionSquare.SquareType.Research);
						}
						else if (!canAssignFarmers || (assignedFarmers.Count > workers.Count && assignedFarmers.Count > researchers.Count))
						{
							// As with food above, industryOutput is read from the industry grid
							// at the workers' index, and Industry wins equal yields whenever a
							// worker can be placed.
							industryOutput = ColonizedPlanet.productionGrid.GetSquare(workers.Count, ProductionSquare.SquareType.Industry).output;
							squareType = ((researchOutput <= industryOutput && canAssignWorkers) ? ProductionSquare.SquareType.Industry : ProductionSquare.SquareType.Research);
						}
						else if (researchers.Count > workers.Count && researchers.Count > assignedFarmers.Count)
						{
							foodOutput = ColonizedPlanet.productionGrid.GetSquare(assignedFarmers.Count, ProductionSquare.SquareType.Food).output;
							industryOutput = ColonizedPlanet.productionGrid.GetSquare(workers.Count, ProductionSquare.SquareType.Industry).output;
							if (canAssignFarmers && (foodOutput >= industryOutput || !canAssignWorkers))
							{
								squareType = ProductionSquare.SquareType.Food;
							}
							else if (canAssignWorkers && (industryOutput > foodOutput || !canAssignFarmers))
							{
								squareType = ProductionSquare.SquareType.Industry;
							}
							else
							{
								squareType = ProductionSquare.SquareType.Research;
							}
						}
						else
						{
							// Reached when no count strictly leads the other two; a yield wins
							// only if its job can take someone, ties going to food, then industry,
							// then research.
							foodOutput = ColonizedPlanet.productionGrid.GetSquare(assignedFarmers.Count, ProductionSquare.SquareType.Food).output;
							industryOutput = ColonizedPlanet.productionGrid.GetSquare(workers.Count, ProductionSquare.SquareType.Industry).output;
							if (canAssignFarmers && foodOutput >= researchOutput && foodOutput >= industryOutput)
							{
								squareType = ProductionSquare.SquareType.Food;
							}
							else if (canAssignWorkers && industryOutput >= researchOutput && industryOutput >= foodOutput)
							{
								squareType = ProductionSquare.SquareType.Industry;
							}
							else
							{
								squareType = ProductionSquare.SquareType.Research;
							}
						}
					}
					// The head of the chosen list is the best remaining citizen for that job by
					// that list's ranking.
					switch (squareType)
					{
						case ProductionSquare.SquareType.Research:
							citizen = sortedResearchers[0];
							researchers.Add(citizen);
							break;
						case ProductionSquare.SquareType.Industry:
							citizen = sortedWorkers[0];
							workers.Add(citizen);
							break;
						case ProductionSquare.SquareType.Food:
							citizen = sortedFarmers[0];
							assignedFarmers.Add(citizen);
							break;
					}
					// The chosen citizen is dropped from every list and the flags are recomputed,
					// so a list that empties or a job that fills closes that job for the following
					// passes; resetting squareType makes the count rules run fresh.
					sssignablePopulation.Remove(citizen);
					squareType = ProductionSquare.SquareType.None;
					sortedResearchers.Remove(citizen);
					sortedFarmers.Remove(citizen);
					sortedWorkers.Remove(citizen);
					canAssignWorkers = workers.Count < availableProductionTiles && sortedWorkers.Count > 0;
					canAssignFarmers = assignedFarmers.Count < availableFarmingTiles && sortedFarmers.Count > 0;
				}
			}
			else
			{
				// Food stays at the GetRequiredFarmers minimum here. The lagging one of industry
				// and research is taken, and on equal counts the next squares' yields decide,
				// Industry winning ties; the loop stops once industry is full, leaving the rest to
				// the research catch-all below.
				bool canAssignWorkers = workers.Count < availableProductionTiles && sortedWorkers.Count != 0;
				while (canAssignWorkers && sssignablePopulation.Count > 0)
				{
					if (canAssignWorkers && workers.Count < researchers.Count)
					{
						squareType = ProductionSquare.SquareType.Industry;
					}
					else if (researchers.Count < workers.Count)
					{
						squareType = ProductionSquare.SquareType.Research;
					}
					else
					{
						// Research yield is read at researchers.Count.
						int researchOutput = ColonizedPlanet.productionGrid.GetSquare(researchers.Count, ProductionSquare.SquareType.Research).output;
						int industryOutput = ColonizedPlanet.productionGrid.GetSquare(workers.Count, ProductionSquare.SquareType.Industry).output;
						squareType = ((industryOutput >= researchOutput) ? ProductionSquare.SquareType.Industry : ProductionSquare.SquareType.Research);
					}
					switch (squareType)
					{
						case ProductionSquare.SquareType.Research:
							citizen = sortedResearchers[0];
							researchers.Add(citizen);
							break;
						case ProductionSquare.SquareType.Industry:
							citizen = sortedWorkers[0];
							workers.Add(citizen);
							break;
					}
					sssignablePopulation.Remove(citizen);
					squareType = ProductionSquare.SquareType.None;
					sortedResearchers.Remove(citizen);
					sortedWorkers.Remove(citizen);
					canAssignWorkers = workers.Count < availableProductionTiles && sortedWorkers.Count != 0;
				}
			}
			// Everyone still unplaced becomes a researcher, including citizens with no industry or
			// farming output.
			if (sortedResearchers.Count > 0)
			{
				researchers.AddRange(sortedResearchers);
			}
			// Strikers go to industry when it has room, trails researchers, and trails farmers or
			// food is full; else to food when it has room and trails researchers; else to
			// research. Example: 2 farmers on full food, 2 workers and 3 researchers send the
			// first striker to industry and the next to research.
			while (strikers.Count > 0)
			{
				if (workers.Count < availableProductionTiles && (assignedFarmers.Count == availableFarmingTiles || workers.Count < assignedFarmers.Count) && workers.Count < researchers.Count)
				{
					citizen = strikers[0];
					workers.Add(citizen);
				}
				else if (assignedFarmers.Count < availableFarmingTiles && assignedFarmers.Count < researchers.Count)
				{
					citizen = strikers[0];
					assignedFarmers.Add(citizen);
				}
				else
				{
					citizen = strikers[0];
					researchers.Add(citizen);
				}
				strikers.Remove(citizen);
			}
			ColonizedPlanet.productionGrid.AssignCitizens(ProductionSquare.SquareType.Research, researchers);
			ColonizedPlanet.productionGrid.AssignCitizens(ProductionSquare.SquareType.Food, assignedFarmers);
			ColonizedPlanet.productionGrid.AssignCitizens(ProductionSquare.SquareType.Industry, workers);
		}

		/// <summary>
		/// Lists non-striking citizens with nonzero farming output for an argument of 1, best food
		/// output first; on equal food output the citizen with lower research and then lower
		/// industry output comes first, which keeps stronger researchers and workers further down.
		/// </summary>
		public List<Citizen> GetAbleFarmers()
		{
			IOrderedEnumerable<Citizen> orderedEnumerable = from m in population
				where !m.OnStrike && m.CalculateFarmingOutput(1) != 0f
				orderby m.CalculateOutputType(ProductionSquare.SquareType.Food) descending,
				m.CalculateOutputType(ProductionSquare.SquareType.Research),
				m.CalculateOutputType(ProductionSquare.SquareType.Industry)
				select m;
			return orderedEnumerable.ToList();
		}

		/// <summary>
		/// Same ranking for industry, with food then research as ascending tie-breaks.
		/// </summary>
		public List<Citizen> GetAbleWorkers()
		{
			IOrderedEnumerable<Citizen> orderedEnumerable = from m in population
				where !m.OnStrike && m.CalculateIndustryOutput(1) != 0f
				orderby m.CalculateOutputType(ProductionSquare.SquareType.Industry) descending,
				m.CalculateOutputType(ProductionSquare.SquareType.Food),
				m.CalculateOutputType(ProductionSquare.SquareType.Research)
				select m;
			return orderedEnumerable.ToList();
		}

		/// <summary>
		/// Unlike the other two lists, no output filter applies, so every non-striking citizen is
		/// listed.
		/// </summary>
		public List<Citizen> GetAbleResearchers()
		{
			IOrderedEnumerable<Citizen> orderedEnumerable = from m in population
				where !m.OnStrike
				orderby m.CalculateOutputType(ProductionSquare.SquareType.Research) descending,
				m.CalculateOutputType(ProductionSquare.SquareType.Food),
				m.CalculateOutputType(ProductionSquare.SquareType.Industry)
				select m;
			return orderedEnumerable.ToList();
		}

		/// <summary>
		/// Places exactly the requested number of non-striking citizens in each job, taking farmers
		/// first, then workers, then researchers, each from the head of its ranked list with
		/// earlier picks removed. Any request that exceeds its tiles, does not add up to the
		/// non-striking population, or cannot be met by able citizens is logged and the method
		/// returns before AssignCitizens, so the grid keeps what it held. Strikers are then spread
		/// with the same rule UpdateFocusBalanced uses.
		/// </summary>
		private void UpdateFocusCustom(int requiredFarmers, int requiredWorkers, int requiredResearchers)
		{
			int availableResearchTiles = ProductionGrid.GetAvailableTiles(ColonizedPlanet, ProductionSquare.SquareType.Research, Owner);
			int availableFarmingTiles = ProductionGrid.GetAvailableTiles(ColonizedPlanet, ProductionSquare.SquareType.Food, Owner);
			int availableProductionTiles = ProductionGrid.GetAvailableTiles(ColonizedPlanet, ProductionSquare.SquareType.Industry, Owner);
			if (requiredFarmers > availableFarmingTiles)
			{
				Client.LogError("farmers > availableFarmingTiles");
				return;
			}
			if (requiredWorkers > availableProductionTiles)
			{
				Client.LogError("workers > availableProductionTiles");
				return;
			}
			if (requiredResearchers > availableResearchTiles)
			{
				Client.LogError("researchers > availableResearchTiles");
				return;
			}
			List<Citizen> researchers = new List<Citizen>();
			List<Citizen> farmers = new List<Citizen>();
			List<Citizen> workers = new List<Citizen>();
			List<Citizen> strikers = population.Where((Citizen c) => c.OnStrike).ToList();
			List<Citizen> workingPopulation = population.Where((Citizen c) => !c.OnStrike).ToList();
			// Example: 6 non-striking citizens with a request of 2/2/1 fails here, since the three
			// counts must sum to exactly 6.
			if (workingPopulation.Count() != requiredFarmers + requiredWorkers + requiredResearchers)
			{
				Client.LogError("workingPopulation.Count()!=(farmers+workers+researchers)");
				return;
			}
			List<Citizen> sortedResearchers = GetAbleResearchers();
			List<Citizen> sortedWorkers = GetAbleWorkers();
			List<Citizen> sortedFarmers = GetAbleFarmers();
			// This check runs before any pick, while the worker and researcher checks run after
			// earlier picks are removed, so an able worker already taken as a farmer no longer
			// counts.
			if (requiredFarmers > sortedFarmers.Count())
			{
				Client.LogError("requiredFarmers > sortedFarmers.Count()");
				return;
			}
			// Farmers are chosen first, so the top farmers are taken even if they are also the
			// best workers or researchers.
			for (int i = 0; i < requiredFarmers; i++)
			{
				Citizen farmer = sortedFarmers[0];
				farmers.Add(farmer);
				workingPopulation.Remove(farmer);
				sortedFarmers.Remove(farmer);
				sortedWorkers.Remove(farmer);
				sortedResearchers.Remove(farmer);
			}
			if (requiredWorkers > sortedWorkers.Count())
			{
				Client.LogError("requiredWorkers > sortedWorkers.Count()");
				return;
			}
			for (int j = 0; j < requiredWorkers; j++)
			{
				Citizen worker = sortedWorkers[0];
				workers.Add(worker);
				workingPopulation.Remove(worker);
				sortedFarmers.Remove(worker);
				sortedWorkers.Remove(worker);
				sortedResearchers.Remove(worker);
			}
			if (requiredResearchers > sortedResearchers.Count())
			{
				Client.LogError("requiredResearchers > sortedResearchers.Count()");
				return;
			}
			for (int k = 0; k < requiredResearchers; k++)
			{
				Citizen researcher = sortedResearchers[0];
				researchers.Add(researcher);
				workingPopulation.Remove(researcher);
				sortedFarmers.Remove(researcher);
				sortedWorkers.Remove(researcher);
				sortedResearchers.Remove(researcher);
			}
			// Logged only; the assignment still goes ahead.
			if (workingPopulation.Count() > 0)
			{
				Client.LogError("workingPopulation.Count()>0");
			}
			while (strikers.Count > 0)
			{
				Citizen citizen = strikers[0];
				if (workers.Count < availableProductionTiles && (farmers.Count == availableFarmingTiles || workers.Count < farmers.Count) && workers.Count < researchers.Count)
				{
					workers.Add(citizen);
				}
				else if (farmers.Count < availableFarmingTiles && farmers.Count < researchers.Count)
				{
					farmers.Add(citizen);
				}
				else
				{
					researchers.Add(citizen);
				}
				strikers.Remove(citizen);
			}
			ColonizedPlanet.productionGrid.AssignCitizens(ProductionSquare.SquareType.Research, researchers);
			ColonizedPlanet.productionGrid.AssignCitizens(ProductionSquare.SquareType.Food, farmers);
			ColonizedPlanet.productionGrid.AssignCitizens(ProductionSquare.SquareType.Industry, workers);
		}

		/// <summary>
		/// Seats up to the GetRequiredFarmers count of best farmers, then fills each remaining
		/// place in favour of food: a farmer is added whenever farmers do not outnumber workers or
		/// industry is closed. Example: after 2 required farmers the counts go 2/1, 2/2, 3/2, 3/3,
		/// 4/3 … until a job closes. Farming is closed at MaxPopulation, so at the cap extra
		/// citizens go to industry.
		/// </summary>
		private void UpdateFocusGrowth()
		{
			Colony colony = this;
			int availableFarmingTiles = ProductionGrid.GetAvailableTiles(ColonizedPlanet, ProductionSquare.SquareType.Food, Owner);
			int availableProductionTiles = ProductionGrid.GetAvailableTiles(ColonizedPlanet, ProductionSquare.SquareType.Industry, Owner);
			// Only the count is kept, but the call also leaves its chosen farmers seated on food
			// squares until the final assignment.
			int requiredFarmerCount = GetRequiredFarmers().Count;
			List<Citizen> researchers = new List<Citizen>();
			List<Citizen> farmers = new List<Citizen>();
			List<Citizen> workers = new List<Citizen>();
			List<Citizen> unassigned = new List<Citizen>();
			// Striking citizens appear in neither able list, so they can only be placed through
			// this list, as researchers.
			unassigned.AddRange(colony.Citizens);
			List<Citizen> ableFarmers = GetAbleFarmers();
			List<Citizen> ableWorkers = GetAbleWorkers();
			// remaining counts down once per placement, so the two loops place colony.Population
			// citizens in total.
			int remaining = colony.Population;
			for (int i = 0; i < requiredFarmerCount; i++)
			{
				if (farmers.Count >= availableFarmingTiles || remaining <= 0 || ableFarmers.Count == 0)
				{
					break;
				}
				Citizen farmer = ableFarmers[0];
				farmers.Add(farmer);
				unassigned.Remove(farmer);
				ableFarmers.Remove(farmer);
				ableWorkers.Remove(farmer);
				remaining--;
			}
			while (remaining > 0)
			{
				bool canFarm = ableFarmers.Count != 0 && colony.Population != colony.MaxPopulation && farmers.Count < availableFarmingTiles;
				bool canWork = ableWorkers.Count != 0 && workers.Count < availableProductionTiles;
				Citizen citizen;
				if (canFarm && (farmers.Count <= workers.Count || !canWork))
				{
					citizen = ableFarmers[0];
					farmers.Add(citizen);
				}
				else if (canWork)
				{
					citizen = ableWorkers[0];
					workers.Add(citizen);
				}
				else
				{
					// Reached when neither job can take anyone; unassigned keeps colony.Citizens
					// order and is not ranked by research.
					citizen = unassigned[0];
					researchers.Add(citizen);
				}
				unassigned.Remove(citizen);
				ableFarmers.Remove(citizen);
				ableWorkers.Remove(citizen);
				remaining--;
			}
			ColonizedPlanet.productionGrid.AssignCitizens(ProductionSquare.SquareType.Research, researchers);
			ColonizedPlanet.productionGrid.AssignCitizens(ProductionSquare.SquareType.Food, farmers);
			ColonizedPlanet.productionGrid.AssignCitizens(ProductionSquare.SquareType.Industry, workers);
		}

		/// <summary>
		/// Starts from the farmers GetRequiredFarmers finds for a FOOD_SURPLUS target and ranks
		/// everyone else, strikers included, for research and industry. Without pollution buildup
		/// it caps the industry tiles where projected pollution would pass the cleanup capacity,
		/// fills industry up to that cap and sends the rest to research. With buildup allowed and
		/// room to grow, each pass seats whichever of the top worker and top farmer yields more on
		/// their next squares; at MaxPopulation workers and researchers alternate instead.
		/// </summary>
		private void UpdateFocusFoodProduction(bool allowPollutionBuildup)
		{
			float pollutionCleanup = 0f;
			float pollutionMultiplier = 0f;
			float productionBonus = 0f;
			float pollution = 0f;
			// These figures are only computed for the no-buildup case; otherwise they stay 0 and
			// the cap loop below never runs.
			if (!allowPollutionBuildup)
			{
				pollutionCleanup = ColonizedPlanet.GetPollutionAbsorption() + GetTotalPollutionCleaning();
				pollutionCleanup += GetLeaderBonusValue(LeaderBonus.TYPE_COLONY_POLLUTION_CLEANUP, 0f);
				pollutionMultiplier = GetPollutionMultiplierReduction();
				pollution = GetTotalBaseIndustryOutput() * POLLUTION_RATE * pollutionMultiplier;
				// The baseline covers the base industry output and the population share, both
				// scaled by pollutionMultiplier; the loop below adds each prospective worker on
				// top.
				pollution += (float)Math.Round(population.Count * CITIZEN_POLLUTION_RATE) * pollutionMultiplier;
				productionBonus = GetProductionMultiplierBonus();
			}
			int availableFarmingTiles = ProductionGrid.GetAvailableTiles(ColonizedPlanet, ProductionSquare.SquareType.Food, Owner);
			int availableProductionTiles = ProductionGrid.GetAvailableTiles(ColonizedPlanet, ProductionSquare.SquareType.Industry, Owner);
			List<Citizen> researchers = new List<Citizen>();
			List<Citizen> workers = new List<Citizen>();
			Citizen citizen = null;
			// This list is also where later farmers are appended, so it becomes the final food
			// list.
			List<Citizen> requiredFarmers = GetRequiredFarmers(withsurplus:true);
			// sssignablePopulation is in research order, so its head is always the best remaining
			// researcher.
			IOrderedEnumerable<Citizen> researchOrder = population.Where((Citizen m) => !requiredFarmers.Contains(m)).OrderByDescending((Citizen m) => m.CalculateOutputType(ProductionSquare.SquareType.Research)).ThenBy((Citizen m) => m.CalculateOutputType(ProductionSquare.SquareType.Food)).ThenBy((Citizen m) => m.CalculateOutputType(ProductionSquare.SquareType.Industry));
			List<Citizen> sssignablePopulation = researchOrder.ToList();
			List<Citizen> sortedWorkers = (from m in sssignablePopulation
				orderby m.CalculateOutputType(ProductionSquare.SquareType.Industry) descending,
				m.CalculateOutputType(ProductionSquare.SquareType.Food),
				m.CalculateOutputType(ProductionSquare.SquareType.Research)
				select m).ToList();
			if (!allowPollutionBuildup)
			{
				// Skipped while terraforming or cleaning pollution, which leaves the industry tile
				// count uncapped.
				if (!IsTerraforming() && !IsCleaningPollution())
				{
					// Workers are tried in industry order against industry squares 0, 1, 2 …; the
					// first one that pushes pollution over pollutionCleanup sets the cap, leaving
					// it and all later workers out. Example: cleanup 10 and baseline 6, worker 0
					// adds 3 (9), worker 1 adds 2 (11 > 10), so availableProductionTiles becomes
					// 1.
					for (int i = 0; i < availableProductionTiles && i < sortedWorkers.Count; i++)
					{
						pollution += sortedWorkers[i].CalculateIndustryOutput((int)ColonizedPlanet.productionGrid.GetSquare(i, ProductionSquare.SquareType.Industry).Output) * productionBonus * POLLUTION_RATE * pollutionMultiplier;
						if (pollution > pollutionCleanup)
						{
							availableProductionTiles = i;
							break;
						}
					}
				}
			}
			// Farming only grows beyond the surplus set when buildup is allowed and the colony is
			// below MaxPopulation.
			if (allowPollutionBuildup && population.Count < MaxPopulation)
			{
				IOrderedEnumerable<Citizen> farmerOrder = from m in sssignablePopulation
					orderby m.CalculateOutputType(ProductionSquare.SquareType.Food) descending,
					m.CalculateOutputType(ProductionSquare.SquareType.Research),
					m.CalculateOutputType(ProductionSquare.SquareType.Industry)
					select m;
				List<Citizen> sortedFarmers = farmerOrder.ToList();
				while ((requiredFarmers.Count < availableFarmingTiles || workers.Count < availableProductionTiles) && sssignablePopulation.Count > 0)
				{
					int workerSlot = workers.Count;
					int farmerSlot = requiredFarmers.Count;
					// A job with no candidate or no free tile yields 0, so the other job wins;
					// Industry needs a strictly larger yield, so equal yields go to food.
					float industryOutput = ((sortedWorkers.Count <= 0 || workers.Count >= availableProductionTiles) ? 0f : sortedWorkers[0].CalculateIndustryOutput((int)ColonizedPlanet.productionGrid.GetSquare(workerSlot, ProductionSquare.SquareType.Industry).Output));
					float farmingOutput = ((sortedFarmers.Count <= 0 || requiredFarmers.Count >= availableFarmingTiles) ? 0f : sortedFarmers[0].CalculateFarmingOutput((int)ColonizedPlanet.productionGrid.GetSquare(farmerSlot, ProductionSquare.SquareType.Food).Output));
					if (industryOutput > farmingOutput)
					{
						if (workers.Count < availableProductionTiles)
						{
							citizen = sortedWorkers[0];
							workers.Add(citizen);
						}
						else if (requiredFarmers.Count < availableFarmingTiles)
						{
							citizen = sortedFarmers[0];
							requiredFarmers.Add(citizen);
						}
						else
						{
							citizen = sssignablePopulation[0];
							researchers.Add(citizen);
						}
					}
					else if (requiredFarmers.Count < availableFarmingTiles)
					{
						citizen = sortedFarmers[0];
						requiredFarmers.Add(citizen);
					}
					else if (workers.Count < availableProductionTiles)
					{
						citizen = sortedWorkers[0];
						workers.Add(citizen);
					}
					else
					{
						citizen = sssignablePopulation[0];
						researchers.Add(citizen);
					}
					sssignablePopulation.Remove(citizen);
					sortedFarmers.Remove(citizen);
					sortedWorkers.Remove(citizen);
				}
			}
			else
			{
				// With buildup disallowed every pass seats a worker until the capped tile count is
				// reached. With buildup allowed at MaxPopulation a worker is seated while workers
				// do not outnumber researchers, otherwise the best remaining researcher, so the
				// two alternate starting with industry.
				while (workers.Count < availableProductionTiles && sssignablePopulation.Count > 0)
				{
					if (workers.Count < availableProductionTiles && (!allowPollutionBuildup || workers.Count <= researchers.Count))
					{
						citizen = sortedWorkers[0];
						workers.Add(citizen);
					}
					else
					{
						citizen = sssignablePopulation[0];
						researchers.Add(citizen);
					}
					sssignablePopulation.Remove(citizen);
					sortedWorkers.Remove(citizen);
				}
			}
			// Everyone not placed, strikers included, goes to research in research order.
			if (sssignablePopulation.Count > 0)
			{
				researchers.AddRange(sssignablePopulation);
			}
			ColonizedPlanet.productionGrid.AssignCitizens(ProductionSquare.SquareType.Research, researchers);
			ColonizedPlanet.productionGrid.AssignCitizens(ProductionSquare.SquareType.Food, requiredFarmers);
			ColonizedPlanet.productionGrid.AssignCitizens(ProductionSquare.SquareType.Industry, workers);
		}
	}
}
