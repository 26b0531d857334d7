/*
 * Defines the trade treaty deal item. Both sides pay a credit cost up front. Each then gains
 * credits every turn for the treaty's length, scaled by that civilization's racial perk and leader
 * bonus. Cost and reward come from the two civilizations' combined raw income, capped when one far
 * out-earns the other. Tuning values are static, can be loaded from a YAML mapping and are read
 * when each item is constructed.
 */
using System;
using System.Collections.Generic;
using Backend.Core;
using Backend.Leaders;
using Backend.Civilizations;
using QiHe.Yaml.Grammar;

namespace Backend.Diplomacy {

    /// <summary>
    /// The trade treaty deal item
    /// </summary>
    [GameData]
    public class TradeTreaty : DealItem {
        
        public static float MINIMUM_COST = 25.0f;
        public static float COST_FACTOR = 0.5f;
        public static float REWARD_FACTOR = 0.3f;
        public static float LIMIT_FACTOR = 3.0f;
        public static int TRADE_LENGTH = 20;

        /// <summary>
        /// This takes MINIMUM_COST at creation. The two-civilization constructor replaces it with
        /// the calculated cost.
        /// </summary>
        public float cost = MINIMUM_COST;
        public float reward;

        public TradeTreaty() {
            itemName = "DEAL_ITEM_TRADE_TREATY";
            description = "UCP_DEAL_ITEM_TRADE_TREATY_DESCRIPTION";
            icon = "assets/icons/deals/TradeTreaty.png";
            isSymmetric = true;
            isUniqueInDeal = true;
            // Length is copied from TRADE_LENGTH now; it is both the treaty's duration and the
            // divisor for per-turn rewards.
            Length = TRADE_LENGTH;
        }

        public TradeTreaty(Civilization civA, Civilization civB) : this() {
            this.cost = CalculateCost(civA, civB);
            // Unlike the research treaty, this keeps the reward as a float. Incomes of 10 and 50
            // cap to 40, and 40 × 0.3 × 20 gives 240.
            this.reward =  CalculateEncomonyOutput(civA, civB) * REWARD_FACTOR * Length;
        }

        /// <summary>
        /// Calculates the economical output for the deal, which the reward is derrived from.
        /// </summary>
        /// <param name="civA">The civilization a.</param>
        /// <param name="civB">The civilization b.</param>
        /// <returns></returns>
        public float CalculateEncomonyOutput(Civilization civA, Civilization civB) {
            float aOutput = civA.CalculateRawIncome();
            float bOutput = civB.CalculateRawIncome();
            float maxOutput = Math.Max(aOutput, bOutput);
            float minOutput = Math.Min(aOutput, bOutput);
            // Caps the output like the research treaty. Example: incomes 10 and 50 give 40 rather
            // than 60.
            if (minOutput * LIMIT_FACTOR < maxOutput) {
                return minOutput + minOutput * LIMIT_FACTOR;
            }
            return aOutput + bOutput;
        }

        public float CalculateCost(Civilization civA, Civilization civB) {
            // The cost is truncated to an integer and then floored at MINIMUM_COST. For incomes of
            // 10 and 50, (int)(40 × 0.5) = 20 is raised to 25.
            return Math.Max((int)(CalculateEncomonyOutput(civA, civB) * COST_FACTOR), MINIMUM_COST);
        }


        /// <inheritdoc />
        public override void ApplyImmediateEffect(MajorCivilization from, MajorCivilization to) {
            from.billionCredits -= cost;
            to.billionCredits -= cost;

        }

        ///<inheritdoc />
        public override void ApplyPerTurnEffect(MajorCivilization from, MajorCivilization to) {
            // Each side's share is computed with its own bonuses, so the two parties can receive
            // different amounts.
            from.billionCredits += GetCurrentTurnReward(from);
            to.billionCredits += GetCurrentTurnReward(to);
        }

