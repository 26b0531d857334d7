/*
 * Shows a simulated multiplayer loading screen with random placeholder players. The constructor
 * takes a player count from random.Next(2, 7) and gives each player a random name, an available
 * race and a random starting progress. It then calls SetPlayers, which sends the roster and arms
 * the updates. Each OnUpdate adds small random steps and resends all progress values until every
 * player passes 0.99, after which updates stop.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Backend;
using Backend.Civilizations;
using Backend.Core;
using UnityEngine;

public class SWFMultiplayerLoading : SWFMovie
{
    GameRandom random;
    List<Player> testPlayers;
    string[] playerNames;
    double[] progress;

    public SWFMultiplayerLoading(string swfPath) : base(swfPath) {
        playerNames = new string[]{
            "Starwalker",
            "Ironveil",
            "PILOT7",
            "Quarn",
            "Bexley",
            "5h4d0w",
            "ORBIT",
            "Lina Vargo",
            "WWWWWWWWWWWWWWA",
            "Tomas",
            "Rilo",
            "Ada",
            "Marko",
            "Pello",
            "Dani",
        };

        random = new GameRandom();
        testPlayers = new List<Player>();
        int rnd = random.Next(2, 7);
        progress = new double[rnd];

        RaceType[] availableRaces = SerializedData<RaceType>.ToArray().Where(s => s.isAvailable).ToArray();
        for (int i = 0; i < rnd; i++)
        {
            Player p = new Player();
            // Names are drawn independently, so two players can share one.
            p.name = playerNames[random.Next(0, playerNames.Length)];
            p.raceKey = availableRaces[random.Next(0, availableRaces.Length)].key;
            progress[i] = random.NextDouble();
            testPlayers.Add(p);
        }

        SetPlayers();
    }

    /// <summary>
    /// Starts true so OnUpdate does nothing until SetPlayers clears it.
    /// </summary>
    bool hasFinished = true;


    public override void OnAdded(UIState byState)
    {
    }

    public override void OnPopped(UIState byState)
    {
    }


    public void SetPlayers()
    {

        FlashString.Clear();
        foreach (Player player in testPlayers)
        {
            FlashString.PushStruct();
            FlashString.Append(player.name);
            FlashString.Append(player.raceKey);
            RaceType race = Client.GetUniverse().GetRaceByKey(player.raceKey);

            FlashString.Append(race.color);
            FlashString.Append(race.name);
            FlashString.PopStruct();
        }

        CallSWFMethod("SetPlayers", FlashString.ToString());
        hasFinished = false;
    }

    public void SetProgress()
    {
        FlashString.Clear();
        for (int i = 0; i < testPlayers.Count; i++)
        {
            // Values are sent one per player, in the same order as the SetPlayers roster.
            FlashString.Append(progress[i].ToString());
        }

        CallSWFMethod("SetProgress", FlashString.ToString());
    }

    public override void OnUpdate()
    {
        if (hasFinished)
        {
            return;
        }
        // Assume finished; any player still at or below 0.99 resets this inside the loop.
        hasFinished = true;

        for (int i = 0; i < testPlayers.Count; i++)
        {
            progress[i] += Math.Min(1, random.NextDouble() * 0.001);
            // For example, with progress 0.995 and 0.7 the first leaves the flag true and the
            // second makes it false, so updates continue. Progress itself is not clamped, and
            // SetProgress still runs on the final pass.
            hasFinished = progress[i] > 0.99 && hasFinished;
        }

        SetProgress();
    }
}
