/*
 * Splits an AI civilization's credits into seven named reserves and approves or rejects spending
 * against them. It also divides the civilization's fleet support into per-role command-point
 * budgets. Each PreUpdate takes the credits not yet held in reserves and adds a
 * personality-weighted share to every reserve, clamping each reserve at zero. IsExpenseAuthorized
 * maps a buildable, deal item or transaction type to a TransactionType and compares the amount
 * with AuthorizedExpenseAmount. On approval, OnCreditsSpent deducts the amount from the reserve
 * picked by GetReserveTypeForTransaction, which is not always the reserve the limit was read from.
 * PreUpdate must run once before any reserve lookup, because the lookups index the dictionary
 * directly.
 */
using System;
using Backend;
using UnityEngine;
using System.Collections.Generic;
using System.Linq;
using Backend.Civilizations;
using Backend.Core;
using Backend.Diplomacy;
using Backend.Fleets;
using Backend.Settlements;
using AI;

namespace AI
{
    [GameData(order = 2)]
    public class EconomyManager
    {
        /// <summary>
        /// Each value is a key in reserves. PreUpdate creates all seven keys, and the other methods
        /// read them with the dictionary indexer.
        /// </summary>
        public enum ReserveType
        {
            GENERAL,
            ECONOMIC,
            MILITARY,
            DIPLOMATIC,
            RESEARCH,
            ESPIONAGE,
            LEADERSHIP
        }

        public AIPlayer player;
        /// <summary>
        /// Credits held back per category. The values sum to GetRequiredReserves. OnCreditsSpent
        /// can push a value below zero, and it stays negative until the next PreUpdate clamps it.
        /// </summary>
        public Dictionary<ReserveType, float> reserves = new Dictionary<ReserveType, float> ();

        /// <summary>
        /// Leaves player null. Every method except Update dereferences player, so it must be
        /// assigned before use.
        /// </summary>
        public EconomyManager()
        {

        }
        public EconomyManager(AIPlayer player)
        {
            this.player = player;
        }

