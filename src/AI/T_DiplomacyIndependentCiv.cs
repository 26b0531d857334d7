/*
 * A planner task for the AI player's dealings with one independent civilization. Each run invests
 * in every allied independent civilization whose required credits are positive and approved by the
 * economy manager. It then records on the blackboard whether to fight this task's own target. That
 * choice comes from the blackboard's conflict-avoidance flag and its enemy list, and the ally and
 * enemy lists also label the task in ToString. OnBegin or Run must set myCiv before ToString is
 * called, because ToString dereferences it.
 */
using Backend;
using Backend.Settlements;
using Backend.Diplomacy;
using Backend.Civilizations;
using System;
using System.Linq;
using UnityEngine;
using QiHe.Yaml.Grammar;

namespace AI
{
  [GameDataAttribute(order = 2)]
  public class T_DiplomacyIndependentCiv : Task
  {
    public MajorCivilization myCiv = null;

    public IndependentCivilization independentCiv = null;

    public T_DiplomacyIndependentCiv() : base() { }

    public T_DiplomacyIndependentCiv(IndependentCivilization indCiv)
      : base()
    {
      independentCiv = indCiv;
    }

    public override void OnBegin()
    {
      this.RebuildMyCiv();
    }

    private void RebuildMyCiv()
    {
      this.myCiv = planner.player.civilization as MajorCivilization;
    }

    public bool IsTargetAlly()
    {
      return planner.player.blackboard.TargetIndependentCivilizationAllies.Contains(independentCiv);
    }

    public bool IsTargetEnemy()
    {
      return planner.player.blackboard.TargetIndependentCivilizationEnemies.Contains(independentCiv);
    }

    /// <summary>
    /// AvoidAllConflicts overrides the enemy list. Being a target ally has no effect here, so the
    /// only outcome besides DoNotEngage is War.
    /// </summary>
    public EngageStatus GetEngagementStatus()
    {
      if (planner.player.blackboard.AvoidAllConflicts)
      {
        return EngageStatus.DoNotEngage;
      }

      if (IsTargetEnemy())
      {
        return EngageStatus.War;
      }

      return EngageStatus.DoNotEngage;
    }

    public override void Run()
    {
      this.myCiv = planner.player.civilization as MajorCivilization;

      // This covers all allies, not only independentCiv.
      foreach (IndependentCivilization ally in myCiv.GetAlliedIndependentCivilizations())
      {
        float reqCredits = ally.GetInvestRequiredCredits();
        // Allies needing zero or negative credits are skipped, so no empty investment is sent.
        if (reqCredits <= 0) { continue; }
        if (planner.player.economyManager.IsExpenseAuthorized(reqCredits, Backend.Civilizations.Civilization.TransactionType.MINOR_INVEST))
        {
          planner.player.Send(new ActionMinorCivInvestment(ally));
        }
      }

      //wanted diplomatic targets

      planner.player.blackboard.engageStatus[independentCiv] = this.GetEngagementStatus();

    }


    public override void OnEnd()
    {

    }

    public override string ToString()
    {
      // The checks run in order, so a civilization in both target lists is labelled as an ally.
      if (!independentCiv.IsAlive) { return string.Format("[Extinct] {0}", independentCiv.Name); }

      if (!this.myCiv.HasMinorRelationshipWith(this.independentCiv)) { return string.Format("[Unknown] {0}", this.independentCiv.Name); }

      if (this.IsTargetAlly()) { return string.Format("[Target Ally] {0}{1}", this.independentCiv.Name, this.independentCiv.IsProtector(this.myCiv) ? " (Protectorate)" : string.Empty); }

      if (IsTargetEnemy()) { return string.Format("[Target Enemy] {0}{1}", this.independentCiv.Name, this.independentCiv.IsProtector(this.myCiv) ? " (Protectorate)" : string.Empty); }

      return this.independentCiv.Name + (this.independentCiv.IsProtector(this.myCiv)?" (Protectorate)":string.Empty);
    }

  }

}
