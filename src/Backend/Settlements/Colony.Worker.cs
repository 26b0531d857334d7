/*
 * Models one unit of a colony's population and turns a production tile's value into research, food
 * or industry output. Actual output is the tile value times one plus the race's perk bonus, times
 * the citizen's strike, assimilation and gravity modifiers. The static Estimate methods instead
 * use only the civilization's natural gravity multiplier for a given planet, with no citizen
 * involved. Perk values come from the race's own perks when the universe allows perks, otherwise
 * from the race defaults. Tuning factors are static, shared by every citizen, and can be replaced
 * through DeSerializeGlobalMapping.
 */
using Backend.Civilizations;
using Backend.Core;
using Backend.Galaxy;
using Backend.Research;
using System.Collections.Generic;
using UnityEngine;

namespace Backend.Settlements {
  [GameData]
  public class Citizen  {
    private RaceType race;
    private Civilization loyalty;
    /// <summary>
    /// Has no initializer, so it is 0 until DeSerializeGlobalMapping sets it.
    /// </summary>
    public static float SAME_RACE_ASSIMILATION_FACTOR;
    /// <summary>
    /// A value of 1.0 counts as fully assimilated. Any value below 1 switches on the unassimilated
    /// production factor.
    /// </summary>
    private float assimilationProgress = 1.0f;
    private bool onStrike;
    /// <summary>
    /// Multiplied into every actual output, and stays 1.0 unless GravityEffect is assigned.
    /// </summary>
    private float gravityModifier = 1.0f;

    private static Dictionary<string, int> cpu;

    public Citizen() {
    }

    public Citizen(RaceType race, Civilization nativeCivilization) {
      // Null inputs are only logged, and the citizen is still constructed. A null race later makes
      // each output calculation log an error and return 0.
      if (race == null || nativeCivilization == null) {
        Debug.LogError("Constructing an invalid citizen.");
      }
      this.race = race;
      this.loyalty = nativeCivilization;
    }

    /// <summary>
    /// Defaults that DeSerializeGlobalMapping may overwrite for all citizens at once.
    /// </summary>
    public static float UNASSIMILATED_PRODUCTION_FACTOR = 0.5f;
    public static float STANDARD_ASSIMILATION_FACTOR = 8f;
    public static float UNASSIMILATED_CITIZEN_COST = 3f;
    public static float MULTI_RACIAL_MORALE = -0.2f;

    public RaceType Race {
      get { return race; }
      set { race = value; }
    }

    public Civilization Loyalty {
      get { return loyalty; }
      set { loyalty = value; }
    }

    public float AssimilationProgress {
      get { return assimilationProgress; }
      set { assimilationProgress = value; }
    }

    public bool OnStrike {
      get { return onStrike; }
      set { onStrike = value; }
    }

    /// <summary>
    /// Write-only; the stored value is read back through GetGravityModifier.
    /// </summary>
    public float GravityEffect { set { gravityModifier = value; } }

    public float GetStrikeModifier() {
      //I had the option of using Reflection or converting OnStrike into a float
      //I found this simpler

      if (onStrike) {
        return 0;
      } else {
        return 1;
      }
    }

    /// <summary>
    /// The factor switches all at once: progress of 0.99 gives the same factor as 0.0, which is 0.5
    /// by default.
    /// </summary>
    public float GetLoyaltyModifier() {
      float loyaltyModifier = 1.0f;
      if (assimilationProgress < 1.0f) {
        loyaltyModifier = UNASSIMILATED_PRODUCTION_FACTOR;
      }
      return loyaltyModifier;
    }

    public float GetGravityModifier() {
      return gravityModifier;
    }

    /// <summary>
    /// The product of the three factors. For example, a working, unassimilated citizen (0.5) at
    /// gravity 0.8 gets 1 × 0.5 × 0.8 = 0.4, and a strike makes the result 0.
    /// </summary>
    private float GetOutputModifier() {
      float outputModifier = 1.0f;
      outputModifier *= GetStrikeModifier();
      outputModifier *= GetLoyaltyModifier();
      outputModifier *= GetGravityModifier();
      return outputModifier;
    }