        /// <summary>
        /// Requires player.civilization to be a MajorCivilization. Otherwise civ is null and
        /// reading civ.personality throws.
        /// </summary>
        public void PreUpdate()
        {
            MajorCivilization civ = player.civilization as MajorCivilization;
            // Creates any missing key at zero so that the += steps below and the indexers
            // elsewhere never throw KeyNotFoundException.
            if (!reserves.ContainsKey(ReserveType.GENERAL))
                reserves[ReserveType.GENERAL] = 0;
            if (!reserves.ContainsKey(ReserveType.ECONOMIC))
                reserves[ReserveType.ECONOMIC] = 0;
            if (!reserves.ContainsKey(ReserveType.MILITARY))
                reserves[ReserveType.MILITARY] = 0;
            if (!reserves.ContainsKey(ReserveType.DIPLOMATIC))
                reserves[ReserveType.DIPLOMATIC] = 0;
            if (!reserves.ContainsKey(ReserveType.RESEARCH))
                reserves[ReserveType.RESEARCH] = 0;
            if (!reserves.ContainsKey(ReserveType.ESPIONAGE))
                reserves[ReserveType.ESPIONAGE] = 0;
            if (!reserves.ContainsKey(ReserveType.LEADERSHIP))
                reserves[ReserveType.LEADERSHIP] = 0;

            float requiredReserves = this.GetRequiredReserves();
            // Credits not yet held in any reserve. This is negative when reserves exceed credits,
            // and the shares below then shrink every reserve.
            float excessMoney = player.civilization.billionCredits - requiredReserves;

            float ecologist = civ.personality.ecologist;
            // Trade inclination scales this weight: with diplomat 1 and tradeInclination 0.5 it is
            // 1 × (0.5 + 0.5) = 1, and with tradeInclination 0 it is halved.
            float diplomat = civ.personality.diplomat * (0.5f + civ.personality.tradeInclination);
            // Adds industrialist, so an industrialist personality feeds both this weight and the
            // ECONOMIC weight below.
            float militarist = civ.personality.militarist + civ.personality.industrialist;
            float industrialist = civ.personality.industrialist * (0.5f + civ.personality.tradeInclination);
            float technologist = civ.personality.technologist;
            float spy = Mathf.Max(civ.personality.defensiveness, civ.personality.espionageAggressiveness);
            float leadership = 0;
            // Floored at 1. If the weights total 0.4, only 0.4 of the excess is handed out. When
            // they total at least 1 and nothing is clamped, the reserves end up summing exactly to
            // billionCredits.
            float sum = (float)System.Math.Max(1, ecologist + diplomat + militarist + industrialist + technologist + spy + leadership);
            
            // Worked example: credits 100, reserves totalling 40, so the excess is 60. Take
            // weights ecologist 1, diplomat 1, militarist 2, industrialist 1, technologist 1, spy
            // 1 and leadership 0, for a sum of 7. GENERAL then gains 60 × 1 / 7 ≈ 8.57, and
            // MILITARY gains 60 × 2 / 7 ≈ 17.14. The ecologist weight feeds GENERAL.
            this.reserves[ReserveType.GENERAL] += (excessMoney * ecologist) / sum;
            // Clamping after the add means a negative excess can only drain a reserve to zero. The
            // total can then stay above credits, and AreReservesMet returns false.
            if (this.reserves[ReserveType.GENERAL] < 0)
                this.reserves[ReserveType.GENERAL] = 0;
            this.reserves[ReserveType.ECONOMIC] += (excessMoney * industrialist) / sum;
            if (this.reserves[ReserveType.ECONOMIC] < 0)
                this.reserves[ReserveType.ECONOMIC] = 0;
            this.reserves[ReserveType.MILITARY] += (excessMoney * militarist) / sum;
            if (this.reserves[ReserveType.MILITARY] < 0)
                this.reserves[ReserveType.MILITARY] = 0;
            this.reserves[ReserveType.DIPLOMATIC] += (excessMoney * diplomat) / sum;
            if (this.reserves[ReserveType.DIPLOMATIC] < 0)
                this.reserves[ReserveType.DIPLOMATIC] = 0;
            this.reserves[ReserveType.RESEARCH] += (excessMoney * technologist) / sum;
            if (this.reserves[ReserveType.RESEARCH] < 0)
                this.reserves[ReserveType.RESEARCH] = 0;
            this.reserves[ReserveType.ESPIONAGE] += (excessMoney * spy) / sum;
            if (this.reserves[ReserveType.ESPIONAGE] < 0)
                this.reserves[ReserveType.ESPIONAGE] = 0;
            // The leadership weight is 0, so this adds nothing. No transaction type is deducted
            // from LEADERSHIP either, since GetReserveTypeForTransaction sends LEADERSHIP spending
            // to GENERAL.
            this.reserves[ReserveType.LEADERSHIP] += (excessMoney * leadership) / sum;
            if (this.reserves[ReserveType.LEADERSHIP] < 0)
                this.reserves[ReserveType.LEADERSHIP] = 0;
            // Runs after the reserves are updated, so the log shows this turn's values.
            BalanceCheck();
            
        }

