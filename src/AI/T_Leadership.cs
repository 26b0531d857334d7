/*
 * Manages the AI civilization's leaders on each run. On the Start iteration it hires unhired
 * leaders while their combined salary stays under a share of income. On every run it then assigns
 * hired leaders that have no post, spends their bonus points on level-ups, and dismisses the
 * cheapest hired leader when salaries exceed the budget times a threshold. The budget share and
 * the threshold are static values that DeSerializeGlobalMapping can override.
 */
using UnityEngine;
using System.Collections.Generic;
using System.Linq;
using System.Diagnostics;
using QiHe.Yaml.Grammar;
using Backend;
using Backend.Fleets;
using Backend.Core;
using Backend.Settlements;
using Backend.Civilizations;
using Backend.Leaders;

namespace AI
{
    [GameData]
    public class T_Leadership : Task
    {
        // Share of the civ's income used to upkeep leaders
        public static float UPKEEP_BUDGET_FOR_LEADER = 0.1f;
        // MAX HIRED LEADER SALARY OVER BUDGET
        public static float UPKEEP_BUDGET_FOR_LEADER_MAX_THRESHOLD = 2f;

        /// <summary>
        /// Set in OnBegin; Run and ToString both read it, so OnBegin must run first.
        /// </summary>
        public MajorCivilization myCiv;

        #region Task Methods

        public override void OnBegin()
        {
            myCiv = planner.player.civilization as MajorCivilization;
        }

        public override void Run() 
        {
            // The budget is income times UPKEEP_BUDGET_FOR_LEADER. With income 1000 and the
            // defaults, it is 100: hiring requires total salaries below 100, and a dismissal
            // happens once salaries exceed 200.
            var totalincome = planner.player.civilization.CalculateTotalIncome() * UPKEEP_BUDGET_FOR_LEADER;                                      

            if (planner.player.state == Backend.AI.AIState.Start)
            {
                // Hire leaders if any are available
                var available_leaders = myCiv.Leaders.Where(l => !l.Hired).ToList();
                foreach (var availLeader in available_leaders)
                {
                     // Adds the salaries of already hired leaders to this candidate's salary and
                     // takes the absolute value before comparing with the budget. A hire also
                     // needs the leader's cost to be authorized as a leadership expense.
                     var totalUpkeep = UnityEngine.Mathf.Abs(myCiv.Leaders.Where(s => s.Hired).Sum(l => l.GetSalary(myCiv)) + availLeader.GetSalary(myCiv));                    
                    if(planner.player.economyManager.IsExpenseAuthorized(availLeader.GetCost( myCiv), Backend.Civilizations.Civilization.TransactionType.LEADERSHIP) && totalUpkeep < totalincome)
                    {
                        {
                            planner.player.Send(new Backend.Leaders.ActionLeaderBase(myCiv, availLeader, ActionType.LeaderHire));                       
                        }                      
                    }
                }
            }

            // Assign leaders if they are not assigned to any post
            var posts = myCiv.leaders.Where(l => !l.HasPostAssigned && l.Hired).ToList();
            foreach (var m in posts)
            {
                var leader = m;
                
                // Colony leaders go to colonies; every other post type is treated as fleet command
                // and goes to a ship.
                if (leader.PostTypeAllowed == Backend.Leaders.Leader.PostType.Colony)
                {
                    // Assign to the colony with the best rating
                    var colony = myCiv.Colonies
                        .Where(c => c.CanLeaderBeAssigned(leader))
                        .OrderByDescending(c => planner.player.awareness.GetColonyRating(c))
                        .FirstOrDefault();
                    
                    // If no colony accepts the leader, it stays unassigned and is tried again on
                    // the next run, since the query repeats each Run.
                    if (colony != null)
                    {
                        planner.player.Send(new ActionLeaderAssign(myCiv, leader, colony));
                        
                    }else{

                        UnityEngine.Debug.Log(" NO COLONIES for leader assignment ");
                    
                    }
                }
                else
                {
                    // Assign to the fleet with the highest firepower
                    var fleets = new List<Ship>();
                    // Ships from all non-deleted fleets are pooled, so the leader goes to the
                    // single ship with the highest blueprint firepower that accepts it.
                    foreach (var fleet in myCiv.fleets)
                    {
                        if (fleet.IsDeleted())
                            continue;

                        fleets.AddRange(fleet.Ships);
                    }
                    
                    



                    if (fleets.Count > 0){
                            var ship = fleets.OrderByDescending(s => s.blueprint.CS_Firepower())
                            .Where(s => s.CanLeaderBeAssigned(leader))
                            .FirstOrDefault();
                            
                            
                      
                            if (ship != null)
                            {
                                planner.player.Send(new ActionLeaderAssign(myCiv, leader, ship));
                            }else{

                                UnityEngine.Debug.Log("No fleets for admiral assignment");
                            
                            }

                        }
                    }
                    
            }

            // Level up leaders if they can gain new levels
            var levelUpLeaders = myCiv.leaders.Where(l => l.BonusPoints > 0 && l.Hired);
            // Each hired leader with bonus points gets one level-up action per run.
            foreach (var m in levelUpLeaders)
            {
                planner.player.Send(new ActionLeaderLevelUp(m));
            }

            // Disable leaders if the upkeep is above budget
            if (myCiv.Leaders.Where(s => s.Hired).Sum(l => l.GetSalary(myCiv)) > totalincome * UPKEEP_BUDGET_FOR_LEADER_MAX_THRESHOLD)
            {
                // Only the lowest-salary hired leader is dismissed per run, so over-budget upkeep
                // comes down one leader at a time.
                var oplc = myCiv.Leaders.Where(s => s.Hired).OrderBy(s => s.GetSalary(myCiv)).FirstOrDefault();
                if (oplc != null)
                {
                    planner.player.Send(new ActionLeaderBase(myCiv, oplc, ActionType.LeaderDismiss));
                }
                else
                {
                    UnityEngine.Debug.LogWarning("Leader Upkeep is over budget but couldn't find an agent to fire");
                }

            }
        }

        public override void OnEnd()
        {
           
        }

        public override string ToString()
        {
            return  "Leadership [" + myCiv.LeadersCount + " Leaders]";
        }
        #endregion

        #region Serialization
        public static void DeSerializeGlobalMapping(Mapping source)
        {
            if (source == null)
            {
                Client.LogError("Unable to deserialize null mapping");
                return;
            }

            // Recognised keys replace the static defaults by parsing the value text as a float;
            // any other key is logged as unknown and ignored.
            foreach (MappingEntry entry in source.Entries)
            {
                switch (((Scalar)entry.Key).Text)
                {
                    case "UPKEEP_BUDGET_FOR_LEADER":
                        UPKEEP_BUDGET_FOR_LEADER = float.Parse(entry.Value.ToString());
                        break;
                    case "UPKEEP_BUDGET_FOR_LEADER_MAX_THRESHOLD":
                        UPKEEP_BUDGET_FOR_LEADER_MAX_THRESHOLD = float.Parse(entry.Value.ToString());
                        break;
                    default:
                        Client.LogError("Unknown field " + ((Scalar)entry.Key).Text);
                        break;
                }//end switch
            }//end foreach
        }



        #endregion
    }
}