    /// <summary>
    /// Reads the race's gravity tolerance perk as a string and passes it, with the planet's gravity
    /// level, to the race's natural gravity multiplier. Strike and assimilation play no part in an
    /// estimate.
    /// </summary>
    private static float EstimateOutputModifier(Civilization civilization, Planet p) {
      string gravityValue;

      if(civilization.universe.allowPerks) {
        gravityValue = (string)civilization.race.GetRacialPerkValue("perk_gravity_tolerance");
      } else {
        gravityValue = (string)civilization.race.GetDefaultRacialPerkValue("perk_gravity_tolerance");
      }
      
      float gravityModifier = civilization.race.GetNaturalGravityProductionMultiplier(p.GetGravityLevel(), gravityValue);
      return gravityModifier;
    }

    /// <summary>
    /// Gives output for a tile of value 1. Tile types other than research, food and industry yield
    /// 1.
    /// </summary>
    public float CalculateOutputType(ProductionSquare.SquareType tileType) {
      switch(tileType) {
        case ProductionSquare.SquareType.Research:
          return CalculateResearchOutput(1);
        case ProductionSquare.SquareType.Food:
          return CalculateFarmingOutput(1);
        case ProductionSquare.SquareType.Industry:
          return CalculateIndustryOutput(1);
      }
      return 1f;
    }

    /// <summary>
    /// Same dispatch as CalculateOutputType, but scaled by the given tile value.
    /// </summary>
    public float CalculateFinalOutput(ProductionSquare.SquareType tileType, int tileValue) {
      switch (tileType) {
        case ProductionSquare.SquareType.Research:
          return CalculateResearchOutput(tileValue);
        case ProductionSquare.SquareType.Food:
          return CalculateFarmingOutput(tileValue);
        case ProductionSquare.SquareType.Industry:
          return CalculateIndustryOutput(tileValue);
      }
      return 1f;
    }

    /// <summary>
    /// Example: tile value 3, research bonus 0.2 and output modifier 0.4 give 3 × 1.2 × 0.4 = 1.44.
    /// </summary>
    public float CalculateResearchOutput(int tileValue) {
      if (Race == null) {
        Debug.LogError("Citizen has null race, this should NEVER happen");
        return 0;
      } else {
        // The universe is reached through the citizen's loyalty, so the perk setting comes from
        // the loyal civilization's universe.
        if(loyalty.universe.allowPerks) {
          return tileValue * (1.0f + (float)Race.GetRacialPerkValue("perk_research_bonus")) * GetOutputModifier();
        } else {
          return tileValue * (1.0f + (float)Race.GetDefaultRacialPerkValue("perk_research_bonus"))*GetOutputModifier();
        }
      }
    }

    public float CalculateFarmingOutput(int tileValue) {
      if (Race == null) {
        Debug.LogError("Citizen has null race, this should NEVER happen");
        return 0;
      } else {
        if(loyalty.universe.allowPerks) {
          // With perks on, a food consumption modifier of exactly 1.0 makes farming yield 0
          // whatever the tile or bonus. This check is skipped when perks are off.
          if ((float)Race.GetRacialPerkValue("perk_food_consumption_modifier") == 1.0f) {
            return 0.0f;
          }
          return tileValue * (1.0f + (float)Race.GetRacialPerkValue("perk_food_bonus")) * GetOutputModifier();
        } else {
          return tileValue * (1.0f + (float)Race.GetDefaultRacialPerkValue("perk_food_bonus"))*GetOutputModifier();
        }
      }
    }

