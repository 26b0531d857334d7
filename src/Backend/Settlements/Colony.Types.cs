/*
 * Part of the Colony class that sets shared codes and colony-wide rules. It defines the focus,
 * work and building categories. A loader reads tuning values from a YAML mapping into static
 * fields, which then apply to every colony. Instance helpers answer questions about one colony's
 * production queue, espionage missions and star system. Small static functions turn one citizen
 * into one output figure or test one project, so they can be passed wherever such a function is
 * needed.
 */
using System.Collections.Generic;
using System.Linq;
using Backend.Core;
using Backend.Galaxy;
using Backend.Espionage;
using QiHe.Yaml.Grammar;

namespace Backend.Settlements
{
	public partial class Colony : Settlement, Leaders.Leader.IAssignment
	{
		public enum FocusType {
			Production,
			Food,
			Research,
			Balanced,
			Manual,
			FoodProduction,
			FoodResearch,
			ProductionEarly,
			Custom,

			/// <summary>
			/// Count sits after the nine real focus values, so it equals 9. CleanProduction comes
			/// after it, so a loop that stops at Count never reaches CleanProduction.
			/// </summary>
			Count,
			CleanProduction
		}

		public enum WorkType {
			/// <summary>
			/// Setting None to -1 makes Worker 0 and StrikingResearcher 5. Each striking value is
			/// its working value plus three, for example Farmer 1 and StrikingFarmer 4.
			/// </summary>
			None = -1,
			Worker,
			Farmer,
			Researcher,
			StrikingWorker,
			StrikingFarmer,
			StrikingResearcher
		}

		public enum BuildingType
		{
			Production,
			Food,
			Research,
			Credits,
			Morale,
			Military,
			Pollution,

			/// <summary>
			/// Count equals 7, the number of building categories listed above it.
			/// </summary>
			Count
		}