        /// <summary>
        /// Only produces output when the "Economics" log channel is on. It writes each reserve next
        /// to the share of total credits a fresh split would give. Those comparison weights are
        /// computed here rather than taken from PreUpdate: militarist alone, and leadership as the
        /// larger of militarist and industrialist. Dividing by the same floored sum keeps the
        /// figures comparable.
        /// </summary>
        public void BalanceCheck()
        {
            if (Client.isUCPLogOn("Economics"))
            {
                MajorCivilization civ = player.civilization as MajorCivilization;
                float currentCredits = player.civilization.billionCredits;
                float ecologist = civ.personality.ecologist;
                float diplomat = civ.personality.diplomat * (0.5f + civ.personality.tradeInclination);
                float militarist = civ.personality.militarist;
                float industrialist = civ.personality.industrialist * (0.5f + civ.personality.tradeInclination);
                float technologist = civ.personality.technologist;
                float spy = Mathf.Max(civ.personality.defensiveness, civ.personality.espionageAggressiveness);
                float leadership = Mathf.Max(civ.personality.militarist, civ.personality.industrialist);
                float sum = (float)System.Math.Max(1, ecologist + diplomat + militarist + industrialist + technologist + spy + leadership);
                string valueString = civ.Name + "::" + "GENERAL = " + reserves[ReserveType.GENERAL] + " vs "
                    + (currentCredits * ecologist / sum);
                valueString += "; ECONOMIC = " + reserves[ReserveType.ECONOMIC] + " vs "
                    + (currentCredits * industrialist / sum);
                valueString += "; MILITARY = " + reserves[ReserveType.MILITARY] + " vs "
                    + (currentCredits * militarist / sum);
                valueString += "; DIPLOMATIC = " + reserves[ReserveType.DIPLOMATIC] + " vs "
                    + (currentCredits * diplomat / sum);
                valueString += "; RESEARCH = " + reserves[ReserveType.RESEARCH] + " vs "
                    + (currentCredits * technologist / sum);
                valueString += "; ESPIONAGE = " + reserves[ReserveType.ESPIONAGE] + " vs "
                    + (currentCredits * spy / sum);
                valueString += "; LEADERSHIP = " + reserves[ReserveType.LEADERSHIP] + " vs "
                    + (currentCredits * leadership / sum);
                Client.UCPLog(valueString);
                
            }
        }

        public void Update()
        {
            
        }

        /// <summary>
        /// Sum of all reserves, including negative ones, which lower the total and raise the next
        /// PreUpdate's excess.
        /// </summary>
        public float GetRequiredReserves()
        {
            return this.reserves.Values.Sum(m => m);
        }
        /// <summary>
        /// True when credits cover every reserve. Directly after a PreUpdate that clamped nothing
        /// with a weight sum of at least 1, the two are equal, so this holds.
        /// </summary>
        public bool AreReservesMet()
        {
            return player.civilization.billionCredits >= this.GetRequiredReserves();
        }

