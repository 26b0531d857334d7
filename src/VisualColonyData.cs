/*
 * Caches a colony's display state (population, growth and production progress, blockader, gravity
 * flag, revolt and shield structure). It is filled either from the live Colony by
 * RefreshFromSource or from a KnownColonyData by RefreshFromKnownData. Getters for cached fields
 * return the last refreshed values, while the production, pollution, queue and plague queries read
 * ColonySource live on every call. HasSameContent compares the cache with a KnownColonyData and
 * appends differences to a text report. The shield structure is recomputed after each structure
 * add or remove.
 */
using System.Collections.Generic;
using UnityEngine;
using Backend.Civilizations;
using Backend.Settlements;
using System.Linq;

public class VisualColonyData : VisualSettlementData
{
	private int currentPopulation;

	private int populationETA;

	private float popGrowProgressCurr;

	private float popGrowProgressNext;

	private int productionETA;

	private float productionProgressCurr;

	private float productionProgressNext;

	private Civilization blockader;

	private bool hasGravityIntolerance;

	private bool isInRevolt;

	private ColonyStructureType shieldType;

	/// <summary>
	/// The as cast yields null when the source is not a Colony, and any member that reads through
	/// it then throws NullReferenceException.
	/// </summary>
	protected Colony ColonySource
	{
		get
		{
			return this.SettlementSource as Colony;
		}
	}

	public bool IsAffectedByPlague
	{
		get
		{
			// Any modifier other than exactly 1, higher or lower, counts as plague.
			return this.ColonySource.GetPlagueModifier() != 1f;
		}
	}

	private float RequiredLifePoints
	{
		get
		{
			return this.ColonySource.GetRequiredLifePoints();
		}
	}

	private float AccumulatedLifePoints
	{
		get
		{
			return this.ColonySource.GetAccumulatedLifePoints();
		}
	}

	private float TurnFoodDelta
	{
		get
		{
			return this.ColonySource.TurnFoodDelta;
		}
	}

	public VisualColonyData(Colony colony) : base(colony)
	{
	}

	public VisualColonyData(KnownColonyData colony) : base(colony)
	{
	}

	public int CurrentPopulation
	{
		get
		{
			return this.currentPopulation;
		}
	}

	public int PopulationETA
	{
		get
		{
			return this.populationETA;
		}
	}

	public float PopulationGrowthProgress
	{
		get
		{
			return this.popGrowProgressCurr;
		}
	}

	public float PopulationGrowthProgressNext
	{
		get
		{
			return this.popGrowProgressNext;
		}
	}

	public int ProductionETA
	{
		get
		{
			return this.productionETA;
		}
	}

	public float ProductionProgress
	{
		get
		{
			return this.productionProgressCurr;
		}
	}

	public float ProductionProgressNext
	{
		get
		{
			return this.productionProgressNext;
		}
	}

	public override void RefreshFromSource()
	{
		base.RefreshFromSource();
		this.currentPopulation = this.ColonySource.Population;
		this.populationETA = this.ColonySource.GetPopulationGrowthETA();
		// Required life points of zero or less give 0 instead of dividing by zero. For example, 30
		// accumulated of 120 required with 15 food this turn gives 0.25 now and 0.375 next; the
		// next value can pass 1.
		this.popGrowProgressCurr = ((this.RequiredLifePoints <= 0f) ? 0f : (this.AccumulatedLifePoints / this.RequiredLifePoints));
		this.popGrowProgressNext = ((this.RequiredLifePoints <= 0f) ? 0f : ((this.AccumulatedLifePoints + this.TurnFoodDelta) / this.RequiredLifePoints));
		this.productionETA = this.ColonySource.GetCurrentProductionETA();
		this.productionProgressCurr = this.ColonySource.GetProductionProgress();
		this.productionProgressNext = this.ColonySource.GetNextProductionProgress();
		this.blockader = this.ColonySource.blockader;
		// Gravity intolerance is reported only for the local player's own colonies.
		if (this.Owner != Backend.Core.Client.GetLocalPlayerCivilization())
		{
			this.hasGravityIntolerance = false;
		}
		else
		{
			this.hasGravityIntolerance = this.ColonySource.RequiresGravityGenerators();
		}
		this.shieldType = VisualColonyData.GetValidShieldStructure(this.ColonySource.structures);
		this.isInRevolt = this.ColonySource.IsInRevolt;
	}

	public override void RefreshFromKnownData(KnownSettlementData knownData)
	{
		base.RefreshFromKnownData(knownData);
		// A knownData that is not KnownColonyData makes the cast null, and the next line then
		// throws.
		KnownColonyData knownColonyData = knownData as KnownColonyData;
		this.currentPopulation = knownColonyData.CurrentPopulation;
		this.populationETA = knownColonyData.PopulationETA;
		// Growth progress still reads the live colony here, not the known data.
		this.popGrowProgressCurr = ((this.RequiredLifePoints <= 0f) ? 0f : (this.AccumulatedLifePoints / this.RequiredLifePoints));
		this.popGrowProgressNext = ((this.RequiredLifePoints <= 0f) ? 0f : ((this.AccumulatedLifePoints + this.TurnFoodDelta) / this.RequiredLifePoints));
		this.productionETA = knownColonyData.ProductionETA;
		this.productionProgressCurr = knownColonyData.ProductionProgress;
		this.productionProgressNext = knownColonyData.ProductionProgressNext;
		this.blockader = knownColonyData.blockader;
		if (this.Owner != Backend.Core.Client.GetLocalPlayerCivilization())
		{
			this.hasGravityIntolerance = false;
		}
		else
		{
			this.hasGravityIntolerance = knownColonyData.HasGravityIntolerance();
		}
		this.shieldType = VisualColonyData.GetValidShieldStructure(knownColonyData.Structures);
		this.isInRevolt = knownColonyData.IsInRevolt;
	}