		/// <summary>
		/// Reads global tuning into the static fields. A null mapping only logs an error, and every
		/// field keeps its earlier value. Keys that match no case are skipped. If a key appears
		/// twice, the later entry wins. Both key and value are cast straight to Scalar, so a nested
		/// mapping or sequence there throws instead of being skipped.
		/// </summary>
		public static void DeSerializeGlobalMapping(Mapping source)
		{
			if (source == null) {
				Client.LogError("Unable to deserialize null mapping");
			} else {
				foreach (var entry in source.Entries) {
					switch (((Scalar)entry.Key).Text) {
						case "POLLUTION_RATE":
							POLLUTION_RATE = Utils.ParseFloat(((Scalar)entry.Value).Text);
							continue;
						case "CITIZEN_POLLUTION_RATE":
							CITIZEN_POLLUTION_RATE = Utils.ParseFloat(((Scalar)entry.Value).Text);
							continue;
						case "CLEANUP_RATE":
							CLEANUP_RATE = Utils.ParseFloat(((Scalar)entry.Value).Text);
							continue;
						case "MIN_POPULATION_GROWTH_MULTIPLIER":
							MIN_POPULATION_GROWTH_MULTIPLIER = Utils.ParseFloat(((Scalar)entry.Value).Text);
							continue;
						case "MAX_MARINE_COUNT_POPULATION_MULTIPLIER":
							MAX_MARINE_COUNT_POPULATION_MULTIPLIER = Utils.ParseFloat(((Scalar)entry.Value).Text);
							continue;
						case "MAX_ARMOR_COUNT_POPULATION_MULTIPLIER":
							MAX_ARMOR_COUNT_POPULATION_MULTIPLIER = Utils.ParseFloat(((Scalar)entry.Value).Text);
							continue;
						case "GRAVITY_TOLERANT_MULTIPLIER_BONUS":
							// The three gravity values are stored as 1 plus the configured amount,
							// so a configured 0.25 becomes a multiplier of 1.25.
							GRAVITY_TOLERANT_MULTIPLIER_BONUS = 1f + Utils.ParseFloat(((Scalar)entry.Value).Text);
							continue;
						case "GRAVITY_NOT_TOLERANT_MULTIPLIER_BONUS_MIN":
							GRAVITY_NOT_TOLERANT_MULTIPLIER_BONUS_MIN = 1f + Utils.ParseFloat(((Scalar)entry.Value).Text);
							continue;
						case "GRAVITY_NOT_TOLERANT_MULTIPLIER_BONUS_MAX":
							GRAVITY_NOT_TOLERANT_MULTIPLIER_BONUS_MAX = 1f + Utils.ParseFloat(((Scalar)entry.Value).Text);
							continue;
						case "LINEAR_GROWTH_FACTOR":
							LINEAR_GROWTH_FACTOR = Utils.ParseFloat(((Scalar)entry.Value).Text);
							continue;
						case "INCREMENTAL_GROWTH_FACTOR":
							INCREMENTAL_GROWTH_FACTOR = Utils.ParseFloat(((Scalar)entry.Value).Text);
							continue;
						case "TRADE_GOODS_FACTOR":
							TRADE_GOODS_FACTOR = Utils.ParseFloat(((Scalar)entry.Value).Text);
							continue;
						case "MORALE_TOLERANCE":
							MORALE_TOLERANCE = Utils.ParseFloat(((Scalar)entry.Value).Text);
							continue;
						case "REVOLT_CHANCE":
							REVOLT_CHANCE = Utils.ParseFloat(((Scalar)entry.Value).Text);
							continue;
						case "REVOLT_TOLERANCE":
							REVOLT_TOLERANCE = Utils.ParseFloat(((Scalar)entry.Value).Text);
							continue;
						case "INFANTRY_REVOLT_SUPPRESSION":
							INFANTRY_REVOLT_SUPPRESSION = Utils.ParseFloat(((Scalar)entry.Value).Text);
							continue;
						case "REVOLT_ROLL_FREQUENCY":
							REVOLT_ROLL_FREQUENCY = Utils.ParseInt(((Scalar)entry.Value).Text);
							continue;
						case "BASE_SECURITY_RATING":
							BASE_SECURITY_RATING = Utils.ParseFloat(((Scalar)entry.Value).Text);
							continue;
						case "BUY_PRODUCTION_FACTOR":
							BUY_PRODUCTION_FACTOR = Utils.ParseFloat(((Scalar)entry.Value).Text);
							continue;
						case "SHIELD_REGENERATION_RATE":
							SHIELD_REGENERATION_RATE = Utils.ParseFloat(((Scalar)entry.Value).Text);
							continue;
						case "TERRAFORM_COST_FACTOR":
							TERRAFORM_COST_FACTOR = Utils.ParseFloat(((Scalar)entry.Value).Text);
							continue;
						case "BASE_RESEARCH_OUTPUT_PER_TILE":
							BASE_RESEARCH_OUTPUT_PER_TILE = Utils.ParseInt(((Scalar)entry.Value).Text);
							continue;
						case "STARTING_FOOD_SUPPLY":
							STARTING_FOOD_SUPPLY = Utils.ParseInt(((Scalar)entry.Value).Text);
							continue;
						case "SAFETY_FOOD_SUPPLY":
							SAFETY_FOOD_SUPPLY = Utils.ParseFloat(((Scalar)entry.Value).Text);
							continue;
						case "MAX_BULK_COUNT":
							MAX_BULK_COUNT = Utils.ParseInt(((Scalar)entry.Value).Text);
							continue;
						case "GRAVITY_TOLERANT_HIGH_EXPANDED":
							// The integer is read as a flag: 0 gives false and any other integer
							// gives true.
							GRAVITY_TOLERANT_HIGH_EXPANDED = Utils.ParseInt(((Scalar)entry.Value).Text) != 0;
							continue;
						case "FOOD_SURPLUS":
							FOOD_SURPLUS = Utils.ParseInt(((Scalar)entry.Value).Text);
							continue;
						case "BLOCKADE_INCOME_HIT":
							BLOCKADE_INCOME_HIT = Utils.ParseFloat(((Scalar)entry.Value).Text);
							continue;
						case "TRANSPORT_MARINES_REQUIRED":
							TRANSPORT_MARINES_REQUIRED = Utils.ParseInt(((Scalar)entry.Value).Text) != 0;
							continue;
					}
				}
			}
		}

		/// <summary>
		/// Finds mass-production items that are still in workInProgress but that no productionQueue
		/// entry points to through queueItem. The query is lazy, so it reads both collections only
		/// when the caller enumerates the result.
		/// </summary>
		public IEnumerable<IBuildable> GetAbandonedBulks()
		{
			return from item in workInProgress
				   where item.Value.Buildable is ShipMassProductionItem && !productionQueue.Any(production => production.queueItem == item.Value)
				   select item.Value.Buildable;
		}

