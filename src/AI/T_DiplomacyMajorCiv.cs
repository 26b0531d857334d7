/*
 * Runs the diplomacy of one AI major civilization toward one other major civilization, as a
 * planner Task that pairs myCiv with rivalCiv. Run sets the diplomatic tone, then tries, in order,
 * cease-fire offers, war declarations or threat demands, strategic pacts, demands, gifts and fleet
 * warnings. The shared static turn delays and lastDiplomaticContact throttle these attempts, and
 * Run ends by writing engage status and war potential to the shared blackboard. Incoming proposals
 * are scored item by item by EvaluateDealItemAsOffer and EvaluateDealItemAsDemand, summed by
 * EvaluateValueOffer and EvaluateValueDemand, and judged in EvaluateDeal or EvaluateDemand.
 * GiveDealFeedbackDemand and GiveDealFeedbackOffer pad a draft with credits, payments, shares and
 * other items until it reaches a target value, and the PrepareDraft helpers build the drafts. The
 * public static tuning values are shared by every instance and can be replaced from a YAML mapping
 * through DeSerializeGlobalMapping.
 */
namespace AI
{
    using Backend;
   using Backend.Civilizations;
   using Backend.Core;
   using Backend.Diplomacy;
   using Backend.Espionage;
   using Backend.Fleets;
   using Backend.Galaxy;
   using Backend.Research;
   using Backend.Settlements;
    using System;
   using System.Collections.Generic;
   using System.Linq;
   using UnityEngine;

    [GameData]
    public class T_DiplomacyMajorCiv : Task
    {
        /// <summary>
        /// The checks compare the current turn minus lastDiplomaticContact. Cease-fire offers
        /// return on a gap of this value or less, so with 5 they need a gap of at least 6 turns.
        /// Pacts, demands and gifts return only on a gap below it, so 5 turns are enough for them.
        /// </summary>
        public static int DIPLOMACY_MIN_TURN_DELAY_ALL_DEALS = 5; // minimum number of turns in between Deals
        /// <summary>
        /// Also serves as the cooldown per item type: GetLastRejectedDealbyTargetElapsedTurns must
        /// reach this value before an item is proposed again. A rejection younger than twice this
        /// value (20 turns with the default) doubles the extra sweetener added to pacts and
        /// demands.
        /// </summary>
        public static int DIPLOMACY_MIN_TURN_DELAY_SAME_DEAL = 10; // minimum number of turns in between of Deals with the same content

        /// <summary>
        /// Disposition values are compared on the same scale as GetDiplomaticTone's bands. When a
        /// drafted non-aggression pact meets a disposition below this threshold, SendStrategicPacts
        /// adds 400 extra offer value.
        /// </summary>
        public static float DISPOSITION_THRESHOLD_NON_AGGRESSION_PACT = 0.25f;
        /// <summary>
        /// When a drafted defensive pact meets a disposition below this threshold,
        /// SendStrategicPacts adds 1000 extra offer value to it.
        /// </summary>
        public static float DISPOSITION_THRESHOLD_DEFENSIVE_PACT = 0.5f;
        /// <summary>
        /// SendStrategicDemands drafts an offensive pact only when the current disposition is at or
        /// above this value.
        /// </summary>
        public static float DISPOSITION_THRESHOLD_OFFENSIVE_PACT = 0.1f;
        public static float DISPOSITION_THRESHOLD_RESEARCH_AGREEMENT = 0.1f;
        public static float DISPOSITION_THRESHOLD_TRADE_AGREEMENT = 0.1f;
        /// <summary>
        /// EvaluateDealItemAsDemand halves the demand value of sharing star charts once the
        /// disposition reaches this value. For example, a value of 400 drops to 200 at a
        /// disposition of 0.3.
        /// </summary>
        public static float DISPOSITION_THRESHOLD_SHARE_CHARTS = 0.25f;
        /// <summary>
        /// When a drafted open-borders demand meets a disposition below this value,
        /// SendStrategicDemands adds 200 extra value.
        /// </summary>
        public static float DISPOSITION_THRESHOLD_OPEN_BORDERS = -0.5f;
        /// <summary>
        /// Accepting an embassy costs half of EVALUATION_DEMAND_ACCEPT_EMBASSY when the disposition
        /// is strictly above this value or when the rival already accepted an embassy from this AI.
        /// </summary>
        public static float DISPOSITION_THRESHOLD_ACCEPT_EMBASSY = -0.25f;
        public static float DISPOSITION_THRESHOLD_TECH_TRADE = 0.25f;

        /// <summary>
        /// Window in turns used by RivalAcceptedLastWarBailout and RivalRejectedLastWarBailout. A
        /// pure demand accepted or rejected no more than this many turns ago counts as recent.
        /// </summary>
        public static int TRIBUTE_TURN_BAILOUT = 20;
        public static int MINIMUM_RESOURCE_COST_FOR_TRADE = 25;

        /// <summary>
        /// Demand-side weights price what this AI would give up. After choosing the base value,
        /// EvaluateDealItemAsDemand multiplies every item by a disposition factor and a racial perk
        /// factor.
        /// </summary>
        public static float EVALUATION_DEMAND_COLONY_SHIP_PRODUCTION_COST = 1.0f;
        public static float EVALUATION_DEMAND_COLONY_PLANET_RATING = 1.0f;
        /// <summary>
        /// Each unit of population on a colony this AI would give away adds 5000 value, against
        /// 3500 when the colony is received. A ceded colony therefore costs more to give than it is
        /// worth to get.
        /// </summary>
        public static float EVALUATION_DEMAND_COLONY_POPULATION_UNIT = 5000.0f;
        public static float EVALUATION_DEMAND_COLONY_STRUCTURE_COST = 1.00f;
        public static float EVALUATION_DEMAND_OPEN_BORDERS = 1000.0f;
        public static float EVALUATION_DEMAND_SHARE_CHARTS_PER_STAR = 1.0f;
        public static float EVALUATION_DEMAND_SHARE_CHARTS_PER_PLANET = 1.0f;
        /// <summary>
        /// EvaluateDealItemAsDemand uses the number of this AI's own colonies times this weight as
        /// a floor for the price of sharing its star charts.
        /// </summary>
        public static float EVALUATION_DEMAND_SHARE_CHARTS_PER_OWN_COLONY = 100.0f;
        public static float EVALUATION_DEMAND_SHARE_SURVEILLANCE = 75.0f;
        public static float EVALUATION_DEMAND_ESPIONAGE_WARNING = 50.0f;
        public static float EVALUATION_DEMAND_SETTLEMENT_WARNING = 50.0f;
        public static float EVALUATION_DEMAND_RESOURCE_BASE = 100.0f;
        /// <summary>
        /// Full price of a cease-fire with a target enemy. A crushing war uses half of it and a
        /// winning war uses a quarter, so 5000 and 2500 with the default.
        /// </summary>
        public static float EVALUATION_DEMAND_CEASE_FIRE_TARGET_ENEMY = 10000.0f;
        /// <summary>
        /// Multiplied by the rival-independent share of council votes in percent. For example, 20
        /// of 200 votes is 10 per cent, which gives 10000 with the default.
        /// </summary>
        public static float EVALUATION_DEMAND_GALACTIC_COUNCIL_PER_CENT = 1000.0f;
        public static float EVALUATION_DEMAND_TECH_APP_TRADE_PER_RP = 0.5f;
        public static float EVALUATION_DEMAND_ACCEPT_EMBASSY = 100.0f;
        public static float EVALUATION_DEMAND_NON_AGGRESSION_PACT = 1000.0f;
        /// <summary>
        /// When disposition d is negative, demand values are multiplied by this value raised to -d.
        /// For example, d = -0.5 gives 6^0.5, about 2.45, and d = -1 gives 6.
        /// </summary>
        public static float EVALUATION_DEMAND_BAD_DISPOSITION_MULTIPLIER = 6.0f;
        /// <summary>
        /// When disposition d is zero or positive, demand values are multiplied by this value
        /// raised to -d. With the default of 1 the factor stays 1; with 2 and d = 0.5 it would be
        /// about 0.71.
        /// </summary>
        public static float EVALUATION_DEMAND_GOOD_DISPOSITION_DIVISOR = 1.0f;

        /// <summary>
        /// Offer-side weights price what this AI would receive. Unlike the demand side,
        /// EvaluateDealItemAsOffer applies no disposition factor; some items are scaled by the
        /// rival's oath-breaker or warmonger score instead.
        /// </summary>
        public static float EVALUATION_OFFER_DEFENSIVE_PACT_MULTIPLIER = 1.15f;
        public static float EVALUATION_OFFER_COLONY_SHIP_PRODUCTION_COST = 1.0f;
        public static float EVALUATION_OFFER_COLONY_PLANET_RATING = 1.0f;
        public static float EVALUATION_OFFER_COLONY_POPULATION_UNIT = 3500.0f;
        /// <summary>
        /// A received colony's structures count at 70 per cent of their production cost, against
        /// 100 per cent when this AI gives a colony away.
        /// </summary>
        public static float EVALUATION_OFFER_COLONY_STRUCTURE_COST = 0.70f;
        public static float EVALUATION_OFFER_OPEN_BORDERS = 500.0f;
        public static float EVALUATION_OFFER_SHARE_SURVEILLANCE = 75.0f;
        public static float EVALUATION_OFFER_SHARE_CHARTS_PER_STAR = 1.0f;
        public static float EVALUATION_OFFER_SHARE_CHARTS_PER_PLANET = 1.0f;
        public static float EVALUATION_OFFER_ESPIONAGE_WARNING = 50.0f;
        public static float EVALUATION_OFFER_SETTLEMENT_WARNING = 50.0f;
        /// <summary>
        /// A cease-fire offered by a rival that is not a target enemy is worth this value times (1
        /// - warmonger score) times (0.5 + pacifist).
        /// </summary>
        public static float EVALUATION_OFFER_CEASE_FIRE_NON_TARGET_ENEMY = 10000.0f;
        public static float EVALUATION_OFFER_GALACTIC_COUNCIL_PER_CENT_IF_CANDIDATE = 1000.0f;
        public static float EVALUATION_OFFER_TECH_APP_TRADE_PER_RP = 1.0f;
        public static float EVALUATION_OFFER_ACCEPT_EMBASSY = 100.0f;
        public static float EVALUATION_OFFER_NON_AGGRESSION_PACT = 1000.0f;

        public static float DISPOSITION_THRESHOLD_SEND_WARNING_BIOWEAPONS = -0.7f;

        /// <summary>
        /// GetEngagementStatus returns DefensiveWar when the rival's latest attack inside this AI's
        /// empire happened fewer than this many turns ago.
        /// </summary>
        public static int TURN_THRESHOLD_FOR_DEFENSIVE_WAR_ACT = 15;

        /// <summary>
        /// GetEngagementStatus treats dispositions from this value up to its negation, -0.25 to
        /// 0.25 with the default, as the cold-war band.
        /// </summary>
        public static float COLD_WAR_DISPOSITION_THRESHOLD = -0.25f;
        public static float DISPOSITION_THRESHOLD_KILL_SCOUTS = -0.25f;

        // Fields
        public MajorCivilization myCiv;
        /// <summary>
        /// rivalCiv is the counterpart set by the constructor. myCiv, declared above, is re-read
        /// from the planner's player in OnBegin, in Run, and in GetRelationship when it is null.
        /// </summary>
        public MajorCivilization rivalCiv;
        /// <summary>
        /// Turn of the latest proposal this task sent. Run merges it with the relationship's own
        /// record through Math.Max, so it only moves forward. The send methods compare against it
        /// to space out deals.
        /// </summary>
        public int lastDiplomaticContact;

        /// <summary>
        /// -1 means that no settlement warning has been seen.
        /// OnForeignCivVisitColonizablePlanetInScanner refreshes it from the relationship before it
        /// relies on it.
        /// </summary>
        [NonSerialized] private int lastWarnOffSettlementTurn = -1;
        /// <summary>
        /// Set by EvaluateDemand and EvaluateDeal when a deal upsets this AI. OnRejectDeal and
        /// OnAcceptDeal consume it to end the audience, and they clear it afterward.
        /// </summary>
        [NonSerialized] private bool forceClosureOfAudience = false;

        public T_DiplomacyMajorCiv()
        {
        }

        /// <summary>
        /// Sets only rivalCiv; myCiv stays null until OnBegin, Run or GetRelationship fills it from
        /// the planner.
        /// </summary>
        public T_DiplomacyMajorCiv(MajorCivilization rival) : base()
        {
            this.rivalCiv = rival;
        }

        /// <summary>
        /// Returns null when rivalCiv is null. Many callers dereference the result directly, so
        /// they rely on rivalCiv being set.
        /// </summary>
        public Relationship GetRelationship()
        {
            if (myCiv == null) // sometimes, all (major) civilizations are calid; this just ensures safety
            {
                RebuildMyCiv();
            }

            if (rivalCiv != null)
            {
                return this.myCiv.GetRelationshipWith(this.rivalCiv);
            }
            return null;
        }

        public override void OnBegin()
        {
            RebuildMyCiv();
        }

        /// <summary>
        /// The as-cast gives null when the player's civilization is not a MajorCivilization.
        /// </summary>
        private void RebuildMyCiv()
        {
            this.myCiv = this.planner.player.civilization as MajorCivilization;
        }


        /// <summary>
        /// The threat test comes first: a rival whose threat rating reaches the strategy's
        /// threshold times the grudge factor is THREATENED, whatever the disposition. Otherwise
        /// disposition falls into bands 0.2 wide, each band including its lower bound. For example,
        /// -0.45 is TENSE, 0.2 is CALM and 0.85 is HARMONY.
        /// </summary>
        public Relationship.DiplomaticTone GetDiplomaticTone()
        {
            Relationship r = this.GetRelationship();
            Relationship.DiplomaticTone diplomaticTone;

            // Expects the player's strategic plan to be an SP_GeneralStrategy; any other plan type
            // makes the cast produce null.
            SP_GeneralStrategy p_strategy = (this.planner.player.strategicPlanner.plan as SP_GeneralStrategy);
            float disposition = r.GetCurrentDisposition();
            if (p_strategy.GetThreatRating(this.rivalCiv) >= p_strategy.GetThreatThreshold() * this.GetRelationship().GetGrudgeFactor())
            {
                diplomaticTone = Relationship.DiplomaticTone.THREATENED;
            }
            else if (disposition < -0.8f)
            {
                diplomaticTone = Relationship.DiplomaticTone.HATE;
            }
            else if (disposition < -0.6f)
            {
                diplomaticTone = Relationship.DiplomaticTone.HOSTILE;
            }
            else if (disposition < -0.4f)
            {
                diplomaticTone = Relationship.DiplomaticTone.TENSE;
            }
            else if (disposition < -0.2f)
            {
                diplomaticTone = Relationship.DiplomaticTone.GUARDED;
            }
            else if (disposition < 0.0f)
            {
                diplomaticTone = Relationship.DiplomaticTone.UNEASE;
            }
            else if (disposition < 0.2f)
            {
                diplomaticTone = Relationship.DiplomaticTone.RELAXED;
            }
            else if (disposition < 0.4f)
            {
                diplomaticTone = Relationship.DiplomaticTone.CALM;
            }
            else if (disposition < 0.6f)
            {
                diplomaticTone = Relationship.DiplomaticTone.AFFABLE;
            }
            else if (disposition < 0.8f)
            {
                diplomaticTone = Relationship.DiplomaticTone.FRIENDLY;
            }
            else
            {
                diplomaticTone = Relationship.DiplomaticTone.HARMONY;
            }
        
            return diplomaticTone;
        }

        /// <summary>
        /// The checks run in a fixed order and the first match wins. A recent defensive need
        /// outranks the do-not-engage rules, which outrank target-enemy war, which outranks any
        /// ongoing war. Cooperative ties and the disposition bands come last.
        /// </summary>
        public EngageStatus GetEngagementStatus()
        {
            if (this.myCiv.GetRelationshipWith(this.rivalCiv).GetOngoingWarInfo() != null)
            {
                // Latest turn in the current war's battle log in which the rival attacked at a
                // star that this player's awareness lists as part of its empire, or -1 when there
                // is none.
                int lastEnemyAttackTurn = this.myCiv.GetRelationshipWith(this.rivalCiv).GetOngoingWarInfo().battleLog.Where(m => m.attacker == this.rivalCiv && this.planner.player.awareness.empire.Contains(m.location.GetStar())).Select(m => m.turn).DefaultIfEmpty(-1).Max();
                // For example, on turn 100 an attack on turn 90 gives 10, which is below 15, so
                // the result is DefensiveWar even when a truce or bailout would otherwise hold
                // fire.
                if (lastEnemyAttackTurn >= 0 && this.myCiv.universe.turn - lastEnemyAttackTurn < TURN_THRESHOLD_FOR_DEFENSIVE_WAR_ACT)
                {
                    return EngageStatus.DefensiveWar;
                }
            }

            // A player avoiding all conflicts stays out unless it is already at war with the rival
            // or has marked the rival as a target enemy.
            if (this.planner.player.blackboard.AvoidAllConflicts && !this.GetRelationship().IsAtWar && !this.IsTargetEnemy())
            {
                return EngageStatus.DoNotEngage;
            }
            if (this.GetRelationship().HasTruce())
            {
                return EngageStatus.DoNotEngage;
            }
            // A pure demand the rival paid within TRIBUTE_TURN_BAILOUT turns keeps this AI from
            // engaging.
            if (this.RivalAcceptedLastWarBailout())
            {
                return EngageStatus.DoNotEngage;
            }

            if (this.IsTargetEnemy())
            {
                return EngageStatus.War;
            }

            if (this.GetRelationship().IsAtWar)
            {
                return EngageStatus.DefensiveWar;
            }

            // Any alliance, non-aggression pact or open-borders treaty, or any plan to ally with
            // or befriend the rival, rules out engagement before disposition is considered.
            if (this.GetRelationship().IsAllied || this.GetRelationship().HasNonAggressionPact() || this.GetRelationship().HasOpenBorders()
                || this.IsTargetDefensiveAlly() || this.IsTargetOffensiveAlly() || this.IsTargetOpenBorders() || this.IsTargetImproveRelationship())
            {
                return EngageStatus.DoNotEngage;
            }

            // Compared against the negated threshold: with -0.25, any disposition at or below 0.25
            // enters. A disposition from -0.25 to 0.25, or any war front, gives ColdWar. Below
            // -0.25, war is weighed by the war possibility factor.
            if (this.GetRelationship().GetCurrentDisposition() <= -COLD_WAR_DISPOSITION_THRESHOLD)
            {
                if (this.GetRelationship().GetCurrentDisposition() >= T_DiplomacyMajorCiv.COLD_WAR_DISPOSITION_THRESHOLD || this.planner.player.awareness.warFronts != 0)
                {
                    return EngageStatus.ColdWar;
                }
                else
                {
                    if (this.planner.player.blackboard.WarPossibilityFactor.ContainsKey(this.rivalCiv))
                    {
                        float war_potential = this.planner.player.blackboard.WarPossibilityFactor[this.rivalCiv];
                        // Bolder and less pacifist AIs need less advantage. For example, boldness
                        // 0.6 and pacifist 0.2 give a bar of 0.6, so a factor of 0.8 returns
                        // DefensiveWar and a factor of 0.5 falls through to ColdWar.
                        if (war_potential >= 1.0f - this.myCiv.personality.boldness + this.myCiv.personality.pacifist)
                        {
                            return EngageStatus.DefensiveWar;
                        }
                    }
                    return EngageStatus.ColdWar;
                }
            }
            
            return EngageStatus.DoNotEngage;
        }


        /// <summary>
        /// The order sets the result when several conditions hold. A threat that is also a target
        /// enemy yields 0.5, because the threat check comes first.
        /// </summary>
        public float GetWarPotential()
        {
            if (this.GetRelationship().IsAtWar)
            {
                return 1.0f;
            }
            if (this.IsThreat())
            {
                return 0.5f;
            }
            if (this.IsTargetEnemy())
            {
                return 0.75f;
            }
            if (this.GetRelationship().IsAllied)
            {
                return 0.01f;
            }
            if (this.GetRelationship().HasNonAggressionPact())
            {
                return 0.1f;
            }
            // A rival without an AI player gets the same potential as an open war.
            if (!rivalCiv.HasAIPlayer())
            {
                return 1f;
            }
            return 0.25f;
        }

