/*
 * Display-side copy of a settlement's owner and structures, with two values derived from the
 * structures: whether any is blocking, and the owner's base blueprints for those that can defend.
 * It is filled from a live Settlement or from KnownSettlementData through the virtual refresh
 * methods, which subclasses extend. ChangeOwner, AddedStructure and RemoveStructure then patch it
 * locally. The HasSameContent overloads compare it with either source and write a readable list of
 * differences into diff.
 */
using Backend;
using Backend.Civilizations;
using Backend.Fleets;
using Backend.Galaxy;
using Backend.Settlements;
using System.Collections.Generic;
using System.Linq;

public class VisualSettlementData
{
    /// <summary>
    /// The live settlement; ID, PlacementSource and TurnOfFoundation always read through it, not
    /// through the snapshot.
    /// </summary>
    private Settlement sourceReference;

    private Civilization owner;

    /// <summary>
    /// Derived from structures. Every method that replaces or edits structures recomputes both this
    /// flag and orbitalDefenses.
    /// </summary>
    private bool hasBlocking;

    private List<ShipBlueprint> orbitalDefenses = new List<ShipBlueprint>();

    private List<ColonyStructureType> structures = new List<ColonyStructureType>();

    protected VisualSettlementData(Settlement settlement)
    {
        this.sourceReference = settlement;
        // A virtual call from the constructor, so a subclass override runs here before that
        // subclass's constructor body.
        this.RefreshFromSource();
    }

    protected VisualSettlementData(KnownSettlementData knownData)
    {
        // Keeps a reference to the live settlement even though the snapshot values come from the
        // known data.
        this.sourceReference = knownData.SettlementBase;
        this.RefreshFromKnownData(knownData);
    }

    public int ID
    {
        get
        {
            return this.sourceReference.ID;
        }
    }

    public Civilization Owner
    {
        get
        {
            return this.owner;
        }
    }

    public Settlement SettlementSource
    {
        get
        {
            return this.sourceReference;
        }
    }

    public CelestialBody PlacementSource
    {
        get
        {
            return this.sourceReference.Placement;
        }
    }

    public int TurnOfFoundation
    {
        get
        {
            return this.sourceReference.TurnOfFoundation;
        }
    }

    public string DebugShortName()
    {
        return sourceReference.DebugShortName();
    }

    public bool HasBlockingStructure()
    {
        return this.hasBlocking;
    }

    public bool HasOrbitalDefenses()
    {
        return this.orbitalDefenses.Count > 0;
    }

    public IEnumerable<ShipBlueprint> OrbitalDefenses
    {
        get
        {
            // Returns the stored list itself. Recomputation replaces the list, so a caller sees
            // new values only by reading the property again.
            return this.orbitalDefenses;
        }
    }

    public bool HasStructure(string key)
    {
        return ColonyStructureType.Contains(this.structures, key);
    }

    public IEnumerable<ColonyStructureType> Structures
    {
        get
        {
            return this.structures;
        }
    }

    public virtual void RefreshFromSource()
    {
        this.owner = this.sourceReference.Owner;
        // Copies into a new list, so later changes to the settlement's list do not show here, and
        // AddedStructure/RemoveStructure do not touch the source.
        this.structures = new List<ColonyStructureType>(this.sourceReference.structures);
        this.hasBlocking = ColonyStructureType.ContainsBlocking(this.sourceReference.structures);
        // Must run after owner is set, because blueprints are looked up through the owner.
        this.orbitalDefenses = this.CollectOrbitalDefenses(this.sourceReference.structures);
    }

    public virtual void RefreshFromKnownData(KnownSettlementData knownData)
    {
        this.owner = knownData.Owner;
        this.structures = new List<ColonyStructureType>(knownData.Structures);
        this.hasBlocking = ColonyStructureType.ContainsBlocking(knownData.Structures);
        this.orbitalDefenses = this.CollectOrbitalDefenses(knownData.Structures);
    }

    private List<ShipBlueprint> CollectOrbitalDefenses(IEnumerable<ColonyStructureType> structuresSet)
    {
        List<ShipBlueprint> defenses = new List<ShipBlueprint>();
        foreach (ColonyStructureType s in structuresSet)
        {
            if (s.CanDefend() && s.shipTemplate != null)
            {
                // Adds one blueprint per qualifying structure, so two identical defence structures
                // give two entries.
                defenses.Add(this.owner.FindAvailableBaseBlueprint(s.shipTemplate));
            }
        }
        return defenses;
    }

