/*
 * Models one civilization's holdings in a shared stock fund and tracks whether it meets the
 * economic victory conditions. Buy and sell prices derive from the universe's GEO value, and the
 * buy price is raised by a per-owner variable that the universe computes. Buying pays credits,
 * adds to the share count and this turn's purchases, and then notifies the universe.
 * RefreshGSMData shifts the per-turn purchase history back one step. Static thresholds and pricing
 * factors start at built-in defaults, and DeSerializeGlobalMapping can overwrite them from a YAML
 * mapping, which changes every instance at once.
 */
using System.Collections.Generic;
using System.Linq;
using Backend.Core;
using Backend.Civilizations;

namespace Backend.Settlements
{
    [GameData]
    public class InterstellarStockExchange : ObjectBase
    {
        /// <summary>
        /// Turn on which the victory conditions were first found met. -1 means they are not
        /// currently met; CheckEconomicVictoryAccomplishment sets and clears it.
        /// </summary>
        public int economicVictoryAccomplishedTurn = -1;
        public int investment_deprecated;
        public Civilization owner;
        public int gmfShares;
        /// <summary>
        /// Shares bought during the current turn, increased only by BuyShares; RefreshGSMData
        /// copies it into the history fields below, one turn older each step.
        /// </summary>
        public int gmfSharesThisTurn;
        public int gmfSharesLastTurn;
        public int gmfSharesBeforeLastTurn;
        public int gmfSharesBeforeBeforeLastTurn;

        public InterstellarStockExchange() { }

        public InterstellarStockExchange(Civilization owner, Universe universe) : base(universe)
        {
            this.owner = owner;
        }

        /// <summary>
        /// Market-share threshold used by GetSharesToWin for live-civilization counts outside 2 to
        /// 8.
        /// </summary>
        public static float MARKET_SHARE_TO_WIN_DEFAULT = 0.3f;
        public static float MARKET_SHARE_TO_WIN_2 = 0.5f;
        public static float MARKET_SHARE_TO_WIN_3 = 0.5f;
        public static float MARKET_SHARE_TO_WIN_4 = 0.5f;
        public static float MARKET_SHARE_TO_WIN_5 = 0.5f;
        public static float MARKET_SHARE_TO_WIN_6 = 0.5f;
        public static float MARKET_SHARE_TO_WIN_7 = 0.5f;
        public static float MARKET_SHARE_TO_WIN_8 = 0.5f;
        public static float GMF_SHARES_TO_WIN = 0.5f;

        public static float GMF_VARIABLE_FACTOR = 0.2f;
        public static float GMF_VARIABLE_BASE_MULTIPLIER = 2f;
        public static float GMF_VARIABLE_TURN_MULTIPLIER = 1f;
        public static float GMF_VARIABLE_PREV_TURN_MULTIPLIER = 0.5f;
        public static float GMF_VARIABLE_PREV_PREV_TURN_MULTIPLIER = 0.25f;
        public static float GMF_VALUE_FACTOR = 0.01f;
        public static int ISE_ACTIVE_TURNS = 10;
        public static int GDP_ACCOMPLISHED_TURNS = 10;

        public Civilization GetOwner()
        {
            return owner;
        }

        public int GetID()
        {
            return ID;
        }

        public void Invest(int /* BC */ amount)
        {
        }

        /// <summary>
        /// Base price is GEO value times GMF_VALUE_FACTOR, scaled by (1 + the owner's GMF variable)
        /// and rounded up. For example, GEO 1234.5 with factor 0.01 gives 12.345; with a variable
        /// of 0.5 that becomes 18.5175, which rounds up to 19.
        /// </summary>
        public int /* BC */ GetBuyPrice()
        {
            float price = universe.GetGEOValue() * GMF_VALUE_FACTOR;
            price = (float)System.Math.Ceiling(price * (1 + universe.GetGMFVariable(owner)));
            return (int)(price);
        }

        /// <summary>
        /// Same base as the buy price but without the GMF variable, rounded up: GEO 1234.5 gives
        /// ceil(12.345) = 13.
        /// </summary>
        public int /* BC */ GetSellPrice()
        {
            return (int)System.Math.Ceiling(universe.GetGEOValue() * GMF_VALUE_FACTOR);
        }

        /// <summary>
        /// Charges the current buy price per share. If the total exceeds the owner's credits, it
        /// only logs and leaves every value unchanged.
        /// </summary>
        public void BuyShares(int amount)
        {
            int paidPrice = GetBuyPrice();
            int totalPrice = paidPrice * amount;

            if (owner.billionCredits < totalPrice)
            {
                Client.LogWarning("Unable to buy shares. Not enough credits");
                return;
            }

            gmfShares += amount;
            owner.billionCredits -= totalPrice;

            gmfSharesThisTurn += amount;

            // The universe is told only after the shares and credits have changed, so any handler
            // sees the updated holdings.
            universe.OnSharesBought(owner);
        }