        public bool IsTargetEnemy()
        {
            return this.planner.player.blackboard.TargetEnemies.Contains(this.rivalCiv);
        }

        public bool IsThreat()
        {
            return this.planner.player.blackboard.Threats.Contains(rivalCiv);
        }

        /// <summary>
        /// Accepting an embassy is wanted whenever any research, trade or non-aggression aim
        /// applies, and non-aggression itself derives from the alliance and open-borders aims.
        /// </summary>
        public bool IsTargetAcceptEmbassy()
        {
            return this.IsTargetResearchProspect() || this.IsTargetTradeProspect() || this.IsTargetNonAggressionPact();
        }

        public bool IsTargetNonAggressionPact()
        {
            return this.IsTargetDefensiveAlly() || this.IsTargetOffensiveAlly() || this.IsTargetOpenBorders();
        }

        public bool IsTargetDefensiveAlly()
        {
            return this.planner.player.blackboard.TargetDefensiveAllies.Contains(this.rivalCiv);
        }

        public bool IsTargetOffensiveAlly()
        {
            return this.planner.player.blackboard.TargetOffensiveAllies.Contains(this.rivalCiv);
        }

        public bool IsTargetResearchProspect()
        {
            return this.planner.player.blackboard.TargetResearchTreaties.Contains(this.rivalCiv);
        }

        public bool IsTargetTradeProspect()
        {
            return this.planner.player.blackboard.TargetTradeTreaties.Contains(this.rivalCiv);
        }

        public bool IsTargetTradeSpies()
        {
            return this.planner.player.blackboard.TargetTradeSpies.Contains(this.rivalCiv);
        }

        public bool IsTargetDemandSpies()
        {
            return this.planner.player.blackboard.TargetDemandSpies.Contains(this.rivalCiv);
        }

        public bool IsTargetShareCharts()
        {
            return this.planner.player.blackboard.TargetShareCharts.Contains(this.rivalCiv);
        }

        public bool IsTargetVoteForMe()
        {
            return this.planner.player.blackboard.TargetVoteForMe.Contains(this.rivalCiv);
        }

        public bool IsTargetTechAppTrade()
        {
            return this.planner.player.blackboard.TargetTechAppTrade.Contains(this.rivalCiv);
        }

        /// <summary>
        /// True for an explicit improve-relationship target and also for every alliance,
        /// non-aggression or open-borders aim. Gifts and the do-not-engage rules use it as the
        /// broadest friendly aim.
        /// </summary>
        public bool IsTargetImproveRelationship()
        {
            return this.planner.player.blackboard.TargetImproveRelationship.Contains(this.rivalCiv)
                || this.IsTargetDefensiveAlly() || this.IsTargetOffensiveAlly() || this.IsTargetNonAggressionPact() || this.IsTargetOpenBorders();
        }

        /// <summary>
        /// The "From" variants read the inverse relationship's share list, which the rival could
        /// give to this AI. The "To" variants read this AI's own list.
        /// </summary>
        public int GetExpectedUnknownStarsFromOtherCivilization()
        {
            return this.GetRelationship().GetInverseRelationship().GetOwnerStarDataToShare().Count();
        }

        public int GetExpectedUnknownStarsToOtherCivilization()
        {
            return this.GetRelationship().GetOwnerStarDataToShare().Count();
        }

        public int GetExpectedUnknownPlanetsFromOtherCivilization()
        {
            return this.GetRelationship().GetInverseRelationship().GetOwnerPlanetDataToShare().Count();
        }

        public int GetExpectedUnknownPlanetsToOtherCivilization()
        {
            return this.GetRelationship().GetOwnerPlanetDataToShare().Count();
        }

        public bool IsTargetOpenBorders()
        {
            return this.planner.player.blackboard.TargetOpenBorders.Contains(rivalCiv);
        }

        /// <summary>
        /// Refreshes myCiv on every run, so a changed player civilization is picked up before any
        /// other work.
        /// </summary>
        public override void Run()
        {
            this.myCiv = this.planner.player.civilization as MajorCivilization;
            // Random stream keyed by the rival's ID, passed to every step that rolls dice for this
            // rival.
            GameRandom rnd = this.myCiv.GetRandom(this.rivalCiv.ID);
            // Leaves before the blackboard update as well, so a dead or unmet rival keeps its last
            // engage status and war potential.
            if (!this.myCiv.HasRelationshipWith(this.rivalCiv) || !rivalCiv.IsAlive)
            {
                return;
            }

            // Diplomatic actions go out only at the AI's start state or during extra iterations;
            // the blackboard update below runs in either case.
            if (this.planner.player.state == Backend.AI.AIState.Start || this.planner.player.additionalIterations != 0)
            {
                this.planner.player.Send(new ActionSetDiplomaticTone(this.GetRelationship(), this.GetDiplomaticTone()));
                // Takes whichever is later, this task's record or the relationship's record of
                // contact started by this AI, so contact made elsewhere also counts toward the
                // delays.
                this.lastDiplomaticContact = Math.Max(this.lastDiplomaticContact, this.GetRelationship().GetLastDiplomaticContactInitiatedByOwner());
                this.SendCeaseFireOffers();
                this.SendWarDeclarations(rnd);

                // Under an AI lock on this rival, cease-fire offers and war declarations above
                // still go out, but pacts, demands, gifts and warnings are skipped.
                if (this.planner.player.HasAILock(this.rivalCiv.ID))
                {
                    return;
                }

                this.SendStrategicPacts(rnd);
                this.SendStrategicDemands(rnd);
                this.SendStrategicGifts(rnd);
                this.SendWarnings();
            }

            // Written after any proposals sent above, so the blackboard reflects the state as it
            // stands after this run.
            this.planner.player.blackboard.engageStatus[this.rivalCiv] = this.GetEngagementStatus();
            this.planner.player.blackboard.warPotential[this.rivalCiv] = this.GetWarPotential();
        }

        public override void OnEnd()
        {

        }

        /// <summary>
        /// Method to determine the reason why AI declares war to rival.
        /// Based on memory of rival betrayals and attacks, and grudges.
        /// </summary>
        /// <returns> Enumerator declaring cause for war declaration</returns>
        public Relationship.WarDeclarationType GetWarDeclarationReason()
        {
            // Betrayal wins only when it strictly exceeds the grudge weight and the tolerance.
            // Equal weights above the tolerance go to REVENGE_ATTACKED. For example, with
            // tolerance 0.2, betrayal 0.4 and grudge 0.4 give REVENGE_ATTACKED, while both at 0.1
            // fall through to the racial grudge check.
            Relationship r = this.GetRelationship();
            int num_turns_to_remember = r.GetMemoryTurnRate();
            float min_tolerance = r.GetMinWeightTolerance();
            float betrayal_target = r.MemoryTargetBetray(num_turns_to_remember);
            float grudge_target = r.MemoryTargetProvokePreviousWar(num_turns_to_remember);

            if (betrayal_target > grudge_target && betrayal_target > min_tolerance)
            {
                return Relationship.WarDeclarationType.REVENGE_BETRAYED;
            }
            else if (grudge_target >= betrayal_target && grudge_target > min_tolerance)
            {
                return Relationship.WarDeclarationType.REVENGE_ATTACKED;
            }
            else if (r.RacesHaveGrudge())
            {
                return Relationship.WarDeclarationType.GRUDGE;
            }
            else
            {
                return Relationship.WarDeclarationType.DEFAULT;
            }
        }

        /// <summary>
        /// Both checks read WarPossibilityFactor by key, so they expect the rival to have an entry
        /// there.
        /// </summary>
        private bool IsWinningWar()
        {
            return this.planner.player.blackboard.WarPossibilityFactor[rivalCiv] >= 1.0f;
        }
        private bool IsCrushingWar()
        {
            return this.planner.player.blackboard.WarPossibilityFactor[rivalCiv] >= 2.0f;
        }

        /// <summary>
        /// Only non-target enemies get offers. Every early return keeps lastDiplomaticContact
        /// unchanged, so the attempt repeats on later runs once the blocking condition clears.
        /// </summary>
        private void SendCeaseFireOffers()
        {
            Relationship r = this.GetRelationship();
            if (this.IsTargetEnemy())
            {
                return;
            }
            // A rival this AI is not already at war with has nothing to cease, so the method
            // stops.
            List<MajorCivilization> enemies = this.myCiv.diplomacy.GetEnemies().ToList();
            if (!enemies.Contains(this.rivalCiv))
            {
                return;
            }
            // With no earlier cease-fire in the history the latest turn defaults to 0. Offers are
            // then held until turn 11; for example, on turn 8 the gap is 8, which is not above 10.
            if (this.myCiv.universe.turn - r.GetDealHistory().Where(m => m.HasItemCeaseFire()).Select(m => m.GetTurnCreated()).DefaultIfEmpty(0).Max() <= DIPLOMACY_MIN_TURN_DELAY_SAME_DEAL)
            {
                return;
            }
            if (this.myCiv.universe.turn - this.lastDiplomaticContact <= DIPLOMACY_MIN_TURN_DELAY_ALL_DEALS)
            {
                return;
            }
            // Fatigue on either side of the relationship blocks the offer.
            if (r.IsOwnerFatiguedAgainstTarget() || r.GetInverseRelationship().IsOwnerFatiguedAgainstTarget())
            {
                return;
            }

            // The base draft offers only the cease-fire itself, from this AI to the rival.
            Deal d = new Deal(this.myCiv, this.rivalCiv);
            var dealItem = new CeaseFire();
            dealItem.fromID = this.myCiv.ID;
            dealItem.toID = this.rivalCiv.ID;
            d.AddItem(dealItem, Deal.ItemSide.Offer);

            // A crushing war turns the offer into a demand for rival items worth the cease-fire's
            // demand price. A winning but not crushing war sends the plain offer. A losing side
            // that feels threatened sweetens the offer.
            if (this.IsWinningWar())
            {
                if (this.IsCrushingWar())
                {
                    float val = this.EvaluateDealItemAsDemand(dealItem);
                    // GenerateDemand returns null when the rival's side cannot be filled to the
                    // target, so nothing is sent.
                    d = GenerateDemand(d, val);
                }
            }
            else
            {
                if (this.GetDiplomaticTone() == Relationship.DiplomaticTone.THREATENED)
                {
                    float val = this.EvaluateDealItemAsOffer(dealItem);
                    // Pads this AI's own side up to a quarter of the cease-fire's offer value,
                    // with fear counted against that figure. ImproveOffer falls back to the
                    // unchanged draft instead of returning null.
                    d = ImproveOffer(d, val * 0.25f, true);
                }

            }

            if (d == null)
            {
                return;
            }

            Relationship.DealProposalType type = Relationship.DealProposalType.CEASE_FIRE;
            // Memory of wanting apologies or forgiveness takes precedence; after that, who started
            // the war and who is winning pick the wording. An attacker that is not winning
            // apologises, and a winner that was attacked forgives.
            if (r.MemoryWantApologies(this.myCiv.universe.turn))
            {
                type = Relationship.DealProposalType.CEASE_FIRE_APOLOGIES_PACT;
            }
            else if (r.MemoryWantForgiving(this.myCiv.universe.turn))
            {
                type = Relationship.DealProposalType.CEASE_FIRE_FORGIVING_PACT;
            }
            else if (r.GetOngoingWarInfo().attacker == this.myCiv && !this.IsWinningWar())
            {
                type = Relationship.DealProposalType.CEASE_FIRE_APOLOGIES;
            }
            else if (r.GetOngoingWarInfo().attacker == this.rivalCiv && this.IsWinningWar())
            {
                type = Relationship.DealProposalType.CEASE_FIRE_FORGIVING;
            }
            else
            {
                type = Relationship.DealProposalType.CEASE_FIRE;
            }

            r.OfferDeal(type, d);
            this.lastDiplomaticContact = this.myCiv.universe.turn;
        }

        public bool RivalAcceptedLastWarBailout()
        {
            // this does not matter as re-declaring war is probably a bad decision since rival just wanted a break and gave us resources for it.
            int lastCeaseFireEvent = int.MaxValue;
            // Prefers the relationship's record of the rival's last accepted pure demand. It falls
            // back to the last accepted pure demand in the history, leaving out espionage and
            // settlement warnings.
            Deal lastTributePaid = this.GetRelationship().GetLastPureDemandByAccepter(this.rivalCiv);
            if (lastTributePaid == null)
            {
                lastTributePaid = this.GetRelationship().GetAcceptedDealsInDealHistoryByAccepter(this.rivalCiv).LastOrDefault(m => m.IsPureDemand() && !m.IsEspionageWarning() && !m.IsSettlementWarning());
            }

            if (lastTributePaid != null)
            {
                // For example, a demand paid on turn 100 and checked on turn 115 gives 15, which
                // is within the 20-turn window.
                lastCeaseFireEvent = this.planner.player.civilization.universe.turn - lastTributePaid.GetTurnCreated();
            }

            // With no paid tribute the value stays int.MaxValue, so the result is false.
            return lastCeaseFireEvent <= T_DiplomacyMajorCiv.TRIBUTE_TURN_BAILOUT;
        }


        public bool RivalRejectedLastWarBailout()
        {
            // this does not matter as re-declaring war is probably a bad decision since rival just wanted a break and gave us resources for it.
            int lastRejectionEvent = int.MaxValue;
            // Mirrors RivalAcceptedLastWarBailout for rejections, timed from the turn the rejected
            // deal was terminated instead of the turn it was created.
            Deal lastTributeRejected = this.GetRelationship().GetRejectedDealsInDealHistoryByRejecter(this.rivalCiv).LastOrDefault(m => m.IsPureDemand() && !m.IsEspionageWarning() && !m.IsSettlementWarning());
            if (lastTributeRejected != null)
            {
                lastRejectionEvent = this.planner.player.civilization.universe.turn - lastTributeRejected.GetTerminatedTurn();
            }

            return lastRejectionEvent <= T_DiplomacyMajorCiv.TRIBUTE_TURN_BAILOUT;
        }

        /// <summary>
        /// Declares war only when a planned invasion or a held space engagement against this rival
        /// is waiting. It first tries threats, and it makes at most one of these moves per call.
        /// </summary>
        private void SendWarDeclarations(GameRandom rnd)
        {
            Relationship r = this.GetRelationship();

            // An invasion hold counts only if at least one invade target is a colony owned by this
            // rival.
            bool local_invade_hold = this.planner.player.blackboard.InvasionHold 
                && this.planner.player.blackboard.InvadeTargets.Any(m => m.Owner == this.rivalCiv);

            // A held engagement counts only at medium priority or higher and where this AI already
            // has military presence at the node.
            bool space_battle_hold = this.planner.player.blackboard.engageTargets.Any(m => m.civ == this.rivalCiv && m.executionHold && m.priority >= EngagePriority.Medium
                && m.node.HasMilitaryPresence(this.myCiv));

            bool attack_hold = local_invade_hold || space_battle_hold;

            // Contact must be older than the current turn, so at most one threat or declaration
            // happens per turn. A recent paid bailout suppresses the move entirely.
            if (attack_hold && !r.IsAtWar && !r.HasTruce() && this.myCiv.universe.turn > this.lastDiplomaticContact
                && !this.RivalAcceptedLastWarBailout())
            {
                // The tribute target is a quarter of the rival's non-negative credits plus a
                // quarter of its non-negative raw income, with a floor of 10. For example, 400
                // credits and 60 income give 100 + 15 = 115.
                float tribute_limit = Mathf.Max(10, Mathf.Max(0, this.rivalCiv.billionCredits) * 0.25f + Mathf.Max(0, this.rivalCiv.CalculateRawIncome()) * 0.25f);

                List<Colony> demanded_colonies = new List<Colony>();
                // Colonies are demanded only when an invade target's star is also a local
                // war-invade target. Then every rival colony at each invade target's star is
                // gathered.
                if (local_invade_hold && this.planner.player.blackboard.TargetLocalWarInvade.Any(m => this.planner.player.blackboard.InvadeTargets.Any(t => t.ColonizedPlanet.GetStar() == m)))
                {
                    foreach (Colony c in this.planner.player.blackboard.InvadeTargets)
                    {
                        demanded_colonies.AddRange(c.ColonizedPlanet.GetStar().GetColonies(this.rivalCiv));
                    }
                }

                // One roll decides both threats: an AI with honorable 0.7 tries them only on rolls
                // of 0.7 or more, so the more honorable, the more often war is declared outright.
                float r_pos = rnd.NextFloat();
                if (r_pos >= myCiv.personality.honorable && demanded_colonies.Count() > 0 && DemandColonies(demanded_colonies))
                {
                    this.lastDiplomaticContact = this.myCiv.universe.turn;
                    return;
                }
                else if (r_pos >= myCiv.personality.honorable && DemandTribute(tribute_limit))
                {
                    this.lastDiplomaticContact = this.myCiv.universe.turn;
                    return;
                }
                else
                {
                    // Reached when the roll is below honorable or both demands fail. Unlike the
                    // demand paths, this path leaves lastDiplomaticContact unchanged.
                    this.myCiv.diplomacy.SendWarDeclaration(this.rivalCiv, new WarDeclarationInformation(Relationship.WarDeclarationType.INVALID, true, -1, -1, false, false, true));
                }
            }
        }

        /// <summary>
        /// Warns the rival off a coveted planet. Once any settlement warning is on record, either
        /// in this field or in the relationship, this method sends no further warning.
        /// </summary>
        public void OnForeignCivVisitColonizablePlanetInScanner(Planet planet)
        {
            Relationship r = this.GetRelationship();
            if (r == null || r.IsAtWar || !this.CheckIfCovetPlanet(planet) || r.GetInverseRelationship().IsOwnerFatiguedAgainstTarget())
            {
                return;
            }

            this.lastWarnOffSettlementTurn = Math.Max(this.lastWarnOffSettlementTurn, r.GetLastSettlementWarningTurn());
            if (lastWarnOffSettlementTurn > -1)
            {
                return;
            }

            this.lastWarnOffSettlementTurn = r.universe.turn;
            r.WarnOffSettlement(false);
        }

        /// <summary>
        /// Lists every item the owner could give the target, before availability and strategy
        /// filters. The spy parameters choose whose captured agents become prisoner-exchange items,
        /// so callers can flip the perspective independently.
        /// </summary>
        public List<DealItem> GetPropositions(MajorCivilization owner, MajorCivilization target, MajorCivilization spyCaptor, MajorCivilization spyOwner)
        {
            List<DealItem> propositions;
            bool repulsed_treaties = false;
            propositions = new List<DealItem>();

            // Either civilization's repulse-treaties perk removes shares, charts, trade and
            // research treaties, open borders, defensive pacts, colony cessions, vote pacts and
            // prisoner exchanges from the list.
            if ((bool)owner.GetRacialPerkValue("perk_diplomacy_repulse_treaties") || (bool)target.GetRacialPerkValue("perk_diplomacy_repulse_treaties"))
            {
                repulsed_treaties = true;
            }


            propositions.Add(new CreditsPayment());
            propositions.Add(new LongTermPayment());
            if (!repulsed_treaties)
            {
                propositions.Add(new GMFSharesExchange());
                propositions.Add(new ShareStarCharts());
            }
            propositions.Add(new AcceptEmbassy(owner, target));
            if (!repulsed_treaties)
            {
                propositions.Add(new TradeTreaty(owner, target));
                propositions.Add(new ResearchTreaty(owner, target));
            }
            propositions.Add(new NonAggressionPact());
            if (!repulsed_treaties)
            {
                propositions.Add(new OpenBorders());
                propositions.Add(new DefensivePact());
            }

            // One offensive pact per live major civilization other than this AI that the owner
            // knows and is neither at war with nor under truce with.
            foreach (MajorCivilization o in this.myCiv.universe.LiveMajorCivs)
            {
                if (o != this.myCiv && owner.GetRelationshipWith(o) != null && !owner.GetRelationshipWith(o).isAtWar && !owner.GetRelationshipWith(o).HasTruce())
                {
                    propositions.Add(new OffensivePact(o));
                }
            }

            if (!repulsed_treaties)
            {
                // Every colony except the owner's main colony can be ceded.
                foreach (Colony c in owner.Colonies)
                {
                    if (c != owner.GetMainColony())
                    {
                        propositions.Add(new GiveColony(c));
                    }
                }
            }

            foreach (TechApplication ta in owner.GetRelationshipWith(target).GetOwnerTechnologyApplicationToShare())
            {
                propositions.Add(new TechAppTrade(ta));
            }

            if (!repulsed_treaties)
            {
                if (!owner.IsAIControlled() && !target.IsAIControlled())
                {
                    // fast forward issue
                }
                else
                {
                    propositions.Add(new VotePact(owner, target));
                }

                // Reads agents that spyCaptor holds from spyOwner. For pacts and demands the rival
                // is the captor of this AI's agents; for gifts this AI holds the rival's agents.
                foreach (SpyAgent agent in spyCaptor.GetCapturedAgents(spyOwner))
                {
                    propositions.Add(new PrisonerExchange(agent));
                }
            }

            return propositions;
        }

