using System;
using System.Linq;
using Backend.Civilizations;
using Backend.Core;
using Backend.Settlements;
using Xunit;

// The AIs' espionage on a match of their own: no AI builds its spy academy early in a match (it needs the economics
// research), so each AI's capital is given one on both universes at the start.
public class AIEspionageTests : IClassFixture<PlayerMatch>
{
	[Fact]
	public void EveryAIWithASpyAcademyTrainsAgents()
	{
		ColonyStructureType academy = SerializedData<ColonyStructureType>.Get("structure_spy_center");
		int[] ais = Server.GetUniverse().AIPlayers.Select(a => a.civilization).OfType<MajorCivilization>().Select(c => c.ID).ToArray();
		Action<Universe> build = u => Array.ForEach(ais, id => ((MajorCivilization)u.GetCivilizationByID(id)).CapitalColony.AddStructure(academy));
		Client.LockServer();
		try { build(Server.GetUniverse()); }
		finally { Client.UnlockServer(); }
		build(PlayerMatch.Universe);
		for (int turn = 0; turn < 15; turn++)
			PlayerMatch.EndTurn();
		Assert.All(ais.Select(id => (MajorCivilization)Server.GetUniverse().GetCivilizationByID(id)), c => Assert.True(c.GetSpyAgents().Any(), c.Name + " (" + c.personality.name + ") trained no agent"));
	}
}
