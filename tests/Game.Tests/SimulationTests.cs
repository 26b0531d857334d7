/*
 * Plays one headless TestGame match for up to 25 turns, once for the whole test class, and keeps a
 * serialized clone of the universe from before the first turn. While the frame loop runs, errors
 * and exceptions from the threaded log are collected, and the tests assert that none occurred.
 * Tests that run actions work on fresh clones from Copy, so the live match is left untouched. The
 * save test locks the server instead, so the turn it saves cannot move on during the test. Dispose
 * shuts the client down, destroys the game object, runs one more frame and deletes the temp
 * folder.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Backend.Civilizations;
using Backend.Core;
using Backend.Fleets;
using Backend.Galaxy;
using Backend.Research;
using UnityEngine;
using Xunit;

// The engine stand-in runs one frame loop for the whole process.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

// TestGame's headless match (a human under auto-play, three AIs, the Orion civilization), started once and
// played for a few turns; Start is the client universe as it was before the first turn.
public class SimulationMatch : IDisposable
{
	public const int Turns = 25;
	public readonly Universe Start;
	/// <summary>
	/// Locked on add because the log callback can fire from any thread.
	/// </summary>
	public readonly List<string> Errors = new List<string>();
	readonly GameObject game;
	/// <summary>
	/// Created for the match's files and deleted in Dispose.
	/// </summary>
	readonly string temp = FrontEnd.Folders("sim-tests");

	public SimulationMatch()
	{
		FrontEnd.NewProcess();
		game = new GameObject("TestGame");
		game.AddComponent<TestGame>();
		// Cloned right after the game component is added and before any frame runs, so the clone
		// holds the universe before the first turn.
		Start = GameSerializer.Clone(Client.GetUniverse());
		Application.logMessageReceivedThreaded += OnLog;
		var clock = Stopwatch.StartNew();
		// Stops after 25 turns or three minutes, whichever comes first; the turn-count test fails
		// if the time limit stopped it.
		while (Client.GetUniverse().turn < Turns && clock.Elapsed.TotalMinutes < 3)
			EngineHost.RunFrame();
		Application.logMessageReceivedThreaded -= OnLog;
	}

	void OnLog(string message, string trace, LogType type)
	{
		if (type == LogType.Error || type == LogType.Exception)
			lock (Errors) Errors.Add(message);
	}

	// A copy of the universe before the first turn to run actions on, away from the live match.
	public Universe Copy()
	{
		Universe u = GameSerializer.Clone(Start);
		// Each clone is post-initialized before use, so actions can run on it.
		u.PostInit();
		return u;
	}

	public void Dispose()
	{
		Client.Get().ShutdownClient();
		UnityEngine.Object.Destroy(game);
		// One more frame lets the destroy take effect before the folder is removed.
		EngineHost.RunFrame();
		Directory.Delete(temp, true);
	}
}

public class SimulationTests : IClassFixture<SimulationMatch>
{
	readonly SimulationMatch match;

	public SimulationTests(SimulationMatch match) { this.match = match; }

	static List<MajorCivilization> Majors(Universe u) { return u.civilizations.OfType<MajorCivilization>().ToList(); }

	[Fact]
	public void StartGivesEachMajorCivilizationItsHomeColony()
	{
		// Four majors: the human and the three AIs.
		Assert.Equal(4, Majors(match.Start).Count);
		Assert.All(Majors(match.Start), civ =>
		{
			Assert.Single(civ.colonies);
			Assert.NotNull(civ.colonies[0].ColonizedPlanet.productionGrid);
			Assert.NotEmpty(civ.fleets);
		});
	}

	[Fact]
	public void TurnsAdvanceWithoutErrorsAndTheAIsPlay()
	{
		Universe u = Client.GetUniverse();
		Assert.Equal(SimulationMatch.Turns, u.turn);
		Assert.Empty(match.Errors);
		Assert.False(Client.Get().OutOfSync);
		Assert.True(Majors(u).Sum(c => c.colonies.Count) > Majors(match.Start).Count);
		Assert.True(Majors(u).Sum(c => c.GetTotalPopulation()) > Majors(match.Start).Sum(c => c.GetTotalPopulation()));
		// Checks the life points required for every population from 1 up to each colony's maximum,
		// so no population step computes NaN.
		Assert.All(Majors(u).SelectMany(c => c.colonies), c => Assert.All(Enumerable.Range(1, c.MaxPopulation), n => Assert.False(float.IsNaN(c.GetRequiredLifePoints(n)))));
		// Any ship whose ID is above the highest ID at the start was built during play.
		int lastStartShip = Majors(match.Start).SelectMany(c => c.fleets).SelectMany(f => f.Ships).Max(s => s.ID);
		Assert.Contains(Majors(u).SelectMany(c => c.fleets).SelectMany(f => f.Ships), s => s.ID > lastStartShip);
		// At least one civilization other than the local player's has hired a leader, which shows
		// the AIs acting.
		Assert.Contains(Majors(u), c => c.ID != Client.GetLocalPlayerCivilization().ID && c.Leaders.Any(l => l.Hired));
		Assert.All(Majors(u), civ =>
		{
			MajorCivilization before = Majors(match.Start).Single(c => c.ID == civ.ID);
			Assert.Contains(civ.colonies, c => c.ID == before.colonies[0].ID);
			Assert.True(civ.research.completedResearch.Count > before.research.completedResearch.Count, civ.Name + " learned no tech");
			Assert.True(civ.GetKnownPlanets().Count() > before.GetKnownPlanets().Count(), civ.Name + " explored nothing");
		});
	}

	[Fact]
	public void ColonizeActionFoundsAColony()
	{
		Universe u = match.Copy();
		MajorCivilization civ = Majors(u).First(c => c.fleets.Any(f => f.GetColonyShip() != null));
		Ship ship = civ.fleets.First(f => f.GetColonyShip() != null).GetColonyShip();
		Planet planet = u.stars.SelectMany(s => s.planets).First(p => p.IsColonizable(civ) && p.Settlement == null);
		int colonies = civ.colonies.Count;

		// The fleet is moved onto the target planet first, so the colonize action applies to it.
		ship.GetFleet().Teleport(planet, ship.GetFleet().orbiting);
		u.DispatchAction(new ActionColonize(ship, planet));

		Assert.Equal(civ, planet.Colony.Owner);
		Assert.NotNull(planet.productionGrid);
		Assert.Equal(colonies + 1, civ.colonies.Count);
		Assert.True(ship.IsDeleted());
	}

	// An invaded colony keeps a system-unique structure where its new owner has no other colony in the system.
	[Fact]
	public void InvadedColonyKeepsItsSystemUniqueStructure()
	{
		Universe u = match.Copy();
		Backend.Settlements.Colony colony = Majors(u)[0].colonies[0];
		// The colony gets the structure as if construction had finished, and then changes owner by
		// invasion.
		colony.OnStructureConstructionFinished(Backend.Settlements.ColonyStructureType.Get("structure_artemis_system_net"));

		colony.ChangeOwner(Majors(u)[1], Backend.Settlements.Settlement.LostReason.Invaded, null);

		Assert.Equal(Majors(u)[1], colony.Owner);
		Assert.Contains(colony.structures, s => s.key == "structure_artemis_system_net");
	}

	[Fact]
	public void ResearchActionSetsTheResearchAndResearchCompletesIt()
	{
		Universe u = match.Copy();
		MajorCivilization civ = Majors(u)[0];
		Technology tech = civ.research.GetResearchableTechnologies().First(t => t != civ.research.CurrentResearch);

		u.DispatchAction(new ActionResearch(tech, -1, civ.ID));
		Assert.Equal(tech, civ.research.CurrentResearch);

		uint cost;
		// 100000 points is meant to finish the chosen tech in one call; the cost comes back
		// through the out parameter.
		civ.research.Process(100000f, out cost);
		Assert.Contains(tech, civ.research.completedResearch);
	}

	[Fact]
	public void SaveAndLoadKeepTheTurnAndTheColonies()
	{
		// The save holds the server's universe, which goes on with the next turn unless held.
		Client.LockServer();
		try
		{
			Universe u = Server.GetUniverse();
			Assert.True(TimelineManager.Get().Save("simulation-tests"));
			Universe loaded = TimelineManager.Get().LoadSinglePlayer("simulation-tests");

			Assert.Equal(u.turn, loaded.turn);
			// A result of 0 means the saved universe and the loaded one have the same checksum.
			Assert.Equal(0, CheckSum.CompareChecksum(u, loaded));
			Assert.All(Majors(loaded), civ => Assert.All(civ.colonies, c => Assert.NotNull(c.ColonizedPlanet.productionGrid)));
		}
		finally
		{
			Client.UnlockServer();
		}
	}
}
