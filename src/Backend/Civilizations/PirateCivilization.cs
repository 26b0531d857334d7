using System;
using System.Collections.Generic;
using System.Linq;
using Backend.Fleets;
using Backend.Galaxy;
using Backend.MatchSetup;
using Backend.Settlements;
using Backend.Core;
using QiHe.Yaml.Grammar;
using UnityEngine;


namespace Backend.Civilizations
{
  /// <summary>
  /// Pirate Civilization class
  /// </summary>
  [GameData]
  public class PirateCivilization : Civilization
  {
    /// <summary>
    /// the type of the class is used for deserialization
    /// </summary>
    public static string TYPE = "PirateCivilization";

    /// <summary>
    /// The RaceType name used for the Race List in the Match Setup UI, SerializeData/Race/Race_SpacePirates.yaml
    /// </summary>
    public static string RACE_KEY = "race_space_pirates";

    public static string PIRATE_FRIGATE_BLUEPRINT = "design_pirate_frigate";

    public static string PIRATE_DESTROYER_BLUEPRINT = "design_pirate_destroyer";

    public static string PIRATE_CRUISER_BLUEPRINT = "design_pirate_cruiser";
    
    public List<ShipBlueprint> blueprints;

    public static int RESPAWN_DELAY = 15;
    public static int MAX_AMOUNT_OF_TURNS_FOR_RESPAWN = 30;

    /// <summary>
    /// turns after the first shipment of Pirates spawn, to not start deploying ships right away after their capture,
    /// to give some time to the player to prepare.
    /// </summary>
    public static int TURN_OF_FIRST_SHIP_DEPLOYMENT = 25;
    public static int TURNS_FOR_FIRST_SHIP_DEPLOYMENT_ON_DISCOVERY = 5;
    public static int TURNS_FOR_NEXT_SHIP_DEPLOYMENT_MIN = 10;
    public static int TURNS_FOR_NEXT_SHIP_DEPLOYMENT_MAX = 15;

    public static int PIRATE_DESTROYER_TURN_THRESHOLD = 40;
    public static int PIRATE_CRUISER_TURN_THRESHOLD = 40; 
    public static int INITIAL_SHIPS_COUNT = 5;
    public static int DEPLOYMENT_SHIP_COUNT = 1;
    public static int DEPLOYMENT_DESTROYER_SHIP_COUNT = 1;
    public static int DEPLOYMENT_CRUISER_SHIP_COUNT = 1;

    public int startingSpawnTurn;
    public int initialSpawnTurn;
    [GameData]
    public class LostColony //represenst a Pirate Base that was lost from consecutive bombings
    {
      public Planet planet; //planet where the pirate base is / was
      public int turn; //turn number when it was removed from the game
      public Civilization primaryTarget; //pirates try to respawn on the sectors towards their primary target always

      public LostColony() {}
    }

    public List<LostColony> lostColonies = new List<LostColony>();

    public List<PirateColony> pirateColonies = new List<PirateColony>();

    public PirateCivilization() {}

    /// <param name="u">
    /// the Universe instance that holds this civ, can not be null
    /// </param>
    public PirateCivilization(Player player, Universe u, GameRandom randomizer, int startingSpawnTurn) : base(player, RACE_KEY, u, randomizer)
    {
      blueprints  = new List<ShipBlueprint>();
      blueprints.Add(ShipBlueprintTemplate.CreateBlueprint(universe, SerializedData<ShipBlueprintTemplate>.Get(PIRATE_FRIGATE_BLUEPRINT), this));
      blueprints.Add(ShipBlueprintTemplate.CreateBlueprint(universe, SerializedData<ShipBlueprintTemplate>.Get(PIRATE_DESTROYER_BLUEPRINT), this));
      blueprints.Add(ShipBlueprintTemplate.CreateBlueprint(universe, SerializedData<ShipBlueprintTemplate>.Get(PIRATE_CRUISER_BLUEPRINT), this));
      // The spawn turn is stretched by the same multiplier as every other timing, so a value of 20
      // with a multiplier of 1.8 becomes 36.
      this.startingSpawnTurn = (int) (startingSpawnTurn * GetTotalMultipliers());
    }

