using System;
using System.Collections.Generic;
using System.Linq;
using QiHe.Yaml.Grammar;
using Backend;
using Backend.Civilizations;
using Backend.Settlements;
using Backend.Espionage;
using Backend.Diplomacy;
using Backend.Research;
using UnityEngine;

namespace AI
{
  [GameDataAttribute]
  public class T_Espionage : Task
  {
    public MajorCivilization myCiv;

    /// <summary>
    /// Rebuilt on every Run that has at least one spy, so it is only current after the roster
    /// check; not serialized with the task.
    /// </summary>
    [NonSerialized]
    public HashSet<MajorCivilization> targetHasStealableValuableTech = new HashSet<MajorCivilization>();
    private float COUNTER_ESPIONAGE_FACTOR = 0.5f;
    private float RISK_FACTOR = 0.3f;
    /// <summary>
    /// Spy upkeep may use 10% of total income; with income 200 the budget is 20, and dismissal
    /// starts above 22.
    /// </summary>
    private float UPKEEP_BUDGET_FOR_ESPIONAGE = 0.1f;


    public override void OnBegin()
    {
      this.myCiv = planner.player.civilization as MajorCivilization;
    }

    /// <summary>
    /// Returns 0 when no mission is available, so such colonies drop out of the target list;
    /// otherwise the value starts from current population.
    /// </summary>
    public float GetEspionageTargetColonyRating(KnownColonyData kcd)
    {
      float result = kcd.CurrentPopulation;
      MissionType[] missions = myCiv.GetAvailableMissions(kcd).ToArray();
      if (missions.Length == 0) { return 0; }

      //target owned by us
      if (kcd.owner == myCiv)
      {
        if (kcd.IsCapital())
        {
          result = result + 5;
        }

        result = result + (kcd.ColonyBase.GetStructures().Count() / 10f);

        // Own colonies are rated higher the less aggressive the personality; with aggressiveness
        // 0.5 a rating of 12 becomes 12.
        return result * (1.5f - myCiv.personality.espionageAggressiveness);
      }
      else //target owned by someone else
      {
        //never target enemies that we dont have a relationship with, for now
        if (planner.player.civilization.HasRelationshipWith(kcd.Owner) == false) { return 0; }

        //avoid all conflicts, we cant spy on another civ, for now
        if (planner.player.blackboard.AvoidAllConflicts) { return 0; }

        // The relationship must exist here, because the earlier check returns 0 without one.
        Relationship relationship = planner.player.civilization.GetRelationshipWith(kcd.Owner);

        //if we are at war with the civ, it is a potential target
        if (planner.player.civilization.GetRelationshipWith(kcd.Owner).isAtWar)
        {
          result = result + 5;
        }

        //if the civ is in our military target list, it is a potential target
        if (planner.player.blackboard.TargetEnemies.Contains(kcd.Owner as MajorCivilization))
        {
          result = result + 5;
        }

        //if capital, increase target rating
        if (kcd.IsCapital())
        {
          result = result + 0;
        }

        if (relationship.HasPromisedNoEspionage())
        {
          // Breaking a no-espionage promise costs up to 10 points, scaled by how honorable the
          // personality is.
          result = result - 10 * myCiv.personality.honorable;
        }

        //we dont like them, they must die
        result = result - (relationship.GetCurrentDisposition() * 10f * myCiv.personality.diplomat);

        // Missions is known to be non-empty here, so Max cannot throw.
        result = result + (missions.Max(m => m.Level) * 5f);

        if (targetHasStealableValuableTech.Contains(kcd.Owner as MajorCivilization))
        {
          result = result + 5;
        }

        // A foreign rating can go negative; negative and zero targets are filtered out by the
        // caller.
        return result * myCiv.personality.espionageAggressiveness;
      }
    }

    public List<KnownColonyData> GetAllEspionageTargetColonies()
    {
      // The rating is computed twice per colony, once to filter and once to sort.
      return myCiv.GetAllEspionageEligibleColonies().Where(m => GetEspionageTargetColonyRating(m) > 0).OrderByDescending(m => GetEspionageTargetColonyRating(m)).ToList();
    }

    private List<KnownColonyData> GetEspionageTargetColonies()
    {
      List<KnownColonyData> result = new List<KnownColonyData>();
      // Takes at most one colony per spy, best first; with no spies the list is empty.
      int unallocatedAgents = myCiv.GetSpyAgents().Count();

      foreach (KnownColonyData kcd in GetAllEspionageTargetColonies())
      {
        if (unallocatedAgents == 0) { break; }
        result.Add(kcd);
        unallocatedAgents--;
      }

      return result;
    }