		/// <summary>
		/// Drops the foiled mission from its allegiance's list. If that leaves the list empty, the
		/// whole allegiance key is removed too. An allegiance with no entry is ignored.
		/// </summary>
		internal void OnMissionFoiled(Mission foiledMission)
		{
			if (espionageMissions.ContainsKey(foiledMission.alegiance)) {
				espionageMissions[foiledMission.alegiance].Remove(foiledMission);
				if (espionageMissions[foiledMission.alegiance].Count == 0) {
					espionageMissions.Remove(foiledMission.alegiance);
				}
			}
		}

		/// <summary>
		/// Adds up the Population of every colony that this colony's Owner holds at the same home
		/// star. If that star returns no colonies, the result is 0.
		/// </summary>
		public int GetSystemPopulation()
		{
			var pop = 0;
			foreach(var colony in ColonizedPlanet.homeStar.GetColonies(Owner))
			{
				pop += colony.Population;
			}

			return pop;
		}

		/// <summary>
		/// Each of these static functions gives one figure for one citizen by passing a fixed
		/// square type to CalculateOutputType. The striking, Farmer, Forker and numbered versions
		/// ask for the same three square types, so any difference in results comes from the
		/// citizen's own calculation.
		/// </summary>
		static float MapCitizenResearch(Citizen m)
		{
			return m.CalculateOutputType(ProductionSquare.SquareType.Research);
		}

		static float MapCitizenFood(Citizen m)
		{
			return m.CalculateOutputType(ProductionSquare.SquareType.Food);
		}

		static float MapCitizenInd(Citizen m) {
			return m.CalculateOutputType(ProductionSquare.SquareType.Industry);
		}

		static float MapStrikingCitizenInd(Citizen m) {
			return m.CalculateOutputType(ProductionSquare.SquareType.Industry);
		}

		static float MapStrikingCitizenFood(Citizen m)
		{
			return m.CalculateOutputType(ProductionSquare.SquareType.Food);
		}

		static float MapStrikingCitizenResearch(Citizen m)
		{
			return m.CalculateOutputType(ProductionSquare.SquareType.Research);
		}

		static float MapCitizenIndustry(Citizen m)
		{
			return m.CalculateOutputType(ProductionSquare.SquareType.Industry);
		}
		static float MapCitizenResearch2(Citizen m)
		{
			return m.CalculateOutputType(ProductionSquare.SquareType.Research);
		}
		static float MapCitizenFood2(Citizen m)
		{
			return m.CalculateOutputType(ProductionSquare.SquareType.Food);
		}

		static float MapFarmerFood(Citizen m)
		{
			return m.CalculateOutputType(ProductionSquare.SquareType.Food);
		}

		static float MapFarmerIndustry(Citizen m)
		{
			return m.CalculateOutputType(ProductionSquare.SquareType.Industry);
		}

		static float MapFarmerResearch(Citizen m)
		{
			return m.CalculateOutputType(ProductionSquare.SquareType.Research);
		}

		static float MapForkerIndustry(Citizen m)
		{
			return m.CalculateOutputType(ProductionSquare.SquareType.Industry);
		}

		static float MapForkerResearch(Citizen m)
		{
			return m.CalculateOutputType(ProductionSquare.SquareType.Research);
		}

		static float MapForkerFood(Citizen m)
		{
			return m.CalculateOutputType(ProductionSquare.SquareType.Food);
		}

		static float MapCitizenResearch3(Citizen m)
		{
			return m.CalculateOutputType(ProductionSquare.SquareType.Research);
		}

		static float MapCitizenIndustry3(Citizen m)
		{
			return m.CalculateOutputType(ProductionSquare.SquareType.Industry);
		}

		static float MapCitizenFood3(Citizen m)
		{
			return m.CalculateOutputType(ProductionSquare.SquareType.Food);
		}

		/// <summary>
		/// Lets IsTerraformationProject be passed as a static predicate over colony projects.
		/// </summary>
		static bool HasTerraformationProject(ColonyProject p)
		{
			return p.IsTerraformationProject();
		}
	}
}