        /// <summary>
        /// Items this AI could give, filtered by availability on this AI's relationship and by
        /// IsPactStrategic.
        /// </summary>
        public IEnumerable<DealItem> GetStrategicPacts()
        {
            return GetPropositions(this.myCiv, this.rivalCiv, rivalCiv, myCiv).Where(m => m.IsAvailable(GetRelationship()) && this.IsPactStrategic(m));
        }

        /// <summary>
        /// Items the rival could give this AI, so availability is checked on the rival's side
        /// through the inverse relationship and filtered by IsDemandStrategic.
        /// </summary>
        public IEnumerable<DealItem> GetStrategicDemands()
        {
            return GetPropositions(this.rivalCiv, this.myCiv, rivalCiv, myCiv).Where(m => m.IsAvailable(GetRelationship().GetInverseRelationship()) && this.IsDemandStrategic(m));
        }

        public IEnumerable<DealItem> GetStrategicGifts()
        {
            return GetPropositions(this.myCiv, this.rivalCiv, myCiv, rivalCiv).Where(m => m.IsAvailable(GetRelationship()) && this.IsGiftStrategic(m));
        }

        /// <summary>
        /// Drafts at most one strategic pact per call. It picks candidates at random until one
        /// yields a draft, sweetens it when disposition is low, and sends it with a proposal type
        /// chosen from memory.
        /// </summary>
        private void SendStrategicPacts(GameRandom rnd)
        {
            Relationship relationship = this.GetRelationship();
            if (relationship == null)
            {
                return;
            }

            if (relationship.IsAtWar || relationship.IsOwnerFatiguedAgainstTarget() || relationship.GetInverseRelationship().IsOwnerFatiguedAgainstTarget())
            {
                return;
            }

            if (this.myCiv.universe.turn - this.lastDiplomaticContact < DIPLOMACY_MIN_TURN_DELAY_ALL_DEALS)
            {
                return;
            }
            // Leaves out item types the rival rejected fewer than
            // DIPLOMACY_MIN_TURN_DELAY_SAME_DEAL turns ago.
            List<DealItem> possiblePacts = GetStrategicPacts().Where(m => relationship.GetLastRejectedDealbyTargetElapsedTurns(m.GetType()) >= T_DiplomacyMajorCiv.DIPLOMACY_MIN_TURN_DELAY_SAME_DEAL).ToList();

            Deal draftDeal = null;
            DealItem draftDealItem = null;

            // Each failed candidate is removed, so the loop ends either with a draft or with an
            // empty list.
            while (draftDeal == null && possiblePacts.Count > 0)
            {
                draftDealItem = possiblePacts[rnd.Next(0, possiblePacts.Count - 1)];
                if (draftDealItem.isSymmetric)
                {
                    // Returns null when the item has an immediate credit cost that the economy
                    // manager does not authorize.
                    draftDeal = this.PrepareDraftSymmetricDealDraft(draftDealItem);
                }
                else if (draftDealItem is PrisonerExchange)
                {
                    draftDeal = this.PrepareDraftPrisonerExchange(this.myCiv.universe.GetObject((draftDealItem as PrisonerExchange).prisonerID) as SpyAgent);
                }
                else
                {
                    Client.LogError("Item " + draftDealItem.ToString() + " was not offered to counterpart: case not handled.");
                }

                if (draftDeal == null)
                {
                    possiblePacts.Remove(draftDealItem);
                }
            }
            if (draftDeal == null)
            {
                return;
            }


            // For example, a defensive pact at disposition 0.3 gets 1000. If it was rejected 15
            // turns ago (old enough to pass the filter, but under 20) this doubles to 2000, then
            // it is capped by the authorized expense for the item.
            float extraOfferValue = 0;
            float dispositionNow = relationship.GetCurrentDisposition();
            if (draftDealItem is DefensivePact && dispositionNow < T_DiplomacyMajorCiv.DISPOSITION_THRESHOLD_DEFENSIVE_PACT)
            {
                extraOfferValue += 1000f;
            }
            else if (draftDealItem is NonAggressionPact && dispositionNow < T_DiplomacyMajorCiv.DISPOSITION_THRESHOLD_NON_AGGRESSION_PACT)
            {
                extraOfferValue += 400f;
            }

            if (relationship.GetLastRejectedDealbyTargetElapsedTurns(draftDealItem.GetType()) < T_DiplomacyMajorCiv.DIPLOMACY_MIN_TURN_DELAY_SAME_DEAL * 2)
            {
                extraOfferValue *= 2;
            }

            if (extraOfferValue > 0)
            {
                extraOfferValue = Math.Min(extraOfferValue, this.planner.player.economyManager.AuthorizedExpenseAmount(draftDealItem));
                // ImproveOfferRelative raises the value of this AI's side by the extra amount; the
                // unchanged draft is kept when the result is null.
                Deal payingDeal = this.ImproveOfferRelative(draftDeal, extraOfferValue);
                if (payingDeal != null)
                {
                    draftDeal = payingDeal;
                }
            }

            if (!draftDeal.Validate())
            {
                Client.LogError("Trying to offer an invalid deal: " + draftDeal.ToString());
                return;
            }

            // check for apologies or forgiveness
            Relationship.DealProposalType d_type = Relationship.DealProposalType.GENERIC;
            if (draftDealItem is DefensivePact)
            {
                d_type = Relationship.DealProposalType.DEFENSIVE_PACT;
            }
            else
            {
                // A non-defensive pact is labelled forgiving when memory of the rival's attacks or
                // broken deals weighs most, or a renewal when a similar expired deal weighs most.
                // GENERIC stays when the top weight is not above both zero and the tolerance.
                Dictionary<Relationship.DealProposalType, float> d_type_func = new Dictionary<Relationship.DealProposalType, float>();
                int num_turns_to_remember = relationship.GetMemoryTurnRate();
                float min_tolerance = relationship.GetMinWeightTolerance();

                d_type_func.Add(Relationship.DealProposalType.GENERIC_FORGIVING, Mathf.Max(relationship.MemoryTargetAttack(num_turns_to_remember, true),
                    relationship.MemoryTargetBrokeDealItem(num_turns_to_remember)));

                d_type_func.Add(Relationship.DealProposalType.GENERIC_RENEWAL, relationship.MemorySimilarDealExpired(draftDeal, num_turns_to_remember));

                float maxMemoryWeight = Mathf.Max(d_type_func.Values.ToArray());

                if (maxMemoryWeight > 0 && maxMemoryWeight > min_tolerance)
                {
                    d_type = d_type_func.Where(m => m.Value == maxMemoryWeight).FirstOrDefault().Key;
                }
            }

            relationship.OfferDeal(d_type, draftDeal);
            this.lastDiplomaticContact = this.myCiv.universe.turn;
        }

        /// <summary>
        /// Same flow as SendStrategicPacts, but for items this AI asks of the rival. Each type
        /// passes only a dice roll before drafting, and a failed roll counts as a failed candidate.
        /// </summary>
        private void SendStrategicDemands(GameRandom rnd)
        {
            Relationship relationship = this.GetRelationship();
            if (relationship == null)
            {
                return;
            }

            if (relationship.IsAtWar || relationship.IsOwnerFatiguedAgainstTarget() || relationship.GetInverseRelationship().IsOwnerFatiguedAgainstTarget())
            {
                return;
            }

            if (this.myCiv.universe.turn - this.lastDiplomaticContact < DIPLOMACY_MIN_TURN_DELAY_ALL_DEALS)
            {
                return;
            }

            List<DealItem> possibleDemands = GetStrategicDemands().Where(m => relationship.GetLastRejectedDealbyTargetElapsedTurns(m.GetType()) >= T_DiplomacyMajorCiv.DIPLOMACY_MIN_TURN_DELAY_SAME_DEAL).ToList();

            Deal draftDeal = null;
            DealItem draftDealItem = null;
            // Every drafted type except VotePact sets this flag. Vote demands therefore go out as
            // a plain DEMAND, while the other drafts may use a friendlier proposal type.
            bool fairDeal = false;

            while (draftDeal == null && possibleDemands.Count() > 0)
            {
                draftDealItem = possibleDemands[rnd.Next(0, possibleDemands.Count - 1)];
                if (draftDealItem is AcceptEmbassy)
                {
                    // With a failed roll draftDeal stays null, so the item is removed below and
                    // another candidate is tried.
                    if (rnd.NextDouble() < 0.50)
                    {
                        draftDeal = this.PrepareDraftAcceptEmbassy();
                        fairDeal = true;
                    }
                }
                else if (draftDealItem is OpenBorders)
                {
                    if (rnd.NextDouble() < 0.50)
                    {
                        draftDeal = this.PrepareDraftOpenBorders();
                        fairDeal = true;
                    }
                }
                else if (draftDealItem is ShareStarCharts)
                {
                    if (rnd.NextDouble() < 0.15f)
                    {
                        draftDeal = this.PrepareDraftShareCharts();
                        fairDeal = true;
                    }
                }
                else if (draftDealItem is VotePact)
                {
                    if (rnd.NextDouble() < 0.15f)
                    {
                        draftDeal = this.PrepareDraftDemandVoteForMe();
                    }
                }
                else if (draftDealItem is PrisonerExchange)
                {
                    draftDeal = this.PrepareDraftDemandPrisonerExchange(draftDealItem);
                    fairDeal = true;
                }
                else if (draftDealItem is TechAppTrade)
                {
                    if (rnd.NextDouble() < 0.15f)
                    {
                        TechApplication ta = SerializedData<TechApplication>.Get((draftDealItem as TechAppTrade).GetTechAppKey());
                        draftDeal = this.PrepareDraftTradeTechDeal(ta, rnd);
                        fairDeal = true;
                    }
                }
                else if (draftDealItem is OffensivePact)
                {
                    if (rnd.NextDouble() < 0.50)
                    {
                        // The war target is read from the pact. If this AI already fights it, the
                        // rival is asked to join in exchange for payment; otherwise both sides
                        // pledge war against it.
                        MajorCivilization target = this.myCiv.universe.GetCivilizationByID((draftDealItem as OffensivePact).targetCivID) as MajorCivilization;
                        
                        if (relationship.GetCurrentDisposition() >= T_DiplomacyMajorCiv.DISPOSITION_THRESHOLD_OFFENSIVE_PACT)
                        {
                            if (this.myCiv.GetRelationshipWith(target).IsAtWar)
                            {
                                draftDeal = this.PrepareDraftDemandDeclareWarAgainstWithOffer(target);
                                fairDeal = true;
                            }
                            else
                            {
                                draftDeal = this.PrepareDraftOfferSymmetricDeclareWarAgainst(target);
                                fairDeal = true;
                            }
                        }
                    }
                }
                else
                {
                    Client.LogError("Item " + draftDealItem.ToString() + " was not demanded from counterpart: case not handled.");
                }

                if (draftDeal == null)
                {
                    possibleDemands.Remove(draftDealItem);
                }
            }
            if (draftDeal == null)
            {
                return;
            }

            // For example, open borders at disposition -0.6 add 200, and a rejection under 20
            // turns ago doubles that to 400, subject to the authorized expense cap.
            float extraDemandValue = 0;
            float dispositionNow = relationship.GetCurrentDisposition();
            if (draftDealItem is OpenBorders && dispositionNow < T_DiplomacyMajorCiv.DISPOSITION_THRESHOLD_OPEN_BORDERS)
            {
                extraDemandValue += 200f;
            }
            else if (draftDealItem is OffensivePact && dispositionNow < T_DiplomacyMajorCiv.DISPOSITION_THRESHOLD_OFFENSIVE_PACT)
            {
                extraDemandValue += 800f;
            }

            if (relationship.GetLastRejectedDealbyTargetElapsedTurns(draftDealItem.GetType()) < T_DiplomacyMajorCiv.DIPLOMACY_MIN_TURN_DELAY_SAME_DEAL * 2)
            {
                extraDemandValue *= 2;
            }

            if (extraDemandValue > 0)
            {
                extraDemandValue = Math.Min(extraDemandValue, this.planner.player.economyManager.AuthorizedExpenseAmount(draftDealItem));
                Deal payingDeal = this.ImproveOfferRelative(draftDeal, extraDemandValue);
                if (payingDeal != null)
                {
                    draftDeal = payingDeal;
                }
            }

            if (!draftDeal.Validate())
            {
                Client.LogError("Trying to offer an invalid deal: " + draftDeal.ToString());
                return;
            }

            // Defaults to DEMAND. Fair drafts switch to OFFENSIVE_PACT, to a memory-driven
            // forgiving or renewal type, or to GENERIC.
            Relationship.DealProposalType d_type = Relationship.DealProposalType.DEMAND;

            // check for apologies or forgiveness
            if (fairDeal)
            {
                // this deal is fair; then it can be affected by apologies or forgiveness

                if (draftDealItem is OffensivePact)
                {
                    d_type = Relationship.DealProposalType.OFFENSIVE_PACT;
                }
                else
                {
                    Dictionary<Relationship.DealProposalType, float> d_type_func = new Dictionary<Relationship.DealProposalType, float>();
                    int num_turns_to_remember = relationship.GetMemoryTurnRate();
                    float min_tolerance = relationship.GetMinWeightTolerance();

                    d_type_func.Add(Relationship.DealProposalType.GENERIC_FORGIVING, Mathf.Max(relationship.MemoryTargetAttack(num_turns_to_remember, true),
                        relationship.MemoryTargetBrokeDealItem(num_turns_to_remember)));
                    d_type_func.Add(Relationship.DealProposalType.GENERIC_RENEWAL, relationship.MemorySimilarDealExpired(draftDeal, num_turns_to_remember));

                    float maxMemoryWeight = Mathf.Max(d_type_func.Values.ToArray());

                    if (maxMemoryWeight > 0 && maxMemoryWeight > min_tolerance)
                    {
                        d_type = d_type_func.Where(m => m.Value == maxMemoryWeight).FirstOrDefault().Key;
                    }
                    else
                    {
                        d_type = Relationship.DealProposalType.GENERIC;
                    }
                }
            }

            relationship.OfferDeal(d_type, draftDeal);
            this.lastDiplomaticContact = this.myCiv.universe.turn;
        }

        /// <summary>
        /// Gifts go only to rivals this AI wants better relations with, at peace and without
        /// fatigue, and only on rare random rolls.
        /// </summary>
        private void SendStrategicGifts(GameRandom rnd)
        {
            Relationship relationship = this.GetRelationship();
            if (relationship == null)
            {
                return;
            }

            if (!this.IsTargetImproveRelationship())
            {
                return;
            }

            if (relationship.IsAtWar || relationship.IsOwnerFatiguedAgainstTarget() || relationship.GetInverseRelationship().IsOwnerFatiguedAgainstTarget())
            {
                return;
            }
            if (this.myCiv.universe.turn - this.lastDiplomaticContact < DIPLOMACY_MIN_TURN_DELAY_ALL_DEALS)
            {
                return;
            }

            // A gift attempt proceeds only on rolls of 0.98 or above.
            if (rnd.NextFloat() < 0.98f)
            {
                return;
            }

            List<DealItem> possibleGifts = GetStrategicGifts().ToList();

            Deal draftDeal = null;
            DealItem draftDealItem = null;

            while (draftDeal == null && possibleGifts.Count > 0)
            {
                draftDealItem = possibleGifts[rnd.Next(0, possibleGifts.Count - 1)];
                if (draftDealItem is CreditsPayment)
                {
                    // Gives 5 to 10 per cent of this AI's credits, rounded to tens. For example,
                    // 1234 credits and a share of 0.07 give 86.38, then 8.638 tens, rounded to 9,
                    // which is 90 credits. Results of 0 give no draft.
                    float dispositionUp = 0.05f + rnd.NextFloat() * 0.05f;
                    // credits are rounded to 10s (this makes cleaner messages and avoids confusion about offers/demands based on rounds - in the Deal GUI values are shown rounded)
                    int credits = (int)Math.Round((this.myCiv.billionCredits * dispositionUp) / 10) * 10; 
                    if (credits > 0)
                    {
                        draftDeal = this.PrepareDraftGiftCredits(credits);
                    }
                }
                else if (draftDealItem is LongTermPayment)
                {
                    // Per-turn payment of one per hundred credits, capped at 10. For example, 450
                    // credits give 4 per turn, and fewer than 100 credits give no draft.
                    int maxLongTermPayment = (int)Math.Min(10, this.myCiv.billionCredits / 100);
                    if (maxLongTermPayment > 0)
                    {
                        draftDeal = this.PrepareDraftGiftLongTermPayment(maxLongTermPayment);
                    }
                }
                else if (draftDealItem is ShareStarCharts)
                {
                    draftDeal = this.PrepareDraftGiftShareCharts(); // star charts are free
                }
                else if (draftDealItem is TechAppTrade)
                {
                    draftDeal = this.PrepareDraftGiftTechApp(SerializedData<TechApplication>.Get((draftDealItem as TechAppTrade).GetTechAppKey()));
                }
                else if (draftDealItem is GMFSharesExchange)
                {
                    draftDeal = this.PrepareDraftGiftGMFShares(1);
                }
                else if (draftDealItem is PrisonerExchange)
                {
                    draftDeal = this.PrepareDraftGiftPrisonerExchange(this.myCiv.universe.GetObject((draftDealItem as PrisonerExchange).prisonerID) as SpyAgent);
                }
                else
                {
                    Client.LogError("Item " + draftDealItem.ToString() + " was not gifted to counterpart: case not handled.");
                }

                if (draftDeal == null)
                {
                    possibleGifts.Remove(draftDealItem);
                }
            }

            if (draftDeal == null)
            {
                return;
            }

            if (!draftDeal.Validate())
            {
                Client.LogError("Trying to offer an invalid deal: " + draftDeal.ToString());
                return;
            }

            relationship.OfferDeal(Relationship.DealProposalType.GIFT, draftDeal);
            this.lastDiplomaticContact = this.myCiv.universe.turn;
        }

        /// <summary>
        /// Warns about rival warships at stars marked for local war engagement. The first warning's
        /// wording depends on disposition, and later ones are repeats.
        /// </summary>
        public void SendWarnings()
        {
            foreach (Star s in this.planner.player.blackboard.TargetLocalWarEngage)
            {
                if (s.GetAllFleets().Any(m => m.owner == this.rivalCiv && m.HasMilitaryShips()))
                {
                    AudienceEvent.TypeKey typeKey = AudienceEvent.TypeKey.FRIENDLY;
                    if (this.GetRelationship().lastFleetsWarningTurn == -1)
                    {
                        if (this.GetRelationship().GetCurrentDisposition() <= 0)
                        {
                            typeKey = AudienceEvent.TypeKey.HOSTILE;
                        }
                        else
                        {
                            typeKey = AudienceEvent.TypeKey.FRIENDLY;
                        }
                    }
                    else
                    {
                        typeKey = AudienceEvent.TypeKey.MEMORY_REPEAT;
                        // Because the warning turn is stamped before sending, any further star in
                        // the same call finds a gap of 0 and is skipped, so each call sends at
                        // most one warning.
                        if (this.GetRelationship().universe.turn - this.GetRelationship().lastFleetsWarningTurn <= 10)
                        {
                            continue;
                        }
                    }

                    this.GetRelationship().lastFleetsWarningTurn = this.GetRelationship().universe.turn;
                    AudienceEvent.TextContext context = new AudienceEvent.TextContext(this.GetRelationship().owner.race.filename, this.GetRelationship().owner.Name);
                    AudienceEvent.AudienceEventData questParameters = new AudienceEvent.AudienceEventData(AudienceEvent.EventKey.AUDIENCE_WARNING, typeKey, AudienceEvent.ContextKey.FLEET, context);
                    this.planner.player.Send(new ActionSimpleAudience(this.GetRelationship(), questParameters));
                }
            }
        }