        /// <summary>
        /// Refuses, with a log only, when asked to sell more than is held; otherwise pays the
        /// current sell price per share.
        /// </summary>
        public void SellShares(int amount)
        {
            if (gmfShares < amount)
            {
                Client.LogWarning("Unable to sell shares. Not enough shares owned");
                return;
            }

            int paidPrice = GetSellPrice();
            float totalPrice = paidPrice * amount;

            gmfShares -= amount;
            owner.billionCredits += totalPrice;
        }

        /// <summary>
        /// Moves shares to the exchange stored under the receiver's ID in the universe's list of
        /// exchanges. No credits change, no per-turn counter changes, and the universe is not
        /// notified.
        /// </summary>
        public void GiveShares(int amount, Civilization receiver)
        {
            if (gmfShares < amount)
            {
                Client.LogWarning("Unable to give shares. Not enough shares owned");
                return;
            }

            gmfShares -= amount;
            universe.interstellarStockExchanges[receiver.ID].gmfShares += amount;
        }

        /// <summary>
        /// Returns 0 for a dead owner. Otherwise it adds the owner's raw GDP to the minor GDP of
        /// each living independent civilization that has the owner as protector. The owner must be
        /// a MajorCivilization, or the cast yields null.
        /// </summary>
        public float GetGDP()
        {
            float val = 0;
            if (owner.IsAlive)
            {
                val += (owner as MajorCivilization).GetRawGDP();
                foreach (IndependentCivilization indep in owner.universe.IndependentCivilizations)
                {
                    if (!indep.IsAlive || !indep.IsProtector(owner as MajorCivilization))
                        continue;

                    val += indep.GetMinorGDP();
                }
            }

            return val;
        }

        /// <summary>
        /// Both the GEO percentage and the GSM shares percentage must reach the threshold for the
        /// current number of live major civilizations.
        /// </summary>
        public void CheckEconomicVictoryAccomplishment()
        {
            bool accomplished = universe.GetGEOPercentage(owner) >= GetSharesToWin(universe.LiveMajorCivs.Count()) &&
                                universe.GetGSMSharesPercentage(owner) >= GetSharesToWin(universe.LiveMajorCivs.Count());

            if (accomplished)
            {
                // The turn is recorded and the news event is sent only on the first turn the
                // conditions hold, not on every later check while they stay met.
                if (economicVictoryAccomplishedTurn == -1)
                {
                    economicVictoryAccomplishedTurn = universe.turn;
                    List<int> receivers = new List<int>(from m in owner.universe.LiveMajorCivs select m.ID);
                    var context = new GNNEvent.GNNEventContext(owner.race, null);
                    GNNEvent.GNNEventData gnnData = new GNNEvent.GNNEventData("gnn_event_path_to_economic_victory", "random", context, -1,null);
                    // The GNN message goes to every live major civilization, but only when this
                    // universe is not the server.
                    if (!universe.IsServer)
                        universe.DispatchMessage(new MessageGNNEvent(receivers, gnnData));
                }
            }
            else if (!accomplished && economicVictoryAccomplishedTurn >= 0)
            {
                economicVictoryAccomplishedTurn = -1;
                foreach (var civ in owner.universe.MajorCivilizations)
                    civ.AppendNotification(new NotificationScripted(Backend.Notifications.NotificationType.Get("notification_path_to_economic_victory_fail"), null, new string[] { owner.race.Name }));
            }
        }

        /// <summary>
        /// Call once per turn. Each value moves one slot older and the oldest one is dropped, while
        /// gmfSharesThisTurn itself is left as it is.
        /// </summary>
        public void RefreshGSMData()
        {
            gmfSharesBeforeBeforeLastTurn = gmfSharesBeforeLastTurn;
            gmfSharesBeforeLastTurn = gmfSharesLastTurn;
            gmfSharesLastTurn = gmfSharesThisTurn;
        }

        /// <summary>
        /// Counts 2 through 8 each have their own threshold, and all other counts use the default.
        /// With the defaults, 3 live civilizations need 0.5, while 1 or 9 need 0.3.
        /// </summary>
        public static float GetSharesToWin(int civCount)
        {
            float returnVal = 0;
            switch (civCount)
            {
                case 2:
                    returnVal = MARKET_SHARE_TO_WIN_2;
                    break;
                case 3:
                    returnVal = MARKET_SHARE_TO_WIN_3;
                    break;
                case 4:
                    returnVal = MARKET_SHARE_TO_WIN_4;
                    break;
                case 5:
                    returnVal = MARKET_SHARE_TO_WIN_5;
                    break;
                case 6:
                    returnVal = MARKET_SHARE_TO_WIN_6;
                    break;
                case 7:
                    returnVal = MARKET_SHARE_TO_WIN_7;
                    break;
                case 8:
                    returnVal = MARKET_SHARE_TO_WIN_8;
                    break;
                default:
                    returnVal = MARKET_SHARE_TO_WIN_DEFAULT;
                    break;
            }
            return returnVal;
        }

