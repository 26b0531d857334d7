/*
 * Display-side data for a star: a cached name, plus pass-throughs to the live Star for its type,
 * orbit radius and neighbours. Both refresh paths reload the name from the live source, and
 * ChangeName replaces it until the next refresh. GetDominantCivilization looks at major
 * civilizations with colonies on the star's planets. It picks the one with the most colonies and
 * breaks ties by the oldest colony.
 */
using Backend;
using Backend.Civilizations;
using Backend.Galaxy;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;


public class VisualStarData : VisualNodeData
{
    /// <summary>
    /// Name returns this cached value rather than the source's current name.
    /// </summary>
    private string name = string.Empty;

    public VisualStarData(Star source)
        : base(source, null)
    {
    }

    public VisualStarData(KnownStarData source) : base(source, null)
    {

    }

    protected Star SourceStar
    {
        get
        {
            return this.sourceReference as Star;
        }
    }

    public override string Name
    {
        get
        {
            return this.name;
        }
    }

    public StarType Type
    {
        get
        {
            return this.SourceStar.starType;
        }
    }

    public float GetBiggerOrbitRadius()
    {
        return this.SourceStar.GetBiggerOrbitRadius();
    }

    public IEnumerable<Star> GetNeighbouringStars(Civilization civ = null)
    {
        // An iterator method, so the source star is queried only when the caller enumerates, and
        // again on each enumeration.
        foreach (Star item in this.SourceStar.GetNeighbouringStars(civ))
        {
            yield return item;
        }
    }

    public override void RefreshFromSource()
    {
        base.RefreshFromSource();
        this.RefreshNameFromSource();
    }

    public override void RefreshFromKnownData(KnownNodeData knownData)
    {
        base.RefreshFromKnownData(knownData);
        // Even on the known-data path, the name comes from the live source reference, not from
        // knownData.
        this.RefreshNameFromSource();
    }

    public void RefreshNameFromSource()
    {
        this.name = this.sourceReference.Name;
    }

    internal Civilization GetDominantCivilization()
    {
        Dictionary<Civilization, int> countColonies = new Dictionary<Civilization, int>();
        Dictionary<Civilization, int> oldestColonies = new Dictionary<Civilization, int>();
        foreach (VisualPlanetData planet in this.GetChilds<VisualPlanetData>())
        {
            if (planet.Settlement == null)
            {
                continue;
            }
            Civilization civ = planet.Settlement.Owner;
            // Only MajorCivilization owners are counted; other owners, and planets without a
            // settlement, are skipped.
            if (civ is MajorCivilization)
            {
                if (countColonies.ContainsKey(civ))
                {
                    countColonies[civ] = countColonies[civ] + 1;
                    if (planet.Settlement.TurnOfFoundation < oldestColonies[civ])
                    {
                        oldestColonies[civ] = planet.Settlement.TurnOfFoundation;
                    }
                }
                else
                {
                    countColonies[civ] = 1;
                    oldestColonies[civ] = planet.Settlement.TurnOfFoundation;
                }
            }
        }
        List<Civilization> civs = new List<Civilization>(countColonies.Keys);
        if (civs.Count == 0)
        {
            return null;
        }
        if (civs.Count == 1)
        {
            return civs[0];
        }
        // Sorts by colony count, then by the age of the oldest colony. For example, at turn 50, A
        // with colonies founded on turns 10 and 30 (age 40) loses to B with two colonies, the
        // oldest from turn 5 (age 45). OrderBy is stable, so full ties keep the dictionary's key
        // order.
        int turn = civs[0].universe.turn;
        civs = new List<Civilization>(from m in civs
                                      orderby countColonies[m] descending, turn - oldestColonies[m] descending
                                      select m);
        if (civs.Count == 0)
        {
            return null;
        }
        return civs[0];
    }

    public void ChangeName(string newName)
    {
        // The next refresh replaces this with the source name.
        this.name = newName;
    }

    public override string ToString()
    {
        return "VisualStar(" + this.Name + ")";
    }
}