        /// <summary>
        /// Returns the most that may be spent on one transaction of the given type. Some types get
        /// all credits, some get a single reserve, and some get nothing. Types with no case log an
        /// error and return 0, which makes IsExpenseAuthorized refuse them.
        /// </summary>
        public float AuthorizedExpenseAmount(Civilization.TransactionType expense)
        {
            switch (expense)
            {
                // Returns all credits, not a reserve. The approved amount is still deducted from
                // ECONOMIC, which can drive that reserve negative.
                case Civilization.TransactionType.COLONY_EMERGENCY:
                    return player.civilization.billionCredits;
                case Civilization.TransactionType.COLONY_STRUCTURE:
                    return this.reserves[ReserveType.ECONOMIC];
                case Civilization.TransactionType.STAR_BASE:
                    // With at least one war front, military spending may use every credit. In
                    // peace it gets nothing, so star bases and warships are refused outright.
                    if (player.civilization.GetWarFrontsCount() > 0)
                        return player.civilization.billionCredits;
                    else
                        return 0;
                case Civilization.TransactionType.COLONY_SHIP:
                    return this.reserves[ReserveType.ECONOMIC];
                case Civilization.TransactionType.MILITARY_SHIP:
                    if (player.civilization.GetWarFrontsCount() > 0)
                        return player.civilization.billionCredits;
                    else
                        return 0;
                case Civilization.TransactionType.CIVILIAN_SHIP:
                    return 0;
                case Civilization.TransactionType.GMF_SHARE:
                    // Trying to control GMF opens all credits. Otherwise the limit is ECONOMIC,
                    // although the spend is deducted from DIPLOMATIC.
                    if (player.blackboard.TryToControlGMF)
                        return player.civilization.billionCredits;
                    return this.reserves[ReserveType.ECONOMIC];
                case Civilization.TransactionType.SHIP_UPGRADE:
                    // At war, upgrades may use all credits. In peace they are limited to the
                    // MILITARY reserve.
                    if (player.civilization.GetWarFrontsCount() > 0)
                        return player.civilization.billionCredits;
                    return this.reserves[ReserveType.MILITARY];
                case Civilization.TransactionType.RESEARCH_TREATY:
                    // A scientific victory target opens all credits for research treaties.
                    // Otherwise they draw on RESEARCH.
                    if (player.blackboard.TargetVictoryCondition == Universe.VictoryType.Scientific)
                        return player.civilization.billionCredits;
                    return this.reserves[ReserveType.RESEARCH];
                case Civilization.TransactionType.TECH_TRADE:
                    return 0;
                case Civilization.TransactionType.ESPIONAGE:
                    return this.reserves[ReserveType.ESPIONAGE];
                case Civilization.TransactionType.LEADERSHIP:
                    return this.reserves[ReserveType.GENERAL];
                // Every diplomatic deal type shares the DIPLOMATIC limit. TRADE_TREATY and
                // SHARE_CHARTS are still deducted from ECONOMIC and MILITARY.
                case Civilization.TransactionType.EMBASSY:
                case Civilization.TransactionType.NON_AGGRESSION_PACT:
                case Civilization.TransactionType.OPEN_BORDERS:
                case Civilization.TransactionType.DEFENSIVE_PACT:
                case Civilization.TransactionType.OFFENSIVE_PACT:
                case Civilization.TransactionType.SHARE_CHARTS:
                case Civilization.TransactionType.TRADE_TREATY:
                case Civilization.TransactionType.GIFT:
                case Civilization.TransactionType.MINOR_INVEST:
                    return this.reserves[ReserveType.DIPLOMATIC];
                // Catches UNSPECIFIED and any other unlisted type, so an unknown deal item ends up
                // here with a limit of 0.
                default:
                    Client.LogError("Transaction " + expense + " not handled in AuthorizedExpenseAmount!");
                    return 0;
            }
        }

        /// <summary>
        /// Maps a deal item to a transaction type with type tests in order. A PrisonerExchange
        /// counts as ESPIONAGE spending. Unlisted items log an error and yield UNSPECIFIED.
        /// </summary>
        public Civilization.TransactionType GetTransactionTypeFromDealItem(DealItem dealItem)
        {
            if (dealItem is ResearchTreaty)
                return Civilization.TransactionType.RESEARCH_TREATY;
            else if (dealItem is TradeTreaty)
                return Civilization.TransactionType.TRADE_TREATY;
            else if (dealItem is AcceptEmbassy)
                return Civilization.TransactionType.EMBASSY;
            else if (dealItem is OpenBorders)
                return Civilization.TransactionType.OPEN_BORDERS;
            else if (dealItem is TechAppTrade)
                return Civilization.TransactionType.TECH_TRADE;
            else if (dealItem is NonAggressionPact)
                return Civilization.TransactionType.NON_AGGRESSION_PACT;
            else if (dealItem is DefensivePact)
                return Civilization.TransactionType.DEFENSIVE_PACT;
            else if (dealItem is OffensivePact)
                return Civilization.TransactionType.OFFENSIVE_PACT;
            else if (dealItem is ShareStarCharts)
                return Civilization.TransactionType.SHARE_CHARTS;
            else if (dealItem is PrisonerExchange)
                return Civilization.TransactionType.ESPIONAGE;
            Client.LogError("Deal Item " + dealItem + " not handled in AuthorizedExpenseAmount!");
            return Civilization.TransactionType.UNSPECIFIED;
        }

        /// <summary>
        /// Equals the transaction-type overload after mapping. Unlisted deal items therefore log
        /// twice and get 0.
        /// </summary>
        public float AuthorizedExpenseAmount(DealItem dealItem)
        {
            return this.AuthorizedExpenseAmount(this.GetTransactionTypeFromDealItem(dealItem));
        }