	/// <summary>
	/// Mismatches in population, ETA, revolt or blockader are only written to diff; the returned
	/// value comes from the base comparison.
	/// </summary>
	public override bool HasSameContent(KnownSettlementData settlementToCompare, ref string diff)
	{
		if (!(settlementToCompare is KnownColonyData))
		{
			// A different type ends the comparison at once with false.
			diff = diff + "\n  Not even the same type of object! " + base.GetType().ToString() + "  |||  " + settlementToCompare.GetType().ToString();
			return false;
		}
		KnownColonyData knownColonyData = settlementToCompare as KnownColonyData;
		if (this.currentPopulation != knownColonyData.CurrentPopulation)
		{
			string text = diff;
			diff = string.Concat(new object[]
			{
				text,
				"\n  currentPopulation:",
				this.currentPopulation,
				" ||| ",
				knownColonyData.CurrentPopulation
			});
		}
		if (this.populationETA != knownColonyData.PopulationETA)
		{
			string text = diff;
			diff = string.Concat(new object[]
			{
				text,
				"\n  PopulationETA:",
				this.populationETA,
				" ||| ",
				knownColonyData.PopulationETA
			});
		}
		if (this.isInRevolt != knownColonyData.IsInRevolt)
		{
			string text = diff;
			diff = string.Concat(new object[]
			{
				text,
				"\n  IsInRevolt:  ",
				this.isInRevolt,
				" ||| ",
				knownColonyData.IsInRevolt
			});
		}
		if (this.blockader != knownColonyData.blockader)
		{
			string text = diff;
			diff = string.Concat(new object[]
			{
				text,
				"\n  Blockader:  ",
				this.blockader,
				" ||| ",
				knownColonyData.blockader
			});
		}
		return base.HasSameContent(settlementToCompare, ref diff);
	}

	/// <summary>
	/// Empty when nothing is in production; the icon is looked up by the owner race's file name and
	/// the requested type.
	/// </summary>
	public string GetCurrentProductionIcon(string iconType)
	{
		IBuildable currentProductionBuildable = this.ColonySource.GetCurrentProductionBuildable();
		if (currentProductionBuildable != null)
		{
			return currentProductionBuildable.GetIcon(this.Owner.race.filename, iconType);
		}
		return string.Empty;
	}

	public string GetCurrentProductionName()
	{
		IBuildable currentProductionBuildable = this.ColonySource.GetCurrentProductionBuildable();
		if (currentProductionBuildable != null)
		{
			return currentProductionBuildable.GetName();
		}
		return string.Empty;
	}

	public IBuildable GetCurrentProduction()
	{
		return this.ColonySource.GetCurrentProductionBuildable();
	}

	public float GetPollutionProduced()
	{
		return this.ColonySource.GetPollutionProduced(true);
	}

	public bool IsCapitalColony()
	{
		return this.HasStructure("structure_capitol");
	}

	public bool IsBuildingSomething()
	{
		return this.ColonySource.GetQueueLength() > 0;
	}

	/// <summary>
	/// Any production change is picked up by a full refresh from the live colony.
	/// </summary>
	public void ChangeProduction()
	{
		this.RefreshFromSource();
	}

	public bool IsBeenBlockaded()
	{
		return this.blockader != null;
	}

	public void ChangeBlockadedStatus(Civilization newBlockader)
	{
		// Sets the cached blockader only; the next refresh overwrites it from the source.
		this.blockader = newBlockader;
	}

	public bool IsInRevolt()
	{
		return this.isInRevolt;
	}

	public bool HasPopulationGrowthMultiplierFromEvents()
	{
		// True only for the local player's colonies with a nonzero event bonus.
		return this.Owner == Backend.Core.Client.GetLocalPlayerCivilization() && this.ColonySource.GetPopulationGrowthMultiplierBonusFromEvents() != 0f;
	}

	public bool HasStarbase()
	{
		// Any one of the three starbase structure keys counts.
		return this.HasStructure("structure_star_base") || this.HasStructure("structure_battlestation") || this.HasStructure("structure_star_fortress");
	}

	public bool IsCleaningPollution()
	{
		return this.ColonySource.IsCleaningPollution();
	}

	public bool HasGravityIntolerance()
	{
		return this.hasGravityIntolerance;
	}

	public bool HasJumpGate()
	{
		return Settlement.CanProvideHyperJump(this.Structures);
	}

	public bool HasAnyShieldStructure()
	{
		return this.shieldType != null;
	}

	public static ColonyStructureType GetValidShieldStructure(IEnumerable<ColonyStructureType> structures)
	{
		// Returns the first structure with one of the three shield keys, or null if none; a null
		// sequence throws ArgumentNullException.
		return structures.FirstOrDefault((ColonyStructureType s) => s.key == "structure_planetary_radiation_shield" || s.key == "structure_planetary_flux_shield" || s.key == "structure_planetary_barrier_shield");
	}

	public override void AddedStructure(ColonyStructureType addedStructure)
	{
		base.AddedStructure(addedStructure);
		// Recomputed after the base call so the updated structure list is used.
		this.shieldType = VisualColonyData.GetValidShieldStructure(this.Structures);
	}

	public override void RemoveStructure(ColonyStructureType removedStructure)
	{
		base.RemoveStructure(removedStructure);
		// Same order as AddedStructure, so removing a shield clears shieldType or falls back to
		// another shield still present.
		this.shieldType = VisualColonyData.GetValidShieldStructure(this.Structures);
	}
}