    /// <summary>
    /// Saves made before a blueprint existed load without it, so each of the three is recreated
    /// here if missing and never duplicated.
    /// </summary>
    internal override void PostInit()
    {
      if (this.blueprints.Find(m => m.template.key == PIRATE_FRIGATE_BLUEPRINT) == null) {
        this.blueprints.Add(ShipBlueprintTemplate.CreateBlueprint(universe, SerializedData<ShipBlueprintTemplate>.Get(PIRATE_FRIGATE_BLUEPRINT), this));
      }      
      
      if (this.blueprints.Find(m => m.template.key == PIRATE_DESTROYER_BLUEPRINT) == null) {
        this.blueprints.Add(ShipBlueprintTemplate.CreateBlueprint(universe, SerializedData<ShipBlueprintTemplate>.Get(PIRATE_DESTROYER_BLUEPRINT), this));
      }

      if (this.blueprints.Find(m => m.template.key == PIRATE_CRUISER_BLUEPRINT) == null) {
        this.blueprints.Add(ShipBlueprintTemplate.CreateBlueprint(universe, SerializedData<ShipBlueprintTemplate>.Get(PIRATE_CRUISER_BLUEPRINT), this));
      }

    }

    /// <summary>
    /// Floored after scaling, so with a multiplier of 1.8 this is floor(15 * 1.8) = 27 turns.
    /// </summary>
    private int RespawnDelay
    {
      get { return (int)Math.Floor(RESPAWN_DELAY * this.GetTotalMultipliers()); }
    }

    private int MaxAmountOFTurnsForRespawn
    {
      get { return (int)Math.Floor(MAX_AMOUNT_OF_TURNS_FOR_RESPAWN * this.GetTotalMultipliers()); }
    }

    private int TurnOfFirstShipDeployment
    {
      get { return (int)Math.Floor(TURN_OF_FIRST_SHIP_DEPLOYMENT * this.GetTotalMultipliers()); }
    }

    private int TurnsForFirstShipDeploymentOnDiscovery
    {
      get { return (int)Math.Floor(TURNS_FOR_FIRST_SHIP_DEPLOYMENT_ON_DISCOVERY * this.GetTotalMultipliers()); }
    }

    private int TurnsForFirstShipDeploymentMin
    {
      get { return (int)Math.Floor(TURNS_FOR_NEXT_SHIP_DEPLOYMENT_MIN * this.GetTotalMultipliers()); }
    }

    private int TurnsForFirstShipDeploymentMax
    {
      get { return (int)Math.Floor(TURNS_FOR_NEXT_SHIP_DEPLOYMENT_MAX * this.GetTotalMultipliers()); }
    }

    private int PirateDestroyerTurnThreshold
    {
      get { return (int)Math.Floor(PIRATE_DESTROYER_TURN_THRESHOLD * this.GetTotalMultipliers()); }
    }
    
    private int PirateCruiserTurnThreshold
    {
      get { return (int)Math.Floor(PIRATE_CRUISER_TURN_THRESHOLD * this.GetTotalMultipliers()); }
    }

    /// <summary>
    /// With a multiplier of 1.8, floor(5 * 1.8) = 9 frigates.
    /// </summary>
    private int InitialShipCount
    {
      get { return (int) Math.Floor(INITIAL_SHIPS_COUNT * this.GetTotalMultipliers()); }
    }

    /// <summary>
    /// omniscient means all knowledge is known
    /// </summary>
    public override bool IsOmniscient()
    {
      return true;
    }

    /// <summary>
    /// is major civ
    /// GOTCHA! Pirates are NOT a Major Civ, if they are detected by a Major Civ, but Pirates are still there,
    /// the universe will add Pirates to the civilizations later on
    /// </summary>
    public override bool IsMajorCivilization()
    {
      return false;
    }

    //obsolete, do not use this method anymore
    public override bool HasRelationshipWith(Civilization target)
    {
      return false;
    }

    //obsoletete, do not use this method anymore
    public override bool HasMinorRelationshipWith(Civilization target)
    {
      return false;
    }

    public override void ContactCivilization(Civilization newContact, IPositionScanner contactedBy, IPositionDetectable detected)
    {
      //nobody can contact the Pirates, they also can not contact anyone else
    }

    ///if a major civ detects a planet with a pirate base on it
    public void DetectedByMajorCiv(Planet planet)
    {

    }