        /// <summary>
        /// Approving commits the spend: a true result has already deducted the amount from a
        /// reserve. Calling it twice for one purchase deducts twice, and a false result changes
        /// nothing.
        /// </summary>
        public bool IsExpenseAuthorized(float amount, Civilization.TransactionType expense)
        {
            bool result = this.AuthorizedExpenseAmount(expense) >= amount;
            if (result)
                OnCreditsSpent(amount, expense);
            return result;
        }

        /// <summary>
        /// Maps the deal item twice, once for the limit and once for the deduction. Both mappings
        /// give the same type.
        /// </summary>
        public bool IsExpenseAuthorized(float amount, DealItem dealItem)
        {
            bool result = this.AuthorizedExpenseAmount(dealItem) >= amount;
            
            if (result)
                OnCreditsSpent(amount, this.GetTransactionTypeFromDealItem(dealItem));

            return result;
        }

        /// <summary>
        /// Classifies the buildable, then defers to the transaction-type overload, which performs
        /// the check and the deduction.
        /// </summary>
        public bool IsExpenseAuthorized(float amount, IBuildable buildable, bool emergency = false)
        {
            Civilization.TransactionType expense;
            if (buildable is ShipBlueprint)
            {
                ShipBlueprint blueprint = buildable as ShipBlueprint;
                // Order decides overlaps. A blueprint that can colonize is a colony ship even if
                // it can also attack. Attack, invade or any bombard makes it military, and
                // anything else is civilian, which is always refused.
                if (blueprint.CanColonize())
                    expense = Civilization.TransactionType.COLONY_SHIP;
                else if ((blueprint.CanAttack() || blueprint.CanInvade() || blueprint.CanBombard(ColonyAttackType.AnyBomb)))
                    expense = Civilization.TransactionType.MILITARY_SHIP;
                else
                    expense = Civilization.TransactionType.CIVILIAN_SHIP;
            }
            else if (buildable is ColonyStructureType)
            {
                ColonyStructureType type = buildable as ColonyStructureType;
                // Any positive fleet support bonus marks the structure as a star base, subject to
                // the war-only rule.
                if (type.fleetSupportBonus > 0)
                    expense = Civilization.TransactionType.STAR_BASE;
                else
                    expense = Civilization.TransactionType.COLONY_STRUCTURE;

                // Emergency overrides both structure kinds and allows spending all credits.
                // Emergency is ignored for ships.
                if (emergency)
                    expense = Civilization.TransactionType.COLONY_EMERGENCY;
            }
            else if (buildable is ShipRaceProductionItem)
            {
                expense = Civilization.TransactionType.CIVILIAN_SHIP;
            }
            else
            {
                Client.LogError("IBuildable type not handled in IsExpenseAuthorized: " + buildable.ToString());
                // Unrecognised buildables are refused without touching any reserve.
                return false;
            }
            return this.IsExpenseAuthorized(amount, expense);
        }
        /// <summary>
        /// Picks the reserve that OnCreditsSpent debits. This mapping differs from the one
        /// AuthorizedExpenseAmount reads: TRADE_TREATY goes to ECONOMIC, SHARE_CHARTS and
        /// OFFENSIVE_PACT to MILITARY, GMF_SHARE to DIPLOMATIC, and TECH_TRADE to RESEARCH.
        /// </summary>
        public ReserveType GetReserveTypeForTransaction(Civilization.TransactionType transactionType)
        {
            switch (transactionType)
            {
                
                case Civilization.TransactionType.COLONY_STRUCTURE:
                case Civilization.TransactionType.COLONY_SHIP:
                case Civilization.TransactionType.CIVILIAN_SHIP:
                case Civilization.TransactionType.TRADE_TREATY:
                case Civilization.TransactionType.COLONY_EMERGENCY:
                    return ReserveType.ECONOMIC;
                case Civilization.TransactionType.STAR_BASE:
                case Civilization.TransactionType.MILITARY_SHIP:
                case Civilization.TransactionType.SHIP_UPGRADE:
                case Civilization.TransactionType.OFFENSIVE_PACT:
                case Civilization.TransactionType.SHARE_CHARTS:
                    return ReserveType.MILITARY;
                case Civilization.TransactionType.EMBASSY:
                case Civilization.TransactionType.NON_AGGRESSION_PACT:
                case Civilization.TransactionType.OPEN_BORDERS:
                case Civilization.TransactionType.DEFENSIVE_PACT:
                case Civilization.TransactionType.GMF_SHARE:
                case Civilization.TransactionType.GIFT:
                case Civilization.TransactionType.MINOR_INVEST:
                    return ReserveType.DIPLOMATIC;
                case Civilization.TransactionType.RESEARCH_TREATY:
                case Civilization.TransactionType.TECH_TRADE:
                    return ReserveType.RESEARCH;
                case Civilization.TransactionType.ESPIONAGE:
                    return ReserveType.ESPIONAGE;
                case Civilization.TransactionType.LEADERSHIP:
                    return ReserveType.GENERAL;
            } 
            // Reached by UNSPECIFIED or any type not listed. It logs and falls back to GENERAL.
            Client.LogError("TransactionType not identified in Economy Manager On Expense.");
            return ReserveType.GENERAL;
        }

