/*
 * Caches a planet's display fields (biome, size, mineral richness, gravity and pollution) and the
 * local player's spy state. They are filled either from the live Planet or from a KnownPlanetData
 * snapshot. Queries such as moon, gold, gems or jump gate are not cached; each call forwards them
 * to the source planet. The two HasSameContent overloads compare the cached fields against a
 * planet or a snapshot and append each difference to diff. ChangeBiome and ChangeSpy update a
 * single field without a full refresh.
 */
using System;
using Backend;
using Backend.Civilizations;
using Backend.Core;
using Backend.Espionage;
using Backend.Galaxy;
using UnityEngine;

public class VisualPlanetData : VisualNodeData
{
    private PlanetBiomeType biome;
    private PlanetSizeType size;
    private PlanetMineralRichnessType mineralRichness;
    private GravityTable.GravityLevels gravityLevel;
    private float pollution;
    private bool hasSpy;
    private MissionType spyActivity;
    /// <summary>
    /// The as cast yields null when sourceReference isn't a Planet. Members that forward to
    /// SourcePlanet then throw NullReferenceException.
    /// </summary>
    protected Planet SourcePlanet { get { return sourceReference as Planet; } }
    public VisualColonyData Colony { get { return Settlement as VisualColonyData; } }
    public VisualDevelopData Development { get { return Settlement as VisualDevelopData; } }

    public PlanetBiomeType Biome { get { return biome; } }
    public PlanetSizeType Size { get { return size; } }
    public PlanetMineralRichnessType MineralRichness { get { return mineralRichness; } }
    public GravityTable.GravityLevels GravityLevel { get { return gravityLevel; } }
    public float EstimateMaxPopulation(Civilization forCiv) { return SourcePlanet.EstimateMaxPopulation(forCiv); }
    public float Pollution { get { return pollution; } }
    public bool HasJumpGate() { return SourcePlanet.HasJumpGate(); }
    public bool IsOrionPrime() { return SourcePlanet.GetStar().isOrionStar; }
    public bool HasMoon() { return SourcePlanet.HasMoon(); }
    public bool HasArtifact { get { return SourcePlanet.HasArtifact; }}
    public bool HasGold { get { return SourcePlanet.HasGold; }}
    public bool HasGems { get { return SourcePlanet.HasGems; }}
    public bool HasSpy { get { return hasSpy; } }
    public MissionType SpyActivity { get { return spyActivity; } }

    public VisualPlanetData(Planet planet, VisualNodeData parent) : base(planet, parent) { }

    public VisualPlanetData(KnownPlanetData planet, VisualNodeData parent) : base(planet, parent) { }

    public override void RefreshFromKnownData(KnownNodeData knownData)
    {
        // The method returns early only when report.Warning returns true, so the guard depends on
        // that result.
        if (knownData == null && report.Warning("Unable to refresh VisualNode. (" + GetType() + ") Source is null."))
            return;

        base.RefreshFromKnownData(knownData);
        // The type check runs after the base refresh, so base fields are already updated when a
        // non-planet is rejected.
        if (!(knownData is KnownPlanetData)) throw Reporter.InvalidOperationException("KnownData doesn't belong to a planet, is a " + knownData.GetType().Name);

        var kpd = knownData as KnownPlanetData;
        biome = kpd.Biome;
        size = kpd.Size;
        mineralRichness = kpd.MineralRichness;
        gravityLevel = kpd.GravityLevel;
        pollution = kpd.Pollution;

        // The spy fields change only when the local player is a MajorCivilization; otherwise they
        // keep their previous values.
        var localCivilization = Client.GetLocalPlayerCivilization() as MajorCivilization;
        if (localCivilization != null)
        {
            hasSpy = localCivilization.HasSpy(kpd.ID);
            spyActivity = localCivilization.GetActivityAt(kpd.ID);
        }
    }

