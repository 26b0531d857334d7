/*
 * Holds a snapshot of a settlement: Refresh copies the owner, structure set, orbital defense
 * values and blockader from a live Settlement. KnownColonyData extends the snapshot with
 * population, credit, security, morale and status values read from a Colony. Readers get values as
 * of the last Refresh. The exceptions are ID, TurnOfFoundation and the colony production, deleted
 * and valid members, which read through to the stored settlement each time. Those read-through
 * members need a settlement stored by Refresh first, because neither constructor sets one.
 */
using System;
using System.Collections.Generic;
using Backend.Espionage;
using Backend.Settlements;
namespace Backend
{
	namespace Civilizations
	{
		[GameDataAttribute]
		public class KnownSettlementData
		{
			/// <summary>
			/// Set only by the node constructor; KnownColonyData reads it back as a
			/// KnownPlanetData.
			/// </summary>
			public KnownNodeData knownNode;
			public Settlement settlementBase;
			public float orbitalDefenseRating;
			public bool hasOrbitalDefenses = false;
            public Civilization blockader = null;
            public Civilization owner;
            /// <summary>
            /// Refresh clears and refills this same set rather than replacing it, so a reference
            /// taken from Structures keeps following later refreshes; DeepCopy gives its copy a
            /// separate set.
            /// </summary>
            public HashSet<ColonyStructureType> structures = new HashSet<ColonyStructureType>();

			public KnownSettlementData(){
				
			}

			public KnownSettlementData(KnownNodeData knownNode)
			{
				this.knownNode = knownNode;
			}

			public int ID
			{
				// Throws if read before the first Refresh, because settlementBase is still null
				// then.
				get { return this.settlementBase.ID; }
			}

			public Settlement SettlementBase
			{
				get { return this.settlementBase; }
			}

			public Backend.Civilizations.Civilization Owner
			{
				get { return this.owner; }
			}

			public int TurnOfFoundation
			{
				get { return this.settlementBase.TurnOfFoundation;	}
			}

			public float GetOrbitalDefenseRating()
			{
				return this.orbitalDefenseRating;
			}

			public bool HasOrbitalDefenses()
			{
				return this.hasOrbitalDefenses;
			}

			public Backend.Civilizations.Civilization Blockader
			{
				get { return this.blockader; }
			}

			public HashSet<ColonyStructureType> Structures { 
				get { return  this.structures; }
			}

			/// <summary>
			/// MemberwiseClone is shallow: the copy gets its own structures set but shares the same
			/// knownNode, settlementBase, owner and blockader instances.
			/// </summary>
			public KnownSettlementData DeepCopy()
			{
				KnownSettlementData copy = base.MemberwiseClone() as KnownSettlementData;
				copy.structures = new HashSet<ColonyStructureType>(this.structures);
				return copy;
			}

			/// <summary>
			/// Virtual so KnownColonyData can fill its own fields after this base step has stored
			/// the settlement and copied the shared values.
			/// </summary>
			public virtual void Refresh(Backend.Settlements.Settlement s)
			{
				this.settlementBase = s;
				this.owner = s.Owner;
                this.structures.Clear();
                foreach (ColonyStructureType structure in this.settlementBase.structures)
			    {
				    this.structures.Add(structure);
			    }
				this.hasOrbitalDefenses = this.settlementBase.HasOrbitalDefenses();
				this.orbitalDefenseRating = this.settlementBase.GetOrbitalDefenseRating();
				this.blockader = this.settlementBase.blockader;
			}
		}

		[GameDataAttribute]
		public class KnownColonyData : KnownSettlementData
		{
			private int currentPopulation;
			private int populationETA;
			private bool isInRevolt;
			private bool isCapital = false;
			private bool hasGravityIntolerance = false;
			private int creditOutput;
			private float securityRating;
			public List<Mission> ActiveMissions = new List<Mission>();

			/// <summary>
			/// Starts at 1 and keeps that value until the first Refresh copies the colony's morale.
			/// </summary>
			private float morale = 1;
			
			public KnownColonyData(){}

			public KnownColonyData(KnownPlanetData knownPlanet) : base(knownPlanet)
			{

			}

			public KnownPlanetData ColonizedPlanet
			{
				// Null when the node given to the constructor was not a KnownPlanetData.
				get { return this.knownNode as KnownPlanetData; }
			}

			public Colony ColonyBase
			{
				get { return this.settlementBase as Colony; }
			}

			public int CurrentPopulation
			{
				get { return this.currentPopulation; }
			}

			public int PopulationETA
			{
				get { return this.populationETA; }
			}

			public int ProductionETA
			{
				get { return this.ColonyBase.GetCurrentProductionETA(); }
			}

			public float ProductionProgress
			{
				get {
					return this.ColonyBase.GetProductionProgress();
				}
			}

			public float ProductionProgressNext
			{
				get { return this.ColonyBase.GetNextProductionProgress(); }
			}

			public bool IsDeleted()
			{
				return this.ColonyBase.IsDeleted();
			}

			public bool IsValid()
			{
				return this.ColonyBase.IsValid();
			}

			public int CreditOutput
			{
				get { return this.creditOutput; }
			}

			public float SecurityRating
			{
				get { return this.securityRating; }
			}

			public float Morale
			{
				get { return this.morale; }
			}

			/// <summary>
			/// Expects s to be a Colony: the cast gives null for any other settlement, and the
			/// reads that follow would then throw.
			/// </summary>
			public override void Refresh(Settlement s)
			{
				base.Refresh(s);
				Colony c = s as Colony;
				currentPopulation = c.Population;
				this.populationETA = c.GetPopulationGrowthETA();
				this.isInRevolt = c.IsInRevolt;
				this.isCapital = c.HasCapitol();
				this.hasGravityIntolerance = c.RequiresGravityGenerators();
				// Net credits rounded down: output 12.7 with upkeep 3 gives 9, and output 1.5 with
				// upkeep 4 gives -3.
				this.creditOutput = (int)Math.Floor(c.GetCreditOutput(false) - c.GetUpkeepValue());
                // Updated only for MajorCivilization owners; for any other owner the rating keeps
                // its last value, which is 0 if no major owner has been seen.
                if (c.Owner is MajorCivilization)
                {
                    this.securityRating = c.GetSecurityRating();
                }
				this.morale = c.Morale;
			}

			public bool IsInRevolt
			{
				get { return this.isInRevolt; }
			}

			internal bool IsCapital()
			{
				return this.isCapital;
			}
			
			internal bool HasGravityIntolerance()
			{
				return this.hasGravityIntolerance;
			}
		}
	}
}