        public void OnCreditsSpent(float amount, Civilization.TransactionType transactionType)
        {
            // No floor is applied here. Overspending from an all-credits limit leaves the reserve
            // negative until PreUpdate clamps it.
            this.reserves[GetReserveTypeForTransaction(transactionType)] -= amount;
        }

        public enum CommandPointDestination
        {
            Scout,
            ColonyShip,
            WorkerShip,
            NodeDevelopment,
            TroopTransport,
            Army
        }
        
        /// <summary>
        /// Builds a log line of the total budget per destination. It uses the totals, not the
        /// budgets left after existing ships.
        /// </summary>
        public string ucpAvailableCommandPointsBreakDown()
        {
            float currentCP= this.GetTotalAvailableCommandPoints(CommandPointDestination.Scout);
            string ucpValue = "Scout = " + currentCP.ToString();
            currentCP= this.GetTotalAvailableCommandPoints(CommandPointDestination.ColonyShip);
            ucpValue += "; ColonyShip = " + currentCP.ToString();
            currentCP= this.GetTotalAvailableCommandPoints(CommandPointDestination.WorkerShip);
            ucpValue += "; WorkerShip = " + currentCP.ToString();
            currentCP= this.GetTotalAvailableCommandPoints(CommandPointDestination.NodeDevelopment);
            ucpValue += "; NodeDevelopment = " + currentCP.ToString();
            currentCP= this.GetTotalAvailableCommandPoints(CommandPointDestination.TroopTransport);
            ucpValue += "; TroopTransport = " + currentCP.ToString();
            currentCP= this.GetTotalAvailableCommandPoints(CommandPointDestination.Army);
            ucpValue += "; Army = " + currentCP.ToString();

            return ucpValue;
        }