    /// <remarks>
    /// only the modules known to all Major Civs are known to Pirates,
    /// BUT can not be used on their ships unless the Major Civ who knows them
    /// is able to make ships with them.
    /// the ship modules and hulls Pirate can make are equal to the one of the Civ with the least amount of modules
    /// </remarks>
    public void UpdateBlueprints()
    {
      // Pirates get only the modules that every living major civ knows. The pool is filled with
      // the union first, then cut down to the intersection.
      var oldModuleCount = this.knownShipModules.Count;
      this.knownShipModules.Clear();
      var aliveMajorCivs = universe.LiveMajorCivs;
      if(aliveMajorCivs!=null)
      {
        for(var i=0;i<aliveMajorCivs.Count;i++)
        {
            knownShipModules.AddRange(aliveMajorCivs[i].knownShipModules);
        }
        knownShipModules = knownShipModules.Distinct().ToList();
        for(var i=0;i<aliveMajorCivs.Count;i++)
        {
            var majorCivShipModules = aliveMajorCivs[i].knownShipModules;
            var j = 0;
            // j advances only when nothing is removed, because Remove shifts the next element into
            // slot j.
            while (j < knownShipModules.Count)
            {
                if(!majorCivShipModules.Contains(knownShipModules[j]))
                {
                    knownShipModules.Remove(knownShipModules[j]);
                }
                else
                {
                    j++;
                }
            }
        }

        //need to add some things that are part of the pirate ships that not all Majors have
        var shipModule = SerializedData<ShipModule>.Get("shipmodule_nuclear_drive");
        if (!this.knownShipModules.Contains(shipModule))
        {
          this.knownShipModules.Add(shipModule);
        }
        
        shipModule = SerializedData<ShipModule>.Get("shipmodule_titanium_armor");
        if (!this.knownShipModules.Contains(shipModule))
        {
          this.knownShipModules.Add(shipModule);
        }
        
        shipModule = SerializedData<ShipModule>.Get("shipmodule_pirate_beam");
        if (!this.knownShipModules.Contains(shipModule))
        {
          this.knownShipModules.Add(shipModule);
        }
        
        shipModule = SerializedData<ShipModule>.Get("shipmodule_pirate_cannon");
        if (!this.knownShipModules.Contains(shipModule))
        {
          this.knownShipModules.Add(shipModule);
        }
        
        shipModule = SerializedData<ShipModule>.Get("shipmodule_pirate_missile");
        if (!this.knownShipModules.Contains(shipModule))
        {
          this.knownShipModules.Add(shipModule);
        }
        
        shipModule = SerializedData<ShipModule>.Get("shipmodule_nuclear_bomb");
        if (!this.knownShipModules.Contains(shipModule))
        {
          this.knownShipModules.Add(shipModule);
        }

        // need to this here as we are no longer calling this function from UpdateOmniscientCivilizations(),
        // not sure why we did that before as it not even call this, and we like this way because we are 100% sure pirates are only
        // going to call this piece of code when they are still alive, based on the code above
        if (knownShipModules.Count != oldModuleCount) {
          knownShipHulls = SerializedData<ShipHullType>.ToArray().Distinct().ToList();
          this.shipBuilder.UpgradeAvailableBlueprints();
          Client.UCPDebugLog(this.ucpBlueprintDebug(), "Pirate");
        } 
      }
    }

    public void UpdateOmniscientCivilizations(Planet planet)
    {
      // Skipped during setup, before the universe has started.
      if (this.universe.isStarted)
      {
        foreach (Civilization omniscientCivilization in universe.OmniscientCivilizations)
        {
          omniscientCivilization.RefreshKnownNodeData(planet);
        
            //need this or far view does not see Pirate colony on the star
          this.universe.DispatchMessage(new MessageOnNodeExplored(omniscientCivilization, planet));
        }
      }
    }

    public bool AddPirateBase(Civilization targetCiv, Planet planet)
    {
      if (planet == null)
      {
        Debug.LogWarning("Can not add Pirate Base in null planet!");
        return false;
      }
      // Returns false without recording anything if the colony cannot be created.
      var added = planet.CreateColony(this, 1);
      if (!added)
      {
        return false;
      }
      var pc = new PirateColony();
      pc.primaryTarget = targetCiv;
      // -1 marks the colony as not yet scheduled for deployment.
      pc.turnForShipDeployment = -1;
      pc.planet = planet;
      pirateColonies.Add(pc);

      //need to do this after adding the Pirate Base as otherwise no one else knows about it
      UpdateOmniscientCivilizations(planet);

      // only do ship spawns for Preconfigured games
      // only spawn initial ships after the Preconfigured start turn
      if (startingSpawnTurn <= 0 || this.universe.turn > startingSpawnTurn) {
        if(this.CanSpawnShips(pc))
          DeployPirateShipByKey(pc.planet, InitialShipCount, PIRATE_FRIGATE_BLUEPRINT);
      }

      return true;
    }

