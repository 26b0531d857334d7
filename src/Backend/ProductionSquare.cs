/*
 * Represents one production tile: a stored base output up to MAX_SQUARE_OUTPUT, the value recorded
 * when the grid was built, a kind and an optional citizen occupant. Output turns the base value
 * into the occupant's adjusted result for the square's kind, while RawOutput and OriginalOutput
 * expose the stored integers that ProductionGrid fills and compares.
 */
using System;
using Backend;
using Backend.Civilizations;
using Backend.Settlements;
using UnityEngine;
namespace Backend
{
   namespace Galaxy
   {
      [Serializable]
      [GameDataAttribute]
      public class ProductionSquare
      {
         public ProductionSquare()
         {
            
         }

         public ProductionSquare(int idx, ProductionSquare.SquareType type)
         {
            this.index = idx;
            this.type = type;
            this.output = 0;
         }
         
         public bool Degraded
         {
            get {
               // True when pollution or another change has lowered the output below the value
               // recorded when the grid was built.
               return this.output < this.originalOutput;
            }
         }
         public ProductionSquare.SquareType Type
         {
            get {
               return this.type;
            }
            set {
               this.type = value;
            }
         }
         
         public int Index
         {
            get {
               return this.index;
            }
            set {
               this.index = value;
            }
         }

         public float Output
         {
            get {
               // Empty, striking or untyped squares report the bare base value.
               if (this.type == ProductionSquare.SquareType.None || this.occupant == null || this.occupant.OnStrike)
               {
                  return this.output;
               }
               switch (this.type)
               {
               case ProductionSquare.SquareType.Research:
                  return this.occupant.CalculateResearchOutput(this.output);
               case ProductionSquare.SquareType.Food:
                  return this.occupant.CalculateFarmingOutput(this.output);
               case ProductionSquare.SquareType.Industry:
                  return this.occupant.CalculateIndustryOutput(this.output);
               default:
                   UnityEngine.Debug.LogError("Tile " + this.index + " has invalid type assigned");
                  return 0f;
               }
            }
            set {
               // Values outside 0 to MAX_SQUARE_OUTPUT are ignored without notice, and fractions
               // are truncated: 3.7 stores 3.
               if (value >= 0f && value <= MAX_SQUARE_OUTPUT)
               {
                  this.output = (int)value;
               }
            }
         }
         
         public float RawOutput
         {
            get {
               return this.output;
            }
         }
         
         public float OriginalOutput
         {
            get {
               return this.originalOutput;
            }
            set {
               // Truncated like Output, but with no range check.
               this.originalOutput = (int)value;
            }
         }
         
         public bool HasWorker
         {
            get {
               return this.occupant != null;
            }
         }
         
         public bool IsActiveWorker
         {
            get {
               // A striking occupant still counts for HasWorker but not here.
               return this.occupant != null && !this.occupant.OnStrike;
            }
         }
         
         public Citizen Occupant
         {
            get {
               return this.occupant;
            }
            set {
               this.occupant = value;
            }
         }

         /// <summary>
         /// Count marks the end of the real kinds and serves as a loop bound; ProductionGrid relies
         /// on Industry, Food and Research being 0, 1 and 2.
         /// </summary>
         public enum SquareType
         {
            None = -1,
            Industry,
            Food,
            Research,
            Count
         }
         public const int MAX_SQUARE_OUTPUT = 5;
         public ProductionSquare.SquareType type;
         public int index;
         public int output;
         private Citizen occupant;
         public int originalOutput;
      }
   }
}
