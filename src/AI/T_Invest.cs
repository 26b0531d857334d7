using UnityEngine;
using System;
using System.Linq;
using Backend.Core;
using Backend.Civilizations;
using Backend.Fleets;
using Backend.Settlements;
using Backend.Research;

namespace AI
{
	[GameData]
	public class T_Invest : Task
	{
		public MajorCivilization myCiv;
		
		public override void OnBegin()
		{
			this.myCiv = (MajorCivilization)this.planner.player.civilization;
		}


		public override void Run()
		{
			if (planner.player.state != Backend.AI.AIState.Start)
				return;

            // GMF control api
            if (!myCiv.universe.isISEActive)
            {
                if (planner.player.blackboard.TryToControlGMF)
                {
                    var pse = SerializedData<ColonyStructureType>.Get("structure_planetary_stock_exchange");
                    if (!myCiv.knownStructures.Contains(pse))
                    {
                        planner.player.blackboard.RequestTechApplication(SerializedData<TechApplication>.Get("techapp_stock_exchange"));
                    }
                    else if (!myCiv.HasBuiltStructure(pse.key) && this.planner.player.proMan.CanAfford(null, pse) && this.planner.player.proMan.Request(pse, ProductionTag.Structure, ProductionPriority.High))
                    {
                    }
                }
            }
            else // ISE control api
            {
                bool shouldControlImmediately = false;
                var nSharesForImmControl = 0;
                var universe = this.myCiv.universe;
                var ise = universe.interstellarStockExchanges[myCiv.ID];
                // Player will simulate a buying rush if someone can control the GMF
                // If c1 has 70% of GEO and 70% of ise shares, we will try to quickly buy shares so we reach
                // what we need in as few transactions as possible while not betting high on the buy price.
                foreach (var civInUniverse in universe.LiveMajorCivs)
                {
                    if( universe.GetGEOPercentage(civInUniverse) >= InterstellarStockExchange.GetSharesToWin(universe.LiveMajorCivs.Count()))
                    {
                        if( universe.GetGSMSharesPercentage(civInUniverse) >= InterstellarStockExchange.GetSharesToWin(universe.LiveMajorCivs.Count()))
                        {
                            shouldControlImmediately = true;
                            // if shares = 42,42, it will still have 5 votes compared to a player with just 4, so we need to go to 43,43
                            nSharesForImmControl = (int)(System.Math.Ceiling(civInUniverse.GetInterstellarStockExchange().gmfShares/InterstellarStockExchange.GetSharesToWin(universe.LiveMajorCivs.Count()) + 0.5f) - universe.GetGSMTotalShares());
                            break;
                        }
                    }
                }

                var sharesTarget = 0;

                if( shouldControlImmediately )
                {
                    sharesTarget = ise.gmfShares + nSharesForImmControl;
                }
                else
                {
                    var GEOPercentage = universe.GetGEOPercentage(myCiv);
                    if (GEOPercentage >= 1.0f)
                    {
                        sharesTarget = (int)System.Math.Max(100f, universe.GetGSMTotalShares()); //fully take control!
                    }
                    else
                    {
                        sharesTarget = (int)System.Math.Ceiling(System.Math.Max(100f * GEOPercentage, 
                            ((universe.GetGSMTotalShares() - ise.gmfShares) * GEOPercentage) / (1.0f - GEOPercentage)));
                    }
                }

                var sharesDif = sharesTarget - ise.gmfShares;
                if (sharesDif > 0)
                {
                    // We need to buy shares
                    var overridenExpenseAmount = System.Math.Min(this.planner.player.economyManager.AuthorizedExpenseAmount(Civilization.TransactionType.GMF_SHARE), sharesDif * ise.GetBuyPrice());
                    if (shouldControlImmediately)
                    {
                        overridenExpenseAmount = System.Math.Min(this.planner.player.civilization.billionCredits, sharesDif * ise.GetBuyPrice());
                    }
                    var sharesToBuy = (int)(overridenExpenseAmount / ise.GetBuyPrice());
                    if (sharesToBuy > 0)
                    {
                        planner.player.Send(new ActionBuyShares(myCiv, sharesToBuy));
                    }
                }
                else if (sharesDif < 0)
                {
                    if (!planner.player.blackboard.TryToControlGMF) // sell shares only if we don't want to control it.
                    {
                        // We need to sell shares
                        planner.player.Send(new ActionSellShares(myCiv, -1 * sharesDif));
                    }
                }
            }
        }

        
		public override void OnEnd()
		{
		}
		
		public override string ToString()
		{
			return "Invest";
		}

		/// <summary>
		/// Deserializes the global mapping.
		/// </summary>
		/// <param name="source">Source.</param>
		public static void DeSerializeGlobalMapping(QiHe.Yaml.Grammar.Mapping source)
		{
			if (source == null)
			{
				Backend.Core.Client.LogError("Unable to deserialize null mapping");
				return;
			}
			
			foreach (var entry in source.Entries)
			{
				
				switch (((QiHe.Yaml.Grammar.Scalar)(entry.Key)).Text)
				{
                   
					default:
						Backend.Core.Client.LogError("Unknown field " + ((QiHe.Yaml.Grammar.Scalar)entry.Key).Text);
						break;
				}
			}
		}
	}
}