    /// <summary>
    /// spawn ships for the Pirates, able to chose between the different weapons,
    /// based on the current turn (different Pirate Blueprints make different weapons)
    /// </summary>
    public void DeployPirateFleet(Planet planet, bool initialCount)
    {
      // Counted from the first turn spawning was allowed, looking one turn ahead.
      var turn = universe.turn + 1 - initialSpawnTurn;
      // Cruisers and destroyers are added on top of the frigates, so a late deployment can include
      // all three types.
      if (turn >= PirateCruiserTurnThreshold)
      {
        DeployPirateShipByKey(planet, DEPLOYMENT_CRUISER_SHIP_COUNT, PIRATE_CRUISER_BLUEPRINT);
      }

      if (turn >= PirateDestroyerTurnThreshold)
      {
        DeployPirateShipByKey(planet, DEPLOYMENT_DESTROYER_SHIP_COUNT, PIRATE_DESTROYER_BLUEPRINT);
      }

      // The initial count applies to a colony's first deployment, and the regular count to later
      // ones.
      DeployPirateShipByKey(planet, initialCount ? InitialShipCount : DEPLOYMENT_SHIP_COUNT, PIRATE_FRIGATE_BLUEPRINT);
    }

    /// <summary>
    /// use the blueprint with the given key to add Pirate Ships
    /// creates a new fleet for the planet, if needed
    /// </summary>
    /// <param name="planet">
    /// where to add the ship at, can not be null
    /// </param>
    public void DeployPirateShipByKey(Planet planet, int shipCount, string blueprintKey)
    {
      Client.UCPDebugLog("PirateCivilization::Spawning on " + planet.ToStringShort() + " blueprint " + blueprintKey, "Pirate");
      var blueprint = GetShipBlueprintByTemplateKey(blueprintKey);
      // If the blueprint is missing, an error is logged and no ships are added.
      if(blueprint==null)
      {
        Debug.LogError("There is no Blueprint with key "+blueprintKey);
        return;
      }
      for (int i = 0; i < shipCount; i++)
      {
        FleetHelper.AddShipToOrbitingFleet(this, planet, blueprint);
      }
    }

    /// <summary>
    /// same as DeployPiratesShipByKey(Planet planet, int shipCount, PIRATE_FRIGATE_BLUEPRINT),
    /// but using the hardcoded Pirate_Frigate blueprint
    /// </summary>
    public void DeployPirateShip(Planet planet, int shipCount)
    {
      DeployPirateShipByKey(planet, shipCount, PIRATE_FRIGATE_BLUEPRINT);
    }


    public void DeployPirateDestroyerShip(Planet planet, int destroyerCount)
    {
      DeployPirateShipByKey(planet, destroyerCount, PIRATE_DESTROYER_BLUEPRINT);
    }
    public void DeployPirateCruiserShip(Planet planet, int cruiserCount)
    {
      DeployPirateShipByKey(planet, cruiserCount, PIRATE_CRUISER_BLUEPRINT);
    }

    /// <summary>
    /// the base Firepower with slipways techs of the Pirates.
    /// Not the base Firepower the ships will fight with, that is base times number ships.
    /// </summary>
    public float GetCurrentBaseFP()
    {
      // Before any colony has been allowed to spawn, the firepower is reported as 1.
      if (this.initialSpawnTurn == 0)
      {
        return 1;
      }
      return this.GetShipBlueprintByTemplateKey(this.getCurrentPirateBlueprint()).CS_Firepower();
    }
    
    public float GetCurrentBaseFP(Planet planet)
    {
      if (this.initialSpawnTurn == 0)
      {
        return 1;
      }
      var pc = GetPirateColonyByPlanet(planet);
      var fp = this.GetShipBlueprintByTemplateKey(this.getCurrentPirateBlueprint()).CS_Firepower();
      if (pc != null)
      {
        // Spreads the blueprint's firepower over the turns left before the next deployment, taking
        // two turns off and never dividing by less than 1. For example, with deployment at turn 20
        // and the current turn 10, the divisor is 20 - 12 = 8.
        var turnDiff = pc.turnForShipDeployment - (universe.turn + 2);
        turnDiff = Math.Max(turnDiff, 1);
        fp /= turnDiff;
      }
      return fp;
    }