        /// <summary>
        /// An active non-aggression pact grants the audience even when this AI is fatigued against
        /// the rival. Otherwise fatigue is the only refusal.
        /// </summary>
        public bool RequestAudience()
        {
            bool requestAudience = true;

            if (this.GetRelationship() != null && this.GetRelationship().GetActiveDealItems<NonAggressionPact>().FirstOrDefault() != null)
            {
                // "big" story events waive the penalty if the rival has a NAP

                requestAudience = true;
                return requestAudience;
            }


            if (this.GetRelationship().IsOwnerFatiguedAgainstTarget())
            {
                requestAudience = false;
            }

            return requestAudience;
        }

        /// <summary>
        /// Accepts a demand when what this AI receives, plus fear, covers what it gives. Ceding two
        /// or more colonies, or a colony from a star where this AI has several, is refused whatever
        /// the value.
        /// </summary>
        internal bool EvaluateDemand(List<DealItem> offer, List<DealItem> demand, bool processConsequences = true)
        {
            Relationship relationship = GetRelationship();

            string debug_ef_letter = "Evaluating demand ";
            debug_ef_letter += "- Demand: ";
            foreach (DealItem item in demand)
            {
                debug_ef_letter += item.ToString() + " ";
            }

            // An item this AI cannot supply rejects the whole demand at once, with no disposition
            // change.
            foreach (DealItem item in demand)
            {
                if (!item.IsAvailable(relationship))
                {
                    Client.LogError("-> Deal demands things that the answering party doesn't have: " + item.ToString());
                    return false;
                }
            }

            if (relationship.IsOwnerFatiguedAgainstTarget())
            {
                string errorMsg = "EvaluateDemand() -> I should not be here: relationship {0} is still fatigued. Rejecting deal.";
                errorMsg = StringEnrichment.Format(errorMsg, relationship.ToString());
                Client.LogError(errorMsg);
                return false;
            }

            bool hasResponse = false;

            // Both lists go to both sums: EvaluateValueOffer keeps items sent to this AI and
            // EvaluateValueDemand keeps items sent from it, with symmetric items in both.
            float offerValue = this.EvaluateValueOffer(demand) + this.EvaluateValueOffer(offer);
            float demandValue = this.EvaluateValueDemand(demand) + this.EvaluateValueDemand(offer);
            float fearValue = this.EvaluateFearValue();

            // Fear counts only here, so a threatened AI may accept a demand that it would
            // otherwise reject as a deal.
            if (offerValue + fearValue >= demandValue)
            {
                hasResponse = true;
            }

            if (demand.Count(m => m is GiveColony) >= 2)
            {
                hasResponse = false;
            }

            if (demand.Count(m => m is GiveColony) == 1)
            {
                Colony tradedColony = this.myCiv.universe.GetObject((demand.Where(m => m is GiveColony).Single() as GiveColony).colonyID) as Colony;
                // The ceded colony's star must hold just one colony of this AI; with two or more
                // there, the demand is refused.
                if (tradedColony.ColonizedPlanet.GetStar().GetColonies(this.myCiv).Count() >= 2)
                {
                    hasResponse = false;
                }
            }

            // The disposition hit is at least 500. For example, demand 1200 and offer 300 give
            // 900, and demand 400 against offer 350 still gives 500. The flag then ends the
            // audience.
            if (processConsequences && offerValue < demandValue)
            {   // force the upset on the relationship

                float disposition_affected = Math.Max(500.0f, demandValue - offerValue);
                this.planner.player.Send(new ActionAffectDisposition(relationship, disposition_affected, Relationship.DispositionChangeReason.DEMAND, Relationship.FATIGUE_DEMAND));
                this.forceClosureOfAudience = true;
            }

            debug_ef_letter += "; offer = " + offerValue.ToString();
            debug_ef_letter += "; demand = " + demandValue.ToString();
            debug_ef_letter += "; fear = " + fearValue.ToString();
            Client.UCPDebugLog(debug_ef_letter, "Diplomacy");

            return hasResponse;
        }

        /// <summary>
        /// Judges a two-sided deal. It accepts when the value received is non-negative and covers
        /// the value given, or when the deal falls short by more than 1000 but would pass as a
        /// demand.
        /// </summary>
        internal bool EvaluateDeal(List<DealItem> offer, List<DealItem> demand)
        {
            Relationship relationship = GetRelationship();

            string debug_ef_letter = "Evaluating deal ";
            debug_ef_letter += "- Offer: ";
            foreach (DealItem item in offer)
            {
                debug_ef_letter += item.ToString() + " ";
            }
            debug_ef_letter += "- Demand: ";
            foreach (DealItem item in demand)
            {
                debug_ef_letter += item.ToString() + " ";
            }

            // Offered items are checked on the inverse relationship because the rival supplies
            // them; demanded items are checked on this AI's relationship.
            foreach (DealItem item in offer)
            {
                if (!item.IsAvailable(relationship.GetInverseRelationship()))
                {
                    Client.LogError("-> Deal offers things that the initiating party doesn't have: " + item.ToString());
                    Client.UCPDebugLog(debug_ef_letter, "Diplomacy");
                    return false;
                }
            }
            foreach (DealItem item in demand)
            {
                if (!item.IsAvailable(relationship))
                {
                    Client.LogError("-> Deal demands things that the answering party doesn't have: " + item.ToString());
                    Client.UCPDebugLog(debug_ef_letter, "Diplomacy");
                    return false;
                }
            }

            if (relationship.IsOwnerFatiguedAgainstTarget())
            {
                Client.LogError("EvaluateDeal() -> I should not be here: relationship is still fatigued. Rejecting deal.");
                return false;
            }

            bool hasResponse = false;

            float offerValue = this.EvaluateValueOffer(demand) + this.EvaluateValueOffer(offer);
            float demandValue = this.EvaluateValueDemand(demand) + this.EvaluateValueDemand(offer);
            float diff = offerValue - demandValue;

            // The sums are rounded up to whole numbers before this comparison.
            if (offerValue >= 0
                    && offerValue >= demandValue)
            {
                hasResponse = true;
            }
            else if (diff < -1000 && this.EvaluateDemand(offer, demand, false))
            {   // force the upset on the relationship

                debug_ef_letter += "I would have accepted this as a demand, so I accept it as a deal.";

                // For example, an offer of 200 against a demand of 1500 gives a difference of
                // -1300. If EvaluateDemand, run without consequences, would accept, the deal is
                // accepted with a disposition hit of 1300 and the audience ends.
                hasResponse = true;
                this.planner.player.Send(new ActionAffectDisposition(relationship, -diff, Relationship.DispositionChangeReason.UNFAIR_DEAL, Relationship.FATIGUE_DEMAND));
                this.forceClosureOfAudience = true;
            }
            else
            {
                hasResponse = false;
            }

            debug_ef_letter += "-> Offer value = " + offerValue + ", demand value = " + demandValue + " ";
            debug_ef_letter += "-> Response: " + hasResponse + ".";

            // A positive surplus counts as a gift only when this AI gives nothing at all.
            if (hasResponse && diff > 0)
            {
                if (demandValue == 0)
                {
                    this.planner.player.Send(new ActionAffectDisposition(relationship, diff, Relationship.DispositionChangeReason.GIFT));
                }
            }

            Client.UCPDebugLog(debug_ef_letter, "Diplomacy");
            return hasResponse;
        }

        /// <summary>
        /// Paid demands and accepted gifts each adjust disposition. Both blackboard entries are
        /// then recomputed because the deal may have changed the relationship.
        /// </summary>
        public void OnDealAccepted(Deal acceptedDeal)
        {

            if (acceptedDeal.IsPureDemand())
            {
                this.planner.player.Send(new ActionAffectDisposition(this.GetRelationship(), 1.0f, Relationship.DispositionChangeReason.DEMAND_ACCEPTED));
            }
            if (acceptedDeal.IsGift())
            {
                this.planner.player.Send(new ActionAffectDisposition(this.GetRelationship(), 1.0f, Relationship.DispositionChangeReason.GIFT_ACCEPTED));
            }
            this.planner.player.blackboard.engageStatus[this.rivalCiv] = this.GetEngagementStatus();
            this.planner.player.blackboard.warPotential[this.rivalCiv] = this.GetWarPotential();
        }
        public void OnDealRejected(Deal rejectedDeal)
        {
            if (rejectedDeal.IsGift())
            {
                this.planner.player.Send(new ActionAffectDisposition(this.GetRelationship(), 1.0f, Relationship.DispositionChangeReason.GIFT_REJECTED));
            }
            this.planner.player.blackboard.engageStatus[this.rivalCiv] = this.GetEngagementStatus();
            this.planner.player.blackboard.warPotential[this.rivalCiv] = this.GetWarPotential();
        }

        /// <summary>
        /// Ends the audience after a rejection when a prior deal forced closure or when the session
        /// is judged tiresome; clearing the flag keeps it from closing the next session.
        /// </summary>
        public void OnRejectDeal(Relationship relationship, List<DealItem> offer, List<DealItem> demand)
        {
            bool hangUp = this.forceClosureOfAudience || this.IsTiredWithCurrentAudienceSession(relationship, offer, demand);

            if (hangUp)
            {
                AudienceEvent.TextContext context = new AudienceEvent.TextContext(relationship.owner.race.filename, relationship.owner.Name);
                AudienceEvent.AudienceEventData response = new AudienceEvent.AudienceEventData(AudienceEvent.EventKey.AUDIENCE_END_SESSION, AudienceEvent.TypeKey.MEMORY_HANG_UP, AudienceEvent.ContextKey.DEFAULT, context);
                this.planner.player.Send(new ActionSimpleAudience(relationship, response, hangUp));
                this.forceClosureOfAudience = false;
            }
        }

        /// <summary>
        /// Ends the audience after an acceptance only on forced closure or fatigue.
        /// </summary>
        public void OnAcceptDeal(Relationship relationship, List<DealItem> offer, List<DealItem> demand)
        {
            bool hangUp = this.forceClosureOfAudience || relationship.IsOwnerFatiguedAgainstTarget();

            if (hangUp)
            {
                AudienceEvent.TextContext context = new AudienceEvent.TextContext(relationship.owner.race.filename, relationship.owner.Name);
                AudienceEvent.AudienceEventData response = new AudienceEvent.AudienceEventData(AudienceEvent.EventKey.AUDIENCE_END_SESSION, AudienceEvent.TypeKey.MEMORY_HANG_UP, AudienceEvent.ContextKey.DEFAULT, context);
                this.planner.player.Send(new ActionSimpleAudience(relationship, response, hangUp));
                this.forceClosureOfAudience = false;
            }
        }

        /// <summary>
        /// Takes the most relevant item in the current deal. Among the rejected deals in the
        /// history, it counts those containing a rejected item of that type that this AI rejected,
        /// in one group for items from this AI and one for items from the rival. More than one deal
        /// in either group ends the session.
        /// </summary>
        private bool IsTiredWithCurrentAudienceSession(Relationship relationship, List<DealItem> offer, List<DealItem> demand)
        {
            bool hangUp = false;
            if (relationship.IsOwnerFatiguedAgainstTarget()) // the fatigue is automatically afflicted when foiled espionage or made up public settlements
            {
                return true;
            }

            List<DealItem> offerAndDemand = new List<DealItem>();
            offerAndDemand.AddRange(offer);
            offerAndDemand.AddRange(demand);
            DealItem usefulDealItem = offerAndDemand.OrderByDescending(m => m.GetRelevanceOnDeal()).FirstOrDefault();

            if (usefulDealItem != null)
            {
                List<DealItem> demandsRejected = relationship.GetDealItemInDealHistory(usefulDealItem.GetType(), DealItem.DealItemStatus.REJECTED).Where(m => m.rejecterID == this.myCiv.ID && m.fromID == this.myCiv.ID).ToList();
                var dealOffensivePactDemandsRejected = relationship.GetRejectedDealsInDealHistory().Where(m => m.GetItems().Any(n => demandsRejected.Contains(n)));

                List<DealItem> offersRejected = relationship.GetDealItemInDealHistory(usefulDealItem.GetType(), DealItem.DealItemStatus.REJECTED).Where(m => m.rejecterID == this.myCiv.ID && m.fromID == this.rivalCiv.ID).ToList();
                var dealOffensivePactOffersRejected = relationship.GetRejectedDealsInDealHistory().Where(m => m.GetItems().Any(n => offersRejected.Contains(n)));

                if (dealOffensivePactDemandsRejected.Count() > 1 || dealOffensivePactOffersRejected.Count() > 1)
                {
                    hangUp = true;
                }
            }

            return hangUp;
        }

        /// <summary>
        /// Reacts to a broken pact outside war. The context is chosen by the broken item's type,
        /// and the wording by tone, by oath-breaker status or by the strongest memory of betrayal.
        /// </summary>
        public void OnPactBroken(DealItem brokenDealItem)
        {
            Relationship r = this.GetRelationship();
            if (r.IsAtWar)
            {
                return;
            }

            AudienceEvent.ContextKey contextKey = AudienceEvent.ContextKey.DEFAULT;
            if (brokenDealItem is SettlementWarning)
            {
                contextKey = AudienceEvent.ContextKey.COLONIZE;
            }
            else if (brokenDealItem is EspionageWarning)
            {
                contextKey = AudienceEvent.ContextKey.SPY;
            }
            else if (brokenDealItem is DefensivePact)
            {
                contextKey = AudienceEvent.ContextKey.DEFENSE;
            }
            else if (brokenDealItem is OffensivePact)
            {
                contextKey = AudienceEvent.ContextKey.OFFENSE;
            }

            AudienceEvent.TypeKey type = AudienceEvent.GetTypeKey(r.GetDiplomaticTone());
            // An oath-breaking rival overrides both the wording and the context.
            if (r.TargetIsOathBreaker())
            {
                type = AudienceEvent.TypeKey.MEMORY_OATHBREAKER;
                contextKey = AudienceEvent.ContextKey.OATHBREAKER;
            }
            else
            {
                Dictionary<AudienceEvent.TypeKey, float> type_func = new Dictionary<AudienceEvent.TypeKey, float>();
                int num_turns_to_remember = r.GetMemoryTurnRate();
                float min_tolerance = r.GetMinWeightTolerance();

                // Weights this AI's own past betrayals against the rival's; the heavier one
                // replaces the tone-based wording only when it exceeds zero and the tolerance.
                type_func.Add(AudienceEvent.TypeKey.MEMORY_HAD_BETRAYED, r.MemoryOwnerBetray(num_turns_to_remember));
                type_func.Add(AudienceEvent.TypeKey.MEMORY_WAS_BETRAYED, r.MemoryTargetBetray(num_turns_to_remember));

                float maxMemoryWeight = Mathf.Max(type_func.Values.ToArray());

                if (maxMemoryWeight > 0 && maxMemoryWeight > min_tolerance)
                {
                    type = type_func.Where(m => m.Value == maxMemoryWeight).FirstOrDefault().Key;
                }
            }

            AudienceEvent.TextContext context = new AudienceEvent.TextContext(r.owner.race.filename, r.owner.Name);
            AudienceEvent.AudienceEventData response = new AudienceEvent.AudienceEventData(AudienceEvent.EventKey.AUDIENCE_REACT_TO_BETRAYAL, type, contextKey, context);
            this.planner.player.Send(new ActionSimpleAudience(r, response));

            this.planner.player.blackboard.engageStatus[this.rivalCiv] = this.GetEngagementStatus();
            this.planner.player.blackboard.warPotential[this.rivalCiv] = this.GetWarPotential();
        }

        /// <summary>
        /// Builds filler items one unit each, for the side that the feedback methods want to pad.
        /// Every item gets the sender and receiver IDs of that side.
        /// </summary>
        private List<DealItem> GetAvailableItems(Deal deal, Relationship relationship, Deal.ItemSide side, float diff, bool includeColonyCessions = false, bool includeLongTermPayment = true, bool includeAcceptEmbassy = true)
        {
            bool repulsed_treaties = false;
            if ((bool)relationship.owner.GetRacialPerkValue("perk_diplomacy_repulse_treaties") || (bool)relationship.target.GetRacialPerkValue("perk_diplomacy_repulse_treaties"))
            {
                repulsed_treaties = true;
            }

            List<DealItem> available_items = new List<DealItem>();

            // On the Offer side the relationship's owner hands items over; on the Demand side its
            // target does.
            Civilization sellingCiv = (side == Deal.ItemSide.Offer) ? relationship.owner : relationship.target;

            // free items in that they don't influence negotiation since they are only one-way, but their direct credit cost is charged
            available_items.Add(new CreditsPayment(1));
            if (includeLongTermPayment) 
            {
                available_items.Add(new LongTermPayment(1));
            }
            if (!repulsed_treaties)
            {
                available_items.Add(new GMFSharesExchange(1));
                available_items.Add(new ShareStarCharts());
            }

            // Embassy acceptance is included when requested, and also whenever either civilization
            // has the repulse-treaties perk.
            if (repulsed_treaties || includeAcceptEmbassy)
            {
                available_items.Add(new AcceptEmbassy());
            }

            // Tech applications come from the owner's share list for the Offer side and from the
            // inverse relationship's list for the Demand side.
            foreach (TechApplication ta in (side == Deal.ItemSide.Offer) ? relationship.GetOwnerTechnologyApplicationToShare() : relationship.GetInverseRelationship().GetOwnerTechnologyApplicationToShare())
            {
                available_items.Add(new TechAppTrade(ta));
            }

            if (includeColonyCessions)
            {
                // Colony cessions are listed from the receiving civilization's view of the one
                // handing them over.
                Civilization tradingCiv = (side == Deal.ItemSide.Offer) ? relationship.target : relationship.owner;
                Relationship tradingRelationship = tradingCiv.GetRelationshipWith(sellingCiv);
                foreach (Colony c in tradingRelationship.GetTargetTradeableColonies())
                {
                    available_items.Add(new GiveColony(c));
                }
            }

            int senderID = (side == Deal.ItemSide.Offer) ? relationship.owner.ID : relationship.GetInverseRelationship().owner.ID;
            int receiverID = (side == Deal.ItemSide.Offer) ? relationship.target.ID : relationship.GetInverseRelationship().target.ID;
            for (int i = available_items.Count - 1; i >= 0; i--)
            {
                available_items[i].fromID = senderID;
                available_items[i].toID = receiverID;
            }

            return available_items;
        }

