/*
 * Turns gameplay events reported for one civilization into client achievements and lifetime stats,
 * but only when that civilization is the local human player. Callers report events through
 * OnEvent, which filters out AI and non-local civs, adds the quantity to the per-session Counter,
 * and then runs CheckUnlock. CheckUnlock is one large switch that compares session counts, live
 * game state or lifetime client stats against the static thresholds. Victory events also record a
 * stat per race and victory type, and derive the "all victories" achievements by building enum
 * member names from strings. Every client write and lifetime read goes through Unlock, SetStat and
 * GetStat, which do nothing or read 0 when the universe is the server, and any exception is logged
 * inside OnEvent instead of reaching the caller.
 */
using Backend.Civilizations;
using Backend.Core;
using Backend.Galaxy;
using Backend.Settlements;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Backend.Achievements
{
    /// <summary>
    /// Holds the owning civilization, two latch flags and the session counter. Every check reads
    /// owner and its universe, so owner must be assigned before the first event arrives.
    /// </summary>
    [GameData]
    public class AchievementManager
    {


        /// <summary>
        /// Read by nearly every check: ID and race for the local-player filter and race-specific
        /// unlocks, Colonies for population and output scans, and universe for the turn number and
        /// the IsServer gate.
        /// </summary>
        public Civilization owner;

        /// <summary>
        /// Latched once ACH_END_70_RESPOINTS is unlocked so RESEARCH_OUTPUT_CHANGE stops scanning
        /// every colony. It is also re-read from the client achievement state by the debug stats
        /// method further down.
        /// </summary>
        public bool ACH_END_70_RESPOINTS_ACHIEVED;
        /// <summary>
        /// Same latch pattern as the flag above, for FOOD_OUTPUT_CHANGE and
        /// ACH_EARLY_20_FOODPOINTS.
        /// </summary>
        public bool ACH_EARLY_20_FOODPOINTS_ACHIEVED;

        /// <summary>
        /// Per-session running totals keyed by event type, filled only by OnEvent and only for
        /// events that pass the local-human filter. Count returns 0 for keys never seen. The
        /// EARLY/MID/END checks read these totals, unlike the ACH_LIFE checks, which read client
        /// stats.
        /// </summary>
        public Dictionary<AchievementEventType, int> Counter = new Dictionary<AchievementEventType, int>();

        /// <summary>
        /// Leaves owner null; it has to be set before OnEvent, which dereferences owner on its
        /// first line.
        /// </summary>
        public AchievementManager()
        {
        }

        public AchievementManager(Civilization owner)
        {
            this.owner = owner;
        }

        #region Definition of Thresholds

        /// <summary>
        /// Public static and mutable, so one value is shared by every instance. ACH_LIFE_ values
        /// are compared with lifetime client stats; the rest are compared with Counter or with live
        /// game state such as the turn number.
        /// </summary>
        public static int ACH_EARLY_PIRATES_QUANTITY = 15;
        public static int ACH_EARLY_ANOMALIES_ANOMALIES_QUANTITY = 3;
        public static int ACH_EARLY_ANOMALIES_PIRATES_QUANTITY = 2;
        public static int ACH_EARLY_TECHS_QUANTITY = 8;
        public static int ACH_EARLY_TECHS_TURN = 50;
        public static int ACH_EARLY_PLANET_QUANTITY = 1;
        public static int ACH_EARLY_COMPLETE_MINORCIV_COUNT = 1;


        public static int ACH_MID_CREDITS_QUANTITY = 250;
        public static int ACH_MID_SHARE_TECHS_QUANTITY = 2;
        public static int ACH_MID_ASTEROIDS_QUANTITY = 10;

        public static int ACH_END_JUMP_GATES_QUANTITY = 100;
        public static int ACH_END_BUILD_JUMPGATES_QUANTITY = 15; 
        
        public static float ACH_END_OUTSTANDING_GMF_PERCENTAGE = 0.8f;
        public static int ACH_END_THE_CREATOR_QUANTITY = 10;
        /// <summary>
        /// Negative on purpose: the BUILD_SHIP check uses a strict &lt;, so a fleet support
        /// difference of -31 qualifies and -30 does not.
        /// </summary>
        public static int ACH_END_CPOINTS_QUANTITY = -30;

        public static int ACH_EARLY_MARINES_QUANTITY = 2;
        public static int ACH_MID_SHIPS_QUANTITY = 20;
        public static int ACH_MID_SHIPS_TURN = 100;
        public static int ACH_MID_BUY_SHIPS_QUANTITY = 30;
        public static int ACH_MID_DEFEAT_ORION_TURN = 150;
        public static int ACH_MID_WIN_MATCH_TURN = 100;
        public static int ACH_MID_PLANETS_POPULATED_QUANTITY = 2;
        public static int ACH_MID_ENGAGE_COMBAT_QUANTITY = 20;
        public static int ACH_MID_DEPORT_SPIES_QUANTITY = 5;
        public static int ACH_MID_KILL_SPIES_QUANTITY = 5;
        public static int ACH_END_SYSTEMS_QUANTITY = 5;
        public static int ACH_END_OCEANIC_QUANTITY = 5;
        public static int ACH_END_VOLCANIC_QUANTITY = 5;
        public static int ACH_END_DESERT_QUANTITY = 5;
        public static int ACH_END_COLONIES_QUANTITY = 10;
        public static int ACH_EARLY_POP_QUANTITY = 15;
        public static int ACH_EARLY_POP_TURN = 35;
        public static int ACH_EARLY_FOOD_OUTPUT_QUANTITY = 20;
        public static int ACH_MID_REVOLT_COLONIES_QUANTITY = 3;
        public static int ACH_MID_STRIKES_COLONIES_TURN = 80;
        public static int ACH_EARLY_WARP_POINTS_TURN = 20;
        public static int ACH_MID_SCOUT_COLONIES_QUANTITY = 5;
        public static int ACH_MID_CIVTRANSP_QUANTITY = 15;
        public static int ACH_END_PLANETS_QUANTITY = 5;
        public static int ACH_END_DESTROY_PLANETS_QUANTITY = 20;
        public static int ACH_END_SPIES_QUANTITY = 7;
        public static int ACH_END_LARGE_GALAXY_QUANTITY = 20;
        public static int ACH_END_RESPOINTS_QUANTITY = 70;
        public static int ACH_LIFE_COLONIES_QUANTITY = 100;
        public static int ACH_LIFE_INTO_INFERNO_QUANTITY = 20;
        public static int ACH_LIFE_INTO_CAVERNOUS_QUANTITY = 20;
        public static int ACH_LIFE_INTO_TROPICAL_QUANTITY = 20;
        public static int ACH_LIFE_INTO_GRASSLAND_QUANTITY = 20;
        public static int ACH_LIFE_SCRAP_BLUEPRINTS_QUANTITY = 600;
        public static int ACH_LIFE_BLUEPRINTS_QUANTITY = 100;
        public static int ACH_LIFE_1000_TURNS_QUANTITY = 1000;
        public static int ACH_LIFE_5000_TURNS_QUANTITY = 5000;
        public static int ACH_LIFE_10000_TURNS_QUANTITY = 10000;
        public static int ACH_LIFE_STRUCSHIPS_QUANTITY = 1000;
        public static int ACH_LIFE_INVADE_PLANETS_QUANTITY = 100;
        public static int ACH_LIFE_SHIPS_QUANTITY = 5000;
        public static int ACH_LIFE_PLANETS_QUANTITY = 100;
        public static int ACH_LIFE_BREAK_PACTS_QUANTITY = 150;
        #endregion

        /// <summary>
        /// Entry point for every event; quantity defaults to 1. Counter always adds the quantity,
        /// but only the DONATE_TO_MINOR_CIV, INVADE_PLANET and DESTROY_SHIP cases also forward it
        /// to a lifetime stat. The other stat cases add 1 per event.
        /// </summary>
        public void OnEvent(AchievementEventType eventType, int quantity = 1)
        {
            try
            {
                // Matches by civilization ID when the client reports one. When the ID is -1, it
                // falls back to comparing the owner's race key with the local player's race key.
                bool isLocalPlayerCiv = Client.GetLocalCivilizationID() != -1 ? Client.GetLocalCivilizationID() == owner.ID : Client.GetLocalPlayerRaceKey() == owner.race.key;
                if (!owner.IsAIControlled() && isLocalPlayerCiv)
                {
                    // Adds to the existing total before checking, so the checks see counts that
                    // already include this event. For example, with 2 anomalies stored, a third
                    // DISCOVER_ANOMALY makes Count return 3 inside CheckUnlock.
                    int q = quantity;
                    if (Counter.ContainsKey(eventType))
                    {
                        q += Counter[eventType];
                    }
                    Counter[eventType] = q;
                    // Receives the raw quantity of this single event, not the accumulated total;
                    // the stat cases that forward quantity rely on that.
                    CheckUnlock(eventType, quantity);
                }
            }
            catch (Exception e)
            {
                // Logs the stack trace, the event name and the exception, then swallows it so the
                // reporting game code carries on. Counter has already been updated by the time
                // CheckUnlock throws.
                Client.LogError(e.StackTrace);
                Client.LogError("Exception while running AchievementEventType: " + eventType.ToString());
                Client.LogException(e);
            }
        }

        /// <summary>
        /// Each case re-evaluates its condition on every matching event. After a threshold is
        /// reached, Unlock is called again on each later event of that type, because nothing here
        /// records that it already fired, except the two latch flags.
        /// </summary>
        void CheckUnlock(AchievementEventType eventType, int quantity)
        {
            switch (eventType)
            {
                
                //Early Game
                case AchievementEventType.PIRATE_SHIP_DESTROYED:
                    // Unlocks on the 15th destroyed pirate ship of the session; the 14th gives
                    // Count 14 and does nothing.
                    if (Count(AchievementEventType.PIRATE_SHIP_DESTROYED) >= ACH_EARLY_PIRATES_QUANTITY)
                    {
                        Unlock(AchievementType.ACH_EARLY_15_PIRATES);
                    }
                    break;

                case AchievementEventType.DISCOVER_ANOMALY:
                case AchievementEventType.PIRATE_COLONY_BOMBARDED:
                    // Both event types share this check, so whichever arrives last completes it.
                    // With 3 anomalies and 1 bombardment nothing happens; the second bombardment
                    // then satisfies both counts and unlocks.
                    if (Count(AchievementEventType.PIRATE_COLONY_BOMBARDED) >= ACH_EARLY_ANOMALIES_PIRATES_QUANTITY
                        && Count(AchievementEventType.DISCOVER_ANOMALY) >= ACH_EARLY_ANOMALIES_ANOMALIES_QUANTITY)
                    {
                        Unlock(AchievementType.ACH_EARLY_3_ANOMALIES);
                    }
                    break;

                case AchievementEventType.RESEARCH_TECHNOLOGY:
                    // Needs 8 researched techs while the universe turn is still below 50; the 8th
                    // tech on turn 50 does not qualify.
                    if (Count(AchievementEventType.RESEARCH_TECHNOLOGY) >= ACH_EARLY_TECHS_QUANTITY
                        && owner.universe.turn < ACH_EARLY_TECHS_TURN)
                    {
                        Unlock(AchievementType.ACH_EARLY_8_TECHS);
                    }
                    break;

                case AchievementEventType.COLONIZE_PLANET:
                    // Besides the session count, requires the owner to hold exactly two colonies
                    // at that moment, so a third colonization no longer matches.
                    if (Count(AchievementEventType.COLONIZE_PLANET) >= ACH_EARLY_PLANET_QUANTITY && owner.Colonies.Count == 2)
                    {
                        Unlock(AchievementType.ACH_EARLY_FIRST_PLANET);
                    }
                    // Checks that exactly one colonizable-planet visit was counted this session
                    // when the colonization happens.
                    if (Count(AchievementEventType.VISIT_COLONIZABLE_PLANET) == 1)
                    {
                        Unlock(AchievementType.ACH_EARLY_SHIPS_VISITS);
                    }


                    // The lifetime stat receives 1 per colonization event, whatever the quantity
                    // was, and is then read back for the 100-colony check.
                    SetStat(StatType.COLONIES_STABLISHED, 1);
                    if (GetStat(StatType.COLONIES_STABLISHED) >= ACH_LIFE_COLONIES_QUANTITY)
                    {
                        Unlock(AchievementType.ACH_LIFE_100_COLONIES);
                    }
                    break;

                case AchievementEventType.COMPLETE_MINOR_CIV_QUEST:
                    if (Count(AchievementEventType.COMPLETE_MINOR_CIV_QUEST) >= ACH_EARLY_COMPLETE_MINORCIV_COUNT)
                    {
                        Unlock(AchievementType.ACH_EARLY_COMPLETE_MINORCIV);
                    }
                    break;

                // Mid Game
                case AchievementEventType.DEMAND_CREDITS:
                    if (Count(AchievementEventType.DEMAND_CREDITS) >= ACH_MID_CREDITS_QUANTITY)
                    {
                        Unlock(AchievementType.ACH_MID_250_CREDITS);
                    }
                    break;

                case AchievementEventType.SHARE_TECH_TO_MINOR_CIV:
                    if (Count(AchievementEventType.SHARE_TECH_TO_MINOR_CIV) >= ACH_MID_SHARE_TECHS_QUANTITY)
                    {
                        Unlock(AchievementType.ACH_MID_SHARE_TECHS);
                    }
                    break;

                case AchievementEventType.BUILD_ASTEROID_MINE:
                    if (Count(AchievementEventType.BUILD_ASTEROID_MINE) >= ACH_MID_ASTEROIDS_QUANTITY)
                    {
                        Unlock(AchievementType.ACH_MID_10_ASTEROIDS);
                    }
                    break;

                // End Game

                case AchievementEventType.BEFRIEND_MINOR_CIV:
                    // Net friendships, befriended minus unfriended, must equal the current number
                    // of independent civs. With 4 independents, 5 befriends and 1 unfriend give 4
                    // and unlock.
                    int numberOfIndps = owner.universe.IndependentCivilizations.Count;
                    if (Count(AchievementEventType.BEFRIEND_MINOR_CIV) - Count(AchievementEventType.UNFRIEND_MINOR_CIV) == numberOfIndps)
                    {
                        Unlock(AchievementType.ACH_END_MINOR_CIV);
                    }
                    break;

                case AchievementEventType.DESTROY_MINOR_CIV:
                    int numberOfIndps2 = owner.universe.IndependentCivilizations.Count;
                    // Uses exact equality with the current independent civ count, so the check
                    // only matches on the event that brings the count to that number.
                    if (Count(AchievementEventType.DESTROY_MINOR_CIV) == numberOfIndps2)
                    {
                        Unlock(AchievementType.ACH_END_DESTROY_MINORCIV);
                    }
                    break;

                case AchievementEventType.INTEGRATE_MINOR_CIV:
                    int numberOfIndps3 = owner.universe.IndependentCivilizations.Count;
                    if (Count(AchievementEventType.INTEGRATE_MINOR_CIV) == numberOfIndps3)
                    {
                        Unlock(AchievementType.ACH_END_DESTROY_MINORCIV);
                    }
                    break;

                case AchievementEventType.USE_JUMP_GATE:
                    if (Count(AchievementEventType.USE_JUMP_GATE) >= ACH_END_JUMP_GATES_QUANTITY)
                    {
                        Unlock(AchievementType.ACH_END_JUMP_GATES);
                    }
                    break;

                case AchievementEventType.COMPLETE_TECH_TREE:
                    // Unconditional: one COMPLETE_TECH_TREE event is enough.
                    Unlock(AchievementType.ACH_END_ENTIRE_TECHTREE);
                    break;

                case AchievementEventType.BUILD_JUMP_GATE:
                    if (Count(AchievementEventType.BUILD_JUMP_GATE) >= ACH_END_BUILD_JUMPGATES_QUANTITY)
                    {
                        Unlock(AchievementType.ACH_END_BUILD_JUMPGATES);
                    }
                    break;

                case AchievementEventType.TERRAFORM_INTO_PLANET:
                    if (Count(AchievementEventType.TERRAFORM_INTO_PLANET) >= ACH_END_THE_CREATOR_QUANTITY)
                    {
                        Unlock(AchievementType.ACH_END_THE_CREATOR);
                    }
                    break;

                case AchievementEventType.BUILD_SHIP:
                    // Subtracts the node-development share from the total fleet support cost and
                    // needs the result below -30. For example, a total of 10 and a node share of
                    // 45 give -35, which unlocks.
                    if (owner.CalculateTotalFleetSupportCost() - owner.CalculateFleetSupportCostForNodeDevelopments() < ACH_END_CPOINTS_QUANTITY)
                    {
                        Unlock(AchievementType.ACH_END_30_CPOINTS);
                    }

                    // Needs 20 ships built this session while the turn is still below 100.
                    if (Count(AchievementEventType.BUILD_SHIP) >= ACH_MID_SHIPS_QUANTITY   && owner.universe.turn < ACH_MID_SHIPS_TURN)
                    {
                        Unlock(AchievementType.ACH_MID_20_SHIPS);
                    }
                    break;

                case AchievementEventType.DONATE_TO_MINOR_CIV:
                    // Only records the donated amount as a lifetime stat; no achievement is
                    // checked here.
                    SetStat(StatType.CREDITS_DONATED_TO_MINOR_CIV, quantity);
                    break;

                case AchievementEventType.SCRAP_BLUEPRINT:
                    SetStat(StatType.BLUEPRINTS_SCRAPPED, 1);
                    if (GetStat(StatType.BLUEPRINTS_SCRAPPED) >= ACH_LIFE_SCRAP_BLUEPRINTS_QUANTITY)
                    {
                        Unlock(AchievementType.ACH_LIFE_SCRAP_BLUEPRINTS);
                    }
                    break;

                case AchievementEventType.RENAME_BLUEPRINT:
                    SetStat(StatType.BLUEPRINTS_RENAMED, 1);
                    if (GetStat(StatType.BLUEPRINTS_RENAMED) >= ACH_LIFE_BLUEPRINTS_QUANTITY)
                    {
                        Unlock(AchievementType.ACH_LIFE_100_BLUEPRINTS);
                    }
                    break;

                case AchievementEventType.PLAY_TURN:
                    // The three turn thresholds are checked independently, so at 5000 lifetime
                    // turns both the 1000 and 5000 checks pass on the same event.
                    SetStat(StatType.TURNS_PLAYED, 1);
                    if (GetStat(StatType.TURNS_PLAYED) >= ACH_LIFE_1000_TURNS_QUANTITY)
                    {
                        Unlock(AchievementType.ACH_LIFE_1000_TURNS);
                    }
                    if (GetStat(StatType.TURNS_PLAYED) >= ACH_LIFE_5000_TURNS_QUANTITY)
                    {
                        Unlock(AchievementType.ACH_LIFE_5000_TURNS);
                    }
                    if (GetStat(StatType.TURNS_PLAYED) >= ACH_LIFE_10000_TURNS_QUANTITY)
                    {
                        Unlock(AchievementType.ACH_LIFE_10000_TURNS);
                    }

                    // Fires on any turn from 80 on, as long as no CITIZEN_ON_STRIKE event has been
                    // counted in this session.
                    if (owner.universe.turn >= ACH_MID_STRIKES_COLONIES_TURN
                        && Count(AchievementEventType.CITIZEN_ON_STRIKE) == 0)
                    
                    {
                        Unlock(AchievementType.ACH_MID_STRIKES_COLONIES);
                    }
                    break;

                case AchievementEventType.WIN_BY_EXCELLENCE_VICTORY:
                    // Each WIN_BY_* case follows the same shape. It unlocks the generic lifetime
                    // win and any race-specific win, then either records the per-race victory stat
                    // for built-in races or, for custom races, checks the client achievement flags
                    // for all five victory types.
                    Unlock(AchievementType.ACH_LIFE_WIN_EXCELLENCE);
                    if (!owner.race.isCustom)
                    {
                        // Passes race.filename as the race identity for stat names. The
                        // race-specific unlocks in the other win cases compare race.key instead.
                        UpdateStatAndCheckVictoriesAccomplished(eventType, owner.race.filename);
                    }
                    else if (AllVictoriesAccomplishedCustom(eventType))
                    {
                        Unlock(AchievementType.ACH_LIFE_WIN_ALLVICTORIES);
                    }
                    break;

                case AchievementEventType.WIN_BY_ECONOMIC_VICTORY:
                    Unlock(AchievementType.ACH_LIFE_WIN_ECONOMIC);
                    if (!owner.race.isCustom)
                    {
                        // ACH_END_ECONOMIC
                        if (owner.race.key == "race_alkari")
                        {
                            Unlock(AchievementType.ACH_END_ECONOMIC_ALKARI);
                        }
                        if (owner.race.key == "race_humans")
                        {
                            Unlock(AchievementType.ACH_END_ECONOMIC_HUMAN);
                        }
                        if (owner.race.key == "race_klackon")
                        {
                            Unlock(AchievementType.ACH_END_ECONOMIC_KLACKON);
                        }
                        if (owner.race.key == "race_psilons")
                        {
                            Unlock(AchievementType.ACH_END_ECONOMIC_PSILON);
                        }
                        UpdateStatAndCheckVictoriesAccomplished(eventType, owner.race.filename);
                    }
                    else if (AllVictoriesAccomplishedCustom(eventType))
                    {
                        Unlock(AchievementType.ACH_LIFE_WIN_ALLVICTORIES);
                    }

                    // The owner's share of the GSM must be at least 0.8, that is 80 percent.
                    if (owner.universe.GetGSMSharesPercentage(owner) >= ACH_END_OUTSTANDING_GMF_PERCENTAGE)
                    {
                        Unlock(AchievementType.ACH_END_OUTSTANDING_GMF);
                    }
                    break;

                case AchievementEventType.WIN_BY_TECHNOLOGICAL_VICTORY:
                    Unlock(AchievementType.ACH_LIFE_WIN_TECHNOLOGICAL);
                    if (!owner.race.isCustom)
                    {
                        // ACH_END_TECHNO
                        if (owner.race.key == "race_bulrathi")
                        {
                            Unlock(AchievementType.ACH_END_TECHNO_BULRATHI);
                        }
                        if (owner.race.key == "race_mrrshan")
                        {
                            Unlock(AchievementType.ACH_END_TECHNO_MRRSHAN);
                        }
                        if (owner.race.key == "race_sakkra")
                        {
                            Unlock(AchievementType.ACH_END_TECHNO_SAKKRA);
                        }
                        UpdateStatAndCheckVictoriesAccomplished(eventType, owner.race.filename);
                    }
                    else if (AllVictoriesAccomplishedCustom(eventType))
                    {
                        Unlock(AchievementType.ACH_LIFE_WIN_ALLVICTORIES);
                    }
                    break;

                case AchievementEventType.WIN_BY_MILITARY_VICTORY:
                    Unlock(AchievementType.ACH_LIFE_WIN_CONQUEST);
                    // ACH_END_MILITARY
                    if (!owner.race.isCustom && owner.race.key == "race_darlok")
                    {
                        Unlock(AchievementType.ACH_END_MILITARY_DARLOK);
                    }

                    // Unlocks only if no colony loss was counted during this session.
                    if (Count(AchievementEventType.LOSE_COLONY) == 0)
                    {
                        Unlock(AchievementType.ACH_END_WIN_CONQUIST);
                    }
                    // Requires exactly one COMPLETE_TECH_TREE event in this session's Counter.
                    if (Count(AchievementEventType.COMPLETE_TECH_TREE) == 1)
                    {
                        Unlock(AchievementType.ACH_END_COMPL_RESEARCH);
                    }
                    if (!owner.race.isCustom)
                    {
                        UpdateStatAndCheckVictoriesAccomplished(eventType, owner.race.filename);
                    }
                    else if (AllVictoriesAccomplishedCustom(eventType))
                    {
                        Unlock(AchievementType.ACH_LIFE_WIN_ALLVICTORIES);
                    }
                    break;

                case AchievementEventType.WIN_BY_DIPLOMATIC_VICTORY:
                    Unlock(AchievementType.ACH_LIFE_WIN_DIPLOMATIC);
                    if (!owner.race.isCustom)
                    {
                        // ACH_END_DIPLO
                        if (owner.race.key == "race_meklar")
                        {
                            Unlock(AchievementType.ACH_END_DIPLO_MEKLAR);
                        }
                        if (owner.race.key == "race_sakkra")
                        {
                            Unlock(AchievementType.ACH_END_DIPLO_SAKKRA);
                        }
                        if (owner.race.key == "race_silicoids")
                        {
                            Unlock(AchievementType.ACH_END_DIPLO_SILICOID);
                        }
                        UpdateStatAndCheckVictoriesAccomplished(eventType, owner.race.filename);
                    }
                    else if (AllVictoriesAccomplishedCustom(eventType))
                    {
                        Unlock(AchievementType.ACH_LIFE_WIN_ALLVICTORIES);
                    }
                    break;

                case AchievementEventType.WIN_BY_ANTARAN_VICTORY:
                    // Antaran wins unlock no generic win achievement and have no custom-race
                    // branch; only built-in races record the per-race stat.
                    if (!owner.race.isCustom)
                    {
                        UpdateStatAndCheckVictoriesAccomplished(eventType, owner.race.filename);
                    }
                    break;
                case AchievementEventType.WIN_BY_ANY_VICTORY:
                    // Fewer than 5 COLONIZE_PLANET events this session qualifies, so a win after 4
                    // colonizations unlocks and one after 5 does not.
                    if (Count(AchievementEventType.COLONIZE_PLANET) < ACH_END_PLANETS_QUANTITY)
                    {
                        Unlock(AchievementType.ACH_END_5_PLANETS);
                    }

                    // Requires that no military ship was built in this session.
                    if (Count(AchievementEventType.BUILD_MILITARY_SHIP) == 0)
                    {
                        Unlock(AchievementType.ACH_END_WIN_MILITSHIP);
                    }


                    if (NetworkLayer.Get().IsMultiplayer())
                    {
                        Unlock(AchievementType.ACH_END_WIN_MULTIPLAYER);
                    }

                    // A win of any kind before turn 100.
                    if (owner.universe.turn < ACH_MID_WIN_MATCH_TURN)
                    {
                        Unlock(AchievementType.ACH_MID_WIN_MATCH);
                    }
                    // Hard-difficulty tracking needs a built-in race and a difficulty flagged
                    // unlocksHard; it records a per-race stat checked across all base races.
                    if (!owner.race.isCustom && owner.universe.difficulty.unlocksHard)
                    {
                        UpdateStatAndCheckHardVictoriesAccomplished(owner.race.filename);
                    }
                    break;

                // Mid Game
                case AchievementEventType.BUILD_MARINE_BARRACKS:
                    if (Count(AchievementEventType.BUILD_MARINE_BARRACKS) >= ACH_EARLY_MARINES_QUANTITY)
                    {
                        Unlock(AchievementType.ACH_EARLY_2_MARINES);
                    }
                    break;

                case AchievementEventType.BUILD_SPY_CENTER:
                    // The threshold of 1 means the first spy center unlocks it.
                    if (Count(AchievementEventType.BUILD_SPY_CENTER) >= 1)
                    {
                        Unlock(AchievementType.ACH_EARLY_SPY_CENTER);
                    }
                    break;

                case AchievementEventType.DECLARE_WAR:
                    if (Count(AchievementEventType.DECLARE_WAR) >= 1)
                    {
                        Unlock(AchievementType.ACH_MID_DECLARE_WAR);
                    }
                    break;

                case AchievementEventType.BUY_SHIP:
                    if (Count(AchievementEventType.BUY_SHIP) >= ACH_MID_BUY_SHIPS_QUANTITY)
                    {
                        Unlock(AchievementType.ACH_MID_BUY_SHIPS);
                    }
                    // Ships bought feed the same STRUCSHIPS_BOUGHT stat as BUY_STRUCTURE, so
                    // purchases of both kinds count toward one lifetime total of 1000.
                    SetStat(StatType.STRUCSHIPS_BOUGHT, 1);
                    if (GetStat(StatType.STRUCSHIPS_BOUGHT) >= ACH_LIFE_STRUCSHIPS_QUANTITY)
                    {
                        Unlock(AchievementType.ACH_LIFE_1000_STRUCSHIPS);
                    }
                    
                    break;

                case AchievementEventType.INVADE_PLANET:
                    // The lifetime stat takes the forwarded quantity and is checked against 100.
                    // The session Counter, which also includes the quantity, is checked separately
                    // against 10 for the END achievement.
                    SetStat(StatType.PLANETS_INVADED, quantity);
                    if (GetStat(StatType.PLANETS_INVADED) >= ACH_LIFE_INVADE_PLANETS_QUANTITY)
                    {
                        Unlock(AchievementType.ACH_LIFE_INVADE_PLANETS);
                    }
                    if (Count(AchievementEventType.INVADE_PLANET) >= ACH_END_COLONIES_QUANTITY)
                    {
                        Unlock(AchievementType.ACH_END_10_COLONIES);
                    }
                    break;

                case AchievementEventType.DESTROY_SHIP:
                    // Forwards the quantity, so one event may add several destroyed ships to the
                    // lifetime total.
                    SetStat(StatType.SHIPS_DESTROYED, quantity);
                    if (GetStat(StatType.SHIPS_DESTROYED) >= ACH_LIFE_SHIPS_QUANTITY)
                    {
                        Unlock(AchievementType.ACH_LIFE_5000_SHIPS);
                    }
                    break;

                case AchievementEventType.DEFEAT_ORION:
                    // Orion must be defeated before turn 150.
                    if (owner.universe.turn < ACH_MID_DEFEAT_ORION_TURN)
                    {
                        Unlock(AchievementType.ACH_MID_DEFEAT_ORION);
                    }
                    break;

                case AchievementEventType.FULLY_POPULATE_PLANET:
                    int count = 0;
                    // Recounts from scratch on every event: deleted colonies are skipped, and only
                    // colonies whose population exactly equals their maximum are counted.
                    foreach (var colony in owner.Colonies)
                    {
                        if (colony.IsDeleted()) {
                            continue;                            
                        }

                        if (colony.Population == colony.MaxPopulation)
                        {
                            count++;
                        }
                    }
                    // Two or more fully populated colonies at the same time unlock.
                    if (count >= ACH_MID_PLANETS_POPULATED_QUANTITY)
                    {
                        Unlock(AchievementType.ACH_MID_PLANETS_POPULATED);
                    }
                    break;

                case AchievementEventType.ENGAGE_COMBAT_20:
                    if (Count(AchievementEventType.ENGAGE_COMBAT_20) >= 1)
                    {
                        Unlock(AchievementType.ACH_MID_ENGAGE_COMBAT);
                    }
                    break;

                case AchievementEventType.DEPORT_SPY:
                    if (Count(AchievementEventType.DEPORT_SPY) >= ACH_MID_DEPORT_SPIES_QUANTITY)
                    {
                        Unlock(AchievementType.ACH_MID_DEPORT_SPIES);
                    }
                    break;

                case AchievementEventType.KILL_SPY:
                    if (Count(AchievementEventType.KILL_SPY) >= ACH_MID_KILL_SPIES_QUANTITY)
                    {
                        Unlock(AchievementType.ACH_MID_KILL_SPIES);
                    }
                    break;

                case AchievementEventType.COLONIZE_SYSTEM:
                    int numSystems = 0;
                    // Two figures come from the same star list. colStars.Count is every star with
                    // at least one colony of the owner, used for the 20-star check. numSystems
                    // counts only stars whose planets are all colonized by the owner, so a star
                    // with 3 planets and 2 colonies is left out.
                    List<Star> colStars = owner.GetColonizedStars();
                    foreach (Star star in colStars)
                    {
                        // a star only counts when none of its planets is left uncolonized
                        if (!star.planets.Any(p => p.GetColony(owner) == null))
                        {
                            numSystems++;
                        }
                    }
                    if (colStars.Count >= ACH_END_LARGE_GALAXY_QUANTITY)
                    {
                        Unlock(AchievementType.ACH_END_LARGE_GALAXY);
                    }
                    if (numSystems >= ACH_END_SYSTEMS_QUANTITY)
                    {
                        Unlock(AchievementType.ACH_END_5_SYSTEMS);
                    }
                    break;

                case AchievementEventType.COLONIZE_OCEANIC_PLANET:
                    if (Count(AchievementEventType.COLONIZE_OCEANIC_PLANET) >= ACH_END_OCEANIC_QUANTITY)
                    {
                        Unlock(AchievementType.ACH_END_5_OCEANIC);
                    }
                    break;

                case AchievementEventType.COLONIZE_VOLCANIC_PLANET:
                    if (Count(AchievementEventType.COLONIZE_VOLCANIC_PLANET) >= ACH_END_VOLCANIC_QUANTITY)
                    {
                        Unlock(AchievementType.ACH_END_5_VOLCANIC);
                    }
                    break;

                case AchievementEventType.COLONIZE_DESERT_PLANET:
                    if (Count(AchievementEventType.COLONIZE_DESERT_PLANET) >= ACH_END_DESERT_QUANTITY)
                    {
                        Unlock(AchievementType.ACH_END_5_DESERT);
                    }
                    break;

                case AchievementEventType.CAPITAL_BLOWN_BY_SUPERNOVA:
                    if (Count(AchievementEventType.CAPITAL_BLOWN_BY_SUPERNOVA) >= 1)
                    {
                        Unlock(AchievementType.ACH_END_SUPER_NOVA);
                    }
                    break;

                case AchievementEventType.DESTROY_PLANET:

                    // Adds 1 to the lifetime planets-destroyed stat per event and then reads the
                    // total back.
                    SetStat(StatType.PLANETS_DESTROYED, 1);
                    if (GetStat(StatType.PLANETS_DESTROYED) >= ACH_LIFE_PLANETS_QUANTITY)
                    {
                        Unlock(AchievementType.ACH_LIFE_100_PLANETS);
                    }
                    break;

                // Life Time Events
                case AchievementEventType.BUY_STRUCTURE:
                    // Shares STRUCSHIPS_BOUGHT and its 1000 threshold with the BUY_SHIP case.
                    SetStat(StatType.STRUCSHIPS_BOUGHT, 1);
                    if (GetStat(StatType.STRUCSHIPS_BOUGHT) >= ACH_LIFE_STRUCSHIPS_QUANTITY)
                    {
                        Unlock(AchievementType.ACH_LIFE_1000_STRUCSHIPS);
                    }
                    break;

                // Special Events
                case AchievementEventType.POPULATION_CHANGE:
                    // Sums population over all colonies, but only while the turn is below 35.
                    // Reaching 15 on turn 35 or later does not count.
                    if (owner.universe.turn < ACH_EARLY_POP_TURN)
                    {
                        if (owner.Colonies.Sum(c => c.Population) >= ACH_EARLY_POP_QUANTITY)
                        {
                            Unlock(AchievementType.ACH_EARLY_15_POP);
                        }
                    }
                    break;

                case AchievementEventType.FOOD_OUTPUT_CHANGE:
                    // The latch skips the scan once unlocked. Enumerable.Max throws
                    // InvalidOperationException on an empty colony list, and OnEvent's catch logs
                    // it.
                    if (!ACH_EARLY_20_FOODPOINTS_ACHIEVED)
                    {
                        if (owner.Colonies.Max(c => c.GetFoodProduction()) >= ACH_EARLY_FOOD_OUTPUT_QUANTITY)
                        {
                            Unlock(AchievementType.ACH_EARLY_20_FOODPOINTS);
                            ACH_EARLY_20_FOODPOINTS_ACHIEVED = true;
                        }
                    }
                    break;

                case AchievementEventType.RESEARCH_OUTPUT_CHANGE:
                    // Same latch and Max scan as the food case, against the best single-colony
                    // research output.
                    if (!ACH_END_70_RESPOINTS_ACHIEVED)
                    {
                        if (owner.Colonies.Max(c => c.GetResearchPoints()) >= ACH_END_RESPOINTS_QUANTITY)
                        {
                            Unlock(AchievementType.ACH_END_70_RESPOINTS);
                            ACH_END_70_RESPOINTS_ACHIEVED = true;
                        }
                    }
                    break;

                case AchievementEventType.INCITE_REVOLT_DARLOK:
                    Unlock(AchievementType.ACH_MID_REVOLT_DARLOK);
                    break;

                case AchievementEventType.INCITE_REVOLT:
                    if (Count(AchievementEventType.INCITE_REVOLT) >= ACH_MID_REVOLT_COLONIES_QUANTITY)
                    {
                        Unlock(AchievementType.ACH_MID_REVOLT_COLONIES);
                    }
                    break;

                case AchievementEventType.WIN_TBATTLE:
                    Unlock(AchievementType.ACH_EARLY_WIN_TBATTLE);
                    break;

                case AchievementEventType.TRADE:
                    Unlock(AchievementType.ACH_EARLY_TRADE_RACE);
                    break;

                case AchievementEventType.BLOCK_HOME_WARP_POINT:
                    // Unlocks when none of the home star's warp gates is either unblocked by the
                    // owner or blocked without a territory claim. If the star has no warp gates at
                    // all, Any returns false and the achievement unlocks.
                    if (!owner.GetMainColony().Placement.GetStar().GetWarpgates().Any
                        (w => !w.BlockedBy(owner) || !w.blockerClaimsTerritory))
                    {
                        Unlock(AchievementType.ACH_EARLY_WARP_POINTS);
                    }
                    break;

                case AchievementEventType.ELIMINATE_MONSTER:
                    // Exact equality with the number of monsters the monster civilization has
                    // spawned so far.
                    if (Count(AchievementEventType.ELIMINATE_MONSTER) == owner.universe.GetMonsterCivilization().SpawnedMonsterCount)
                    {
                        Unlock(AchievementType.ACH_END_ELIMINATE_SMONSTERS);
                    }
                    break;

                case AchievementEventType.BREAK_PACT:
                    // Lifetime pact-breaking stat, checked against 150.
                    SetStat(StatType.PACTS_BROKEN, 1);
                    if (GetStat(StatType.PACTS_BROKEN) >= ACH_LIFE_BREAK_PACTS_QUANTITY)
                    {
                        Unlock(AchievementType.ACH_LIFE_BREAK_PACTS);
                    }
                    break;

                case AchievementEventType.SPY_ON_HUMAN:
                    // Only the built-in race with key race_psilons qualifies; custom races are
                    // excluded even if their key matches.
                    if (!owner.race.isCustom && owner.race.key == "race_psilons")
                    {
                        Unlock(AchievementType.ACH_MID_SPY_HUMANS);
                    }
                    break;

                case AchievementEventType.ACQUIRE_DATA:
                    if (Count(AchievementEventType.ACQUIRE_DATA) >= ACH_MID_SCOUT_COLONIES_QUANTITY)
                    {
                        Unlock(AchievementType.ACH_MID_5_COLONIES);
                    }
                    break;

                case AchievementEventType.NEW_COLONIZED_BIOME:
                    // The target is the number of biome types in loaded data that are colonizable
                    // and not uber biomes. The session count must equal it exactly.
                    int numberOfColonizableBiomes = SerializedData<PlanetBiomeType>.ToArray()
                        .Count(biome => biome.isColonizable && !biome.isUberBiome);
                    if (Count(AchievementEventType.NEW_COLONIZED_BIOME) == numberOfColonizableBiomes)
                    {
                        Unlock(AchievementType.ACH_MID_BIOME_MATCH);
                    }
                    break;

                case AchievementEventType.FREIGHTER_UNSHIP:
                    if (Count(AchievementEventType.FREIGHTER_UNSHIP) >= ACH_MID_CIVTRANSP_QUANTITY)
                    {
                        Unlock(AchievementType.ACH_MID_15_CIVTRANSP);
                    }
                    break;

                case AchievementEventType.ALIEN_CITIZEN:
                    Unlock(AchievementType.ACH_END_POPULATION_UNIT);
                    break;

                case AchievementEventType.VISIT_SYSTEM:
                    // Every star in the universe must have produced one VISIT_SYSTEM event this
                    // session.
                    if (Count(AchievementEventType.VISIT_SYSTEM) == owner.universe.Stars.Count)
                    {
                        Unlock(AchievementType.ACH_MID_VISIT_SYSTEMS);
                    }
                    break;

                case AchievementEventType.MAKE_ALLY:
                    // Every other major civ must be alive, must have a relationship with the
                    // owner, and that relationship must be allied. A single dead rival is enough
                    // to block the unlock.
                    bool allAllied = !owner.universe.MajorCivilizations
                        .Where(m => m != owner)
                        .Any(c => !c.IsAlive || !owner.HasRelationshipWith(c) || !owner.GetRelationshipWith(c).IsAllied);
                    if (allAllied)
                    {
                        Unlock(AchievementType.ACH_END_ALLY_RACES);
                    }
                    break;

                case AchievementEventType.DESTROY_PLANET_WITH_DOOMSTAR:
                    if (Count(AchievementEventType.DESTROY_PLANET_WITH_DOOMSTAR) >= ACH_END_DESTROY_PLANETS_QUANTITY)
                    {
                        Unlock(AchievementType.ACH_END_DESTROY_PLANETS);
                    }
                    break;

                case AchievementEventType.SPIED_ON_NEW_CIV:
                    // Compares against the full major-civ count without filtering out the owner,
                    // unlike the MAKE_ALLY check. If the owner is in that list, the target
                    // includes it.
                    if (Count(AchievementEventType.SPIED_ON_NEW_CIV) >=
                        owner.universe.MajorCivilizations.Count())
                    {
                        Unlock(AchievementType.ACH_END_SPY_RACES);
                    }
                    break;

                case AchievementEventType.SPYING_007:
                    Unlock(AchievementType.ACH_END_7_SPIES);
                    break;

                case AchievementEventType.DEFEAT_ALKARI:
                    if (!owner.race.isCustom && owner.race.key == "race_mrrshan")
                    {
                        // The gap between all major civs and live ones must be exactly one,
                        // meaning a single major civ has been eliminated.
                        if (owner.universe.MajorCivilizations.Count() - owner.universe.LiveMajorCivs.Count() == 1)
                        {
                            Unlock(AchievementType.ACH_END_ELIMINATE_ALKARI);
                        }
                    }
                    break;

                    case AchievementEventType.TURN_TO_CAVERNOUS:
                    // Each TURN_TO_* case adds 1 to its own lifetime stat and checks it against a
                    // threshold of 20.
                    SetStat(StatType.PLANETS_TURNED_TO_CAVERNOUS, 1);
                    if (GetStat(StatType.PLANETS_TURNED_TO_CAVERNOUS) >= ACH_LIFE_INTO_CAVERNOUS_QUANTITY)
                    {
                        Unlock(AchievementType.ACH_LIFE_INTO_CAVERNOUS);
                    }
                    break;

                case AchievementEventType.TURN_TO_GRASSLAND:
                    SetStat(StatType.PLANETS_TURNED_TO_GRASSLAND, 1);
                    if (GetStat(StatType.PLANETS_TURNED_TO_GRASSLAND) >= ACH_LIFE_INTO_GRASSLAND_QUANTITY)
                    {
                        Unlock(AchievementType.ACH_LIFE_INTO_GRASSLAND);
                    }
                    break;


                case AchievementEventType.TURN_TO_INFERNO:
                    SetStat(StatType.PLANETS_TURNED_TO_INFERNO, 1);
                    if (GetStat(StatType.PLANETS_TURNED_TO_INFERNO) >= ACH_LIFE_INTO_INFERNO_QUANTITY)
                    {
                        Unlock(AchievementType.ACH_LIFE_INTO_INFERNO);
                    }
                    break;

                case AchievementEventType.TURN_TO_TROPICAL:
                    SetStat(StatType.PLANETS_TURNED_TO_TROPICAL, 1);
                    if (GetStat(StatType.PLANETS_TURNED_TO_TROPICAL) >= ACH_LIFE_INTO_TROPICAL_QUANTITY)
                    {
                        Unlock(AchievementType.ACH_LIFE_INTO_TROPICAL);
                    }
                    break;

                case AchievementEventType.DESTROY_HOMEWORLD_WITH_DOOMSTAR:
                    Unlock(AchievementType.ACH_END_DESTROY_OPPNONENT);
                    break;
                
            }
        }

        /// <summary>
        /// Records a hard-difficulty win for this race, then unlocks the hard-difficulty
        /// achievement only if every other base race already has a nonzero hard-win stat.
        /// </summary>
        void UpdateStatAndCheckHardVictoriesAccomplished(string raceKey)
        {
            // Builds the enum name from the race filename, for example HARD_WON_X for a race X.
            // Enum.Parse ignores case here and throws ArgumentException if no member matches;
            // OnEvent's catch logs that.
            StatType wonHardByRace = (StatType)Enum.Parse(typeof(StatType), string.Format("HARD_WON_{0}", raceKey), true);
            SetStat(wonHardByRace, 1);
            List<string> baseRaces = GetRacesToBeCheck();
            foreach (string race in baseRaces)
            {
                // The current race is skipped because its stat was just written above and is not
                // read back.
                if (race == raceKey)
                {
                    continue;
                }
                StatType statWonByRace = (StatType)Enum.Parse(typeof(StatType), string.Format("HARD_WON_{0}", race), true);
                // Reads through Client.Get() directly rather than the GetStat wrapper, so there is
                // no IsServer gate here. The first race with zero hard wins ends the method
                // without unlocking.
                if (Client.Get().GetStat(statWonByRace) == 0)
                {
                    return;
                }
            }
            Unlock(AchievementType.ACH_LIFE_HARD_DIFFICULTY);
        }

        /// <summary>
        /// Logs a hard-win table with one line per base race, showing 1 when that race's hard-win
        /// stat is nonzero.
        /// </summary>
        private void DebugHardVictoriesAccomplished()
        {
            string log = "Ironman achievement status:\n";
            List<string> baseRaces = GetRacesToBeCheck();
            int hardVictories = 0;
            foreach (string race in baseRaces)
            {
                StatType wonHardByRace = (StatType)Enum.Parse(typeof(StatType), string.Format("HARD_WON_{0}", race), true);
                int hardWon = 0;
                if (GetStat(wonHardByRace) != 0)
                {
                    hardWon = 1;
                    hardVictories++;
                }
                log += string.Format("HARD {0} achieved {1}\n", race, hardWon);
            }
            // When every base race has a hard win, prints one summary line instead of the table.
            Client.Log(hardVictories != baseRaces.Count ? log : "Ironman achievement unlocked: True");
        }

        /// <summary>
        /// Maps the ten built-in race keys to their filenames through the loaded RaceType data.
        /// Races missing from that data are dropped, so every all-race check shrinks with them, and
        /// the result follows the data's order.
        /// </summary>
        private static List<string> GetRacesToBeCheck()
        {
            List<string> baseRaces =
                new List<string>
                {
                    "race_alkari",
                    "race_bulrathi",
                    "race_darlok",
                    "race_humans",
                    "race_klackon",
                    "race_meklar",
                    "race_mrrshan",
                    "race_psilons",
                    "race_sakkra",
                    "race_silicoids",
                };
            List<string> racesRaceManager = SerializedData<RaceType>.ToArray().Where(r => baseRaces.Contains(r.key)).Select(r => r.filename).ToList();
            return racesRaceManager;
        }

        /// <summary>
        /// Writes the per-race victory stat and then checks three levels: all victories with this
        /// race, every victory type with any base race, and every victory type with every base
        /// race.
        /// </summary>
        void UpdateStatAndCheckVictoriesAccomplished(AchievementEventType achievementEventType, string raceKey)
        {
            StatType statNeeded = GetStatNeeded(achievementEventType, raceKey);
            // Also covers events that have no per-race stat, since GetStatNeeded returns the
            // sentinel for them.
            if (statNeeded == StatType.UNIMPLEMENTED_STAT)
            {
                // Not a victory event so ignore
                return;
            }
            SetStat(statNeeded, 1);


            if (VictoriesAccomplished(statNeeded, raceKey))
            {
                // Enum.IsDefined is case-sensitive, while GetAchievementType parses without regard
                // to case. The guard limits the unlock to races whose exact
                // ACH_LIFE_<race>_ALLVICTORIES member exists.
                if (Enum.IsDefined(typeof(AchievementType), string.Format("ACH_LIFE_{0}_ALLVICTORIES", raceKey)))
                {
                    Unlock(GetAchievementType(raceKey));
                }
            }

            if (AllVictoriesAccomplished(achievementEventType))
            {
                Unlock(AchievementType.ACH_LIFE_WIN_ALLVICTORIES);
            }
            // The same test in strict mode: every victory type must have been won by every base
            // race.
            if (AllVictoriesAccomplished(achievementEventType, byAllRaces: true))
            {
                Unlock(AchievementType.ACH_LIFE_ALLRACES_ALLVICTORIES);
            }            
        }

        AchievementType GetAchievementType(string raceKey)
        {
            // For a race X this yields ACH_LIFE_X_ALLVICTORIES; the match ignores case and throws
            // if no member exists.
            string strAchievementType = string.Format("ACH_LIFE_{0}_ALLVICTORIES", raceKey);
            return (AchievementType)Enum.Parse(typeof(AchievementType), strAchievementType, true);
        }

        /// <summary>
        /// Maps a win event and race to its lifetime stat by string concatenation, for example
        /// WIN_BY_ECONOMIC_VICTORY with race X gives ECONOMIC_WON_X.
        /// </summary>
        StatType GetStatNeeded(AchievementEventType achievementEventType, string raceKey)
        {
            string strStat = string.Empty;
            switch (achievementEventType)
            {
                case AchievementEventType.WIN_BY_DIPLOMATIC_VICTORY:
                    strStat = StatType.DIPLOMATIC_WON.ToString();
                    break;
                case AchievementEventType.WIN_BY_ECONOMIC_VICTORY:
                    strStat = StatType.ECONOMIC_WON.ToString();
                    break;
                case AchievementEventType.WIN_BY_EXCELLENCE_VICTORY:
                    strStat = StatType.EXCELLENCE_WON.ToString();
                    break;
                case AchievementEventType.WIN_BY_MILITARY_VICTORY:
                    strStat = StatType.CONQUEST_WON.ToString();
                    break;
                case AchievementEventType.WIN_BY_TECHNOLOGICAL_VICTORY:
                    strStat = StatType.TECHNOLOGICAL_WON.ToString();
                    break;
                case AchievementEventType.WIN_BY_ANTARAN_VICTORY:
                    strStat = StatType.ANTARANS_WON.ToString();
                    break;
                default:
                    break;
            }
            strStat = string.Format("{0}_{1}", strStat, raceKey);
            // Requires an exact-case match before parsing, so races or victory types without a
            // declared member fall through to the sentinel instead of throwing.
            if (Enum.IsDefined(typeof(StatType), strStat))
            {
                return (StatType)Enum.Parse(typeof(StatType), strStat, true);
            }
            // Logs through Unity's debug log and returns UNIMPLEMENTED_STAT, which every caller
            // tests before using the result.
            UnityEngine.Debug.LogError("requested unimplemented stat for event " + achievementEventType.ToString() + " and race " + raceKey);
            return StatType.UNIMPLEMENTED_STAT;
        }

        /// <summary>
        /// True when this race has a nonzero stat for every one of the five standard victory types
        /// other than the one just recorded. Antaran wins are not in the list.
        /// </summary>
        bool VictoriesAccomplished(StatType statType, string raceKey)
        {
            List<StatType> statTypes = new List<StatType>();



            // Types that have no stat declared for this race are simply left out of the list. If
            // none exist, the loop has nothing to test and the method returns true.
            StatType statNeeded = StatType.UNIMPLEMENTED_STAT;
            statNeeded = GetStatNeeded(AchievementEventType.WIN_BY_DIPLOMATIC_VICTORY, raceKey);
            if(statNeeded != StatType.UNIMPLEMENTED_STAT) statTypes.Add(statNeeded);

            statNeeded = GetStatNeeded(AchievementEventType.WIN_BY_ECONOMIC_VICTORY, raceKey);
            if (statNeeded != StatType.UNIMPLEMENTED_STAT) statTypes.Add(statNeeded);

            statNeeded = GetStatNeeded(AchievementEventType.WIN_BY_EXCELLENCE_VICTORY, raceKey);
            if (statNeeded != StatType.UNIMPLEMENTED_STAT) statTypes.Add(statNeeded);

            statNeeded = GetStatNeeded(AchievementEventType.WIN_BY_MILITARY_VICTORY, raceKey);
            if (statNeeded != StatType.UNIMPLEMENTED_STAT) statTypes.Add(statNeeded);

            statNeeded = GetStatNeeded(AchievementEventType.WIN_BY_TECHNOLOGICAL_VICTORY, raceKey);
            if (statNeeded != StatType.UNIMPLEMENTED_STAT) statTypes.Add(statNeeded);


            foreach (StatType type in statTypes)
            {
                // Skips the stat just written by the caller. For an Antaran call nothing is
                // skipped, so all five listed types must already be nonzero.
                if (type == statType)
                {
                    continue;
                }
                if (Client.Get().GetStat(type) == 0) return false;
            }

            return true;
        }

        /// <summary>
        /// By default a victory type counts as done if any base race has won it. With byAllRaces,
        /// every base race must have won it. The type passed in is treated as already done.
        /// </summary>
        bool AllVictoriesAccomplished(AchievementEventType achEventType, bool byAllRaces = false)
        {
            List<AchievementEventType> achEventTypesRequired = new List<AchievementEventType>();
            achEventTypesRequired.Add(AchievementEventType.WIN_BY_DIPLOMATIC_VICTORY);
            achEventTypesRequired.Add(AchievementEventType.WIN_BY_ECONOMIC_VICTORY);
            achEventTypesRequired.Add(AchievementEventType.WIN_BY_EXCELLENCE_VICTORY);
            achEventTypesRequired.Add(AchievementEventType.WIN_BY_MILITARY_VICTORY);
            achEventTypesRequired.Add(AchievementEventType.WIN_BY_TECHNOLOGICAL_VICTORY);
            List<string> racesBase = GetRacesToBeCheck();
            foreach (AchievementEventType requiredEvent in achEventTypesRequired)
            {
                if (requiredEvent == achEventType)
                {
                    continue;
                }
                bool eventDone = false;
                foreach (string raceKey in racesBase)
                {
                    // In default mode the first race with a nonzero stat marks the type done and
                    // stops the scan. In byAllRaces mode the scan continues, and the first race
                    // with zero resets the flag and stops.
                    if (Client.Get().GetStat(GetStatNeeded(requiredEvent, raceKey)) > 0)
                    {
                        eventDone = true;
                        if (!byAllRaces)
                        {
                            break;
                        }
                    }
                    else if (byAllRaces)
                    {
                        eventDone = false;
                        break;
                    }
                }
                // If GetRacesToBeCheck returned no races, the flag stays false and the method
                // returns false.
                if (!eventDone)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Custom races have no per-race stats, so this uses the five lifetime win achievement
        /// flags on the client instead. The victory type that triggered the call counts as done
        /// whatever its flag says.
        /// </summary>
        bool AllVictoriesAccomplishedCustom(AchievementEventType achEventType)
        {
            bool militaryAchievementUnlocked = achEventType == AchievementEventType.WIN_BY_MILITARY_VICTORY ||
                Client.Get().GetAchievement(AchievementType.ACH_LIFE_WIN_CONQUEST);
            bool diplomaticAchievementUnlocked = achEventType == AchievementEventType.WIN_BY_DIPLOMATIC_VICTORY ||
                Client.Get().GetAchievement(AchievementType.ACH_LIFE_WIN_DIPLOMATIC);
            bool economicAchievementUnlocked = achEventType == AchievementEventType.WIN_BY_ECONOMIC_VICTORY ||
                Client.Get().GetAchievement(AchievementType.ACH_LIFE_WIN_ECONOMIC);
            bool excellenceAchievementUnlocked = achEventType == AchievementEventType.WIN_BY_EXCELLENCE_VICTORY ||
                Client.Get().GetAchievement(AchievementType.ACH_LIFE_WIN_EXCELLENCE);
            bool technologicalAchievementUnlocked = achEventType == AchievementEventType.WIN_BY_TECHNOLOGICAL_VICTORY ||
                Client.Get().GetAchievement(AchievementType.ACH_LIFE_WIN_TECHNOLOGICAL);
            return militaryAchievementUnlocked && diplomaticAchievementUnlocked && economicAchievementUnlocked && excellenceAchievementUnlocked && technologicalAchievementUnlocked;
        }

        /// <summary>
        /// Debug dump of victory stats for the local civilization. It also re-syncs the two latch
        /// flags from the client's achievement state.
        /// </summary>
        public void DebugMasterOfOrionStats()
        {
            // Compares by ID only; unlike OnEvent there is no race-key fallback, so it returns
            // early when the client reports ID -1.
            if (this.owner.ID != Client.GetLocalCivilizationID())
            {
                return;
            }
            bool achievementUnlocked = Client.Get().GetAchievement(AchievementType.ACH_LIFE_ALLRACES_ALLVICTORIES);
            // Has side effects despite being a debug method: it overwrites both latch flags, so
            // the food and research checks stop running if those achievements are already unlocked
            // on the client.
            ACH_EARLY_20_FOODPOINTS_ACHIEVED = Client.Get().GetAchievement(AchievementType.ACH_EARLY_20_FOODPOINTS);
            ACH_END_70_RESPOINTS_ACHIEVED = Client.Get().GetAchievement(AchievementType.ACH_END_70_RESPOINTS);
            // The per-race, per-victory stat listing is printed only while the all-races
            // achievement is still locked. The hard-win summary below is logged in both cases.
            if (!achievementUnlocked)
            {
                List<AchievementEventType> achEventTypesRequired = new List<AchievementEventType>();
                achEventTypesRequired.Add(AchievementEventType.WIN_BY_DIPLOMATIC_VICTORY);
                achEventTypesRequired.Add(AchievementEventType.WIN_BY_ECONOMIC_VICTORY);
                achEventTypesRequired.Add(AchievementEventType.WIN_BY_EXCELLENCE_VICTORY);
                achEventTypesRequired.Add(AchievementEventType.WIN_BY_MILITARY_VICTORY);
                achEventTypesRequired.Add(AchievementEventType.WIN_BY_TECHNOLOGICAL_VICTORY);
                List<string> racesBase = GetRacesToBeCheck();
                Client.Log("Master of orion achievement stats");
                foreach (AchievementEventType requiredEvent in achEventTypesRequired)
                {
                    foreach (string raceKey in racesBase)
                    {
                        StatType statReq = GetStatNeeded(requiredEvent, raceKey);
                        // Skips pairs that have no declared stat; GetStatNeeded has already logged
                        // an error for each of them.
                        if (statReq != StatType.UNIMPLEMENTED_STAT)
                        {
                            Client.Log(string.Format("{0}:{1}", statReq.ToString(), Client.Get().GetStat(statReq).ToString()));
                        }
                    }
                }
            }
            Client.Log("Master of orion achievement unlocked: " + achievementUnlocked);
            DebugHardVictoriesAccomplished();
        }

        /// <summary>
        /// On the server this is a no-op, so achievements are written only from a client universe.
        /// </summary>
        void Unlock(AchievementType achievementType)
        {
            if (!owner.universe.IsServer)
            {
                Client.Get().SetAchievement(achievementType);
            }
        }

        /// <summary>
        /// Passes the quantity straight to the client stat store; on the server nothing is written.
        /// </summary>
        void SetStat(StatType stat, int quantity)
        {
            if (!owner.universe.IsServer)
            {
                Client.Get().SetStat(stat, quantity);
            }
        }

        /// <summary>
        /// Returns 0 on the server. Every lifetime threshold is positive, so those checks never
        /// pass there.
        /// </summary>
        int GetStat(StatType stat)
        {
            if (!owner.universe.IsServer)
            {
                return Client.Get().GetStat(stat);
            }
            return 0;
        }

        /// <summary>
        /// Reads this session's total for an event type, 0 when the type has never been reported.
        /// </summary>
        int Count(AchievementEventType eventType)
        {
            if (Counter.ContainsKey(eventType))
            {
                return Counter[eventType];
            }

            return 0;
        }


    }
}