    /// <summary>
    /// one turn
    /// </summary>
    internal override void OnTurn()
    {
      base.OnTurn();
      this.UpdateBlueprints();
      // Computed once per turn and shared by all colonies.
      var random = GetRandom(0);
      foreach (var pc in pirateColonies)
      {
        var nextTurn = false;
        // A colony with no schedule deploys at once when CanSpawnShips schedules it, using the
        // initial ship count.
        if (pc.turnForShipDeployment == -1)
        {
          nextTurn = true;
        }
        if (!CanSpawnShips(pc))
        {
          continue;
        }
        if (nextTurn || universe.turn + 1 >= pc.turnForShipDeployment)
        {
          DeployPirateFleet(pc.planet, nextTurn);
          // Next takes an exclusive upper bound, hence the +1. With a multiplier of 1, the next
          // deployment comes 10 to 15 turns later, inclusive.
          pc.turnForShipDeployment = universe.turn + random.Next(TurnsForFirstShipDeploymentMin, TurnsForFirstShipDeploymentMax + 1);
        }
      }

      //manages lost colonies
      var removeIds = new List<int>();
      foreach (var lostColony in lostColonies)
      {
        var turnDiff = universe.turn - lostColony.turn;
        // After the maximum wait, a base that has still not respawned is dropped for good.
        if (turnDiff >= MaxAmountOFTurnsForRespawn)
        {
          //permanently delete this pirate base
          Debug.Log("Permanently deleting Pirate Base with primary target=" + lostColony.primaryTarget);
          removeIds.Add(lostColony.planet.ID);
          continue;
        }
        if (turnDiff >= RespawnDelay)
        {
          var targetCiv = lostColony.primaryTarget;
          //if target clan dead, create new respawn clan and pirate base
          if (targetCiv != null && !targetCiv.IsAlive)
          {
            // If the old target is dead, the living major civ whose home planet is nearest the
            // lost base becomes the new target.
            targetCiv = universe.MajorCivilizations.Where(m => m.IsAlive).OrderBy(m => (lostColony.planet.Position - m.homePlanet.Position).LengthSq()).FirstOrDefault();
          }
          if (targetCiv != null)
          {
            var planet = GetCandidatePlanet(targetCiv);
            // If no candidate planet is found, the entry stays in the list and is retried every
            // turn until the maximum wait runs out.
            if (planet != null)
            {
              AddPirateBase(targetCiv, planet);
              removeIds.Add(lostColony.planet.ID);
            }
          }
          else
          {
            Debug.LogWarning("Failed to respawn Pirate Base as there is no primary target set!");
          }
        }
      }
      foreach (var remove in removeIds)
      {
        lostColonies.RemoveAll(c => c.planet.ID == remove);
      }
    }

    public override void OnColonyLost(Colony lostColony, Settlement.LostReason reason, List<Fleet> attackerFleets)
    {
      // Single requires exactly one pirate colony on the lost planet.
      var pc = pirateColonies.Where(m => m.planet.ID == lostColony.ColonizedPlanet.ID).Single<PirateColony>();
      var targetCiv = pc.primaryTarget;
      pirateColonies.Remove(pc);

      var newLostPc = new LostColony();
      newLostPc.planet = lostColony.ColonizedPlanet;
      newLostPc.turn = universe.turn;
      newLostPc.primaryTarget = targetCiv;
      lostColonies.Add(newLostPc);
      //check for reward only if not planet destroyed
      if(attackerFleets != null && attackerFleets.Count > 0 && reason != Settlement.LostReason.PlanetDestroyed)
      {
        CheckReward(attackerFleets[0]);
      }
      base.OnColonyLost(lostColony, reason, attackerFleets);
    }

    /// <summary>
    /// retrieves the closest sector (or planet) with a Pirate Base
    /// </summary>
    /// <returns>
    /// null if no closest sector exists, otherwise the sector or planet
    /// </returns>
    public NavigationNode GetClosestPirateColony(NavigationNode to)
    {
      // this is used to decide closest far view location (pirate base or fleet),
      // shoud always recieve a star or planet for to
      NavigationNode closest = null;
      int minDistance = int.MaxValue;
      // Distance is measured in star separation levels, so a node without a star has no result.
      var star = to.GetStar();
      if (star == null)
      {
        return null;
      }
      foreach (var pirateColony in pirateColonies)
      {
        var pirateStar = pirateColony.planet.homeStar;
        var distance = universe.GetStarSeparationLevels(star, pirateStar, this);
        if (distance < minDistance)
        {
          minDistance = distance;
          closest = pirateColony.planet;
        }
      }
      return closest;
    }

