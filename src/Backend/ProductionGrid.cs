/*
 * Builds and manages a planet's grid of production tiles for the industry, food and research
 * kinds, each a list of ProductionSquare with the highest base output first. Generate creates the
 * lists from the planet's size and then fills their outputs. Static helpers derive the tile total
 * for each kind, the share a civilization can use, and a pool of output points, and
 * DistributePoolInSquares spreads each pool over the tiles in values up to 5. Later calls seat
 * citizens so the best-rated citizen works the best tile, estimate output and worker needs from
 * the sorted tiles, and rebuild food outputs when pollution lowers them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Backend;
using Backend.Civilizations;
using Backend.Settlements;
namespace Backend
{
   namespace Galaxy
   {
      [GameDataAttribute]
      public class ProductionGrid
      {
         /// <summary>
         /// Keyed by square kind; Generate adds one list for each kind from Industry through
         /// Research. Many members index it directly, so they throw on a grid that was never
         /// generated.
         /// </summary>
         public Dictionary<ProductionSquare.SquareType, List<ProductionSquare>> squareListContainer = new Dictionary<ProductionSquare.SquareType, List<ProductionSquare>>();
         
         public ProductionGrid Clone()
         {
            return new ProductionGrid {
               squareListContainer = BinaryFormatterSerializer.Clone(this.squareListContainer)
            };
         }
         
         public Dictionary<ProductionSquare.SquareType, List<ProductionSquare>> SquareListContainer
         {
            get {
               return this.squareListContainer;
            }
         }
         
         /// <summary>
         /// Counts only food and industry tiles; research tiles, including bonus ones, are not part
         /// of this total.
         /// </summary>
         public int SquareTotal
         {
            get {
               int result = 0;
               result += this.squareListContainer[ProductionSquare.SquareType.Food].Count;
               result += this.squareListContainer[ProductionSquare.SquareType.Industry].Count;
               return result;
            }
         }
         
         public static int GetNumberOfSquares(PlanetSizeType planetSizeType, PlanetBiomeType planetBiomeType)
         {
            // The count is the maximum tile number stored for the planet's size type.
            return SerializedData<PlanetSizeType>.Get(planetSizeType.key).maxTiles;
         }
         
         private static float GetBiomeSoilFactor(PlanetBiomeType planetBiomeType)
         {
            return SerializedData<PlanetBiomeType>.Get(planetBiomeType.key).biomeSoilFactor;
         }
         
         private static float GetMineralRichnessProductionFactor(PlanetMineralRichnessType mineralRichnessType)
         {
            return SerializedData<PlanetMineralRichnessType>.Get(mineralRichnessType.key).mineralProductionFactor;
         }
         
         /// <summary>
         /// Food and industry each get half of the size's maximum tiles, rounded down, and research
         /// gets their sum: a size with 9 maximum tiles gives 4 food, 4 industry and 8 research.
         /// </summary>
         public static int GetSquareTypeTotal(Planet planet, ProductionSquare.SquareType type)
         {
            if (type == ProductionSquare.SquareType.Research)
            {
               return GetSquareTypeTotal(planet, ProductionSquare.SquareType.Food) + GetSquareTypeTotal(planet, ProductionSquare.SquareType.Industry);
            }
            PlanetSizeType planetSizeType = SerializedData<PlanetSizeType>.Get(planet.Size.key);
            return planetSizeType.maxTiles / 2;
         }
         
         public static int GetTotalTilesForBiome(Planet planet, PlanetBiomeType biome, Backend.Civilizations.Civilization forCiv)
         {
            int result = 0;
            // A civilization with the biomorphic fungi achievement can farm every food tile;
            // otherwise the biome's farming factor applies.
            float viableFarmingFactor = (forCiv != null && forCiv.HasAchievement("techachievement_biomorphic_fungi")) ? 1 : biome.viableFarmingFactor;
            // Each kind is rounded up separately: 4 food tiles at factor 0.3 give 2, and 4
            // industry tiles at 0.5 give 2, for a total of 4.
            result += (int)Math.Ceiling((double)(GetSquareTypeTotal(planet, ProductionSquare.SquareType.Food) * viableFarmingFactor));
            result += (int)Math.Ceiling((double)(GetSquareTypeTotal(planet, ProductionSquare.SquareType.Industry) * biome.viableIndustryFactor));
            return result;
         }
         
         public static int GetTotalAvailableTiles(Planet planet, Backend.Civilizations.Civilization forCiv)
         {
            return GetAvailableTiles(planet, ProductionSquare.SquareType.Research, forCiv);
         }
         
         /// <summary>
         /// Food and industry scale the kind's tile total by the civilization's perk factor, or by
         /// the biome's factor when no civilization is given, and round up: 4 tiles at 0.6 give 3.
         /// </summary>
         public static int GetAvailableTiles(Planet planet, ProductionSquare.SquareType type, Backend.Civilizations.Civilization forCiv)
         {
            switch (type)
            {
            case ProductionSquare.SquareType.Food:
               return (int)Math.Ceiling((double)(GetSquareTypeTotal(planet, type) * ((forCiv != null) ? forCiv.GetPerkFarmingFactorOverride(planet) : planet.biome.viableFarmingFactor)));
            case ProductionSquare.SquareType.Industry:
				return (int)Math.Ceiling((double)(GetSquareTypeTotal(planet, type) * ((forCiv != null) ? forCiv.GetPerkIndustryFactorOverride(planet) : planet.biome.viableIndustryFactor)));
            case ProductionSquare.SquareType.Research:
            {
               // Research tiles are all usable food and industry tiles. A civilization also adds
               // its city-planning achievement value, capped at the planet's size level, plus any
               // structure population bonus of an existing colony, truncated to whole tiles.
               int res = GetAvailableTiles(planet, ProductionSquare.SquareType.Food, forCiv) + GetAvailableTiles(planet, ProductionSquare.SquareType.Industry, forCiv);
			   if(forCiv == null){
				   //do nothing
			   } else {
                   res += Math.Min(planet.Size.level, (int)forCiv.GetAchievementValue("techachievement_advanced_city_planning"));
                   if(planet.Colony != null){
                        res += (int)planet.Colony.GetStructurePopulationBonus();
                    }
               }
               return res;
            }
            default:
               return 0;
            }
         }
         
         /// <summary>
         /// Gives the total output points for a kind before distribution: food tiles times the
         /// biome soil factor and industry tiles times the mineral richness factor, both rounded
         /// up; for research, the base per-tile research output times the usable research tiles.
         /// </summary>
         public static int GetPool(Planet planet, ProductionSquare.SquareType cellType, Backend.Civilizations.Civilization forCiv)
         {
            switch (cellType)
            {
            case ProductionSquare.SquareType.Food:
               return (int)Math.Ceiling((double)(GetSquareTypeTotal(planet, cellType) * planet.Biome.biomeSoilFactor));
            case ProductionSquare.SquareType.Industry:
               return (int)Math.Ceiling((double)(GetSquareTypeTotal(planet, cellType) * planet.MineralRichness.mineralProductionFactor));
            case ProductionSquare.SquareType.Research:
               return Colony.BASE_RESEARCH_OUTPUT_PER_TILE * GetAvailableTiles(planet, cellType, forCiv);
            default:
               return 0;
            }
         }
         
         public static ProductionGrid Generate(Planet planet, Backend.Civilizations.Civilization forCiv)
         {
            ProductionGrid productionGrid = new ProductionGrid();
            // Both steps must run in this order, because InitSquares creates the lists that
            // MakeSquares extends and fills.
            productionGrid.InitSquares(planet);
            productionGrid.MakeSquares(planet, forCiv);
            if (productionGrid == null)
            {
               UnityEngine.Debug.LogError("Returning a null production grid!!");
            }
            return productionGrid;
         }
         
         /// <summary>
         /// For each kind from Industry to Research, creates as many zero-output squares as
         /// GetSquareTypeTotal gives, indexed from 0; the loop bounds rely on the enum order
         /// Industry, Food, Research, Count.
         /// </summary>
         private void InitSquares(Planet planet)
         {
            List<ProductionSquare> squareList = null;
            for (ProductionSquare.SquareType type = ProductionSquare.SquareType.Industry; type < ProductionSquare.SquareType.Count; type++)
            {
               int totalSquares = ProductionGrid.GetSquareTypeTotal(planet, type);
               squareList = new List<ProductionSquare>(totalSquares);
               this.squareListContainer.Add(type, squareList);
               int i = 0;
               while (--totalSquares >= 0)
               {
                  squareList.Add(new ProductionSquare(i, type));
                  i++;
               }
            }
         }
         
         private void MakeSquares(Planet planet, Backend.Civilizations.Civilization forCiv)
         {
            // Appends bonus research squares first, one for each extra research tile
            // GetAvailableTiles counts for this civilization, with indices continuing after the
            // existing ones, so the research distribution below covers them too.
            if (forCiv != null)
            {
               int bonusResearchTilesTotal = Math.Min(planet.Size.level, (int)forCiv.GetAchievementValue("techachievement_advanced_city_planning"));
               if(planet.Colony != null){
                   bonusResearchTilesTotal = (int)planet.Colony.GetStructurePopulationBonus() + bonusResearchTilesTotal;
               }
               for (int i = 0; i < bonusResearchTilesTotal; i++)
               {
                  this.squareListContainer[ProductionSquare.SquareType.Research].Add(new ProductionSquare(this.squareListContainer[ProductionSquare.SquareType.Research].Count, ProductionSquare.SquareType.Research));
               }
            }
            for (ProductionSquare.SquareType type = ProductionSquare.SquareType.Industry; type < ProductionSquare.SquareType.Count; type++)
            {
               this.MakeSquares(planet, type, forCiv);
            }
         }
         
         private void MakeSquares(Planet planet, ProductionSquare.SquareType type, Backend.Civilizations.Civilization forCiv)
         {
            int totalPool = ProductionGrid.GetPool(planet, type, forCiv);
            int totalSquares = ProductionGrid.GetSquareTypeTotal(planet, type);
            int totalTiles = ProductionGrid.GetAvailableTiles(planet, type, forCiv);
            List<ProductionSquare> squareList = this.squareListContainer[type];
            // With an empty pool the squares keep the zero output set by their constructor.
            if (totalPool == 0)
            {
               return;
            }
            int minPerTile = 1;
            // Research tiles start at the base per-tile research output instead of 1, and the pool
            // is spread over every research square in the list, bonus ones included.
            if (type == ProductionSquare.SquareType.Research)
            {
               minPerTile = Colony.BASE_RESEARCH_OUTPUT_PER_TILE;
               totalSquares = this.squareListContainer[type].Count;
            }
            // The values come back sorted high to low and padded with zeros to the square count,
            // so square 0 gets the best value. Setting both Output and OriginalOutput keeps the
            // square from counting as degraded.
            List<int> tileValues = ProductionGrid.DistributePoolInSquares(totalPool, totalSquares, minPerTile);
            for (int i = 0; i < tileValues.Count; i++)
            {
               squareList[i].Output = tileValues[i];
               squareList[i].OriginalOutput = tileValues[i];
            }
         }
         
         /// <summary>
         /// Recomputes food outputs under pollution. The reduced pool sets Output while the
         /// unpolluted pool sets OriginalOutput, so squares whose output falls below the original
         /// report Degraded.
         /// </summary>
         public void RebuildDegradedFoodSquares(Planet planet, Backend.Civilizations.Civilization forCiv)
         {
            int pool = ProductionGrid.GetPool(planet, ProductionSquare.SquareType.Food, forCiv);
            int totalSquares = ProductionGrid.GetSquareTypeTotal(planet, ProductionSquare.SquareType.Food);
            int totalTiles = ProductionGrid.GetAvailableTiles(planet, ProductionSquare.SquareType.Food, forCiv);
            List<ProductionSquare> squareList = this.squareListContainer[ProductionSquare.SquareType.Food];
            float pollution = planet.GetPollutionPercentage();
            // The racial default absorption value applies unless the universe allows perks and a
            // civilization is given.
            float perkValue = (float)RaceType.GetRacialPerkDefaultValue("perk_pollution_absorption");
            if ((planet.universe.allowPerks) && (forCiv != null))
            {
               perkValue = (float)forCiv.GetRacialPerkValue("perk_pollution_absorption");
            }
            // Example: pool 10, pollution 0.5 and absorption value 1 give ceil(10 × 0.5) = 5
            // points; absorption value 0 leaves the pool at 10.
            int pollutedPool = (int)Math.Ceiling((double)(pool * (1f - pollution * perkValue)));
            List<int> tileValues = ProductionGrid.DistributePoolInSquares(pollutedPool, totalSquares, 1);
            List<int> originalValues = ProductionGrid.DistributePoolInSquares(pool, totalSquares, 1);
            for (int i = 0; i < tileValues.Count; i++)
            {
               squareList[i].OriginalOutput = originalValues[i];
               squareList[i].Output = tileValues[i];
            }
         }
         
         public float GetOriginalFoodOutput()
         {
            float total = 0f;
            List<ProductionSquare> squareList = this.squareListContainer[ProductionSquare.SquareType.Food];
            for (int i = 0; i < squareList.Count; i++)
            {
               total += squareList[i].OriginalOutput;
            }
            return total;
         }
         
         public float GetFinalFoodOutput()
         {
            float total = 0f;
            List<ProductionSquare> squareList = this.squareListContainer[ProductionSquare.SquareType.Food];
            for (int i = 0; i < squareList.Count; i++)
            {
               // Sums the current base values through RawOutput, which ignores any occupant, for
               // comparison with the unpolluted GetOriginalFoodOutput.
               total += squareList[i].RawOutput;
            }
            return total;
         }
         
         /// <summary>
         /// Splits pool points over distributeOver tiles, each worth at most 5. First, one tile per
         /// point gets minPerTile; then each remaining point raises one tile by a single step,
         /// choosing steps that keep neighbouring values even so output spreads over many tiles
         /// instead of maxing a few. minPerTile must be 1 to 5, since it indexes the count table,
         /// and a pool of 0 gives all zeros.
         /// </summary>
         private static List<int> DistributePoolInSquares(int pool, int distributeOver, int minPerTile = 1)
         {
            // Maps each tile value from 1 to 5 to the number of tiles that currently hold it.
            Dictionary<int, int> container = new Dictionary<int, int>();
            int rawPoolForDistribution = pool;
            container.Add(1, 0);
            container.Add(2, 0);
            container.Add(3, 0);
            container.Add(4, 0);
            container.Add(5, 0);
            // Only as many tiles as the pool can pay for get the minimum; the rest stay at 0 and
            // are added back as padding at the end.
            int framesForMinPerTile = Math.Min(distributeOver, pool);
            container[minPerTile] = framesForMinPerTile;
            pool -= framesForMinPerTile * minPerTile;
            // Example: pool 7 over 4 tiles with minimum 1 starts as four 1s with 3 points left.
            // Two points lift two 1s to 2, and the third lifts a 2 to 3, giving 3, 2, 1, 1.
            while (pool > 0)
            {
               if (container[2] == 0)
               {
                  // A 4 becomes 5 only when no 2s remain and either 4s outnumber 5s by more than
                  // one or no 3s are left to raise.
                  if (container[4] > container[5] + 1 || (container[3] == 0 && container[4] > 0))
                  {
                     container[4]--;
                     container[5]++;
                     pool--;
                     continue;
                  }
               }
               if (container[1] == 0)
               {
                  // The same rule one step lower, tried only once no 1s remain.
                  if (container[3] > container[4] + 1 || (container[2] == 0 && container[3] > 0))
                  {
                     container[3]--;
                     container[4]++;
                     pool--;
                     continue;
                  }
               }
               if (container[2] > container[3] + 1 || (container[1] == 0 && container[2] > 0))
               {
                  container[2]--;
                  container[3]++;
                  pool--;
               }
               else if (container[1] > 0)
               {
                  container[2]++;
                  container[1]--;
                  pool--;
               }
               else
               {
                  // Reached only when every counted tile is at 5, since tiles left at 0 are never
                  // raised; the remaining points are dropped.
                  UnityEngine.Debug.LogError("Algorithm failed - this case should never happen. Remaining pool=" + pool + ", originalPool=" + rawPoolForDistribution);
                  break;
               }
            }
            List<int> p = new List<int>();
            for (int i = 1; i <= 5; i++)
            {
               for (int j = 0; j < container[i]; j++)
               {
                  p.Add(i);
               }
            }
            // Sorted high to low so callers can assign values by list position, with the first
            // square being the best.
            p = (
               from s in p
               orderby s descending
               select s).ToList();
            // Tiles that got no points are added as zeros so the list matches the square count.
            while (distributeOver > p.Count)
            {
               p.Add(0);
            }
            if (distributeOver != p.Count)
            {
               UnityEngine.Debug.LogError("Square count is not the same! distributeOver=" + distributeOver + " squares.Count=" + p.Count);
            }
            return p;
         }
         /// <summary>
         /// Walks the Research, Food and Industry lists as enum values 2 down to 0, removing each
         /// occupant and setting each square's type to None, so Output afterwards returns the bare
         /// base value.
         /// </summary>
         public void Clear()
         {
            int count = 3;
            List<ProductionSquare> squareList = null;
            ProductionSquare square = null;
            while (--count >= 0)
            {
               squareList = this.squareListContainer[(ProductionSquare.SquareType)count];
               int clearedCount = 0;
               int k = squareList.Count;
               while (--k >= 0)
               {
                  square = squareList[k];
                  square.Occupant = null;
                  square.Type = ProductionSquare.SquareType.None;
                  clearedCount++;
               }
            }
         }

         public float GetTotalOutput(ProductionSquare.SquareType squareType)
         {
            float result = 0f;
            // The None and Count kinds have no list and give 0.
            if (squareType == ProductionSquare.SquareType.None || squareType == ProductionSquare.SquareType.Count)
            {
               return result;
            }
            if (this.squareListContainer == null)
            {
               UnityEngine.Debug.LogWarning("squareListContainer is null");
               return result;
            }
            if (!this.squareListContainer.ContainsKey(squareType))
            {
               UnityEngine.Debug.LogWarning("squareListContainer does not contain squareType");
               return result;
            }
            List<ProductionSquare> productionSquareList = this.squareListContainer[squareType];
            if (productionSquareList == null)
            {
               UnityEngine.Debug.LogWarning("squareListContainer[squareType] is null");
               return result;
            }
            ProductionSquare square = null;
            int j = productionSquareList.Count;
            while (--j >= 0)
            {
               square = productionSquareList[j];
               if (square == null)
               {
                  UnityEngine.Debug.LogWarning("square[i] is null");
                  return result;
               }
               // Only non-striking occupants count, and Output includes each citizen's own
               // adjustment; a null square stops the sum and returns what was counted so far.
               if (square.HasWorker && square.IsActiveWorker)
               {
                  result += square.Output;
               }
            }
            return result;
         }
         
         /// <summary>
         /// Estimates a kind's output as if every usable tile were worked. It sorts the planet's
         /// own grid squares best first, with ties going to the higher index, and passes each of
         /// the first GetAvailableTiles values through the citizen estimate for industry or food.
         /// forCiv must be non-null for those kinds, and the grid needs at least as many squares as
         /// usable tiles; research adds nothing.
         /// </summary>
         public static float GetTotalProductionPoints(Planet planet, ProductionSquare.SquareType type, Backend.Civilizations.Civilization forCiv)
         {
            List<ProductionSquare> squares = (
               from s in planet.productionGrid.squareListContainer[type]
               orderby s.Output descending, s.Index descending
               select s).ToList<ProductionSquare>();
            float diffmod = 1;
			if (type == ProductionSquare.SquareType.Industry)
            {
               diffmod = forCiv.GetDifficultyMultiplier(Backend.Civilizations.Civilization.DifficultyMultiplierType.COLONY_PRODUCTION);
            }
            else if (type == ProductionSquare.SquareType.Food)
            {
               diffmod = forCiv.GetDifficultyMultiplier(Backend.Civilizations.Civilization.DifficultyMultiplierType.FOOD_PRODUCTION);
            }
            float gmod = 1;
            if (planet.universe.populationGrowthSpeed != null)
            {
               // Food output also grows with the universe's population growth speed: a speed value
               // of 0.25 gives a factor of 1.25.
               gmod = 1 + planet.universe.populationGrowthSpeed.value;
            }

            float resultValue = 0f;
            for (int i = 0; i < GetAvailableTiles(planet, type, forCiv); i++)
            {
               float squareOutput = squares[i].Output;
               if (type == ProductionSquare.SquareType.Industry)
               {
                  resultValue += Backend.Settlements.Citizen.EstimateIndustryOutput((int)squareOutput, forCiv, planet) * diffmod;
               }
               else if (type == ProductionSquare.SquareType.Food)
               {
                  resultValue += Backend.Settlements.Citizen.EstimateFarmingOutput((int)squareOutput, forCiv, planet) * diffmod * gmod;
               }
            }
            return resultValue;
         }
         
         /// <summary>
         /// Counts how many of the best usable squares are needed to reach targetOutput, scoring
         /// each square as (Output + additiveBonus) × modifier. Example: outputs 3, 2, 1 with bonus
         /// 1 and modifier 1 reach a target of 6 after two squares (4, then 7), so it returns 2. A
         /// target that is never reached returns all usable tiles, and a target of 0 or less gives
         /// 0.
         /// </summary>
         public int GetRequiredWorkers(Planet planet, int targetOutput, int additiveBonus, float modifier, ProductionSquare.SquareType type, Backend.Civilizations.Civilization forCiv)
         {
            if (targetOutput <= 0 || type == ProductionSquare.SquareType.None || type == ProductionSquare.SquareType.Count)
            {
               return 0;
            }
            List<ProductionSquare> squares = (
               from s in this.squareListContainer[type]
               orderby s.Output descending, s.Index descending
               select s).ToList<ProductionSquare>();
            float result = 0f;
            for (int i = 0; i < ProductionGrid.GetAvailableTiles(planet, type, forCiv); i++)
            {
               result += (squares[i].Output + additiveBonus) * modifier;
               if (result >= targetOutput)
               {
                  return i + 1;
               }
            }
            return ProductionGrid.GetAvailableTiles(planet, type, forCiv);
         }
         
         public ProductionSquare GetSquare(int index, ProductionSquare.SquareType type)
         {
            if (type == ProductionSquare.SquareType.None || type == ProductionSquare.SquareType.Count)
            {
               return null;
            }
            // Looks up by the stored Index rather than by list position, and returns null when no
            // square has that index.
            return this.squareListContainer[type].Find((ProductionSquare s) => s.Index == index);
         }
         
         /// <summary>
         /// Writes the fields directly, bypassing the 0 to 5 range check of the Output setter.
         /// Raising both values by the same bonus leaves each square's degraded state unchanged.
         /// </summary>
         internal void ApplyBonus(ProductionSquare.SquareType squareType, int bonus)
         {
            if (squareType == ProductionSquare.SquareType.None || squareType == ProductionSquare.SquareType.Count)
            {
               return;
            }
            List<ProductionSquare> squares = this.squareListContainer[squareType];
            int i = squares.Count;
            while (--i >= 0)
            {
               squares[i].output += bonus;
               squares[i].originalOutput += bonus;
            }
         }
         
         /// <summary>
         /// Empties every square of its occupant but keeps types and outputs, unlike Clear.
         /// </summary>
         public void ClearTileOccupation()
         {
            for (ProductionSquare.SquareType type = ProductionSquare.SquareType.Industry; type < ProductionSquare.SquareType.Count; type++)
            {
               for (int i = 0; i < this.squareListContainer[type].Count; i++)
               {
                  this.squareListContainer[type][i].Occupant = null;
               }
            }
         }
         
         public int GetCitizenCount(ProductionSquare.SquareType tileType)
         {
            int currentEmployees = 0;
            for (int i = 0; i < this.squareListContainer[tileType].Count; i++)
            {
               if (this.squareListContainer[tileType][i].HasWorker)
               {
                  currentEmployees++;
               }
            }
            return currentEmployees;
         }
         
         public List<Citizen> GetCitizensFrom(ProductionSquare.SquareType tileType)
         {
            List<Citizen> list = new List<Citizen>();
            for (int i = 0; i < this.squareListContainer[tileType].Count; i++)
            {
               if (this.squareListContainer[tileType][i].HasWorker)
               {
                  list.Add(this.squareListContainer[tileType][i].Occupant);
               }
            }
            return list;
         }
         
         /// <summary>
         /// Relies on occupied squares forming a prefix of the list, as AssignCitizen,
         /// AssignCitizens and the index-based RemoveCitizen leave them, so the worker count is the
         /// index of the next free square; returns -1 when all squares are taken.
         /// RemoveCitizen(Citizen) empties only the found square and can leave a gap.
         /// </summary>
         public int GetNextTileValue(ProductionSquare.SquareType tileType)
         {
            if (this.GetCitizensFrom(tileType).Count >= this.squareListContainer[tileType].Count)
            {
               return -1;
            }
            return this.squareListContainer[tileType][this.GetCitizensFrom(tileType).Count].output;
         }
         
         /// <summary>
         /// Gathers the current occupants, adds the newcomer, sorts all of them by their rating for
         /// this kind and reseats them from square 0, so the best-rated citizen gets the
         /// highest-output square. Fails without change when every square is taken.
         /// </summary>
         public bool AssignCitizen(ProductionSquare.SquareType tileType, Citizen newCitizen)
         {
            List<Citizen> list = this.GetCitizensFrom(tileType);
            if (list.Count >= this.squareListContainer[tileType].Count)
            {
               UnityEngine.Debug.LogError("Squares of type " + tileType.ToString() + " are all in use, please remove a citizen before assigning a new one");
               return false;
            }
            list.Add(newCitizen);
            list = (
               from c in list
               orderby c.CalculateOutputType(tileType) descending
               select c).ToList<Citizen>();
            for (int i = 0; i < this.squareListContainer[tileType].Count; i++)
            {
               if (i < list.Count)
               {
                  this.squareListContainer[tileType][i].Occupant = list[i];
               }
               else
               {
                  this.squareListContainer[tileType][i].Occupant = null;
               }
            }
            return true;
         }
         
         /// <summary>
         /// Removes the occupant at tileIndex and shifts every later occupant down one square, so
         /// occupied squares stay packed at the front and the last square ends up empty.
         /// </summary>
         public bool RemoveCitizen(ProductionSquare.SquareType tileType, int tileIndex)
         {
            if (!this.squareListContainer.ContainsKey(tileType) || tileIndex >= this.squareListContainer[tileType].Count || this.squareListContainer[tileType][tileIndex].Occupant == null)
            {
               UnityEngine.Debug.LogError("Attempting to remove citizen from invalid tile!");
               return false;
            }
            for (int i = tileIndex; i < this.squareListContainer[tileType].Count; i++)
            {
               if (i < this.squareListContainer[tileType].Count - 1)
               {
                  this.squareListContainer[tileType][i].Occupant = this.squareListContainer[tileType][i + 1].Occupant;
               }
               else
               {
                  this.squareListContainer[tileType][i].Occupant = null;
               }
            }
            return true;
         }
         
         /// <summary>
         /// Searches research, then food, then industry squares, and empties only the first square
         /// holding the citizen without moving any others.
         /// </summary>
         public bool RemoveCitizen(Citizen lostCitizen)
         {
            if (lostCitizen == null)
            {
               return false;
            }
            ProductionSquare produtionTileContainingCitizen = null;
            produtionTileContainingCitizen = this.squareListContainer[ProductionSquare.SquareType.Research].Find((ProductionSquare t) => t.Occupant == lostCitizen);
            if (produtionTileContainingCitizen == null)
            {
               produtionTileContainingCitizen = this.squareListContainer[ProductionSquare.SquareType.Food].Find((ProductionSquare t) => t.Occupant == lostCitizen);
            }
            if (produtionTileContainingCitizen == null)
            {
               produtionTileContainingCitizen = this.squareListContainer[ProductionSquare.SquareType.Industry].Find((ProductionSquare t) => t.Occupant == lostCitizen);
            }
            if (produtionTileContainingCitizen != null)
            {
               produtionTileContainingCitizen.Occupant = null;
            }
            else
            {
               UnityEngine.Debug.LogWarning("Could not find the citizen in the grid...");
               return false;
            }
            return true;
         }
         
         /// <summary>
         /// Replaces all occupants of that kind with the given citizens, best-rated first, and
         /// empties any squares beyond the list. Fails without change if there are more citizens
         /// than squares.
         /// </summary>
         public bool AssignCitizens(ProductionSquare.SquareType tileType, List<Citizen> citizens)
         {
            if (citizens.Count > this.squareListContainer[tileType].Count)
            {
               UnityEngine.Debug.LogError("Cannot assign " + citizens.Count + " citizens to " + this.squareListContainer[tileType].Count + " tiles");
               return false;
            }
            citizens = (
               from c in citizens
               orderby c.CalculateOutputType(tileType) descending
               select c).ToList<Citizen>();
            for (int i = 0; i < this.squareListContainer[tileType].Count; i++)
            {
               if (i < citizens.Count)
               {
                  this.squareListContainer[tileType][i].Occupant = citizens[i];
               }
               else
               {
                  this.squareListContainer[tileType][i].Occupant = null;
               }
            }
            return true;
         }
         
         /// <summary>
         /// True once any food square's output is below its original, as after
         /// RebuildDegradedFoodSquares under pollution.
         /// </summary>
         public bool IsFoodProductionDegraded()
         {
            foreach (ProductionSquare square in this.squareListContainer[ProductionSquare.SquareType.Food])
            {
               if (square.Degraded)
               {
                  return true;
               }
            }
            return false;
         }
      }
   }
}