        /// <summary>
        /// Pads the side this AI hands over until its demand value reaches the target, without
        /// exceeding it. It returns null when the draft already exceeds the target or nothing could
        /// be added, and returns a clone when the target is met exactly.
        /// </summary>
        private Deal GiveDealFeedbackDemand(Deal originalDraft, float maxTargetDemandValue, bool bConsiderFear = false, bool bIncludeLongTermPayment = true, bool bIncludeAcceptEmbassy = true)
        {
            // When this AI sent the draft, its own items sit on the Offer side; otherwise they sit
            // on the Demand side.
            Deal.ItemSide demandItemSide = Deal.ItemSide.Demand;
            if (originalDraft.sender == this.myCiv) // AI-initiated deal
            {
                demandItemSide = Deal.ItemSide.Offer;
            }
            Deal newDraft = originalDraft.Clone();

            Relationship relationship = originalDraft.sender.GetRelationshipWith(originalDraft.receiver);

            Deal dealBackOffDemands = null;

            float demandValue = this.EvaluateValueDemand(newDraft.GetItems());
            // With fear counted, this AI tolerates giving more before the target is hit.
            if (bConsiderFear)
            {
                demandValue -= this.EvaluateFearValue();
            }
            
            if (demandValue > maxTargetDemandValue)
            {
                return null;
            }
            else if (demandValue == maxTargetDemandValue)
            {
                return newDraft;
            }

            List<DealItem> available_items = this.GetAvailableItems(newDraft, relationship, demandItemSide, maxTargetDemandValue - demandValue, false, bIncludeLongTermPayment, bIncludeAcceptEmbassy);
            // Only items whose single-unit price fits the remaining gap are tried, largest first.
            available_items = available_items.Where(m => this.EvaluateDealItemAsDemand(m) <= maxTargetDemandValue - demandValue).OrderByDescending(m => this.EvaluateDealItemAsDemand(m)).ToList();

            // Credits already committed by this AI's own or symmetric items are held back from the
            // credit limit.
            float costItems = newDraft.GetItems().Where(m => m.fromID == this.myCiv.ID || m.isSymmetric).Sum(m => m.GetImmediateCreditCost());

            // Try to balance the other side
            foreach (DealItem item in available_items)
            {
                if (item is CreditsPayment)
                {
                    // overrides previously added CreditsPayment 
                    CreditsPayment previousCreditsPayment = newDraft.GetItem(typeof(CreditsPayment), demandItemSide) as CreditsPayment;
                    int previousQuantity = previousCreditsPayment == null ? 0 : previousCreditsPayment.totalValue;

                    int limit = (int)(CreditsPayment.GetAvailableQuantity(this.myCiv) - costItems);

                    float valuePerUnit = this.EvaluateDealItemAsDemand(new CreditsPayment(1));
                    // Fills the gap with whole units, rounding down so the target is not exceeded.
                    // For example, a gap of 250 at 2.45 per credit gives 102 credits, minus any
                    // credits already on that side. A non-positive amount leaves the item at one
                    // unit.
                    int amount = (int)Math.Min(Math.Floor(Math.Abs(maxTargetDemandValue - demandValue) / valuePerUnit), limit - previousQuantity);
                    if (amount > 0)
                    {
                        (item as CreditsPayment).totalValue = amount;
                    }

                }
                else if (item is LongTermPayment)
                {
                    // overrides previously added LongTermPayment 
                    LongTermPayment previousLongTermPayment = newDraft.GetItem(typeof(LongTermPayment), demandItemSide) as LongTermPayment;
                    int previousQuantity = previousLongTermPayment == null ? 0 : previousLongTermPayment.perTurnValue;

                    int limit = LongTermPayment.GetAvailableQuantity(this.myCiv);

                    float valuePerUnit = this.EvaluateDealItemAsDemand(new LongTermPayment(1));
                    int amount = (int)Math.Min(Math.Floor(Math.Abs(maxTargetDemandValue - demandValue) / valuePerUnit), limit - previousQuantity);
                    if (amount > 0)
                    {
                        (item as LongTermPayment).perTurnValue = amount;
                    }
                }
                else if (item is GMFSharesExchange)
                {
                    // overrides previously added GMFShares 
                    GMFSharesExchange previousGMFShares = newDraft.GetItem(typeof(GMFSharesExchange), demandItemSide) as GMFSharesExchange;
                    int previousQuantity = previousGMFShares == null ? 0 : previousGMFShares.amount;

                    int limit = GMFSharesExchange.GetAvailableQuantity(this.myCiv);

                    float valuePerUnit = this.EvaluateDealItemAsDemand(new GMFSharesExchange(1));
                    int amount = (int)Math.Min(Math.Floor(Math.Abs(maxTargetDemandValue - demandValue) / valuePerUnit), limit - previousQuantity);
                    if (amount > 0)
                    {
                        (item as GMFSharesExchange).amount = amount;
                    }
                }

                // An item the deal refuses is skipped and the next one is tried.
                if (!newDraft.TryToAddItem(relationship, item, demandItemSide))
                {
                    continue;
                }
                else
                {
                    // Recomputed from the whole draft. Reaching the target exactly stops the loop;
                    // overshooting removes the item; undershooting keeps the item and records the
                    // draft as usable.
                    demandValue = this.EvaluateValueDemand(newDraft.GetItems());
                    if (bConsiderFear)
                    {
                        demandValue -= this.EvaluateFearValue();
                    }
                    if (demandValue == maxTargetDemandValue)
                    {
                        dealBackOffDemands = newDraft;
                        break;
                    }
                    else if (demandValue > maxTargetDemandValue)
                    {
                        newDraft.RemoveItem(item);
                    }
                    else
                    {
                        dealBackOffDemands = newDraft;
                    }
                }

            }

            if (dealBackOffDemands != null)
            {
                return dealBackOffDemands;
            }

            return null;
        }

        /// <summary>
        /// Pads the side the rival hands over until its offer value reaches the minimum. It returns
        /// the clone unchanged when the minimum is already met, and null when the candidates run
        /// out before reaching it.
        /// </summary>
        private Deal GiveDealFeedbackOffer(Deal originalDraft, float minTargetOfferValue, bool bConsiderFear = false, bool bIncludeColonyCessions = true, bool bIncludeAcceptEmbassy = true)
        {
            Deal.ItemSide offerItemSide = Deal.ItemSide.Offer;
            if (originalDraft.sender == this.myCiv) // AI-initiated deal
            {
                offerItemSide = Deal.ItemSide.Demand;
            }
            Deal newDraft = originalDraft.Clone();

            Relationship relationship = originalDraft.sender.GetRelationshipWith(originalDraft.receiver);
            Deal dealBackOffOffers = null;

            float offerValue = this.EvaluateValueOffer(newDraft.GetItems());
            if (bConsiderFear)
            {
                offerValue += this.EvaluateFearValue();
            }
            if (offerValue >= minTargetOfferValue)
            {
                return newDraft;
            }

            List<DealItem> available_items = GetAvailableItems(newDraft, relationship, offerItemSide, minTargetOfferValue - offerValue, bIncludeColonyCessions, true, bIncludeAcceptEmbassy);
            // Items worth twice the gap or more are dropped, so a single huge item cannot overpay
            // by more than that. The rest are tried largest first.
            available_items = available_items.Where(m => this.EvaluateDealItemAsOffer(m) < 2* (minTargetOfferValue - offerValue)).OrderByDescending(m => this.EvaluateDealItemAsOffer(m)).ToList();

            // Credits already committed by the rival's own or symmetric items are held back from
            // its credit limit.
            float costItems = newDraft.GetItems().Where(m => m.toID == this.myCiv.ID || m.isSymmetric).Sum(m => m.GetImmediateCreditCost());

            // Try to balance the other side
            foreach (DealItem item in available_items)
            {
                if (item is CreditsPayment)
                {
                    // overrides previously added CreditsPayment 
                    CreditsPayment previousCreditsPayment = newDraft.GetItem(typeof(CreditsPayment), offerItemSide) as CreditsPayment;
                    int previousQuantity = previousCreditsPayment == null ? 0 : previousCreditsPayment.totalValue;

                    int limit = (int)(CreditsPayment.GetAvailableQuantity(this.rivalCiv) - costItems);

                    float valuePerUnit = this.EvaluateDealItemAsOffer(new CreditsPayment(1));
                    // Rounds up so the gap is covered. For example, a gap of 101 at 1 per credit
                    // asks for 101 credits, and a gap of 100.5 also asks for 101.
                    int amount = (int)Math.Min(Math.Ceiling(Math.Abs(minTargetOfferValue - offerValue) / valuePerUnit), limit - previousQuantity);
                    if (amount > 0)
                    {
                        (item as CreditsPayment).totalValue = amount;
                    }
                    
                }
                else if (item is LongTermPayment)
                {
                    // overrides previously added LongTermPayment 
                    LongTermPayment previousLongTermPayment = newDraft.GetItem(typeof(LongTermPayment), offerItemSide) as LongTermPayment;
                    int previousQuantity = previousLongTermPayment == null ? 0 : previousLongTermPayment.perTurnValue;

                    int limit = LongTermPayment.GetAvailableQuantity(this.rivalCiv);

                    float valuePerUnit = this.EvaluateDealItemAsOffer(new LongTermPayment(1));
                    int amount = (int)Math.Min(Math.Ceiling(Math.Abs(minTargetOfferValue - offerValue) / valuePerUnit), limit - previousQuantity);
                    if (amount > 0)
                    {
                        (item as LongTermPayment).perTurnValue = amount;
                    }                
                }
                else if (item is GMFSharesExchange)
                {
                    // overrides previously added GMFShares 
                    GMFSharesExchange previousGMFShares = newDraft.GetItem(typeof(GMFSharesExchange), offerItemSide) as GMFSharesExchange;
                    int previousQuantity = previousGMFShares == null ? 0 : previousGMFShares.amount;

                    int limit = GMFSharesExchange.GetAvailableQuantity(this.rivalCiv);

                    float valuePerUnit = this.EvaluateDealItemAsOffer(new GMFSharesExchange(1));
                    int amount = (int)Math.Min(Math.Ceiling(Math.Abs(minTargetOfferValue - offerValue) / valuePerUnit), limit - previousQuantity);
                    if (amount > 0)
                    {
                        (item as GMFSharesExchange).amount = amount;
                    }
                }

                if (!newDraft.TryToAddItem(relationship, item, offerItemSide))
                {
                    continue;
                }
                else
                {
                    // Adds each accepted item's value to the running total, and stops at the first
                    // item that reaches the minimum.
                    offerValue += this.EvaluateDealItemAsOffer(item);
                    if (offerValue >= minTargetOfferValue)
                    {
                        dealBackOffOffers = newDraft;
                        break;
                    }
                }

            }

            if (dealBackOffOffers != null)
            {
                return dealBackOffOffers;
            }

            return null;
        }

        // Inputs: The deal you want, and the balancing value added to one side of the total
        // Inputs: The deal you want, and the balancing financial value added to the other side of the total
        private Deal ImproveOfferRelative(Deal originalDraft, float extraOfferValue)
        {
            // The new target is this AI's current give-side value plus the extra amount. For
            // example, 300 plus an extra 100 asks GiveDealFeedbackDemand to pad this AI's side
            // toward 400.
            float newOfferValue = this.EvaluateValueDemand(originalDraft.GetItems()) + extraOfferValue;
            return this.ImproveOffer(originalDraft, newOfferValue);
        }

        // Inputs: The deal you want, and the balancing value added to one side of the total
        // Inputs: The deal you want, and the balancing financial value added to the other side of the total
        private Deal ImproveOffer(Deal originalDraft, float targetOfferValue, bool bConsiderFear = false)
        {
            // Pads only with items that leave out long-term payments and embassy acceptance. When
            // padding fails, the original draft is returned, so callers never get null from here.
            Deal dealImproveCreditsDemand = this.GiveDealFeedbackDemand(originalDraft, targetOfferValue, bConsiderFear, false, false);
            if (dealImproveCreditsDemand != null)
            {
                return dealImproveCreditsDemand;
            }

            return originalDraft;
        }

        // Inputs: The deal you want, and the balancing value added to one side of the total
        // Inputs: The deal you want, and the balancing financial value added to the other side of the total
        private Deal GenerateDemand(Deal originalDraft, float minTargetDemandValue)
        {
            // Fills the rival's side with fear counted, colony cessions allowed and embassy
            // acceptance left out, and returns null when the minimum cannot be reached.
            Deal dealImproveCredits = this.GiveDealFeedbackOffer(originalDraft, minTargetDemandValue, true, true, false);
            if (dealImproveCredits != null)
            {
                return dealImproveCredits;
            }

            return null;
        }

        /// <summary>
        /// Answers a rival's request for feedback with a counter-draft that balances the values, or
        /// with the original draft and a force-accept flag.
        /// </summary>
        public void OnDealFeedbackRequested(Deal originalDraft)
        {
            Relationship relationship = this.GetRelationship();
            bool hasForceAccept = false;
            Deal newDraft = null;

            if (relationship.IsOwnerFatiguedAgainstTarget())
            {
                Client.LogError("EvaluateDeal() -> I should not be here: relationship is still fatigued. Rejecting deal.");
                hasForceAccept = false;
            }
            else
            {
                float offerValue = this.EvaluateValueOffer(originalDraft.GetItems());
                float demandValue = this.EvaluateValueDemand(originalDraft.GetItems());

                // A pure offer that is worth more than this AI gives prompts this AI to add its
                // own items up to the offer's value. When this AI gives more than it gets, it asks
                // for rival items up to its demand value instead.
                if (originalDraft.IsPureOffer() && offerValue > demandValue)
                {
                    newDraft = this.GiveDealFeedbackDemand(originalDraft, offerValue);
                }
                else if (demandValue > offerValue)
                {
                    // Colonies are requested only when the draft contains a cease-fire.
                    bool bIncludeColonyCessions = originalDraft.HasItemCeaseFire();
                    newDraft = this.GiveDealFeedbackOffer(originalDraft, demandValue, false, bIncludeColonyCessions, true);
                }
                else if (originalDraft.IsPureOffer() && offerValue == 0)
                {
                    // A pure offer worth nothing is not force-accepted. Any other balanced draft
                    // with positive value is.
                    hasForceAccept = false;
                }
                else if(offerValue > 0)
                {
                    hasForceAccept = true;
                }
            }

            if (newDraft != null)
            {
                float newOfferValue = this.EvaluateValueOffer(newDraft.GetItems());
                float newDemandValue = -this.EvaluateValueDemand(newDraft.GetItems());

                if (!newDraft.Validate())
                {
                    string message = "[T_DiplomacyMajorCiv] newDraft: [{0}] is INVALID Deal!";
                    message = StringEnrichment.Format(message, newDraft.ToString());
                    Client.LogWarning(message);
                }
                // Invalid drafts are only logged, and the response is sent either way.
                relationship.owner.SendP2P(relationship.target, new ActionFeedbackResponse(relationship.GetInverseRelationship(), newDraft.GetOffer(), newDraft.GetDemand(), newDraft.sender.ID, newDraft.receiver.ID, true, true));
            }
            else
            {
                if (!originalDraft.Validate())
                {
                    string message = "[T_DiplomacyMajorCiv] originalDraft: [{0}] is INVALID Deal!";
                    message = StringEnrichment.Format(message, originalDraft.ToString());
                    Client.LogWarning(message);
                }
                relationship.owner.SendP2P(relationship.target, new ActionFeedbackResponse(relationship.GetInverseRelationship(), originalDraft.GetOffer(), originalDraft.GetDemand(), originalDraft.sender.ID, originalDraft.receiver.ID, hasForceAccept, false));
            }
        }

        // Description: threatened empires may just want to capitulate to non-targets
        public float EvaluateFearValue()
        {
            // Returns 0 when this AI's defensive rating with allies is zero or less, so the
            // division below never sees a zero divisor.
            float ret = 0;

            if (this.myCiv.GetDefensiveMilitaryRatingWithAllies() <= 0)
            {
                return 0;
            }

            // Only a threatened AI facing a rival it does not target feels fear.
            if (this.GetDiplomaticTone() == Relationship.DiplomaticTone.THREATENED && !this.IsTargetEnemy())
            {
                // The rival's fleet rating over this AI's defence, capped at 10, times 3000. For
                // example, 300 against 100 gives 9000.
                float ratio = Math.Min(10, this.rivalCiv.GetFleetMilitaryRating() / this.myCiv.GetDefensiveMilitaryRatingWithAllies());
                ret += ratio * 3000;
            }

            return ret;
        }

        /// <summary>
        /// Sums items sent to this AI plus symmetric items, then rounds up, so 10.2 + 5 gives 16.
        /// </summary>
        public float EvaluateValueOffer(IEnumerable<DealItem> items)
        {
            float offerValue = 0;
            foreach (DealItem item in items)
            {
                if (item.isSymmetric)
                {
                    offerValue += this.EvaluateDealItemAsOffer(item);
                }
                else if (item.toID == this.myCiv.ID)
                {
                    offerValue += this.EvaluateDealItemAsOffer(item);
                }
            }

            return Mathf.Ceil(offerValue);
        }

        /// <summary>
        /// Sums items sent from this AI plus symmetric items, then rounds up.
        /// </summary>
        public float EvaluateValueDemand(IEnumerable<DealItem> items)
        {
            float demandValue = 0;
            foreach (DealItem item in items)
            {
                if (item.isSymmetric)
                {
                    demandValue += this.EvaluateDealItemAsDemand(item);
                }
                else if (item.fromID == this.myCiv.ID)
                {
                    demandValue += this.EvaluateDealItemAsDemand(item);
                }
            }

            return Mathf.Ceil(demandValue);
        }

        /// <summary>
        /// True when the rival is at war with one of this AI's enemies that it cannot reach, so
        /// open borders with it gain this AI nothing.
        /// </summary>
        public bool IsBlockedEnemyOfMyEnemy()
        {
           foreach (MajorCivilization c in this.myCiv.diplomacy.GetEnemies())
           {
               if (!rivalCiv.HasRelationshipWith(c))
               {
                   continue;
               }
               if (this.rivalCiv.GetRelationshipWith(c).IsAtWar && !this.rivalCiv.CanReachCivilization(c))
               {
                   return true;
               }
           }

            return false;
        }

        /// <summary>
        /// This AI's own vote share in per cent times the weight, priced only while this AI is not
        /// a council candidate; a candidate prices its vote at 0.
        /// </summary>
        public float GetVoteValueAsDemand()
        {
            GalacticCouncil gc = this.myCiv.universe.galacticCouncil;
            if (!gc.GetCandidates().Contains(this.myCiv))
            {
                return EVALUATION_DEMAND_GALACTIC_COUNCIL_PER_CENT * (gc.GetMemberVotes(this.myCiv) * 100) / gc.TotalVotes();
            }

            return 0;
        }

        /// <summary>
        /// Only a candidate values the rival's vote, and only when the combined votes of this AI,
        /// its non-candidate allies and the rival reach the winning total.
        /// </summary>
        public float GetVoteValueAsOffer()
        {
            GalacticCouncil gc = this.myCiv.universe.galacticCouncil;
            // only a candidate if he/she can (possibly) make it to victory

            if (gc.GetCandidates().Contains(this.myCiv))
            {
                int combinedVotes = gc.GetMemberVotes(this.myCiv);
                foreach (MajorCivilization ally in this.myCiv.diplomacy.GetAllies())
                {
                    if (!gc.GetCandidates().Contains(ally)) // takes someone else's share
                    {
                        combinedVotes += gc.GetMemberVotes(ally);
                    }
                }

                // Recent broken deals, the history of vote pacts and the rival's oath-breaker
                // score each scale the value down.
                float brokenPromices = 1f - this.myCiv.GetRelationshipWith(rivalCiv).MemoryTargetBrokeDealItem(50);

                int votePactsMade = this.myCiv.GetRelationshipWith(this.rivalCiv).GetDealItemInDealHistory<VotePact>().Count();
                int votePactsBroken = this.myCiv.GetRelationshipWith(this.rivalCiv).GetDealItemInDealHistory<VotePact>(DealItem.DealItemStatus.EXPIRED).Count();

                // Smoothed ratio of expired to made vote pacts. For example, 3 made and 1 expired
                // give (1 + 1) / (3 + 2) = 0.4; with none at all it is 0.5.
                float votePactValue = (votePactsBroken + 1f) / (votePactsMade + 2f);
                float oathBreakerScore = 1f - this.rivalCiv.GetOathBreakerScore();

                if (combinedVotes + gc.GetMemberVotes(this.rivalCiv) >= gc.VotesNeededToWin())
                {
                    return EVALUATION_OFFER_GALACTIC_COUNCIL_PER_CENT_IF_CANDIDATE * brokenPromices * votePactValue * oathBreakerScore * gc.GetMemberVotes(this.rivalCiv) * 100 / gc.TotalVotes();
                }
            }

            return 0;
        }