    public Planet GetPiratePlanetByTarget(Civilization target)
    {
      if (target == null)
      {
        return null;
      }
      foreach (var pirateColony in pirateColonies)
      {
        if (pirateColony.primaryTarget != null && target.ID == pirateColony.primaryTarget.ID)
        {
          return pirateColony.planet;
        }
      }
      return null;
    }

    public PirateColony GetPirateColonyByPlanet(Planet planet)
    {
      foreach (var pirateColony in pirateColonies)
      {
        if (pirateColony.planet == planet)
        {
          return pirateColony;
        }
      }
      return null;
    }

    /// <summary>
    /// With a target, candidates come from stars neighbouring its colonized stars, ordered by their
    /// best-rated suitable planet. Without a target, any available star can be used.
    /// </summary>
    public Planet GetCandidatePlanet(Civilization targetCiv)
    {
      IEnumerable<Star> stars;
      if (targetCiv != null)
      {
        stars = targetCiv.GetColonizedStars()
          .SelectMany(m => m.GetNeighbouringStars(targetCiv)).Distinct()
          .Where(m => IsStarAvailable(m))
          .OrderBy(m => m.GetPlanets().Where(n=>n.IsSuitableForPirateBase()).Min(n=>n.GetRating()));
      }
      else
      {
        Debug.LogWarning("Creating a Pirate Base without a Primary Target!");
        stars = universe.Stars.Where(m => IsStarAvailable(m));
      }
      // Each item here is a suitable planet, in ascending rating order. The first one that no
      // non-omniscient major civ can see is returned.
      foreach (var star in stars.SelectMany(m => m.GetPlanets().Where(n => n.IsSuitableForPirateBase()).OrderBy(n => n.GetRating())))
      {
        IPositionScanner scanner = null;
        var visible = false;
        foreach (var civ in universe.MajorCivilizations.Where(m => !m.IsOmniscient()))
        {
          if (civ.IsCelestialBodyVisible(star, out scanner))
          {
            visible = true;
            break;
          }
        }
        if (!visible)
        {
          return star;
        }
      }
      return null;
    }

    /// <summary>
    /// islands dont have constructin spots
    /// no colonies, no claims, no enemy fleets present
    /// </summary>
    /// <returns>
    /// true if the sector can be taken, false otherwise
    /// </returns>
    public bool IsStarAvailable(Star star)
    {
      if (!star.CanBeHomeWorld())
      {
        return false;
      }
      if (star.GetColonies().Count() > 0)
      {
        return false;
      }
      foreach(var m in universe.MajorCivilizations)
      {
        if(m.claimedStars.Contains(star))
        {
          return false;
        }
      }
      if(star.GetOrbitingFleets().Count > 0)
      {
        return false;
      }
      if (star.GetPlanets().Where(m=>m.IsSuitableForPirateBase()).Count() == 0)
      {
        return false;
      }
      return true;
    }
    private void CheckReward(Fleet attacker, bool canRewardPopulation = true)
    {
      if (race.rewards.Count > 0)
      {
        // Seeded with the turn number, so the outcome for a given turn is always the same.
        var soulRandom = new GameRandom(universe.turn);
        if (soulRandom.Next(0, 100) < race.rewardChance)
        {//successful
          float totalChances = 0;
          int totalSoFar = 0;
          // When canRewardPopulation is false, population entries are left out of the total
          // weight.
          foreach (RaceType.RewardChance r in race.rewards)
          {           
            if (!(r.reward == RaceType.RewardTypeEnum.POPULATION && !canRewardPopulation))
            {//skip population if the first time if have no available colonies in the empire to send pop to.
              totalChances += r.chance;
            }
          }          
          // Entries are walked in list order with a running total of their weights, and the first
          // entry whose running sum reaches the roll is picked. For example, with weights 30 and
          // 70 a roll of 40 picks the second entry.
          var prob = soulRandom.Next(0, (int)totalChances);
          foreach (RaceType.RewardChance r in race.rewards)
          {
            if (r.reward == RaceType.RewardTypeEnum.POPULATION && !canRewardPopulation)
              continue;
            if (r.chance + totalSoFar >= prob)
            {
              // A reward that cannot be delivered triggers another roll with population rewards
              // excluded.
              if (!this.DoReward(attacker, r, soulRandom.Next(r.min, r.max)) && canRewardPopulation)
                this.CheckReward(attacker, false);
              return;
            }
            totalSoFar += (int)r.chance;
          }
          if (!this.DoReward(attacker, race.rewards[race.rewards.Count - 1], soulRandom.Next(race.rewards[race.rewards.Count - 1].min, race.rewards[race.rewards.Count - 1].max)) && canRewardPopulation)
            this.CheckReward(attacker, false);
        }
      }
    }

