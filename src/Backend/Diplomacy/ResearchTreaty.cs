/*
 * Defines the research treaty deal item. Both sides pay a credit cost up front, and both then
 * receive research points each turn for the treaty's length. Cost and total reward are derived
 * from the two civilizations' combined research output, capped when one side far out-produces the
 * other. Tuning values are static and can be replaced from a YAML mapping. The mapping should be
 * loaded before items are built, because each item reads them at construction.
 */
using System;
using System.Collections.Generic;
using Backend.Core;
using Backend.Civilizations;
using QiHe.Yaml.Grammar;

namespace Backend.Diplomacy {

    [GameData]
    public class ResearchTreaty : DealItem {

        /// <summary>
        /// These statics are shared by all treaties and overwritten by DeSerializeGlobalMapping.
        /// </summary>
        public static int BASE_COST = 100;
        public static float COST_FACTOR = 0.05f;
        public static float REWARD_FACTOR = 0.5f;
        public static float LIMIT_FACTOR = 3.0f;
        public static int TRADE_LENGTH = 20;

        /// <summary>
        /// The field initializer takes BASE_COST as it stands when the item is created; the
        /// two-civilization constructor then recalculates it.
        /// </summary>
        public int cost = BASE_COST;
        public int reward;

        public ResearchTreaty() {
            itemName = "DEAL_ITEM_RESEARCH_TREATY";
            description = "UCP_DEAL_ITEM_RESEARCH_TREATY_DESCRIPTION";
            icon = "assets/icons/deals/ResearchTreaty.png";
            isSymmetric = true;
            isUniqueInDeal = true;
            // Length is fixed at construction, so a later change to TRADE_LENGTH leaves existing
            // treaties unchanged.
            Length = TRADE_LENGTH;
        }

        public ResearchTreaty(Civilization civA, Civilization civB) : this() {
            CalculateCost(civA, civB);
            // The cast applies to the Max result before multiplying by Length. For example,
            // outputs of 10 and 50 cap to 40, then 40 × 0.5 = 20, and 20 × 20 turns gives a reward
            // of 400. The floor of 1 keeps a zero output from giving no reward.
            reward = (int)UnityEngine.Mathf.Max(CalculateResearchOutput(civA, civB) * REWARD_FACTOR, 1.0f) * Length;
        }

        public float CalculateResearchOutput(Civilization civA, Civilization civB) {
            float aOutput = civA.CalculateResearchPoints();
            float bOutput = civB.CalculateResearchPoints();
            float maxOutput = Math.Max(aOutput, bOutput);
            float minOutput = Math.Min(aOutput, bOutput);
            // When one side out-produces the other by more than LIMIT_FACTOR times, the output is
            // capped relative to the weaker side. Example: 10 and 50 give 10 + 30 = 40 rather than 60.
            if (minOutput * LIMIT_FACTOR < maxOutput) {
                return minOutput + minOutput * LIMIT_FACTOR;
            }
            return aOutput + bOutput;
        }

        public void CalculateCost(Civilization civA, Civilization civB) {
            // With the same outputs of 10 and 50, the capped 40 × 0.05 = 2, and adding 100 gives a
            // cost of 102.
            cost = (int)(CalculateResearchOutput(civA,civB) * COST_FACTOR) + BASE_COST;
        }

        ///<inheritdoc />
        public override void ApplyImmediateEffect( MajorCivilization from, MajorCivilization to ) {
            UnityEngine.Debug.Log((from.universe.IsServer ? "SERVER" : "CLIENT")+" ResearchTreaty->ApplyImmediateEffect(" + from.Name + "->" + to.Name + "): " + from.Name + " pays " + cost + " credits");

            // Both parties pay the same cost, whichever side is "from".
            from.billionCredits -= cost;
            to.billionCredits -= cost;
        }

        ///<inheritdoc />
        public override void ApplyPerTurnEffect( MajorCivilization from, MajorCivilization to ) {
            // Integer division spreads the reward evenly. For example, 400 / 20 gives 20 points
            // per turn to each side; any remainder is dropped.
            from.research.IncreaseStockPoints(reward / Length);
            to.research.IncreaseStockPoints(reward / Length);
        }

        ///<inheritdoc />
        public override float GetImmediateCreditCost() {
            return cost;
        }

        ///<inheritdoc />
        public override int GetParameter() {
            return -1;
        }

        ///<inheritdoc />
        public override string GetParameterLegend() {
            return string.Empty;
        }

        ///<inheritdoc />
        public override void SetParameter(int parameter) {
        }

        ///<inheritdoc />
        public override List<string> GetUnavailableReasons( Relationship relationship ) {
            List<string> reasons = base.GetUnavailableReasons(relationship);

            if ( relationship.owner.billionCredits < cost ) {
                reasons.Add(string.Format(Localization.Get().GetText( UNAVAILABLE_NOT_ENOUGH_CREDITS ), cost ));
            }

            if(relationship.target.billionCredits<cost) {
                reasons.Add(string.Format(Localization.Get().GetText(UNAVAILABLE_COUNTERPART_NOT_ENOUGH_CREDITS), cost));
            }

            return reasons;
        }

        ///<inheritdoc />
        public override string ToString() {
            return "Research Treaty";
        }
        public override string GetDealItemDescription() {
            // The description shows the cost and the per-turn share. The end turn is added only
            // once turnCreated has been set.
            string desc = string.Format(Localization.Get().GetText(this.description), cost, reward / Length);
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
            // A null mapping leaves the current static values untouched.
            if ( source == null ) {
                UnityEngine.Debug.LogError("Unable to deserialize null mapping");
                return;
            }
            foreach ( MappingEntry entry in source.Entries ) {
                // Keys are matched exactly. An unknown key is logged and skipped, and a value that
                // fails to parse throws.
                switch ( ((Scalar)entry.Key).Text ) {
                    case "BASE_COST":
                        BASE_COST = Int32.Parse(entry.Value.ToString());
                        break;
                    case "COST_FACTOR":
                        COST_FACTOR = Utils.ParseFloat(entry.Value.ToString());
                        break;
                    case "REWARD_FACTOR":
                        REWARD_FACTOR = Utils.ParseFloat( entry.Value.ToString( ) );
                        break;
                    case "TRADE_LENGTH":
                        TRADE_LENGTH = Int32.Parse(entry.Value.ToString());
                        break;
                    case "LIMIT_FACTOR":
                        LIMIT_FACTOR = Utils.ParseFloat( entry.Value.ToString( ) );
                        break;

                    default:
                        UnityEngine.Debug.LogWarning("Unknown field " + ((Scalar)entry.Key).Text);
                        break;
                }
            }
        }
    }
}