    public override void RefreshFromSource()
    {
        base.RefreshFromSource();
        biome = SourcePlanet.Biome;
        size = SourcePlanet.Size;
        mineralRichness = SourcePlanet.MineralRichness;
        gravityLevel = SourcePlanet.GetGravityLevel();
        pollution = SourcePlanet.Pollution;

        var localCivilization = Client.GetLocalPlayerCivilization() as MajorCivilization;
        if (localCivilization != null)
        {
            // Unlike RefreshFromKnownData, this path leaves spyActivity unchanged, so it keeps its
            // last known-data value or its default.
            hasSpy = localCivilization.HasSpy(ID);
        }
    }

    public void ChangeBiome(PlanetBiomeType newBiomeType)
    {
        biome = newBiomeType;
    }

    public void ChangeSpy(MajorCivilization civilization)
    {
        var localCivilization = Client.GetLocalPlayerCivilization() as MajorCivilization;
        // A reference comparison: only a change for the local player's own civilization updates
        // hasSpy, and changes for other civilizations are ignored.
        if (localCivilization != null && localCivilization == civilization)
        {
            hasSpy = localCivilization.HasSpy(ID);
        }
    }

    public override bool HasSameContent(NavigationNode nodeToCompare, ref string diff)
    {
        if (!(nodeToCompare is Planet))
        {
            diff += "\n  Not even the same type of object! " + GetType() + "  |||  " + nodeToCompare.GetType();
            return false;
        }

        var objA = nodeToCompare as Planet;
        if (biome != objA.Biome) { diff += "\n  biome:" + biome + " ||| " + objA.Biome; }
        if (size != objA.Size) { diff += "\n  size:" + size + " ||| " + objA.Size; }
        if (mineralRichness != objA.MineralRichness) { diff += "\n  mineralRichness:  " + mineralRichness + " ||| " + objA.MineralRichness; }
        // This overload calls GetGravityLevel() on the planet, while the known-data overload reads
        // the GravityLevel property.
        if (gravityLevel != objA.GetGravityLevel()) { diff += "\n  gravityLevel:  " + gravityLevel + " ||| " + objA.GetGravityLevel(); }
        if (pollution != objA.Pollution) { diff += "\n  pollution:  " + pollution + " ||| " + objA.Pollution; }
        // The mismatches above only add text. The result comes from base.HasSameContent, so if the
        // biomes differ, diff gains "\n  biome:A ||| B" while the return value is still whatever
        // the base decides.
        return base.HasSameContent(nodeToCompare, ref diff);
    }

    public override bool HasSameContent(KnownNodeData nodeToCompare, ref string diff)
    {
        if (!(nodeToCompare is KnownPlanetData))
        {
            diff += "\n  Not even the same type of object! " + GetType() + "  |||  " + nodeToCompare.GetType();
            return false;
        }

        var objA = nodeToCompare as KnownPlanetData;
        if (biome != objA.Biome) { diff += "\n  biome:" + biome + " ||| " + objA.Biome; }

        if (size != objA.Size) { diff += "\n  size:" + size + " ||| " + objA.Size; }

        if (mineralRichness != objA.MineralRichness) { diff += "\n  mineralRichness:  " + mineralRichness + " ||| " + objA.MineralRichness; }

        if (gravityLevel != objA.GravityLevel) { diff += "\n  gravityLevel:  " + gravityLevel + " ||| " + objA.GravityLevel; }

        if (pollution != objA.Pollution) { diff += "\n  pollution:  " + pollution + " ||| " + objA.Pollution; }
        // As in the Planet overload, the field differences only extend diff, and the base
        // comparison supplies the result.
        return base.HasSameContent(nodeToCompare, ref diff);
    }

    internal bool AffectedByPollution()
    {
        // This queries the source planet directly rather than the cached pollution field, so it
        // can differ from Pollution between refreshes.
        return SourcePlanet.IsPollutionOverRelevanceThreshold();
    }

    public bool ShouldShowShield()
    {
        // Three checks in order: a colony settlement, explored status, and at least one shield
        // structure. The first check that fails returns false.
        if (Colony == null) return false;
        if (!IsExplored()) return false;
        if (!Colony.HasAnyShieldStructure()) return false;
        return true;
    }
}