    public float CalculateIndustryOutput(int tileValue) {
      if (Race == null) {
        Debug.LogError("Citizen has null race, this should NEVER happen");
        return 0;
      } else {
        if(loyalty.universe.allowPerks) {
          return tileValue * (1.0f + (float)Race.GetRacialPerkValue("perk_production_bonus")) * GetOutputModifier();
        } else {
          return tileValue * (1.0f + (float)Race.GetDefaultRacialPerkValue("perk_production_bonus"))*GetOutputModifier();
        }
      }
    }

    /// <summary>
    /// Takes a float tile value, unlike EstimateFarmingOutput. The value is scaled by the race's
    /// production bonus and the planet's natural gravity multiplier.
    /// </summary>
    public static float EstimateIndustryOutput(float tileValue, Civilization forCiv, Planet planet) {
      if (forCiv.race == null) {
        Debug.LogError("Civilization has null race, this should NEVER happen");
        return 0;
      } else {
        if (forCiv.universe.allowPerks) {
          return tileValue * (1.0f + (float)forCiv.race.GetRacialPerkValue("perk_production_bonus")) * EstimateOutputModifier(forCiv, planet);
        } else {
          return tileValue * (1.0f + (float)forCiv.race.GetDefaultRacialPerkValue("perk_production_bonus")) * EstimateOutputModifier(forCiv, planet);
        }
      }
    }

    public static float EstimateFarmingOutput(int tileValue, Civilization forCiv, Planet planet) {
      if (forCiv.race == null) {
        Debug.LogError("Civilization has null race, this should NEVER happen");
        return 0;
      } else {
        if(forCiv.universe.allowPerks) {
          // Same zero-food rule as CalculateFarmingOutput, applied only when perks are allowed.
          if ((float)forCiv.race.GetRacialPerkValue("perk_food_consumption_modifier") == 1.0f) {
            return 0.0f;
          }
          return tileValue * (1.0f + (float)forCiv.race.GetRacialPerkValue("perk_food_bonus")) * EstimateOutputModifier(forCiv, planet);
        } else {
          return tileValue * (1.0f + (float)forCiv.race.GetDefaultRacialPerkValue("perk_food_bonus")) * EstimateOutputModifier(forCiv, planet);
        }
      }
    }

    /// <summary>
    /// Matches each key by exact name and parses its value as a float. Unknown keys are ignored.
    /// Keys and values are cast to Scalar, so a non-scalar entry throws an InvalidCastException.
    /// </summary>
    public static void DeSerializeGlobalMapping(QiHe.Yaml.Grammar.Mapping source) {
      if (source == null) {
        Debug.LogError("Unable to deserialize null mapping");
        return;
      }
      foreach (QiHe.Yaml.Grammar.MappingEntry element in source.Entries) {
        switch (((QiHe.Yaml.Grammar.Scalar)element.Key).Text) {
          case "UNASSIMILATED_PRODUCTION_FACTOR":
            UNASSIMILATED_PRODUCTION_FACTOR = Utils.ParseFloat(((QiHe.Yaml.Grammar.Scalar)element.Value).Text);
            continue;
          case "SAME_RACE_ASSIMILATION_FACTOR":
            SAME_RACE_ASSIMILATION_FACTOR = Utils.ParseFloat(((QiHe.Yaml.Grammar.Scalar)element.Value).Text);
            continue;
          case "STANDARD_ASSIMILATION_FACTOR":
            STANDARD_ASSIMILATION_FACTOR = Utils.ParseFloat(((QiHe.Yaml.Grammar.Scalar)element.Value).Text);
            continue;
          case "UNASSIMILATED_CITIZEN_COST":
            UNASSIMILATED_CITIZEN_COST = Utils.ParseFloat(((QiHe.Yaml.Grammar.Scalar)element.Value).Text);
            continue;
          case "MULTI_RACIAL_MORALE":
            MULTI_RACIAL_MORALE = Utils.ParseFloat(((QiHe.Yaml.Grammar.Scalar)element.Value).Text);
            continue;
        }
      }
    }
  }

}