    private bool DoReward(Fleet attacker, RaceType.RewardChance rc, int quantity)
    {
      if (attacker == null)
        return true;
      Colony colony = null;
      if (rc.reward == RaceType.RewardTypeEnum.POPULATION)
      {
        // The population reward goes to the attacker's colony with the smallest fleet ETA, among
        // those still growing below maximum population.
        double minEta = 9999;
        foreach (Colony c in attacker.owner.Colonies)
        {
          if (c.Population < c.MaxPopulation && c.GetPopulationGrowthETA()>0)
          {
            float eta = attacker.GetETAToNode(c.ColonizedPlanet.homeStar);
            if (colony == null || minEta > eta)
            {
              colony = c;
              minEta = eta;
            }
          }
        }
        // Returning false tells CheckReward that there is no colony able to take population.
        if (colony == null)
          return false;
      }
      // -1 is passed when the reward does not target a colony.
      attacker.owner.Reward(rc.reward, quantity, colony != null ? colony.ID : -1);
      return true;
    }

    protected override void CheckSurvival(Civilization attacker, Settlement.LostReason reason)
    {
      //never lose the game because of pirates
    }

    /// <summary>
    /// Scales every pirate timing and the initial ship count. It starts at 1 and only ever grows,
    /// because each term is clamped at zero.
    /// </summary>
    private float GetTotalMultipliers()
    {

      float m = 1;
      // Adds the amount by which the colony production difficulty multiplier is below 1. For
      // example, 0.8 adds 0.2, while anything at or above 1 adds nothing.
      m += Math.Max(2 - this.GetDifficultyMultiplier(DifficultyMultiplierType.COLONY_PRODUCTION), 1) - 1;
      
      // these speeds were increased for Choices and Consequences, so let's compensate for that, 
      // for Pirates the +- form is more accurate than */ form, which we have for the Difficulty multipliers
      var mod = 0.6f;
      // A production speed below 1 and a research speed above 1 each add 60% of their distance
      // from 1. For example, production 0.5 and research 1.5 add 0.3 each, so together with the
      // 0.2 above the total is 1.8.
      m += Math.Max(1 - this.universe.productionSpeed.multiplier, 0) * mod;
      m += Math.Max(this.universe.researchSpeed.multiplier - 1, 0) * mod;
      
      return m;
    }

    /// <summary>
    /// Returns only the strongest type unlocked. When the thresholds are equal, cruiser takes
    /// precedence.
    /// </summary>
    private string getCurrentPirateBlueprint()
    {
      var pirateBlueprintKey = PIRATE_FRIGATE_BLUEPRINT;
      var turn = this.universe.turn + 1 - this.initialSpawnTurn;
      if (turn >= PirateCruiserTurnThreshold)
      {
        pirateBlueprintKey = PIRATE_CRUISER_BLUEPRINT;
      }
      else if (turn >= PirateDestroyerTurnThreshold)
      {
        pirateBlueprintKey = PIRATE_DESTROYER_BLUEPRINT;
      }
      else
      {
        // the default
      }
      return pirateBlueprintKey;
    }

    private int getCurrentPirateBlueprintSpawnCount()
    {
      var shipCount = DEPLOYMENT_SHIP_COUNT;
      var turn = this.universe.turn + 1 - this.initialSpawnTurn;
      if (turn >= PirateCruiserTurnThreshold)
      {
        shipCount = DEPLOYMENT_CRUISER_SHIP_COUNT;
      }
      else if (turn >= PirateDestroyerTurnThreshold)
      {
        shipCount = DEPLOYMENT_DESTROYER_SHIP_COUNT;
      }
      else
      {
        // the default
      }
      return shipCount;
    }

