/*
 * Defines the non-major monster civilization, which builds its blueprints from its race templates
 * and spawns monster ships at planets, rotating through the spawnable designs so each one is used
 * about equally. It reports no relationships, ignores contact and has zero upkeep. Three amoeba
 * designs are kept in static fields set by the constructor and are used only to estimate amoeba
 * attack or defense.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Backend;
using Backend.Core;
using Backend.Civilizations;
using Backend.Fleets;
using Backend.Galaxy;

namespace Backend.Civilizations
{
[GameDataAttribute]
public class MonsterCivilization : Civilization
{
	public static string TYPE = "MonsterCivilization";
	public static string RACE_KEY = "race_space_monsters";

	/// <summary>
	/// Spawn count per spawnable design; the keys are fixed in the constructor and only the values
	/// change.
	/// </summary>
	private Dictionary<ShipBlueprint, int> spawnedMonsters = new Dictionary<ShipBlueprint, int>();
	// needed for automatic loading
	public MonsterCivilization()
	{
	}

	public MonsterCivilization(Player player, Universe localUniverse, GameRandom randomizer)
		: base (player, RACE_KEY, localUniverse, randomizer)
	{	// hard-code what monsters spawn for now
		var monsterBP = new List<ShipBlueprint> ();
		foreach (ShipBlueprintTemplate template in race.availableBlueprintTemplates) {
			monsterBP.Add (ShipBlueprintTemplate.CreateBlueprint (universe, template, this));
			// Designs with the three excluded hulls still join the available blueprints but never
			// enter the spawn rotation.
			if (CanSpawnHull (monsterBP.Last ().hull.key))
				spawnedMonsters.Add (monsterBP.Last (), 0);
		}
		availableBaseBlueprints.AddRange (monsterBP);
		// These fields are static, so each construction overwrites the designs seen by every
		// instance.
		bpAmoebaMedium = ShipBlueprintTemplate.CreateBlueprint (localUniverse, ShipBlueprintTemplate.Get ("design_monster_amoeba_medium"), this);
		bpAmoebaSmall = ShipBlueprintTemplate.CreateBlueprint (localUniverse, ShipBlueprintTemplate.Get ("design_monster_amoeba_small"), this);
		bpAmoebaLarge = ShipBlueprintTemplate.CreateBlueprint (localUniverse, ShipBlueprintTemplate.Get ("design_monster_amoeba_large"), this);
	}

	static ShipBlueprint bpAmoebaLarge = null;
	static ShipBlueprint bpAmoebaMedium = null;
	static ShipBlueprint bpAmoebaSmall = null;

	public void SpawnMonster(Planet home)
	{
		var lowestCountMonsters = new List<ShipBlueprint> ();
		// Each spawn picks among the least-used designs, so counts never differ by more than one
		// and integer division gives the minimum: counts 2, 2, 1 give 5 / 3 = 1, leaving only the
		// third design.
		var lowestCount = SpawnedMonsterCount / spawnedMonsters.Keys.Count;
		lowestCountMonsters.AddRange (spawnedMonsters.Keys.Where ((monster) => {
			return spawnedMonsters [monster] == lowestCount;
		}));
		var spawnedMonster = lowestCountMonsters [GetRandom ().Next (lowestCountMonsters.Count)];
		FleetHelper.AddShipsToOrbitingFleet (this, home, new List<ShipBlueprintTemplate> () { spawnedMonster.template });
		spawnedMonsters [spawnedMonster]++;
	}

	public int SpawnedMonsterCount {
		get {
			var monsterCount = 0;
			foreach (var val in spawnedMonsters.Values) {
				monsterCount += val;
			}

			return monsterCount;
		}
	}

	private bool CanSpawnHull(string hullKey)
	{
		return hullKey != "hull_amoeba_medium" &&
			hullKey != "hull_amoeba_small" &&
			hullKey != "hull_parasite";
	}

	public float GetAmoebaPower(int powerType)
	{
		// Returns 0 until all three amoeba designs exist; type 0 gives an attack estimate, type 1
		// a defense estimate, and any other value gives 0.
		if (bpAmoebaLarge == null || bpAmoebaMedium == null || bpAmoebaSmall == null)
			return 0f;
		float power = 0;
		if (powerType == 0) {
			// Check how many ships are spawned currently to estimate attack and defense
			power += bpAmoebaSmall.GetAttackRating () * bpAmoebaMedium.hull.spawnCount;
		} else if (powerType == 1) {
			power += bpAmoebaMedium.GetDefenseRating () * bpAmoebaLarge.hull.spawnCount;
			power += bpAmoebaSmall.GetDefenseRating () * bpAmoebaMedium.hull.spawnCount;
		}

		return power;
	}

	public override bool IsMajorCivilization()
	{
		return false;
	}

	public override bool HasRelationshipWith(Civilization target)
	{
		return false;
	}

	public override bool HasMinorRelationshipWith(Civilization target)
	{
		return false;
	}

	public override void ContactCivilization(Civilization newContact, IPositionScanner contactedBy, IPositionDetectable detected)
	{
	}

	public override List<ShipBlueprint> knownBlueprints
	{
		get { return availableBaseBlueprints; }
	}

	public override float CalculateUpKeep()
	{
		return 0f;
	}
}
}