        /// <summary>
        /// Each call recomputes fleet support. Army calls this method for all five other
        /// destinations, so one Army query evaluates it six times.
        /// </summary>
        public float GetTotalAvailableCommandPoints(CommandPointDestination destination)
        {
            
            float supportPoints = player.civilization.CalculateFleetSupport(true);
            switch(destination)
            {
                case CommandPointDestination.Scout:
                    // Five percent of support rounded up, capped by the scouts wanted. Support 50
                    // gives ceil(2.5) = 3, and with 2 scouts wanted the result is 2.
                    return Mathf.Min(player.blackboard.ScoutsWanted, Mathf.Ceil(supportPoints * (0.05f)));
                case CommandPointDestination.ColonyShip:
                    return Mathf.Ceil(supportPoints * 0.025f);
                case CommandPointDestination.WorkerShip:
                    return Mathf.Min(player.blackboard.WorkersWanted, Mathf.Ceil(supportPoints * 0.05f));
                case CommandPointDestination.NodeDevelopment:
                    // Not scaled by support: the result is one minus the node developments'
                    // support cost and can be negative.
                    return 1f - this.player.civilization.CalculateFleetSupportCostForNodeDevelopments();
                case CommandPointDestination.TroopTransport:
                    return player.blackboard.TroopTransportsWanted;
                case CommandPointDestination.Army:
                    // Whatever the other five destinations leave. Continuing the example with
                    // support 50: scouts 2, workers min(5, 3) = 3, node 1 − 0.4 = 0.6, troops
                    // wanted 4, colony ceil(1.25) = 2, so Army = 50 − 2 − 3 − 0.6 − 4 − 2 = 38.4.
                    // It goes negative when the wanted counts exceed support.
                    return supportPoints - this.GetTotalAvailableCommandPoints(CommandPointDestination.Scout) 
                        - this.GetTotalAvailableCommandPoints(CommandPointDestination.WorkerShip)
                        - this.GetTotalAvailableCommandPoints(CommandPointDestination.NodeDevelopment)
                        - this.GetTotalAvailableCommandPoints(CommandPointDestination.TroopTransport)
                        - this.GetTotalAvailableCommandPoints(CommandPointDestination.ColonyShip);
            }
            Client.LogError("CASE NOT HANDLED!");
            return 0;
        }

        /// <summary>
        /// Subtracts from each total the support cost of the non-deleted ships whose blueprint has
        /// the matching ability. A ship with several abilities, such as attack and invade, is
        /// subtracted from each matching budget. The default branch returns 0.
        /// </summary>
        public float GetCurrentlyAvailableCommandPoints(CommandPointDestination destination)
        {
            float total = 0;
            switch (destination)
            {
                case CommandPointDestination.Scout:
                    total = this.GetTotalAvailableCommandPoints(CommandPointDestination.Scout) - this.player.civilization.fleets.SelectMany(m => m.Ships).Where(s => !s.IsDeleted() && s.blueprint.CanAutoExplore()).Sum(s => s.blueprint.GetSupportCost());
                    break;
                case CommandPointDestination.ColonyShip:
                    total = this.GetTotalAvailableCommandPoints(CommandPointDestination.ColonyShip) - this.player.civilization.fleets.SelectMany(m => m.Ships).Where(s => !s.IsDeleted() && s.blueprint.CanColonize()).Sum(s => s.blueprint.GetSupportCost());
                    break;
                case CommandPointDestination.WorkerShip:
                    total = this.GetTotalAvailableCommandPoints(CommandPointDestination.WorkerShip) - this.player.civilization.fleets.SelectMany(m => m.Ships).Where(s => !s.IsDeleted() && s.blueprint.CanBuild()).Sum(s => s.blueprint.GetSupportCost());
                    break;
                case CommandPointDestination.NodeDevelopment:
                    // Adds the node cost back instead of subtracting it. Since the total is 1
                    // minus that cost, this destination always comes to 1, give or take float
                    // rounding.
                    total = this.GetTotalAvailableCommandPoints(CommandPointDestination.NodeDevelopment) + this.player.civilization.CalculateFleetSupportCostForNodeDevelopments();
                    break;
                case CommandPointDestination.TroopTransport:
                    total = this.GetTotalAvailableCommandPoints(CommandPointDestination.TroopTransport) - this.player.civilization.fleets.SelectMany(m => m.Ships).Where(s => !s.IsDeleted() && s.blueprint.CanInvade()).Sum(s => s.blueprint.GetSupportCost());
                    break;
                case CommandPointDestination.Army:
                    // Counts only ships that can attack. A bombard-only warship, which
                    // IsExpenseAuthorized classes as military, is not subtracted from this budget.
                    total = this.GetTotalAvailableCommandPoints(CommandPointDestination.Army) - this.player.civilization.fleets.SelectMany(m => m.Ships).Where(s => !s.IsDeleted() && s.blueprint.CanAttack()).Sum(s => s.blueprint.GetSupportCost());
                    break;
                default:
                    Client.LogError("CASE NOT HANDLED!");
                    break;
            }
            return total;
            
        }
    }
}