    private List<ColonyStructureType> CollectOrbitalDefensesStructures(IEnumerable<ColonyStructureType> structuresSet)
    {
        List<ColonyStructureType> defenses = new List<ColonyStructureType>();
        foreach (ColonyStructureType s in structuresSet)
        {
            // Uses the same filter as CollectOrbitalDefenses but returns the structures themselves
            // instead of blueprints.
            if (s.CanDefend() && s.shipTemplate != null)
            {
                defenses.Add(s);
            }
        }
        return defenses;
    }

    public void ChangeOwner(Civilization newOwner)
    {
        // Only the owner changes; orbitalDefenses keep the blueprints found through the previous
        // owner until the next refresh or structure change.
        this.owner = newOwner;
    }

    public virtual bool HasSameContent(Settlement settlement, ref string diff)
    {
        // Owners match by ID; a mismatch appends one line to diff, with this object's value first.
        if (this.Owner.ID != settlement.Owner.ID)
        {
            string debugOwner = diff;
            diff = string.Concat(new object[]
			{
				debugOwner,
				"\n  Owner:",
				this.Owner,
				" ||| ",
				settlement.Owner
			});
        }

        // Structures are checked in both directions with Contains, so counts are ignored: two
        // copies of a structure on one side and one copy on the other compare equal.
        foreach (ColonyStructureType colonyStructureType in settlement.structures)
        {
            if (!this.structures.Contains(colonyStructureType))
            {
                diff = diff + "\n  Structure:NOT PRESENT ||| " + colonyStructureType.key;
            }
        }

        foreach (ColonyStructureType colonyStructureType in this.structures)
        {
            if (!settlement.structures.Contains(colonyStructureType))
            {
                diff = diff + "\n  Structure:" + colonyStructureType.key + " ||| NOT PRESENT";
            }
        }

        if (this.hasBlocking != ColonyStructureType.ContainsBlocking(settlement.structures))
        {
            string debugBlocking = diff;
            diff = string.Concat(new object[]
			{
				debugBlocking,
				"\n  BlockingStructure:",
				this.hasBlocking,
				" ||| ",
				ColonyStructureType.ContainsBlocking(settlement.structures)
			});
        }
        // True only if diff is empty at the end, so a caller that passes a non-empty diff always
        // gets false.
        return diff == string.Empty;
    }

    /// <summary>
    /// Works like the Settlement overload but makes no blocking-structure check.
    /// </summary>
    public virtual bool HasSameContent(KnownSettlementData settlementToCompare, ref string diff)
    {
        if (this.Owner.ID != settlementToCompare.Owner.ID)
        {
            string debugOwner = diff;
            diff = string.Concat(new object[]
			{
				debugOwner,
				"\n  Owner:",
				this.Owner,
				" ||| ",
				settlementToCompare.Owner
			});
        }

        foreach (ColonyStructureType colonyStructureType in settlementToCompare.Structures)
        {
            if (!this.structures.Contains(colonyStructureType))
            {
                diff = diff + "\n  Structure:NOT PRESENT ||| " + colonyStructureType.key;
            }
        }

        foreach (ColonyStructureType colonyStructureType in this.structures)
        {
            if (!settlementToCompare.Structures.Contains(colonyStructureType))
            {
                diff = diff + "\n  Structure:" + colonyStructureType.key + " ||| NOT PRESENT";
            }
        }

        return diff == string.Empty;
    }

    /// <summary>
    /// Adds to the list and recomputes hasBlocking and orbitalDefenses, like RemoveStructure.
    /// </summary>
    public virtual void AddedStructure(ColonyStructureType addedStructure)
    {
        this.structures.Add(addedStructure);
        this.hasBlocking = ColonyStructureType.ContainsBlocking(this.structures);
        this.orbitalDefenses = this.CollectOrbitalDefenses(this.structures);
    }

    public virtual void RemoveStructure(ColonyStructureType removedStructure)
    {
        // List.Remove drops only the first match and does nothing when the structure is absent;
        // the derived values are recomputed either way.
        this.structures.Remove(removedStructure);
        this.hasBlocking = ColonyStructureType.ContainsBlocking(this.structures);
        this.orbitalDefenses = this.CollectOrbitalDefenses(this.structures);
    }
}