    /// <summary>
    /// This is not a pure check. It can set the colony's first deployment turn, and the very first
    /// time any colony qualifies it stamps initialSpawnTurn, which the blueprint thresholds count
    /// from.
    /// </summary>
    private bool CanSpawnShips(PirateColony pc)
    {
      // In games with a configured spawn turn, the countdown starts once the next turn reaches
      // that spawn turn.
      if (this.startingSpawnTurn > 0)
      {
        if (pc.turnForShipDeployment == -1 && this.universe.turn + 1 >= startingSpawnTurn)
        {
          pc.turnForShipDeployment = this.universe.turn + this.TurnOfFirstShipDeployment;
        }
      }
      else
      {
        // Otherwise the countdown only starts once the primary target is alive and owns at least
        // one fleet with military ships.
        if (pc.turnForShipDeployment == -1 && pc.primaryTarget != null && pc.primaryTarget.IsAlive)
        {
          var equation = pc.primaryTarget.fleets.Any(f => f.HasMilitaryShips());
          if (equation)
          {
            pc.turnForShipDeployment = this.universe.turn + this.TurnOfFirstShipDeployment;
          }
        }
      }

      // -1 means no deployment is scheduled, so any positive turn allows spawning.
      var ret = pc.turnForShipDeployment > 0;
      if (ret && initialSpawnTurn == 0)
      {
        initialSpawnTurn = universe.turn;
      }
      return ret;
    }

    /// <summary>
    /// Overwrites the static tuning values for all pirate civs. Unknown keys are ignored, and a
    /// value that is not an integer makes int.Parse throw.
    /// </summary>
    public static void DeSerializeGlobalMapping(Mapping source)
    {
      if (source == null)
      {
        Debug.LogError("Unable to deserialize null mapping");
        return;
      }
      foreach (var pair in source.Entries)
      {
        switch (((Scalar)pair.Key).Text)
        {
              case "RACE_KEY":
              RACE_KEY = pair.Value.ToString();
              break;
                  case "PIRATE_FRIGATE_BLUEPRINT":
                  PIRATE_FRIGATE_BLUEPRINT = pair.Value.ToString();
                  break;
            case "PIRATE_DESTROYER_BLUEPRINT":
                  PIRATE_DESTROYER_BLUEPRINT = pair.Value.ToString();
                  break;
            case "PIRATE_CRUISER_BLUEPRINT":
                  PIRATE_CRUISER_BLUEPRINT = pair.Value.ToString();
                  break;
              case "RESPAWN_DELAY":
                  RESPAWN_DELAY = int.Parse(pair.Value.ToString());
                  break;
              case "MAX_AMOUNT_OF_TURNS_FOR_RESPAWN":
                  MAX_AMOUNT_OF_TURNS_FOR_RESPAWN = int.Parse(pair.Value.ToString());
                  break;
              case "TURN_OF_FIRST_SHIP_DEPLOYMENT":
                  TURN_OF_FIRST_SHIP_DEPLOYMENT = int.Parse(pair.Value.ToString());
                  break;
              case "TURNS_FOR_NEXT_SHIP_DEPLOYMENT_MIN":
                  TURNS_FOR_NEXT_SHIP_DEPLOYMENT_MIN = int.Parse(pair.Value.ToString());
                  break;
              case "TURNS_FOR_NEXT_SHIP_DEPLOYMENT_MAX":
                  TURNS_FOR_NEXT_SHIP_DEPLOYMENT_MAX = int.Parse(pair.Value.ToString());
                  break;
              case "TURNS_FOR_FIRST_SHIP_DEPLOYMENT_ON_DISCOVERY":
                  TURNS_FOR_FIRST_SHIP_DEPLOYMENT_ON_DISCOVERY = int.Parse(pair.Value.ToString());
                  break;
              case "PIRATE_DESTROYER_TURN_THRESHOLD":
                  PIRATE_DESTROYER_TURN_THRESHOLD = int.Parse(pair.Value.ToString());
                  break;
              case "PIRATE_CRUISER_TURN_THRESHOLD":
                  PIRATE_CRUISER_TURN_THRESHOLD = int.Parse(pair.Value.ToString());
                  break;
              case "INITIAL_SHIPS_COUNT":
                  INITIAL_SHIPS_COUNT = int.Parse(pair.Value.ToString());
                  break;
              case "DEPLOYMENT_SHIP_COUNT":
                  DEPLOYMENT_SHIP_COUNT = int.Parse(pair.Value.ToString());
                  break;
              case "DEPLOYMENT_DESTROYER_SHIP_COUNT":
                  DEPLOYMENT_DESTROYER_SHIP_COUNT = int.Parse(pair.Value.ToString());
                  break;
              case "DEPLOYMENT_CRUISER_SHIP_COUNT":
                  DEPLOYMENT_CRUISER_SHIP_COUNT = int.Parse(pair.Value.ToString());
                  break;
        }
      }
    }
  }
}
