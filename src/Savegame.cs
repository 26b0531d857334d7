/*
 * Keeps a saved game's timeline: statistics for each race on each turn, plus the file offset and
 * size of each turn's stored data, alongside the match config, mods and flags. PushStats and
 * PushTurn append one turn each, both keyed by the universe's current turn number. TrimAt cuts
 * both records back to the same turn so they stay aligned. GetTurnStats builds one civilization's
 * snapshot from the live universe and the client's play clock.
 */
using System.Collections.Generic;
using System;
using Backend;
using Backend.Civilizations;
using UnityEngine;

[GameData]
public class Savegame
{
    public int versionMajor = 1;
    public int versionMinor;
    public int revision;
    
    /// <summary>
    /// These are bit flags, so a save can be multiplayer and sandbox at once, and each Is method
    /// tests a single bit.
    /// </summary>
    [Flags]
    public enum Flags
    {
        Multiplayer = 1 << 0,
        Sandbox = 1 << 1,
    }
    
    /// <summary>
    /// Keyed by race key, and each entry's turns list is indexed by turn number, so entry n holds
    /// turn n.
    /// </summary>
    public Dictionary<string, CivStats> timelineStats = new Dictionary<string, CivStats>();
    /// <summary>
    /// Holds one entry per pushed turn in push order, and TrimAt relies on index and turn lining
    /// up.
    /// </summary>
    public List<TurnOffset> timelineOffsets = new List<TurnOffset>();
    public Backend.MatchSetup.ConfigGame config;
    public List<string> mods = new List<string>();
    public string localRaceKey;
    public TurnData lastTurnData;
    public TurnStats lastTurnStats;
    public long lastTimePlayed;
    public Flags flags;     
    public int lastTurn;
    public long firstTimePlayed;

    public bool IsMultiplayer()
    {
        return 0 != (flags & Flags.Multiplayer);
    }

    public bool IsSandbox()
    {
        return 0 != (flags & Flags.Sandbox);
    }

    public void debugListMods()
    {
        int i = 0;
        string fullList = "Game Mods:";
        for (; i < mods.Count; i++)
            fullList += "\n   " + mods[i];

        Backend.Core.Client.UCPLog(fullList);
    }

    public TurnStats GetTurnStats(Civilization c)
    {
        // A missing or dead civilization yields an empty snapshot.
        if(c == null || c.IsAlive == false) { return new TurnStats(); }

        TurnStats t = new TurnStats();
        t.credits = c.billionCredits;
        t.population = c.GetTotalPopulation();
        t.colonies = c.Colonies.Count;
        t.army = c.GetMilitaryRating();
        t.warfronts = c.GetCivilizationsAtWarWith().Count;
        t.knownRaces = c.GetKnownMajorCivilizationsCount();

        if (c is MajorCivilization)
        {
            t.score = (c as MajorCivilization).GetScore().GetTotalScore();
        }
        else
        {
            t.score = 0;
        }

        // Play time is the elapsed seconds on the client clock plus the stored base time, for
        // example 600 + 3000 = 3600.
        int playedTime = (int)Backend.Core.Client.Get().playTime.Elapsed.TotalSeconds;
        t.playTime = playedTime + TimelineManager.Get().basePlayTime;
        
        int shares = c.universe.interstellarStockExchanges[c.ID].gmfShares;
        t.gmf_shares = shares;
        // Stored as a fraction of all shares: 30 of 120 total shares yields 0.25,
        // and only a holder of every share gets 1.
        t.gmf_share_percentage = shares == 0 ? 0 : shares / c.universe.GetGSMTotalShares();
        t.gdp = c.universe.GetGEOPercentage(c);
        t.gdp_raw = c.universe.interstellarStockExchanges[c.ID].GetGDP();
        return t;
    }

    public Savegame()
    {
    }

    public void PushStats()
    {
        int turn = Backend.Core.Client.GetUniverse().turn;
 
        foreach (var item in Backend.Core.Client.GetUniverse().Civilizations)
        {
            if ( !(item is MajorCivilization) )
            {
                continue;
            }

            TurnStats currTurnStat = GetTurnStats(item as MajorCivilization);

            string raceKey = item.race.key;
            if (!timelineStats.ContainsKey(raceKey))
            {
                CivStats newCivEntry = new CivStats();
                newCivEntry.raceKey = raceKey;
                newCivEntry.turns = new List<TurnStats>();
                timelineStats.Add(raceKey, newCivEntry);
            }


            CivStats civ = timelineStats[raceKey];

            // On turn 4 the list should already hold 4 entries for turns 0 to 3. A mismatch is
            // only logged, and the entry is still appended.
            if (turn != civ.turns.Count)
            {
                UnityEngine.Debug.LogError("Invalid turn for civilization : " + turn + ". Expected from stats: turnsCount = " + civ.turns.Count);
            }

            civ.turns.Add(currTurnStat);
        }
    }


    public void PushTurn(long dataOffset, int dataSize)
    {
        int turn = Backend.Core.Client.GetUniverse().turn;
        
        timelineOffsets.Add(new TurnOffset(dataOffset, dataSize, turn));
    }


    public void TrimAt(int turnIndex)
    {
        // A turnIndex past the end leaves the offsets untouched.
        if(turnIndex <= timelineOffsets.Count)
            timelineOffsets.RemoveRange(turnIndex, timelineOffsets.Count - turnIndex);

        // Stats are cut to one past the last kept offset's turn. With offsets for turns 0 to 5 and
        // turnIndex 3, turns 0 to 2 remain, so each stats list keeps 3 entries.
        foreach (var item in timelineStats.Values)
        {
            int tur = timelineOffsets[timelineOffsets.Count - 1].turn + 1;
            item.turns.RemoveRange(tur, item.turns.Count - tur);
        }
    }

}