        ///<inheritdoc />
        public override float GetImmediateCreditCost() {
            return cost;
        }
          

        /// <summary>
        /// Gets the current turn reward. This is affected by certain bonuses and perks.
        /// </summary>
        /// <param name="civ">The civilization that gets this reward.</param>
        /// <returns></returns>
        public float GetCurrentTurnReward(MajorCivilization civ) {
            float multiplier = 1;
            multiplier += (float)civ.GetRacialPerkValue("perk_trade_treaty_bonus");
            multiplier += civ.GetGeneralLeaderBonusValue(LeaderBonus.TYPE_TRADE_INCOME) / 100.0f;
            // The perk value and the leader bonus percentage both add to a base of 1. For example,
            // a reward of 240 with a perk of 0.1 and a 10% bonus gives 240 × 1.2 / 20 = 14.4,
            // rounded to 14.
            return (float)Math.Round(reward * multiplier / Length);
        }

        ///<inheritdoc />
        public override string GetParameterLegend() {
            return string.Empty;
        }

        ///<inheritdoc />
        public override int GetParameter() {
            return -1;
        }

        ///<inheritdoc />
        public override void SetParameter(int parameter) {
        }

        ///<inheritdoc />
        public override List<string> GetUnavailableReasons(Relationship relationship) {

            List<string> reasons = base.GetUnavailableReasons(relationship);
            
            if (relationship.owner.billionCredits < cost) {
                reasons.Add(string.Format(Localization.Get().GetText(UNAVAILABLE_NOT_ENOUGH_CREDITS), cost));
            }

            if (relationship.target.billionCredits < cost) {
                reasons.Add(string.Format(Localization.Get().GetText(UNAVAILABLE_COUNTERPART_NOT_ENOUGH_CREDITS), cost));
            }
            return reasons;
        }

        ///<inheritdoc />
        public override string ToString() {
            return "Trade Treaty";
        }

        public override string GetDealItemDescription() {
            // The description shows the unbonused per-turn amount, to at most two decimals. The
            // end turn is added once turnCreated is set.
            string desc = string.Format(Localization.Get().GetText(this.description), cost, (reward / Length).ToString("0.##"));
            if(turnCreated != -1) {
                desc += string.Format(Localization.Get().GetText("UCP_DEAL_END_DATE_DESCRIPTION"), (turnCreated + Length).ToString());
            }
            return desc;
        }
        public override IEnumerable<Type> GetParentDealItemType()
        {
            return new Type[] { typeof(AcceptEmbassy) };
        }

        ///<summary> Deserializes the global YAML mapping into static variables. </summary>
        ///<param name="source">The yaml mapping.</param>
        public static void DeSerializeGlobalMapping( Mapping source ) {
            if ( source == null ) {
                Client.LogError("Unable to deserialize null mapping");
                return;
            }
            // Each known key overwrites its static. An unknown key is only logged, and an
            // unparsable value throws.
            foreach ( MappingEntry entry in source.Entries ) {
                switch ( ((Scalar)entry.Key).Text ) {
                    case "MINIMUM_COST":
                        MINIMUM_COST = Utils.ParseFloat(entry.Value.ToString());
                        break;
                    case "TRADE_LENGTH":
                        TRADE_LENGTH = Int32.Parse(entry.Value.ToString());
                        break;
                    case "COST_FACTOR":
                        COST_FACTOR = Utils.ParseFloat( entry.Value.ToString( ) );
                        break;
                    case "REWARD_FACTOR":
                        REWARD_FACTOR = Utils.ParseFloat( entry.Value.ToString( ) );
                        break;
                    case "LIMIT_FACTOR":
                        LIMIT_FACTOR = Utils.ParseFloat( entry.Value.ToString( ) );
                        break;
                    default:
                        Client.LogWarning("Unknown field " + ((Scalar)entry.Key).Text);
                        break;
                }
            }
        }
    }
}