    private bool TargetHasStealableValuableTech(MajorCivilization target)
    {
      // A target is valuable when it can share at least one tech application that is on our wanted
      // list.
      List<TechApplication> techs = target.GetRelationshipWith(myCiv).GetOwnerTechnologyApplicationToShare().ToList();

      return planner.player.blackboard.TargetTechApp.Any(m => techs.Contains(m));
    }

    private MissionType SelectMissionTypeForColony(KnownColonyData kcd, GameRandom rnd, MissionType hint = null)
    {
      IEnumerable<MissionType> missions = myCiv.GetAvailableMissions(kcd);

      if (missions.Count() == 0) { return null; }

      if (kcd.Owner != myCiv)
      {
        if (myCiv.GetRelationshipWith(kcd.Owner).isAtWar)
        {
          // SingleOrDefault throws if more than one available mission has this effect.
          MissionType mtDiplomacy = missions.SingleOrDefault(m => m.Effects.Contains(MissionEffect.SabotageDiplomacy));

          if (mtDiplomacy != null) { return mtDiplomacy; } //pursue a diplomacy mission if possible
        }

        if (this.targetHasStealableValuableTech.Contains(kcd.Owner as MajorCivilization))
        {
          MissionType tech = missions.SingleOrDefault(m => m.Effects.Contains(MissionEffect.StealTech));

          if (tech != null) { return tech; } //pursue a steal tech mission if possible
        }
      }

      // Picks only among missions of the highest level; a hint wins if it is among them, otherwise
      // one is chosen at random.
      MissionType[] topLevel = missions.Where(m => m.Level == missions.Max(n => n.Level)).ToArray();

      if (hint != null && topLevel.Contains(hint)) { return hint; }

      return topLevel[rnd.Next(topLevel.Length)];
    }

    private int GetSpyETAToPlanet(SpyAgent spy, KnownPlanetData planet)
    {
      return spy.GetETAToTarget(planet);
    }

    public override void Run()
    {

      //build spy center for leader?
      if (planner.player.state == Backend.AI.AIState.Start)
      {
        // Once a turn, queue a spy center when another major civilization is
        // known and the structure is affordable and not yet built.
        ColonyStructureType csSpyCenter = SerializedData<ColonyStructureType>.Get("structure_spy_center");

        //we dont know other player yet, but firing a player target discovered event will solve this
        if (myCiv.GetKnownMajorCivilizationsCount() > 0)
        {

          if (myCiv.knownStructures.Contains(csSpyCenter))
          {
            if (myCiv.HasBuiltStructure(csSpyCenter.key) == false)
            {
              if (planner.player.proMan.CanAfford(null, csSpyCenter))
              {
                if (planner.player.proMan.Request(csSpyCenter, ProductionTag.Structure, ProductionPriority.High, null))
                {
                  //built spy center
                }
              }
            }
          }

        }

      }

      //first do spy purchase budget verification
      float spyBudget = planner.player.civilization.CalculateTotalIncome() * UPKEEP_BUDGET_FOR_ESPIONAGE;

      //do we want a new agent?
      float deltaUpkeepAgent = Mathf.Abs(myCiv.CalculateAgentUpkeep() - SpyAgent.GetFutureAgentUpkeep(myCiv));
      // A new agent is trained only when the expense is authorized, none is already training, and
      // the total upkeep with the new agent fits within the budget (the current upkeep is
      // negative, so the difference is the sum of both).
      if (myCiv.CanTrainAgents() && planner.player.economyManager.IsExpenseAuthorized(myCiv.GetAgentTrainingCost(), Backend.Civilizations.Civilization.TransactionType.ESPIONAGE) && myCiv.IsTrainingAgent() == false && deltaUpkeepAgent < spyBudget)
      {
        planner.player.Send(new ActionTrainSpy(myCiv.ID));
      }

      //make missions for all existing agents
      int totalSpies = myCiv.GetSpyAgents().Count();
      // Without spies there is nothing to assign, and the valuable-tech set keeps its previous
      // contents.
      if(totalSpies < 1)
      {
        return;
      }

      targetHasStealableValuableTech.Clear();

      foreach (MajorCivilization mciv in myCiv.GetKnownMajorCivilizations())
      {
        if (this.TargetHasStealableValuableTech(mciv))
        {
          targetHasStealableValuableTech.Add(mciv);
        }
      }

      GameRandom rnd = planner.player.civilization.GetRandom();

      List<AvailableAssignment> aaSpies = new List<AvailableAssignment>();
      foreach (SpyAgent spy in myCiv.GetSpyAgents())
      {
        aaSpies.AddRange(spy.GetAvailableAssignments());
      }

      foreach (SpyAgent spy in myCiv.GetAvailableSpyAgents())
      {
        // Counted per spy, so it reflects the roster at the start of the loop rather than
        // assignments sent in this pass.
        int counterAgents = myCiv.GetSpyAgents().Where(s => s.GetCurrentMission() == SerializedData<MissionType>.Get("counter_espionage")).Count();

        // A colony-infiltrated idle spy tries a colony mission, then an empire mission, and is
        // recalled if neither qualifies.
        if (spy.IsColonyInfiltrated && !spy.HasActiveMission)
        {
          if (!DoColonyMission(spy))
          {
            if(!DoEmpireMission(spy))
            { 
              planner.player.Send(new ActionRecallSpy(spy.ID));
            }
          } 
        }
        else if (spy.IsEmpireInfiltrated && !spy.HasActiveMission)
        {
          DoEmpireMission(spy);
        }
        else if (counterAgents >= Mathf.Floor(myCiv.GetSpyAgents().Count() * COUNTER_ESPIONAGE_FACTOR)
          && spy.HasActiveMission
          && spy.GetCurrentMission().Effects.Contains(MissionEffect.IncreaseSecurity))
        {
          if(!DoInfiltrationMission(spy))
          {
            planner.player.Send(new ActionRecallSpy(spy.ID));
          }
        }
      }

      //we issue a fire here in case we still have too many agents
      // fire agents if upkeep is more than limit
      if (myCiv.CalculateAgentUpkeep() > spyBudget * 1.1f)
      {
        // Dismisses the cheapest available spy, one per Run.
        SpyAgent expendable = myCiv.GetAvailableSpyAgents().OrderBy(s => s.GetMaintenanceCost()).FirstOrDefault();

        if (expendable != null)
        {
          //fire the guy =(, we are overpaying them, to make a new agent next turn
          planner.player.Send(new ActionDismissSpy(myCiv.ID, expendable.ID));
        }
        else { UnityEngine.Debug.LogWarning("Spy Upkeep is over budget but couldn't find an agent to fire"); }

      }

    }

