/*
 * Holds a player-defined race: its key, stereotype race, emperor name and the chosen level of each
 * racial perk. Validation sums each perk's level score against Civilization.PERK_MAX_SCORE and
 * then checks that no selected perk excludes another selected perk.
 */
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;
using Backend.Civilizations;
using Backend.Core;
using Backend.Fleets;
using Backend.Leaders;
using static Backend.MatchSetup.ConfigGame;
using ProtoBuf;
using QiHe.Yaml.Grammar;
using UnityEngine;

[GameData]
public class CustomRace
{
	public string key;
	public string stereotypeKey;
	public string emperorName;
	public Dictionary<string, int> perks;

	public CustomRace()
	{
	}

	public CustomRace(ConfigCustomRace configCustomRace)
	{
		this.key = configCustomRace.raceKey;
		this.stereotypeKey = configCustomRace.stereotypeRaceKey;
		this.emperorName = configCustomRace.emperorName;
		// Copies the dictionary, so later edits to the setup config do not change this race.
		this.perks = new Dictionary<string, int>(configCustomRace.racialPerksConfig);
	}

	/// <summary>
	/// Adds the score of each perk at its chosen level. For example, scores of 3 and 2 total 5.
	/// </summary>
	public int GetTotalPerkScore()
	{
		int totalPerkCost = 0;
		foreach (KeyValuePair<string, int> perk in perks)
		{
			totalPerkCost += SerializedData<RacialPerk>.Get(perk.Key).GetLevelScore(perk.Value);
		}
		return totalPerkCost;
	}

	/// <summary>
	/// Checks the score limit first and the exclusions second. Whichever fails first logs a warning
	/// and returns false.
	/// </summary>
	public bool IsValidCustomRace()
	{
		if (this.GetTotalPerkScore() > Civilization.PERK_MAX_SCORE)
		{
            Debug.LogWarning("Custom Race perk score over limit.");
			return false;
		}

		if (!IsValidPerkConfig(this.perks))
		{
            Debug.LogWarning("Invalid perk selection");
			return false;
		}

		return true;
	}

	/// <summary>
	/// A perk counts as selected only when its level is above 0. Keys missing from the RacialPerk
	/// data are skipped as the selecting side. For example, {A:1, B:1} fails when A excludes B,
	/// while {A:1, B:0} passes.
	/// </summary>
	public static bool IsValidPerkConfig(Dictionary<string, int> desiredPerks)
	{
		// The config is valid when no selected perk has one of its exclusions selected as well.
#pragma warning disable
		return !desiredPerks.Any(p => 
		                         SerializedData<RacialPerk>.Has(p.Key)
		                         && SerializedData<RacialPerk>.Get(p.Key).Exclusions.Count > 0 
		                         && p.Value > 0
		                         && SerializedData<RacialPerk>.Get(p.Key).Exclusions.Any(e => 
		                                                                         desiredPerks.ContainsKey (e.key)
		                                                                         && desiredPerks[e.key] > 0));
#pragma warning restore
	}
}