        /// <summary>
        /// Only keys that match a field name exactly are applied, unknown keys are skipped, and
        /// fields not listed keep their current values. A key or value that is not a Scalar makes
        /// the cast yield null, so reading Text then throws.
        /// </summary>
        public static void DeSerializeGlobalMapping(QiHe.Yaml.Grammar.Mapping source)
        {
            if (source == null)
            {
                UnityEngine.Debug.LogError("Unable to deserialize null mapping");
                return;
            }

            foreach (var entry in source.Entries)
            {
                switch ((entry.Key as QiHe.Yaml.Grammar.Scalar).Text)
                {
                    case "MARKET_SHARE_TO_WIN_DEFAULT":
                        MARKET_SHARE_TO_WIN_DEFAULT = Utils.ParseFloat((entry.Value as QiHe.Yaml.Grammar.Scalar).Text);
                        break;
                    case "MARKET_SHARE_TO_WIN_2":
                        MARKET_SHARE_TO_WIN_2 = Utils.ParseFloat((entry.Value as QiHe.Yaml.Grammar.Scalar).Text);
                        break;
                    case "MARKET_SHARE_TO_WIN_3":
                        MARKET_SHARE_TO_WIN_3 = Utils.ParseFloat((entry.Value as QiHe.Yaml.Grammar.Scalar).Text);
                        break;
                    case "MARKET_SHARE_TO_WIN_4":
                        MARKET_SHARE_TO_WIN_4 = Utils.ParseFloat((entry.Value as QiHe.Yaml.Grammar.Scalar).Text);
                        break;
                    case "MARKET_SHARE_TO_WIN_5":
                        MARKET_SHARE_TO_WIN_5 = Utils.ParseFloat((entry.Value as QiHe.Yaml.Grammar.Scalar).Text);
                        break;
                    case "MARKET_SHARE_TO_WIN_6":
                        MARKET_SHARE_TO_WIN_6 = Utils.ParseFloat((entry.Value as QiHe.Yaml.Grammar.Scalar).Text);
                        break;
                    case "MARKET_SHARE_TO_WIN_7":
                        MARKET_SHARE_TO_WIN_7 = Utils.ParseFloat((entry.Value as QiHe.Yaml.Grammar.Scalar).Text);
                        break;
                    case "MARKET_SHARE_TO_WIN_8":
                        MARKET_SHARE_TO_WIN_8 = Utils.ParseFloat((entry.Value as QiHe.Yaml.Grammar.Scalar).Text);
                        break;
                    case "GMF_SHARES_TO_WIN":
                        GMF_SHARES_TO_WIN = Utils.ParseFloat((entry.Value as QiHe.Yaml.Grammar.Scalar).Text);
                        break;
                    case "GMF_VALUE_FACTOR":
                        GMF_VALUE_FACTOR = Utils.ParseFloat((entry.Value as QiHe.Yaml.Grammar.Scalar).Text);
                        break;
                    case "GMF_VARIABLE_BASE_MULTIPLIER":
                        GMF_VARIABLE_BASE_MULTIPLIER = Utils.ParseFloat((entry.Value as QiHe.Yaml.Grammar.Scalar).Text);
                        break;
                    case "GMF_VARIABLE_FACTOR":
                        GMF_VARIABLE_FACTOR = Utils.ParseFloat((entry.Value as QiHe.Yaml.Grammar.Scalar).Text);
                        break;
                    case "GMF_VARIABLE_TURN_MULTIPLIER":
                        GMF_VARIABLE_TURN_MULTIPLIER = Utils.ParseFloat((entry.Value as QiHe.Yaml.Grammar.Scalar).Text);
                        break;
                    case "GMF_VARIABLE_PREV_TURN_MULTIPLIER":
                        GMF_VARIABLE_PREV_TURN_MULTIPLIER = Utils.ParseFloat((entry.Value as QiHe.Yaml.Grammar.Scalar).Text);
                        break;
                    case "GMF_VARIABLE_PREV_PREV_TURN_MULTIPLIER":
                        GMF_VARIABLE_PREV_PREV_TURN_MULTIPLIER = Utils.ParseFloat((entry.Value as QiHe.Yaml.Grammar.Scalar).Text);
                        break;
                    // These two are parsed with Int32.Parse, so text that is not an integer throws
                    // a FormatException.
                    case "GDP_ACCOMPLISHED_TURNS":
                        GDP_ACCOMPLISHED_TURNS = System.Int32.Parse((entry.Value as QiHe.Yaml.Grammar.Scalar).Text);
                        break;
                    case "ISE_ACTIVE_TURNS":
                        ISE_ACTIVE_TURNS = System.Int32.Parse((entry.Value as QiHe.Yaml.Grammar.Scalar).Text);
                        break;
                    default:
                        break;
                }
            }
        }
    }
}