        /// <summary>
        /// Prices what this AI would give. Each item type gets a base value, and the result is
        /// multiplied by the disposition factor and the rival's high-acceptance perk, so even plain
        /// credits cost more than face value at a negative disposition.
        /// </summary>
        public float EvaluateDealItemAsDemand(DealItem dealItem)
        {
            float valueDemanded = 0;

            if (dealItem is CreditsPayment)
            {
                valueDemanded = (dealItem as CreditsPayment).totalValue;
            }
            else if (dealItem is LongTermPayment)
            {
                // For example, 5 per turn over 20 turns gives 5 x 20 x 0.75 = 75.
                valueDemanded = (dealItem as LongTermPayment).perTurnValue * dealItem.Length * 0.75f; // 0.75f because discounting decay
            }
            else if (dealItem is GiveColony)
            {
                Colony c = this.planner.player.civilization.universe.GetObject((dealItem as GiveColony).colonyID) as Colony;
                // The square root of the planet rating, plus population times 5000, plus the
                // production cost of the colony's structures. For example, rating 400 and
                // population 2 give 20 + 10000 plus the structures.
                float planetRating = Mathf.Sqrt(this.planner.player.awareness.GetPlanetRating(c.ColonizedPlanet, true)) * EVALUATION_DEMAND_COLONY_PLANET_RATING;

                float populationRating = c.Population * EVALUATION_DEMAND_COLONY_POPULATION_UNIT;

                float structureCost = c.GetStructures().Sum(m => m.GetProductionCost(c.universe)) * EVALUATION_DEMAND_COLONY_STRUCTURE_COST;

                valueDemanded = planetRating + populationRating + structureCost;
            }
            else if (dealItem is ShareStarCharts)
            {
                int numColonies = this.myCiv.Colonies.Count();
                int expectedSystemsFromThem = this.GetExpectedUnknownStarsToOtherCivilization();
                int expectedPlanetsFromThem = this.GetExpectedUnknownPlanetsToOtherCivilization();

                // The higher of a floor from this AI's own colony count and what the rival would
                // learn. For example, 4 colonies give 400, which beats 30 stars plus 80 planets,
                // which give 110.
                valueDemanded = Math.Max(numColonies * EVALUATION_DEMAND_SHARE_CHARTS_PER_OWN_COLONY,
                                          expectedSystemsFromThem * EVALUATION_DEMAND_SHARE_CHARTS_PER_STAR + expectedPlanetsFromThem * EVALUATION_DEMAND_SHARE_CHARTS_PER_PLANET);
                if (this.GetRelationship().GetCurrentDisposition() >= DISPOSITION_THRESHOLD_SHARE_CHARTS)
                {
                    valueDemanded /= 2f;
                }
            }
            else if (dealItem is ShareSurveillance)
            {
                valueDemanded = EVALUATION_DEMAND_SHARE_SURVEILLANCE;
            }
            else if (dealItem is EspionageWarning)
            {
                valueDemanded = EVALUATION_DEMAND_ESPIONAGE_WARNING;
            }
            else if (dealItem is SettlementWarning)
            {
                valueDemanded = EVALUATION_DEMAND_SETTLEMENT_WARNING;
            }
            else if (dealItem is VotePact)
            {
                valueDemanded = this.GetVoteValueAsDemand();
            }
            else if (dealItem is AcceptEmbassy)
            {
                // Half price when the rival already hosts this AI's embassy or when disposition is
                // above the threshold.
                if (this.GetRelationship().GetInverseRelationship().HasAcceptEmbassy() || this.GetRelationship().GetCurrentDisposition() > DISPOSITION_THRESHOLD_ACCEPT_EMBASSY)
                {
                    valueDemanded = EVALUATION_DEMAND_ACCEPT_EMBASSY / 2;
                }
                else
                {
                    valueDemanded = EVALUATION_DEMAND_ACCEPT_EMBASSY;
                }
            }
            else if (dealItem is OffensivePact)
            {
                // Starts from a fifth of the target's defence with allies, divided by this AI's
                // opportunity against the target, or multiplied by 1000 when there is no
                // opportunity. It then adds a fifth of each current enemy's fleet, scales by
                // pacifism, halves for allies, and multiplies by five when the rival is not yet at
                // war with the target.
                MajorCivilization target = this.myCiv.universe.GetObject((dealItem as OffensivePact).targetCivID) as MajorCivilization;

                float militaryProtection = target.GetDefensiveMilitaryRatingWithAllies() / 5f;            

                SP_GeneralStrategy g = (this.planner.player.strategicPlanner.plan as SP_GeneralStrategy);
                float targetConvenience = g.GetOpportunityRating(target);
                if (targetConvenience > 0)
                {
                    militaryProtection /= targetConvenience;
                }
                else
                {
                    militaryProtection *= 1000f;
                }

                foreach (MajorCivilization enemy in this.myCiv.diplomacy.GetEnemies())
                {
                    militaryProtection += enemy.GetFleetMilitaryRating() / 5f;
                }

                militaryProtection *= 1f + 2f * this.myCiv.personality.pacifist;

                if (this.GetRelationship().IsAllied)
                {
                    militaryProtection *= 0.5f;
                }

                // if target isn't at war with rival, there will be more effort to convince him for a rival's cause
                if (!this.rivalCiv.diplomacy.AtWarWith(target))
                {
                    // Example: defence 500 gives 100, opportunity 2 gives 50, one enemy fleet of
                    // 250 adds 50 for 100, pacifist 0.5 doubles it to 200, and a rival not yet at
                    // war gives 1000.
                    militaryProtection *= 5.0f;
                }

                valueDemanded = militaryProtection;
            }
            else if (dealItem is TechAppTrade)
            {
                TechApplication techApp = SerializedData<TechApplication>.Get((dealItem as TechAppTrade).GetTechAppKey());
                valueDemanded = this.TechAppValue(techApp);
            }
            else if (dealItem is GMFSharesExchange)
            {
                valueDemanded = (dealItem as GMFSharesExchange).amount * this.myCiv.GetInterstellarStockExchange().GetBuyPrice();
            }
            else if (dealItem is ResearchTreaty)
            {
                // A treaty this AI wants anyway costs 5 per cent less than its reward.
                valueDemanded = (dealItem as ResearchTreaty).reward * (this.IsTargetResearchProspect() ? 0.95f : 1f);
            }
            else if (dealItem is TradeTreaty)
            {
                valueDemanded = (dealItem as TradeTreaty).reward * (this.IsTargetTradeProspect() ? 0.95f : 1f);
            }
            else if (dealItem is OpenBorders)
            {
                // Open borders cost nothing when the rival is cut off from an enemy it is fighting
                // alongside this AI; otherwise they cost the full weight.
                if (this.IsBlockedEnemyOfMyEnemy())
                {
                    valueDemanded = 0; // they aren't giving me anything new
                }
                else
                {
                    valueDemanded = EVALUATION_DEMAND_OPEN_BORDERS;
                }
            }
            else if (dealItem is NonAggressionPact)
            {
                // A non-aggression pact costs nothing when this AI already aims for one with this
                // rival.
                if (this.IsTargetNonAggressionPact())
                {
                    valueDemanded = 0; // they aren't giving me anything new
                }
                else
                {
                    valueDemanded = EVALUATION_DEMAND_NON_AGGRESSION_PACT;
                }
            }
            else if (dealItem is DefensivePact || dealItem is KeepPromiseDefensivePact)
            {
                float demanded_voteValue = this.GetVoteValueAsDemand();
                // The higher of the vote value and a fifth of this AI's fleet rating, quartered
                // when the rival is a wanted defensive ally.
                valueDemanded = Math.Max(demanded_voteValue, this.myCiv.GetFleetMilitaryRating() / 5f);

                if (this.IsTargetDefensiveAlly())
                {
                    valueDemanded /= 4f;
                }
            }
            else if (dealItem is CeaseFire)
            {
                // The price falls with the war's outlook, from a full target-enemy price to 0 when
                // this AI is not winning.
                if (this.IsTargetEnemy())
                {
                    valueDemanded = EVALUATION_DEMAND_CEASE_FIRE_TARGET_ENEMY;
                }
                else if (this.IsCrushingWar())
                {
                    valueDemanded = EVALUATION_DEMAND_CEASE_FIRE_TARGET_ENEMY / 2f;
                }
                else if (this.IsWinningWar())
                {
                    valueDemanded = EVALUATION_DEMAND_CEASE_FIRE_TARGET_ENEMY / 4f; // just to make it harder to shift from LST_WAR to STATUS_QUO (CEASE FIRE is a symmetric item)
                }
                else
                {
                    valueDemanded = 0;
                }
            }
            else if (dealItem is PrisonerExchange)
            {
                PrisonerExchange exchange = (PrisonerExchange)dealItem;
                // Each level of the captured agent adds 50.
                valueDemanded = (this.myCiv.universe.GetObject(exchange.prisonerID) as SpyAgent).AgentLevel * 50;
            }
            else
            {
                Debug.LogError("EvaluateDealItemAsDemand: " + dealItem.ToString() + " is not handled!");
            }


            float dispositionMultiplier = 1.0f;
            Relationship r = this.GetRelationship();
            // A missing relationship prices every item at 0.
            if (r == null)
            {
                Client.LogError("There is no relationship between civilizations. Seems that the data is broken.");
                return 0;
            }

            float disposition = r.GetCurrentDisposition();
            if (disposition < 0)
            {
                // Example: a base of 100 at disposition -0.5 becomes about 245; at -1 it becomes
                // 600.
                dispositionMultiplier = (float)Math.Pow(EVALUATION_DEMAND_BAD_DISPOSITION_MULTIPLIER, -disposition);
            }
            else
            {
                dispositionMultiplier = (float)Math.Pow(EVALUATION_DEMAND_GOOD_DISPOSITION_DIVISOR, -disposition);
            }
            // The racial perk value is added to 1, so a perk of 0.5 raises every demand by half.
            float diplomatMultiplier = 1.0f + (float)rivalCiv.GetRacialPerkValue("perk_diplomacy_high_acceptance");
            return valueDemanded * dispositionMultiplier * diplomatMultiplier;
        }

        /// <summary>
        /// Prices what this AI would receive, with no disposition factor. Types that match no
        /// branch, or branch conditions that fail, fall through to 0.
        /// </summary>
        public float EvaluateDealItemAsOffer(DealItem dealItem)
        {
            if (dealItem is CreditsPayment)
            {
                return ((dealItem as CreditsPayment).totalValue);
            }
            else if (dealItem is LongTermPayment)
            {
                // Discounts by the rival's reliability, capped at 0.75 for AI rivals and 0.55 for
                // human ones. For example, oath 0.1 and warmonger 0.3 give 0.7, which a human
                // rival caps at 0.55, so 5 per turn over 20 turns is worth 55.
                return ((dealItem as LongTermPayment).perTurnValue * dealItem.Length * Math.Min(Math.Min(1f - this.rivalCiv.GetOathBreakerScore(), 1f - this.rivalCiv.GetWarmongerScore()), this.rivalCiv.IsAIControlled() ? 0.75f : 0.55f)); // 0.75f because discounting decay
            }
            else if (dealItem is GiveColony)
            {
                Colony c = this.planner.player.civilization.universe.GetObject((dealItem as GiveColony).colonyID) as Colony;

                ShipBlueprint colonyShip = this.planner.player.awareness.GetColonyShipBlueprint();
                if (colonyShip == null)
                {
                    // Without a colony-ship blueprint, a received colony is worth nothing.
                    return 0;
                }
                float colonyShipCost = colonyShip.GetProductionCost(this.planner.player.civilization.universe);
                float planetRating = Mathf.Sqrt(this.planner.player.awareness.GetPlanetRating(c.ColonizedPlanet, true)) * EVALUATION_OFFER_COLONY_PLANET_RATING;
                float populationRating = c.Population * EVALUATION_OFFER_COLONY_POPULATION_UNIT;
                float structureCost = c.GetStructures().Sum(m => m.GetProductionCost(c.universe)) * EVALUATION_OFFER_COLONY_STRUCTURE_COST;

                return colonyShipCost * EVALUATION_OFFER_COLONY_SHIP_PRODUCTION_COST + planetRating + populationRating + structureCost;
            }
            else if (dealItem is ShareSurveillance)
            {
                return EVALUATION_OFFER_SHARE_SURVEILLANCE;
            }
            else if (dealItem is ShareStarCharts)
            {
                int expectedSystemsFromThem = this.GetExpectedUnknownStarsFromOtherCivilization();
                int expectedPlanetsFromThem = this.GetExpectedUnknownPlanetsFromOtherCivilization();

                // At least 25 even when the rival has nothing new to share.
                return Math.Max(25f, expectedSystemsFromThem * EVALUATION_OFFER_SHARE_CHARTS_PER_STAR + expectedPlanetsFromThem * EVALUATION_OFFER_SHARE_CHARTS_PER_PLANET);
            }
            else if (dealItem is EspionageWarning)
            {
                return EVALUATION_OFFER_ESPIONAGE_WARNING * (1f - this.rivalCiv.GetOathBreakerScore());
            }
            else if (dealItem is SettlementWarning)
            {
                return EVALUATION_OFFER_SETTLEMENT_WARNING * (1f - this.rivalCiv.GetOathBreakerScore());
            }
            else if (dealItem is TechAppTrade)
            {
                TechApplication techApp = SerializedData<TechApplication>.Get((dealItem as TechAppTrade).GetTechAppKey());
                return this.TechAppOfferValue(techApp);
            }
            else if (dealItem is VotePact)
            {
                return this.GetVoteValueAsOffer();
            }
            else if (dealItem is AcceptEmbassy)
            {
                // Full value when an embassy is wanted, half otherwise, both scaled by the rival's
                // reliability.
                if (this.IsTargetAcceptEmbassy())
                {
                    return EVALUATION_OFFER_ACCEPT_EMBASSY * (1f - this.rivalCiv.GetOathBreakerScore());
                }
                else
                {
                    return EVALUATION_OFFER_ACCEPT_EMBASSY / 2 * (1f - this.rivalCiv.GetOathBreakerScore());
                }

            }
            else if (dealItem is GMFSharesExchange)
            {
                return (dealItem as GMFSharesExchange).amount * this.myCiv.GetInterstellarStockExchange().GetSellPrice();
            }
            else if (dealItem is OffensivePact)
            {
                MajorCivilization target = this.myCiv.universe.GetObject((dealItem as OffensivePact).targetCivID) as MajorCivilization;
                // Valued only against a threat or a current enemy: a tenth of the rival's fleet
                // scaled by reliability, doubled for a threat when the rival is a wanted offensive
                // ally. Other targets fall through to 0.
                if (this.planner.player.blackboard.Threats.Contains(target) || this.myCiv.diplomacy.AtWarWith(target))
                {
                    float militaryValue = this.rivalCiv.GetFleetMilitaryRating() * (1f - this.rivalCiv.GetOathBreakerScore()) / 10f;

                    if (this.planner.player.blackboard.Threats.Contains(target) && this.IsTargetOffensiveAlly())
                    {
                        militaryValue *= 2f;
                    }
                    return militaryValue;
                }
            }
            else if (dealItem is ResearchTreaty)
            {
                return (dealItem as ResearchTreaty).reward;
            }
            else if (dealItem is TradeTreaty)
            {
                return (dealItem as TradeTreaty).reward;
            }
            else if (dealItem is OpenBorders)
            {
                if (this.IsTargetOpenBorders())
                {
                    return EVALUATION_OFFER_OPEN_BORDERS;
                }
                else
                {
                    return 0;
                }
            }
            else if (dealItem is NonAggressionPact)
            {
                // Against a threat the value grows with the rival's threat rating; as a wanted
                // pact it is scaled by reliability and pacifism; otherwise it falls through to 0.
                if (this.IsThreat())
                {
                    SP_GeneralStrategy g_strategy = (this.planner.player.strategicPlanner.plan as SP_GeneralStrategy);
                    return EVALUATION_OFFER_NON_AGGRESSION_PACT * g_strategy.GetThreatRating(this.rivalCiv);
                }
                else if (this.IsTargetNonAggressionPact())
                {
                    return EVALUATION_OFFER_NON_AGGRESSION_PACT * (1f - this.rivalCiv.GetOathBreakerScore()) * (0.5f + this.myCiv.personality.pacifist);
                }
            }
            else if (dealItem is DefensivePact)
            {
                if (this.IsTargetDefensiveAlly())
                {
                    float offered_voteValue = this.GetVoteValueAsOffer();
                    // Example: fleet 1000 and oath score 0.2 give 800 / 5 = 160; defensiveness 0.5
                    // keeps 160, and pacifist 0.3 gives 128, unless the vote value is higher.
                    return Math.Max(offered_voteValue, this.rivalCiv.GetFleetMilitaryRating() * (1f - this.rivalCiv.GetOathBreakerScore()) / 5f * (0.5f + this.myCiv.personality.defensiveness) * (0.5f + this.myCiv.personality.pacifist));
                }
                else
                {
                    return 0;
                }
            }
            else if (dealItem is CeaseFire)
            {
                if (!this.IsTargetEnemy())
                {
                    // Example: warmonger 0.4 and pacifist 0.2 give 10000 x 0.6 x 0.7 = 4200. A
                    // target enemy's cease-fire falls through to 0.
                    return EVALUATION_OFFER_CEASE_FIRE_NON_TARGET_ENEMY * (1f - this.rivalCiv.GetWarmongerScore()) * (0.5f + this.myCiv.personality.pacifist);
                }
                // else = cease fire to enemy shouldn't be given by free, practice cost of things to give not only in credits but things to sell to enemy, due to benefits of LST peace
                // giving up gives peace, being defeated gives peace too
            }
            else if (dealItem is PrisonerExchange)
            {
                PrisonerExchange deal = (PrisonerExchange)dealItem;
                // The prisoner must be one of this AI's own agents, looked up by ID.
                return this.myCiv.GetSpyAgents().Where(s => s.ID == deal.prisonerID).First().AgentLevel * 50;
            }
            else
            {
                Debug.LogError("EvaluateDealItemAsOffer: " + dealItem.ToString() + " is not handled!");
            }

            return 0;
        }