    private bool DoInfiltrationMission(SpyAgent spy)
    {

      GameRandom rnd = planner.player.civilization.GetRandom();
      List<AvailableAssignment> choices = spy.GetAvailableAssignments().Where(m => m.missionType.ProvidesInfiltration && !m.missionType.Effects.Contains(MissionEffect.Hide)).ToList();

      if (choices.Count() > 0)
      {
        // rnd.Next(0, Count) with an exclusive upper bound can pick any choice, and a
        // single choice gives index 0.
        this.planner.player.Send(new ActionAssignMission(spy, choices[rnd.Next(0, choices.Count)]));
        return true;
      }

      return false;
    }

    private bool DoColonyMission(SpyAgent spy)
    {

      GameRandom rnd = planner.player.civilization.GetRandom();
      List<AvailableAssignment> choices = spy.GetAvailableAssignments().Where(
        m => m.missionType.LocationType == MissionLocationType.Colony
        && !m.missionType.Effects.Contains(MissionEffect.Hide)
        && SpyAgent.GetMissionRisk(spy, m) < this.RISK_FACTOR
        ).ToList();

      if (choices.Count > 0)
      {
        this.planner.player.Send(new ActionAssignMission(spy, choices[rnd.Next(0, choices.Count)]));
        return true;
      }

      return false;
    }

    private bool DoEmpireMission(SpyAgent spy)
    {
      GameRandom rnd = planner.player.civilization.GetRandom();
      List<AvailableAssignment> choices = spy.GetAvailableAssignments().Where(
        m => !m.missionType.Effects.Contains(MissionEffect.Hide)
        && SpyAgent.GetMissionRisk(spy, m) < this.RISK_FACTOR
        ).ToList();

      if (choices.Count > 0)
      {
        this.planner.player.Send(new ActionAssignMission(spy, choices[rnd.Next(0, choices.Count)]));
        return true;
      }

      return false;
    }

    public override void OnEnd()
    {

    }

    public override string ToString()
    {
      return "Espionage [" + myCiv.GetSpyAgents().ToArray().Length + " agents]";
    }

    /// <summary>
    /// No fields are recognized, so every entry in the mapping is logged as unknown.
    /// </summary>
    public static void DeSerializeGlobalMapping(Mapping source)
    {
      if (source == null) { Backend.Core.Client.LogError("Unable to deserialize null mapping"); return; }

      foreach (var entry in source.Entries)
      {
        switch ((entry.Key as Scalar).Text)
        {
          default:
            Backend.Core.Client.LogError("Unknown field " + ((Scalar)entry.Key).Text);
            break;
        }
      }
    }
  }
}