        /// <summary>
        /// A pact is strategic only when it matches one of the blackboard's target sets for this
        /// rival.
        /// </summary>
        public bool IsPactStrategic(DealItem item)
        {
            if (item is NonAggressionPact && this.IsTargetNonAggressionPact())
            {
                return true;
            }
            else if (item is DefensivePact && this.IsTargetDefensiveAlly())
            {
                return true;
            }
            else if (item is ResearchTreaty && this.IsTargetResearchProspect())
            {
                return true;
            }
            else if (item is TradeTreaty && this.IsTargetTradeProspect())
            {
                return true;
            }
            else if (item is PrisonerExchange && this.IsTargetTradeSpies())
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Research cost times the per-RP weight, divided by any research speed multiplier, times
        /// the sum of the advisor's category scores weighted by this AI's profiles. The same figure
        /// prices an app whether this AI gives it or gets it.
        /// </summary>
        private float TechAppValue(TechApplication techApp)
        {
            float baseValue = this.myCiv.research.GetTechCostFromApp(techApp) * EVALUATION_OFFER_TECH_APP_TRADE_PER_RP;
            if (this.myCiv.universe.researchSpeed != null)
            {
                baseValue /= this.myCiv.universe.researchSpeed.multiplier;
            }

            float interestValue = 0;
            interestValue += Advisor.EvaluateTechAppMilitary(techApp) * this.planner.player.awareness.GetMilitaryProfile();
            interestValue += Advisor.EvaluateTechAppProduction(techApp) * this.planner.player.awareness.GetEconomyProfile();
            interestValue += Advisor.EvaluateTechAppSocial(techApp) * this.planner.player.awareness.GetSocialProfile();
            interestValue += Advisor.EvaluateTechAppScientific(techApp) * this.planner.player.awareness.GetResearchProfile();

            Client.UCPDebugLog("TechAppValue, GetTechCostFromApp=" + baseValue.ToString() 
                + ", Advisor=" + interestValue.ToString(), "Diplomacy");

            return baseValue * interestValue;
        }

        /// <summary>
        /// Only useful or wanted apps have value. An app whose unlocking technology this AI has
        /// already completed is worth 25 per cent more.
        /// </summary>
        private float TechAppOfferValue(TechApplication techApp)
        {
            if (this.planner.player.civilization.shipBuilder.IsTechAppUseful(techApp)
                || this.planner.player.blackboard.TargetTechApp.Contains(techApp))
            {
                float value = this.TechAppValue(techApp);
                float scalarRequirementCost = 1.0f;

                int scalarOut;
                Technology targetTech = ResearchComponent.FindUnlockingTechnologyByTechApp(techApp, this.myCiv, out scalarOut);
                if (this.myCiv.research.completedResearch.Contains(targetTech))
                {
                    scalarRequirementCost = 1.25f;
                }
                return value * scalarRequirementCost;
            }
            return 0;
        }

        /// <summary>
        /// OffensivePact is refused outright for a wanted defensive ally. For a wanted offensive
        /// ally it is accepted only against a current threat or enemy.
        /// </summary>
        public bool IsDemandStrategic(DealItem item)
        {
            if (item is AcceptEmbassy && this.IsTargetAcceptEmbassy())
            {
                return true;
            }
            else if (item is OpenBorders && this.IsTargetOpenBorders())
            {
                return true;
            }
            if (item is ShareStarCharts && this.IsTargetShareCharts())
            {
                return true;
            }
            if (item is VotePact && this.IsTargetVoteForMe())
            {
                return true;
            }
            if (item is PrisonerExchange && this.IsTargetDemandSpies())
            {
                return true;
            }
            if (item is TechAppTrade && this.IsTargetTechAppTrade())
            {
                TechApplication ta = SerializedData<TechApplication>.Get((item as TechAppTrade).GetTechAppKey());
                if (this.planner.player.civilization.shipBuilder.IsTechAppUseful(ta))
                {
                    return true;
                }
            }
            else if (item is OffensivePact)
            {
                if (IsTargetDefensiveAlly())
                {
                    return false;
                }
                if (IsTargetOffensiveAlly())
                {
                    if (this.planner.player.blackboard.Threats.Any(m => m.ID == (item as OffensivePact).targetCivID) || this.myCiv.diplomacy.AtWarWith(this.myCiv.universe.GetObject((item as OffensivePact).targetCivID) as Civilization))
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Every gift requires an improve-relationship aim. Long-term payments are not listed, so
        /// SendStrategicGifts never drafts them.
        /// </summary>
        public bool IsGiftStrategic(DealItem item)
        {
            if (!this.IsTargetImproveRelationship())
            {
                return false;
            }
            if (item is CreditsPayment)
            {
                return true;
            }
            if (item is TechAppTrade)
            {
                return true;
            }
            if (item is ShareStarCharts)
            {
                return true;
            }
            if (item is GMFSharesExchange)
            {
                return true;
            }
            if (item is PrisonerExchange)
            {
                return true;
            }
            return false;
        }


        public bool CheckIfCovetPlanet(Planet planet)
        {
            MajorCivilization mainCiv = this.planner.player.civilization as MajorCivilization;
            return mainCiv.CheckIfPlanetWouldBeUnderNonSettlementPact(planet);
        }

        /// <summary>
        /// Returns 1 when either side has the repulse perk and 0 when avoiding conflicts. Otherwise
        /// it starts from 1 for a broken no-espionage promise, adds the mission level, scales by (1
        /// - respectful) and halves for a pact and again for an alliance. For example, a broken
        /// promise at level 2 with respectful 0.4 and a pact gives 0.9. The result is not clamped
        /// to 1.
        /// </summary>
        private float CalculateSpyKillChances(Mission foiledMission)
        {
            if ((bool)this.rivalCiv.GetRacialPerkValue("perk_diplomacy_repulse_treaties") || (bool)this.myCiv.GetRacialPerkValue("perk_diplomacy_repulse_treaties"))
            {
                return 1f;
            }

            float retVal = 0;
            if (this.planner.player.blackboard.AvoidAllConflicts)
            {
                return 0;
            }
            if (this.GetRelationship().GetInverseRelationship().HasPromisedNoEspionage())
            {
                retVal = 1;
            }

            retVal += foiledMission.MissionType.Level;

            retVal *= 1 - myCiv.personality.respectful; 

            if (this.GetRelationship().HasNonAggressionPact())
            {
                retVal *= 0.5f;
            }
            if (this.GetRelationship().IsAllied)
            {
                retVal *= 0.5f;
            }

            return retVal;
        }

        /// <summary>
        /// Rolls once per foiled mission to kill its spies, then warns the rival off espionage
        /// once, if no warning is active, broken by them or rejected by them.
        /// </summary>
        public void OnMissionFoiled(List<Mission> foiledMissions)
        {
            if (foiledMissions.Count == 0)
            {
                return;
            }
            Relationship r = this.GetRelationship();

            foreach (Mission m in foiledMissions)
            {
                if (m.IsDeleted()) // safekeeping in case the server is sending all foiled missions to clients for no reason
                {
                    Debug.LogError("T_DiplomacyMajorCiv.OnMissionFoiled, received a Mission that is already deleted!");
                    continue;
                }

                float dieChance = CalculateSpyKillChances(m);

                // Uses the random stream keyed by 0, shared across rivals, not the rival's own
                // stream.
                if (this.myCiv.GetRandom(0).NextFloat() <= dieChance)
                {
                    this.planner.player.Send(new ActionKillSpies(m.ID));
                }
            }

            if (r != null && !r.IsAtWar)
            {
                EspionageWarning normalWarning = r.GetActiveDealItems<EspionageWarning>(r.target.ID).FirstOrDefault();
                EspionageWarning brokenWarning = r.GetDealItemInDealHistory<EspionageWarning>(DealItem.DealItemStatus.BROKEN).Where(m => m.breakerID == r.target.ID).FirstOrDefault();
                EspionageWarning rejectedWarning = r.GetDealItemInDealHistory<EspionageWarning>(DealItem.DealItemStatus.REJECTED).Where(m => m.rejecterID == r.target.ID).FirstOrDefault();

                if (normalWarning == null && brokenWarning == null && rejectedWarning == null && !r.GetInverseRelationship().IsOwnerFatiguedAgainstTarget())
                {
                    // The warning carries the number of missions foiled in this batch.
                    r.WarnOffEspionage(foiledMissions.Count);
                }
            }
        }
        public void OnMissionFoiledSpiesKilled(Mission foiledMission)
        {
            MajorCivilization mainCiv = (MajorCivilization)this.planner.player.civilization;
            MajorCivilization theTarget = foiledMission.TargetEmpire;
            Relationship r = mainCiv.GetRelationshipWith(theTarget);

            if (r != null)
            {
                this.planner.player.Send(new ActionAffectDisposition(r, 1.0f, Relationship.DispositionChangeReason.SPY_ELIMINATED));
            }
        }

        public void OnForeignClaimedSystem(Star star)
        {

        }

        /// <summary>
        /// Demands items from the rival's side worth the given value. It fails without sending when
        /// the rival is fatigued or its side cannot be filled.
        /// </summary>
        internal bool DemandTribute(float value)
        {
            Relationship r = this.GetRelationship();
            if (r.GetInverseRelationship().IsOwnerFatiguedAgainstTarget())
            {
                return false;
            }

            Deal d = new Deal(this.myCiv, this.rivalCiv);
            d = GenerateDemand(d, value);
            if (d == null)
            {
                return false;
            }
            Relationship.DealProposalType type = Relationship.DealProposalType.THREATEN_DEMAND;
            r.OfferDeal(type, d);
            return true;
        }

        /// <summary>
        /// Sends the colony demand unpadded; it fails only on an empty list or rival fatigue.
        /// </summary>
        internal bool DemandColonies(List<Colony> colonies)
        {
            if (colonies.Count() == 0)
            {
                return false;
            }
            Relationship r = this.GetRelationship();
            if (r.GetInverseRelationship().IsOwnerFatiguedAgainstTarget())
            {
                return false;
            }

            Deal d = this.PrepareDraftDemandColonies(colonies);
            Relationship.DealProposalType type = Relationship.DealProposalType.THREATEN_DEMAND;
            r.OfferDeal(type, d);

            return true;
        }

        internal Deal PrepareDraftDemandColonies(List<Colony> colonies)
        {
            Deal d = new Deal(this.myCiv, this.rivalCiv);
            foreach (Colony c in colonies)
            {
                DealItem dealItem;
                dealItem = new GiveColony(c);
                d.AddItem(dealItem, Deal.ItemSide.Demand);
            }
            return d;
        }

        /// <summary>
        /// Both sides pledge war on the same target, so no padding is added.
        /// </summary>
        internal Deal PrepareDraftOfferSymmetricDeclareWarAgainst(MajorCivilization target)
        {
            Deal d = new Deal(this.myCiv, this.rivalCiv);
            d.AddItem(new OffensivePact(target), Deal.ItemSide.Demand);
            d.AddItem(new OffensivePact(target), Deal.ItemSide.Offer);
            return d;
        }

        /// <summary>
        /// Asks the rival to join the war, and pads this AI's own side up to what the pact is worth
        /// to it.
        /// </summary>
        internal Deal PrepareDraftDemandDeclareWarAgainstWithOffer(MajorCivilization target)
        {
            Deal d = new Deal(this.myCiv, this.rivalCiv);
            OffensivePact targetedPact = new OffensivePact(target);
            d.AddItem(new OffensivePact(target), Deal.ItemSide.Demand);

            float value = this.EvaluateDealItemAsOffer(targetedPact);

            d = ImproveOffer(d, value);
            return d;
        }

        /// <summary>
        /// Asks for this AI's captured agent back and pays up to the agent's value to this AI.
        /// </summary>
        internal Deal PrepareDraftPrisonerExchange(SpyAgent prisoner)
        {
            Deal d = new Deal(this.myCiv, this.rivalCiv);
            DealItem item = new PrisonerExchange(prisoner);

            d.AddItem(item, Deal.ItemSide.Demand);

            float value = this.EvaluateDealItemAsOffer(item);

            d = this.ImproveOffer(d, value);
            return d;
        }

        internal Deal PrepareDraftDemandVoteForMe()
        {
            Deal d = new Deal(this.myCiv, this.rivalCiv);
            d.AddItem(new VotePact(this.rivalCiv, this.myCiv), Deal.ItemSide.Demand);


            return d;
        }

        /// <summary>
        /// Offers this AI's own charts in return when they are available. Otherwise it pays up to
        /// what the rival's charts are worth to this AI.
        /// </summary>
        public Deal PrepareDraftShareCharts()
        {
            Relationship relationship = this.GetRelationship();
            Deal d = new Deal(this.myCiv, rivalCiv);
            ShareStarCharts demand = new ShareStarCharts();
            d.TryToAddItem(relationship, demand, Deal.ItemSide.Demand);
            ShareStarCharts re_offer = new ShareStarCharts();
            if (re_offer.IsAvailable(relationship))
            {
                d.TryToAddItem(this.GetRelationship(), re_offer, Deal.ItemSide.Offer);
            }
            else
            {
                int payment = (int)this.EvaluateDealItemAsOffer(demand);
                d = this.ImproveOfferRelative(d, payment);
            }

            return d;
        }

        /// <summary>
        /// Returns null when the item's immediate credit cost is not authorized, so the caller
        /// moves to another candidate.
        /// </summary>
        public Deal PrepareDraftSymmetricDealDraft(DealItem dealItem)
        {
            float immediateCreditCost = dealItem.GetImmediateCreditCost();
            if (immediateCreditCost > 0 && !this.planner.player.economyManager.IsExpenseAuthorized(immediateCreditCost, dealItem))
            {
                return null;
            }

            Deal d = new Deal(this.myCiv, this.rivalCiv);
            d.AddItem(dealItem, Deal.ItemSide.Offer);

            return d;
        }

        /// <summary>
        /// Names aside, this drafts a demand for the prisoner and then asks the rival to add items
        /// worth the prisoner's demand price. It returns null when that cannot be met.
        /// </summary>
        public Deal PrepareDraftDemandPrisonerExchange(DealItem dealItem)
        {
            Deal d = new Deal(this.myCiv, this.rivalCiv);
            d.AddItem(dealItem, Deal.ItemSide.Demand);

            float value = this.EvaluateDealItemAsDemand(dealItem);

            d = this.GenerateDemand(d, value);
            return d;
        }

        /// <summary>
        /// Returns null when the rival cannot accept an embassy. It offers a matching embassy when
        /// possible, else pays 5 when that expense is authorized, else gives up.
        /// </summary>
        private Deal PrepareDraftAcceptEmbassy()
        {
            Deal d = new Deal(this.myCiv, this.rivalCiv);
            Relationship relationship = this.GetRelationship();

            AcceptEmbassy demand = new AcceptEmbassy(this.rivalCiv, this.myCiv);
            if (!demand.IsAvailable(relationship.GetInverseRelationship()))
            {
                Client.LogWarning("AI tried to demand an Accept Embassy, and it didn't could.");
                return null;
            }
            d.AddItem(demand, Deal.ItemSide.Demand);

            if (!relationship.HasAcceptEmbassy())
            {
                AcceptEmbassy re_offer = new AcceptEmbassy(this.myCiv, this.rivalCiv);
                if (re_offer.IsAvailable(relationship))
                {
                    d.AddItem(re_offer, Deal.ItemSide.Offer);
                }
                else if (this.planner.player.economyManager.IsExpenseAuthorized(5, Civilization.TransactionType.EMBASSY))
                {
                    d = this.ImproveOfferRelative(d, 5.0f);
                }
                else
                {
                    d = null;
                }
            }
            else if (this.planner.player.economyManager.IsExpenseAuthorized(5, Civilization.TransactionType.EMBASSY))
            {
                d = this.ImproveOfferRelative(d, 5.0f);
            }
            else
            {
                d = null;
            }

            return d;
        }

        /// <summary>
        /// Offers open borders in return when possible, else pays 100 when that expense is
        /// authorized, else gives up. The demand is added only when the rival can grant it.
        /// </summary>
        private Deal PrepareDraftOpenBorders()
        {
            Deal d = new Deal(this.myCiv, this.rivalCiv);
            Relationship relationship = this.GetRelationship();

            OpenBorders demand = new OpenBorders();
            if (demand.IsAvailable(relationship.GetInverseRelationship()))
            {
                d.AddItem(demand, Deal.ItemSide.Demand);
            }

            if (!relationship.HasOpenBorders())
            {
                OpenBorders re_offer = new OpenBorders();
                if (re_offer.IsAvailable(relationship))
                {
                    d.AddItem(re_offer, Deal.ItemSide.Offer);
                }
                else if (this.planner.player.economyManager.IsExpenseAuthorized(100, Civilization.TransactionType.OPEN_BORDERS))
                {
                    d = this.ImproveOfferRelative(d, 100.0f);
                }
                else
                {
                    d = null;
                }
            }
            else if (this.planner.player.economyManager.IsExpenseAuthorized(100, Civilization.TransactionType.OPEN_BORDERS))
            {
                d = this.ImproveOfferRelative(d, 100.0f);
            }
            else
            {
                d = null;
            }

            return d;
        }

        /// <summary>
        /// Offers one of this AI's shareable apps, chosen at random, in return, plus credits when
        /// the demanded app is worth at least three times the offered one. With nothing to offer,
        /// it pays half the demanded app's value. Unauthorized payments cancel the draft.
        /// </summary>
        private Deal PrepareDraftTradeTechDeal(TechApplication techApp, GameRandom rnd)
        {
            Deal d = new Deal(this.myCiv, this.rivalCiv);

            TechAppTrade dealItemDemand = new TechAppTrade(techApp);
            d.AddItem(dealItemDemand, Deal.ItemSide.Demand);


            List<TechApplication> reOfferApps = this.GetRelationship().GetOwnerTechnologyApplicationToShare().OrderByDescending(m => this.myCiv.research.GetTechCostFromApp(m)).ToList();

            // if I can't bring a balanced item, I pay some ballance!
            if (reOfferApps.Count() > 0)
            {
                TechApplication theOfferedApp = reOfferApps[rnd.Next(reOfferApps.Count())];

                TechAppTrade dealItemOffer = new TechAppTrade(theOfferedApp);
                d.AddItem(dealItemOffer, Deal.ItemSide.Offer);

                // take into consideration if offering (AI thinks it is trying to sell stuff to me) can sell on interstellar and if research is valuable
                if (this.TechAppOfferValue(techApp) >= 3f* this.EvaluateDealItemAsOffer(dealItemOffer))
                {
                    // By operator precedence this is the demanded value minus half the offered
                    // value. For example, 900 and 200 give 800 credits.
                    int ballanceValue = (int)(this.EvaluateDealItemAsOffer(dealItemDemand) - this.EvaluateDealItemAsOffer(dealItemOffer) / 2.0f);
                    if (ballanceValue > 0 && this.planner.player.economyManager.IsExpenseAuthorized(ballanceValue, Civilization.TransactionType.TECH_TRADE))
                    {
                        d.AddItem(new CreditsPayment(ballanceValue), Deal.ItemSide.Offer);
                    }
                    else
                    {
                        d = null;
                    }
                }

            }
            else
            {
                int ballanceValue = (int)(this.EvaluateDealItemAsOffer(dealItemDemand) / 2.0f);
                if (ballanceValue > 0 && this.planner.player.economyManager.IsExpenseAuthorized(ballanceValue, Civilization.TransactionType.TECH_TRADE))
                {
                    d.AddItem(new CreditsPayment(ballanceValue), Deal.ItemSide.Offer);
                }
                else
                {
                    d = null;
                }
            }
            return d;
        }


        /// <summary>
        /// A credit gift goes out only if the economy manager authorizes the amount.
        /// </summary>
        private Deal PrepareDraftGiftCredits(int credits)
        {
            if (!this.planner.player.economyManager.IsExpenseAuthorized(credits, Civilization.TransactionType.GIFT))
            {
                return null;
            }

            Deal d = new Deal(this.myCiv, this.rivalCiv);
            d.AddItem(new CreditsPayment(credits), Deal.ItemSide.Offer);


            return d;
        }

        private Deal PrepareDraftGiftLongTermPayment(int longTermPayment)
        {
            Deal d = new Deal(this.myCiv, this.rivalCiv);
            d.AddItem(new LongTermPayment(longTermPayment), Deal.ItemSide.Offer);

            return d;
        }

        private Deal PrepareDraftGiftGMFShares(int amount)
        {
            Deal d = new Deal(this.myCiv, this.rivalCiv);
            d.AddItem(new GMFSharesExchange(amount), Deal.ItemSide.Offer);

            return d;
        }
        internal Deal PrepareDraftGiftPrisonerExchange(SpyAgent prisoner)
        {
            Deal d = new Deal(this.myCiv, this.rivalCiv);
            DealItem item = new PrisonerExchange(prisoner);

            d.AddItem(item, Deal.ItemSide.Offer);

            return d;
        }

        private Deal PrepareDraftGiftShareCharts()
        {
            Deal d = new Deal(this.myCiv, this.rivalCiv);
            d.AddItem(new ShareStarCharts(), Deal.ItemSide.Offer);


            return d;
        }

        private Deal PrepareDraftGiftTechApp(TechApplication techApp)
        {
            Deal d = new Deal(this.myCiv, this.rivalCiv);
            d.AddItem(new TechAppTrade(techApp), Deal.ItemSide.Offer);


            return d;
        }

        /// <summary>
        /// Votes for the rival when allied, or when an active vote pact exists whose sender is the
        /// relationship's owner.
        /// </summary>
        public bool EvaluateVoteTo()
        {
            Relationship r = this.GetRelationship();
            if (r == null)
            {
                return false;
            }

            if (r.IsAllied)
            {
                return true;
            }

            VotePact votePactFiledByRival = r.GetActiveDealItems<VotePact>().Where(m => m.fromID == r.owner.ID).FirstOrDefault();
            if (votePactFiledByRival != null)
            {
                return true;
            }

            return false;
        }

        public void OnHonoredAVotePact(MajorCivilization majorCivilization)
        {
            this.planner.player.Send(new ActionAffectDisposition(this.GetRelationship(), 1.0f, Relationship.DispositionChangeReason.VOTE_PACT_HONORED));
        }

        public void OnBombardedWithBiologicalWeaponsBy(MajorCivilization majorCivilization)
        {
        }

        /// <summary>
        /// Warns about biological weapons at most once every 10 turns. The first warning's wording
        /// depends on disposition, and later ones are repeats.
        /// </summary>
        public void ReactToKnownCivilizationUseBiologicalWeapons(MajorCivilization majorcivilization)
        {
            AudienceEvent.TypeKey typeKey = AudienceEvent.TypeKey.FRIENDLY;
            if (this.GetRelationship().lastBiobombWarningTurn == -1)
            {
                if (this.GetRelationship().GetCurrentDisposition() <= 0)
                {
                    typeKey = AudienceEvent.TypeKey.HOSTILE;
                }
                else
                {
                    typeKey = AudienceEvent.TypeKey.FRIENDLY;
                }
            }
            else
            {
                typeKey = AudienceEvent.TypeKey.MEMORY_REPEAT;
                if (this.GetRelationship().universe.turn - this.GetRelationship().lastBiobombWarningTurn <= 10)
                {
                    return;
                }
            }

            this.GetRelationship().lastBiobombWarningTurn = this.GetRelationship().universe.turn;
            AudienceEvent.TextContext context = new AudienceEvent.TextContext(this.GetRelationship().owner.race.filename, this.GetRelationship().owner.Name);
            AudienceEvent.AudienceEventData questParameters = new AudienceEvent.AudienceEventData(AudienceEvent.EventKey.AUDIENCE_WARNING, typeKey, AudienceEvent.ContextKey.BIOWEAPONS, context);
            this.planner.player.Send(new ActionSimpleAudience(this.GetRelationship(), questParameters));
        }

        public void OnPlanetDestroyedWithStellarConverter(MajorCivilization majorcivilization)
        {
        }

        public void ReactToKnownCivilizationUseStellarConverter(MajorCivilization majorcivilization)
        {
        }

        /// <summary>
        /// Lowers disposition when the rival deals with a civilization this AI is at war with.
        /// Promised pacts, pure demands and gifts received by the rival are exempt.
        /// </summary>
        public void OnKnownCivilizationMakeDeal(Deal deal)
        {
            Relationship relationship = this.GetRelationship();
            MajorCivilization nonRivalCiv = this.rivalCiv == deal.sender ? deal.receiver : deal.sender;

            if (myCiv.diplomacy.AtWarWith(nonRivalCiv))
            {
                if (deal.IsKeepPromiseDefensivePact())
                {
                    return;
                }

                if (deal.IsKeepPromiseOffensivePact())
                {
                    return;
                }

                if (deal.IsPureDemand())
                {
                    return;
                }
                if (deal.IsGift() && deal.receiver == this.rivalCiv)
                {
                    return; // don't punish for gifts received
                }

                float dispositionPunishment = 1.0f;
                this.planner.player.Send(new ActionAffectDisposition(relationship, dispositionPunishment, Relationship.DispositionChangeReason.MADE_DEAL_WITH_ENEMY));

                int idTarget = -1;
                if (deal.HasItemOffensivePact())
                {
                    idTarget = (deal.GetItem(typeof(OffensivePact), Deal.ItemSide.Offer) as OffensivePact).targetCivID;
                }

                // Warns only when not threatened, when the deal's offensive pact does not target
                // this AI, when no warning about this rival has been given, at peace, and when no
                // friendship is being sought.
                if (relationship.GetDiplomaticTone() != Relationship.DiplomaticTone.THREATENED
                    && relationship.owner.ID != idTarget
                    && !relationship.alreadyWarnedDealWithEnemy.Contains(this.rivalCiv) && !relationship.IsAtWar && !this.IsTargetImproveRelationship())
                {
                    AudienceEvent.TextContext context = new AudienceEvent.TextContext(this.myCiv.race.filename, this.myCiv.Name, new string[] { nonRivalCiv.race.key }, new string[] { nonRivalCiv.race.filename }, new string[] { nonRivalCiv.race.Name });
                    AudienceEvent.TypeKey typeKey = AudienceEvent.GetTypeKey(relationship.GetDiplomaticTone());
                    AudienceEvent.AudienceEventData questParameters = new AudienceEvent.AudienceEventData(AudienceEvent.EventKey.AUDIENCE_WARNING, typeKey, AudienceEvent.ContextKey.ENEMIES, context);
                    this.planner.player.Send(new ActionSimpleAudience(this.GetRelationship(), questParameters));
                }
            }
        }

        public void OnDispositionChanged()
        {
            this.planner.player.Send(new ActionSetDiplomaticTone(this.GetRelationship(), this.GetDiplomaticTone()));
        }

        /// <summary>
        /// The label checks run in priority order: extinct, unknown, target at war, target at
        /// peace, war, ally, open borders, non-aggression. The disposition is shown as a rounded
        /// percentage.
        /// </summary>
        public override string ToString()
        {
            Relationship r = GetRelationship();
            if (!this.rivalCiv.IsAlive)
            {
                return "[Extinct] " + this.rivalCiv.Name;
            }

            if (!myCiv.HasRelationshipWith(this.rivalCiv))
            {
                return "[Unknown] " + this.rivalCiv.Name;
            }

            if (this.IsTargetEnemy() && r.IsAtWar)
            {
                return "[Target at war] " + this.rivalCiv.Name + " (" + Utils.ClampDecimals(r.GetCurrentDisposition() * 100, 0) + "%)";
            }

            if (this.IsTargetEnemy() && !r.IsAtWar)
            {
                return "[Target not at war] " + this.rivalCiv.Name + " (" + Utils.ClampDecimals(r.GetCurrentDisposition() * 100, 0) + "%)";
            }

            if (r.IsAtWar)
            {
                return "[Non-target at war] " + this.rivalCiv.Name + " (" + Utils.ClampDecimals(r.GetCurrentDisposition() * 100, 0) + "%)";
            }

            if (r.IsAllied)
            {
                return "[Ally] " + this.rivalCiv.Name + " (" + Utils.ClampDecimals(r.GetCurrentDisposition() * 100, 0) + "%)";
            }

            if (r.HasOpenBorders())
            {
                return "[Open Borders] " + this.rivalCiv.Name + " (" + Utils.ClampDecimals(r.GetCurrentDisposition() * 100, 0) + "%)";
            }
            if (r.HasNonAggressionPact())
            {
                return "[Non-Aggression] " + this.rivalCiv.Name + " (" + Utils.ClampDecimals(r.GetCurrentDisposition() * 100, 0) + "%)";
            }

            return "[] " + this.rivalCiv.Name + " (" + Utils.ClampDecimals(r.GetCurrentDisposition() * 100, 0) + "%)";
        }

        /// <summary>
        /// Overwrites the static tuning values for all instances from a YAML mapping whose keys
        /// match the field names exactly. The two turn delays parse as integers and the rest as
        /// floats.
        /// </summary>
        public static void DeSerializeGlobalMapping(QiHe.Yaml.Grammar.Mapping source)
        {
            if (source == null)
            {
                Client.LogError("Unable to deserialize null mapping");
                return;
            }

            foreach (var item in source.Entries)
            {
                // TRIBUTE_TURN_BAILOUT, MINIMUM_RESOURCE_COST_FOR_TRADE,
                // TURN_THRESHOLD_FOR_DEFENSIVE_WAR_ACT and
                // DISPOSITION_THRESHOLD_SEND_WARNING_BIOWEAPONS have no case here, so they keep
                // their initial values.
                switch (((QiHe.Yaml.Grammar.Scalar)item.Key).Text)
                {
                    case "DIPLOMACY_MIN_TURN_DELAY_ALL_DEALS":
                        T_DiplomacyMajorCiv.DIPLOMACY_MIN_TURN_DELAY_ALL_DEALS = Int32.Parse(item.Value.ToString());
                        break;
                    case "DIPLOMACY_MIN_TURN_DELAY_SAME_DEAL":
                        T_DiplomacyMajorCiv.DIPLOMACY_MIN_TURN_DELAY_SAME_DEAL = Int32.Parse(item.Value.ToString());
                        break;

                    case "DISPOSITION_THRESHOLD_NON_AGGRESSION_PACT":
                        T_DiplomacyMajorCiv.DISPOSITION_THRESHOLD_NON_AGGRESSION_PACT = Utils.ParseFloat(item.Value.ToString());
                        break;
                    case "DISPOSITION_THRESHOLD_DEFENSIVE_PACT":
                        T_DiplomacyMajorCiv.DISPOSITION_THRESHOLD_DEFENSIVE_PACT = Utils.ParseFloat(item.Value.ToString());
                        break;
                    case "DISPOSITION_THRESHOLD_OFFENSIVE_PACT":
                        T_DiplomacyMajorCiv.DISPOSITION_THRESHOLD_OFFENSIVE_PACT = Utils.ParseFloat(item.Value.ToString());
                        break;
                    case "DISPOSITION_THRESHOLD_RESEARCH_AGREEMENT":
                        T_DiplomacyMajorCiv.DISPOSITION_THRESHOLD_RESEARCH_AGREEMENT = Utils.ParseFloat(item.Value.ToString());
                        break;
                    case "DISPOSITION_THRESHOLD_TRADE_AGREEMENT":
                        T_DiplomacyMajorCiv.DISPOSITION_THRESHOLD_TRADE_AGREEMENT = Utils.ParseFloat(item.Value.ToString());
                        break;
                    case "DISPOSITION_THRESHOLD_SHARE_CHARTS":
                        T_DiplomacyMajorCiv.DISPOSITION_THRESHOLD_SHARE_CHARTS = Utils.ParseFloat(item.Value.ToString());
                        break;
                    case "DISPOSITION_THRESHOLD_ACCEPT_EMBASSY":
                        T_DiplomacyMajorCiv.DISPOSITION_THRESHOLD_ACCEPT_EMBASSY = Utils.ParseFloat(item.Value.ToString());
                        break;
                    case "DISPOSITION_THRESHOLD_OPEN_BORDERS":
                        T_DiplomacyMajorCiv.DISPOSITION_THRESHOLD_OPEN_BORDERS = Utils.ParseFloat(item.Value.ToString());
                        break;
                    case "DISPOSITION_THRESHOLD_TECH_TRADE":
                        T_DiplomacyMajorCiv.DISPOSITION_THRESHOLD_TECH_TRADE = Utils.ParseFloat(item.Value.ToString());
                        break;

                    case "EVALUATION_DEMAND_COLONY_SHIP_PRODUCTION_COST":
                        T_DiplomacyMajorCiv.EVALUATION_DEMAND_COLONY_SHIP_PRODUCTION_COST = Utils.ParseFloat(item.Value.ToString());
                        break;
                    case "EVALUATION_DEMAND_COLONY_PLANET_RATING":
                        T_DiplomacyMajorCiv.EVALUATION_DEMAND_COLONY_PLANET_RATING = Utils.ParseFloat(item.Value.ToString());
                        break;
                    case "EVALUATION_DEMAND_COLONY_POPULATION_UNIT":
                        T_DiplomacyMajorCiv.EVALUATION_DEMAND_COLONY_POPULATION_UNIT = Utils.ParseFloat(item.Value.ToString());
                        break;
                    case "EVALUATION_DEMAND_COLONY_STRUCTURE_COST":
                        T_DiplomacyMajorCiv.EVALUATION_DEMAND_COLONY_STRUCTURE_COST = Utils.ParseFloat(item.Value.ToString());
                        break;
                    case "EVALUATION_DEMAND_OPEN_BORDERS":
                        T_DiplomacyMajorCiv.EVALUATION_DEMAND_OPEN_BORDERS = Utils.ParseFloat(item.Value.ToString());
                        break;
                    case "EVALUATION_DEMAND_SHARE_CHARTS_PER_STAR":
                        T_DiplomacyMajorCiv.EVALUATION_DEMAND_SHARE_CHARTS_PER_STAR = Utils.ParseFloat(item.Value.ToString());
                        break;
                    case "EVALUATION_DEMAND_SHARE_CHARTS_PER_PLANET":
                        T_DiplomacyMajorCiv.EVALUATION_DEMAND_SHARE_CHARTS_PER_PLANET = Utils.ParseFloat(item.Value.ToString());
                        break;
                    case "EVALUATION_DEMAND_SHARE_CHARTS_PER_OWN_COLONY":
                        T_DiplomacyMajorCiv.EVALUATION_DEMAND_SHARE_CHARTS_PER_OWN_COLONY = Utils.ParseFloat(item.Value.ToString());
                        break;
                    case "EVALUATION_DEMAND_SHARE_SURVEILLANCE":
                        T_DiplomacyMajorCiv.EVALUATION_DEMAND_SHARE_SURVEILLANCE = Utils.ParseFloat(item.Value.ToString());
                        break;
                    case "EVALUATION_DEMAND_ESPIONAGE_WARNING":
                        T_DiplomacyMajorCiv.EVALUATION_DEMAND_ESPIONAGE_WARNING = Utils.ParseFloat(item.Value.ToString());
                        break;
                    case "EVALUATION_DEMAND_SETTLEMENT_WARNING":
                        T_DiplomacyMajorCiv.EVALUATION_DEMAND_SETTLEMENT_WARNING = Utils.ParseFloat(item.Value.ToString());
                        break;
                    case "EVALUATION_DEMAND_RESOURCE_BASE":
                        T_DiplomacyMajorCiv.EVALUATION_DEMAND_RESOURCE_BASE = Utils.ParseFloat(item.Value.ToString());
                        break;
                    case "EVALUATION_DEMAND_CEASE_FIRE_TARGET_ENEMY":
                        T_DiplomacyMajorCiv.EVALUATION_DEMAND_CEASE_FIRE_TARGET_ENEMY = Utils.ParseFloat(item.Value.ToString());
                        break;
                    case "EVALUATION_DEMAND_GALACTIC_COUNCIL_PER_CENT":
                        T_DiplomacyMajorCiv.EVALUATION_DEMAND_GALACTIC_COUNCIL_PER_CENT = Utils.ParseFloat(item.Value.ToString());
                        break;
                    case "EVALUATION_DEMAND_TECH_APP_TRADE_PER_RP":
                        T_DiplomacyMajorCiv.EVALUATION_DEMAND_TECH_APP_TRADE_PER_RP = Utils.ParseFloat(item.Value.ToString());
                        break;
                    case "EVALUATION_DEMAND_ACCEPT_EMBASSY":
                        T_DiplomacyMajorCiv.EVALUATION_DEMAND_ACCEPT_EMBASSY = Utils.ParseFloat(item.Value.ToString());
                        break;
                    case "EVALUATION_DEMAND_NON_AGGRESSION_PACT":
                        T_DiplomacyMajorCiv.EVALUATION_DEMAND_NON_AGGRESSION_PACT = Utils.ParseFloat(item.Value.ToString());
                        break;
                    case "EVALUATION_DEMAND_BAD_DISPOSITION_MULTIPLIER":
                        T_DiplomacyMajorCiv.EVALUATION_DEMAND_BAD_DISPOSITION_MULTIPLIER = Utils.ParseFloat(item.Value.ToString());
                        break;
                    case "EVALUATION_DEMAND_GOOD_DISPOSITION_DIVISOR":
                        T_DiplomacyMajorCiv.EVALUATION_DEMAND_GOOD_DISPOSITION_DIVISOR = Utils.ParseFloat(item.Value.ToString());
                        break;

                    case "EVALUATION_OFFER_DEFENSIVE_PACT_MULTIPLIER":
                        T_DiplomacyMajorCiv.EVALUATION_OFFER_DEFENSIVE_PACT_MULTIPLIER = Utils.ParseFloat(item.Value.ToString());
                        break;
                    case "EVALUATION_OFFER_COLONY_SHIP_PRODUCTION_COST":
                        T_DiplomacyMajorCiv.EVALUATION_OFFER_COLONY_SHIP_PRODUCTION_COST = Utils.ParseFloat(item.Value.ToString());
                        break;
                    case "EVALUATION_OFFER_COLONY_PLANET_RATING":
                        T_DiplomacyMajorCiv.EVALUATION_OFFER_COLONY_PLANET_RATING = Utils.ParseFloat(item.Value.ToString());
                        break;
                    case "EVALUATION_OFFER_COLONY_POPULATION_UNIT":
                        T_DiplomacyMajorCiv.EVALUATION_OFFER_COLONY_POPULATION_UNIT = Utils.ParseFloat(item.Value.ToString());
                        break;
                    case "EVALUATION_OFFER_COLONY_STRUCTURE_COST":
                        T_DiplomacyMajorCiv.EVALUATION_OFFER_COLONY_STRUCTURE_COST = Utils.ParseFloat(item.Value.ToString());
                        break;
                    case "EVALUATION_OFFER_OPEN_BORDERS":
                        T_DiplomacyMajorCiv.EVALUATION_OFFER_OPEN_BORDERS = Utils.ParseFloat(item.Value.ToString());
                        break;
                    case "EVALUATION_OFFER_SHARE_SURVEILLANCE":
                        T_DiplomacyMajorCiv.EVALUATION_OFFER_SHARE_SURVEILLANCE = Utils.ParseFloat(item.Value.ToString());
                        break;
                    case "EVALUATION_OFFER_SHARE_CHARTS_PER_STAR":
                        T_DiplomacyMajorCiv.EVALUATION_OFFER_SHARE_CHARTS_PER_STAR = Utils.ParseFloat(item.Value.ToString());
                        break;
                    case "EVALUATION_OFFER_SHARE_CHARTS_PER_PLANET":
                        T_DiplomacyMajorCiv.EVALUATION_OFFER_SHARE_CHARTS_PER_PLANET = Utils.ParseFloat(item.Value.ToString());
                        break;
                    case "EVALUATION_OFFER_ESPIONAGE_WARNING":
                        T_DiplomacyMajorCiv.EVALUATION_OFFER_ESPIONAGE_WARNING = Utils.ParseFloat(item.Value.ToString());
                        break;
                    case "EVALUATION_OFFER_SETTLEMENT_WARNING":
                        T_DiplomacyMajorCiv.EVALUATION_OFFER_SETTLEMENT_WARNING = Utils.ParseFloat(item.Value.ToString());
                        break;
                    case "EVALUATION_OFFER_CEASE_FIRE_NON_TARGET_ENEMY":
                        T_DiplomacyMajorCiv.EVALUATION_OFFER_CEASE_FIRE_NON_TARGET_ENEMY = Utils.ParseFloat(item.Value.ToString());
                        break;
                    case "EVALUATION_OFFER_GALACTIC_COUNCIL_PER_CENT_IF_CANDIDATE":
                        T_DiplomacyMajorCiv.EVALUATION_OFFER_GALACTIC_COUNCIL_PER_CENT_IF_CANDIDATE = Utils.ParseFloat(item.Value.ToString());
                        break;
                    case "EVALUATION_OFFER_TECH_APP_TRADE_PER_RP":
                        T_DiplomacyMajorCiv.EVALUATION_OFFER_TECH_APP_TRADE_PER_RP = Utils.ParseFloat(item.Value.ToString());
                        break;
                    case "EVALUATION_OFFER_ACCEPT_EMBASSY":
                        T_DiplomacyMajorCiv.EVALUATION_OFFER_ACCEPT_EMBASSY = Utils.ParseFloat(item.Value.ToString());
                        break;
                    case "EVALUATION_OFFER_NON_AGGRESSION_PACT":
                        T_DiplomacyMajorCiv.EVALUATION_OFFER_NON_AGGRESSION_PACT = Utils.ParseFloat(item.Value.ToString());
                        break;
                    case "COLD_WAR_DISPOSITION_THRESHOLD":
                        T_DiplomacyMajorCiv.COLD_WAR_DISPOSITION_THRESHOLD = Utils.ParseFloat(item.Value.ToString());
                        break;
                    case "DISPOSITION_THRESHOLD_KILL_SCOUTS":
                        T_DiplomacyMajorCiv.DISPOSITION_THRESHOLD_KILL_SCOUTS = Utils.ParseFloat(item.Value.ToString());
                        break;
                    // An unknown key is logged and skipped; the remaining entries are still
                    // applied.
                    default:
                        Client.LogError("Unknown field " + ((QiHe.Yaml.Grammar.Scalar)item.Key).Text);
                        break;

                }
            }
        }
    }
}
