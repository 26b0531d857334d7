/*
 * Drives the fleet-combat screen: it packs combat data into FlashString payloads, calls named SWF
 * methods, and turns button callbacks into fleet attack actions sent through Client.
 * SetCombatResult either builds the pre-combat summary (odds, both sides, which buttons are
 * offered) or, once combat is under way, forwards any tactical resolution to OnMessage. OnMessage
 * stores a MessageTacticalBattleEnded and rewrites the shared combatResult as finished.
 * OnCombatEnded later reads that stored message to push the tactical statistics table. Per-battle
 * fields are cleared in OnRemoved and on every pre-combat result, and the message observer
 * registered in OnAdded is released in OnRemoved.
 */
using Backend;
using Backend.Civilizations;
using Backend.Core;
using Backend.Diplomacy;
using Backend.Fleets;
using Backend.Galaxy;
using Backend.Tactical;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class SWFCombatFleet : SWFCombat
{
    private const float EVENTS_TIMEFRAME = 1f; // seconds
    /// <summary>
    /// Base step length that GetStepTime divides down while collapsed damage events are queued in
    /// historyEvents.
    /// </summary>
    private const float EVENTS_STEP_DURATION = .3f; // seconds
    /// <summary>
    /// Fast step length used when no events are queued and the battle was not resolved by the
    /// fallback path.
    /// </summary>
    private const float EVENTS_STEP_DURATION_FF = .02f; // seconds
    /// <summary>
    /// GetStepTime raises the queued event count to 1/1.5 (about 0.667), so the step shortens more
    /// slowly than linearly as events pile up.
    /// </summary>
    private const float EVENTS_STEP_TIME_EXP = 1.5f;
    private const float EVENTS_STEP_TIME_ABS = 1f;
    /// <summary>
    /// Minimum gap between two non-fatal hit sounds in OnTacticalStep; the random factor below
    /// jitters it by up to plus or minus 25 percent.
    /// </summary>
    private const float SND_HIT_DELAY = .15f;
    private const float SND_HIT_DELAY_RND = .25f;
    /// <summary>
    /// Set only by OnMessage; a non-null value means a tactical battle result is available to
    /// SendTacticalResults and GetDamageHistory.
    /// </summary>
    private MessageTacticalBattleEnded msgTacticalBattleEndend = null;
    /// <summary>
    /// Queue of per-ship damage events that PumpData collapses out of the damage history; its size
    /// drives GetStepTime.
    /// </summary>
    private List<TacticalCombatResult.ProcessedResult.ProcessedDamageResult> historyEvents = new List<TacticalCombatResult.ProcessedResult.ProcessedDamageResult>();
    /// <summary>
    /// Cached single-player battlefield read from the server universe in GetDamageHistory.
    /// </summary>
    private Battlefield battlefield;
    /// <summary>
    /// Index of the first damage-history entry that PumpData has not yet consumed.
    /// </summary>
    private int historyIndex = 0;
    /// <summary>
    /// Time limit that PumpData raises by one on every call; entries with a time up to this limit
    /// are consumed.
    /// </summary>
    private float historyTimeframe = 0f;
    private float lastSndHitTime = 0f;
    /// <summary>
    /// True when the battle result came from the statistical or unresolved path; GetStepTime then
    /// uses the base step timing.
    /// </summary>
    private bool battlefieldFallbacked = false;
    /// <summary>
    /// Set by OnRetreatClick and passed as the last argument of the attack actions that
    /// OnSimulateClick sends.
    /// </summary>
    private bool retreated = false;
    /// <summary>
    /// Guards OnAttackColonyClick; it is cleared only in OnAdded, so each time the screen is added
    /// it allows one colony attack.
    /// </summary>
    private bool isAttackingColony = false;

    public SWFCombatFleet(string swfPath)
        : base(swfPath)
    {
    }

    public bool IsMultiplayerPrecombat
    {
        // True only for a multiplayer game in which the local player defends and no combat has run
        // yet; in that case the simulate button is offered, but OnSimulateClick just backs out.
        get { return !IsPlayerAttacker && IsPreCombat && (!Client.Get().IsSinglePlayer()); }
    }

    public override void OnPopped(UIState byState)
    {
    }

    public override void OnAdded(UIState byState)
    {
        // Resets the colony-attack guard here rather than in OnRemoved, which leaves it set until
        // the screen is added again.
        isAttackingColony = false;
        // Registering here and unregistering in OnRemoved keep battle-ended messages flowing only
        // while the screen is on the stack.
        Client.Get().RegisterMessageObserver<MessageTacticalBattleEnded>(this);
        AudioManager.Ref.Play("MUSIC_FLEET_COMBAT");
    }

    public override void OnRemoved(UIState byState)
    {
        // Clears every per-battle field so that a later combat starts from an empty history and no
        // stored result.
        base.OnRemoved(byState);
        historyIndex = 0;
        historyEvents.Clear();
        msgTacticalBattleEndend = null;
        battlefieldFallbacked = false;
        battlefield = null;
        retreated = false;
        Client.Get().UnregisterMessageObserver<MessageTacticalBattleEnded>(this);
    }

    private bool CanRetreat()
    {
        // Retreat is possible only for the defending side, checked through the owner of the
        // player's fleet against the defender civilization.
        return PlayerFleets != null && PlayerFleets.Count > 0 && PlayerFleet.owner.ID == DefenderCiv.ID;
    }

    public void UCPShipInfo(int shipID, int action)
    {
        // An action of 0 means the pointer left the ship, so the tooltip is hidden; any other
        // value shows it.
        if (action == 0)
        {
            UIManager.Get().HideTooltip(this);
            return;
        }

        // The lookup is cast with as, so a missing ID or an object that is not a Ship falls to the
        // hide branch.
        Ship s = Client.GetUniverse().GetObject(shipID) as Ship;
        if (s != null)
        {
            ShipInfo si = new ShipInfo(s);
            UIManager.Get().ShowTooltip(TooltipGenerator.Get().GetTooltip("ID_SHIP_INFO", si), this);
        }
        else
        {
            UIManager.Get().HideTooltip(this);
        }
    }

    public override void SetCombatResult(MessageOnCombat combatResult)
    {
        base.SetCombatResult(combatResult);

        if (IsPreCombat)
        {
            // Clears the three keyboard colour slots to -1; PushCombatData below refills them from
            // the blueprints of each side.
            kbAttackerShips[0] = kbAttackerShips[1] = kbAttackerShips[2] = -1;
            kbDefenderShips[0] = kbDefenderShips[1] = kbDefenderShips[2] = -1;
            chances = -1;
            historyIndex = 0;
            historyEvents.Clear();
            msgTacticalBattleEndend = null;
            battlefieldFallbacked = false;
            battlefield = null;
            retreated = false;

            // victoryChances is from the attacker's view, so a defending player sees its
            // complement, for example 0.7 becomes 0.3.
            chances = IsPlayerAttacker ? combatResult.victoryChances : 1 - combatResult.victoryChances;
            Civilization antares = Client.GetUniverse().GetAntaranCivilization();

            bool isPortal = NavigationNode is Star && (NavigationNode as Star).IsAntaranPortal();
            bool attackOrDefendAntares = antares != null && (AttackerCiv.ID == antares.ID || DefenderCiv.ID == antares.ID);
            // Odds are hidden when fighting involving the Antaran civilization happens at an
            // Antaran portal star; the attack flag sent to the SWF is then false.
            bool hideChances = isPortal && attackOrDefendAntares;
            bool attackType = IsPlayerAttacker && !hideChances;
            string starName = NavigationNode.Name;
            if (isPortal)
            {
                // A portal battle shows the Antaran key name in place of the star name.
                starName = AntaranCivilization.ANTARES_KEY_NAME;
            }

            // SetCombatData reads these fields by position, so this order, then the attacker data
            // and then the defender data, must match the SWF side.
            FlashString.Clear();
            FlashString.Append(starName);
            FlashString.Append(GetChancesText(chances));
            FlashString.Append(0);                  //gold cost 
            FlashString.Append(0);                  //research cost 
            FlashString.Append(0);                  //influence cost
            FlashString.Append(chances);            //win chances
            FlashString.Append(GetChancesText(chances));            //chances text
            FlashString.Append(attackType);            //attack colony
            // The simulate button is offered to an attacking player and also in multiplayer
            // pre-combat, where OnSimulateClick turns it into a back action.
            FlashString.Append(IsPlayerAttacker || IsMultiplayerPrecombat);   //can simulate
            FlashString.Append(CanTactical && !IsPlayerAttacker && PlayerFleet != null && CanRetreat());     //can retreat
            FlashString.Append(CanTactical);        //can tactical combat
            PushCombatData(combatResult.attacker, true);
            PushCombatData(combatResult.defender, false);
            CallSWFMethod("SetCombatData", FlashString.ToString());
        }
        else
        {
            // After pre-combat, the fallback flag comes from the cached battlefield when one
            // exists, or else from the statistical flag of the result; GetStepTime then depends on
            // it.
            if (battlefield != null)
            {
                battlefieldFallbacked = battlefield.couldntResolveBattle;
            }
            else
            {
                battlefieldFallbacked = combatResult.isStatistical;
            }
            
            CallSWFMethod("HideVictoryChances");

            if (combatResult.tacticalResolution != null)
            {
                // A tactical resolution already attached to the result is replayed through
                // OnMessage, which records it as the finished tactical battle.
                OnMessage(combatResult.tacticalResolution);
            }

        }

        Owner.ApplyKeyboardSchemeEx();
    }

    /// <summary>
    /// Picks the label whose percentage threshold is the largest one not above the odds: with
    /// thresholds 0, 25, 50, 75 and odds 0.6, the value 60 selects the "chances_" entry holding 50.
    /// If no threshold fits, the index stays -1 and "chances_-1" is looked up.
    /// </summary>
    private string GetChancesText(float chances)
    {
        chances *= 100;
        int chancesCount = int.Parse(LinkTable.Get().GetLink("chances_count"));
        int index = -1;
        int max = -1;

        for (int i = 0; i < chancesCount; i++)
        {
            int current = int.Parse(LinkTable.Get().GetLink("chances_" + i));

            // Using >= on max lets a later entry with an equal threshold replace an earlier one.
            if (chances >= current && current >= max)
            {
                max = current;
                index = i;
            }
        }

        return Localization.Get().GetText(LinkTable.Get().GetLink("chances_" + index, 1));
    }

    public override void OnCombatEnded()
    {
        FlashString.Clear();
        // The player won when the attacker-won flag matches the player's side: as defender,
        // attackerWon false means a win.
        string winOrLoose = combatResult.attackerWon == IsPlayerAttacker ? "FE_YOU_WON" : "FE_YOU_LOST";

        // The victory or defeat sound plays here only for simulated or statistical results.
        if (combatResult.isTacticalSimulated || combatResult.isStatistical)
        {
            AudioManager.Ref.Play("SOUND_COMBAT_" + (combatResult.attackerWon == IsPlayerAttacker ? "VICTORY" : "DEFEAT"));
        }

        FlashString.Append(Localization.Get().GetText(winOrLoose));
        // The two flags tell the SWF whether an attacking player may go on to attack a settlement
        // not owned by the local player, and whether its fleet can invade.
        FlashString.Append(IsPlayerAttacker && Settlement != null && Settlement.Owner != Client.GetLocalPlayerCivilization()); //-- Can attack the settlement
        FlashString.Append(IsPlayerAttacker && PlayerFleet != null && PlayerFleet.CanAttackSettlement()); //-- Invasion
        CallSWFMethod("OnCombatEnded", FlashString.ToString());

        UIManager.Get().GetState<UIStateCombat>().OnCombatEnded();

        // Runs last, and does nothing unless OnMessage stored a tactical battle-ended message.
        SendTacticalResults();
    }

    private string GetSafeModuleName(ShipModule module)
    {
        // Null modules and blueprints become "-" for names and an empty string for icons, so the
        // tactical summary still gets a field in every slot.
        if (module == null)
        {
            return "-";
        }

        return module.GetName();
    }

    private string GetSafeModuleIcon(ShipModule module)
    {
        if (module == null)
        {
            return string.Empty;
        }

        return module.GetIcon();
    }

    public string GetSafeBlueprintName(ShipBlueprint bp)
    {
        if (bp == null)
        {
            return "-";
        }

        return bp.GetName();
    }

    public string GetSafeBlueprintIcon(ShipBlueprint bp, string raceName, string type)
    {
        if (bp == null)
        {
            return string.Empty;
        }

        return bp.GetIcon(raceName, type);
    }

    /// <summary>
    /// Builds three root structs for SetTacticalCombatResult: the column colours of both sides,
    /// casualties and damage received, then each side's most effective weapon and design followed
    /// by the accuracy and shot statistics. Entry 0 of stats is read as the attacker and entry 1 as
    /// the defender.
    /// </summary>
    private void SendTacticalResults()
    {
        if (msgTacticalBattleEndend == null)
        {
            return;
        }

        TacticalCombatResult.ProcessedResult result = msgTacticalBattleEndend.tacticalProcessedResult;
        TacticalCombatResult.ProcessedResult.StatsBySide attackerResult = result.stats[0];
        TacticalCombatResult.ProcessedResult.StatsBySide defenderResult = result.stats[1];
        Civilization attackerCivilization = Client.GetUniverse().GetObject(attackerResult.ownerID) as Civilization;
        Civilization defenderCivilization = Client.GetUniverse().GetObject(defenderResult.ownerID) as Civilization;
        // Both owner lookups are used without a null check, so each owner ID must resolve to a
        // Civilization.
        var attackerColor = attackerCivilization.race.color;
        var defenderColor = defenderCivilization.race.color;

        FlashString.Clear();
        FlashString.PushStruct();               //--Root
        FlashString.PushStruct();               //--Cols
        FlashString.Append(attackerColor);
        FlashString.Append(defenderColor);
        FlashString.PopStruct();                //--Cols

        FlashString.PushStruct();               //--Rows
        FlashString.Append(string.Empty);
        FlashString.PopStruct();                //--Rows

        FlashString.PopStruct();                //--Root

        FlashString.PushStruct();               //--Root
        FlashString.PushStruct();               //--Casualities
        FlashString.Append("FE_TOTAL_CASUALTIES");
        FlashString.Append(attackerResult.totalCasualties);
        FlashString.Append(defenderResult.totalCasualties);
        FlashString.PopStruct();                //--Casualities

        // Damage received is clamped to 0..1 before being shown as a percentage, so 1.3 displays
        // as 100 %.
        AppendStat("FE_DAMAGE_RECEIVED", Mathf.Clamp01(attackerResult.damageReceived), Mathf.Clamp01(defenderResult.damageReceived));

        FlashString.PopStruct();                //--Root

        FlashString.PushStruct();               //--Root
        FlashString.PushStruct();               //-- Top Class Stuff

        FlashString.PushStruct();               //-- Weapon
        // The weapon comes from serialized module data and the design from the universe; either
        // can be null, which the GetSafe helpers absorb.
        ShipModule weapon = SerializedData<ShipModule>.Get(attackerResult.mostEffectiveWeapon);
        FlashString.Append(GetSafeModuleName(weapon));
        FlashString.Append(GetSafeModuleIcon(weapon));
        FlashString.PopStruct();                //-- Weapon

        FlashString.PushStruct();               //-- Design
        ShipBlueprint design = Client.GetUniverse().GetObject<ShipBlueprint>(attackerResult.mostEffectiveDesign);
        FlashString.Append(GetSafeBlueprintName(design));
        FlashString.Append(GetSafeBlueprintIcon(design, attackerCivilization.race.filename, "holographic"));
        FlashString.PopStruct();                //-- Design

        FlashString.PushStruct();               //-- Weapon
        weapon = SerializedData<ShipModule>.Get(defenderResult.mostEffectiveWeapon);
        FlashString.Append(GetSafeModuleName(weapon));
        FlashString.Append(GetSafeModuleIcon(weapon));
        FlashString.PopStruct();                //--Weapon

        FlashString.PushStruct();               //--Design
        design = Client.GetUniverse().GetObject<ShipBlueprint>(defenderResult.mostEffectiveDesign);
        FlashString.Append(GetSafeBlueprintName(design));
        FlashString.Append(GetSafeBlueprintIcon(design, defenderCivilization.race.filename, "holographic"));
        FlashString.PopStruct();                //--Design

        FlashString.PopStruct();                //-- Top Class Stuff 

        FlashString.PushStruct();               //--Stats
        AppendStat("FE_BEAM_ACCURACY", attackerResult.beamAccuracy, defenderResult.beamAccuracy);
        AppendStat("FE_PD_EFFICIENCY", attackerResult.pdEfficiency, defenderResult.pdEfficiency);
        AppendStat("FE_MISSILE_ACCURACY", attackerResult.missileAccuracy, defenderResult.missileAccuracy);
        AppendStat("FE_TORPEDO_ACCURACY", attackerResult.torpedoAccuracy, defenderResult.torpedoAccuracy);
        AppendStat("FE_SHIELD_ABSORPTION", attackerResult.shieldAbsorption, defenderResult.shieldAbsorption);
        // Shot counts pass false for isPercentage, so they are printed as plain numbers and not
        // scaled by 100.
        AppendStat("FE_SHOTS_FIRED", attackerResult.shotsFired, defenderResult.shotsFired, false);
        AppendStat("FE_SHOTS_RECEIVED", attackerResult.shotsReceived, defenderResult.shotsReceived, false);
        AppendStat("FE_SHOTS_MISSED", attackerResult.shotsMissed, defenderResult.shotsMissed, false);
        FlashString.PopStruct();                //--Stats

        FlashString.PopStruct();                //--Root

        CallSWFMethod("SetTacticalCombatResult", FlashString.ToString());
    }

    private void AppendStat(string key, float attackerValue, float defenderValue, bool isPercentage = true)
    {
        // A row is dropped only when both values are negative; a single negative value is shown as
        // "FE_NA".
        if (attackerValue >= 0 || defenderValue >= 0)
        {
            FlashString.PushStruct();               //--Stat

            FlashString.Append(key);
            // Percentages are truncated, not rounded: 0.876 becomes "87 %".
            FlashString.Append(attackerValue >= 0 ? (isPercentage ? ((int)(attackerValue * 100)) + " %" : attackerValue.ToString()) : "FE_NA");
            FlashString.Append(defenderValue >= 0 ? (isPercentage ? ((int)(defenderValue * 100)) + " %" : defenderValue.ToString()) : "FE_NA");

            FlashString.PopStruct();                //--Stat
        }
    }

    /// <summary>
    /// Appends one side's block to SetCombatData: civilization header, a localized fleet count,
    /// military power, then one struct per blueprint group holding one struct per ship. It also
    /// fills that side's keyboard colour slots.
    /// </summary>
    public void PushCombatData(CombatItemContainer container, bool isAttacker)
    {
        //-- Colors!
        int[] kb = isAttacker ? kbAttackerShips : kbDefenderShips;

        //-- Header (flag, name, fleetsCount)
        Civilization civ = this.GetObject<Civilization>(container.civilizationID);
        FlashString.PushStruct();                               //--Root
        FlashString.Append(civ.race.Name);                      //--Civilization Name
        FlashString.Append(civ.race.logo);                      //--Civilization Icon
        FlashString.Append(civ.race.color);                     //--Civilization Color
        // The count sums item quantities, so one item with quantity 3 already selects the plural
        // key.
        int totalAttackers = container.items.Sum(i => i.quantity);
        string nbFleetKey = (totalAttackers > 1 ? "FE_COMBAT_FLEETS" : "FE_COMBAT_FLEET");
        FlashString.Append(StringEnrichment.Format(Localization.Get().GetText(nbFleetKey),  totalAttackers));   //--Civilization Nb Fleets
        FlashString.Append(container.militaryPower);            //--Civilization Military Power

        //-- Push ships info (count, icon, name) so the UI can sort them
        var layout = container.items.GroupBy(i => i.identifier).Select(g => g.ToList()).ToDictionary(i => i[0].identifier, i => i);

        FlashString.PushStruct();                               //--Root

        int kbIndex = 0;
        foreach (string s in layout.Keys)
        {
            // Group keys are blueprint IDs kept as strings; a key that does not resolve to a
            // blueprint is skipped and uses no keyboard colour slot.
            ShipBlueprint b = this.GetObject<ShipBlueprint>(int.Parse(s));
            if (b == null)
            {
                continue;
            }

            // Only as many groups as the colour array holds get a slot; later groups are still
            // listed.
            if (kbIndex < kb.Length)
            {
                kb[kbIndex++] = (int)b.owner.race.color;
            }

            int count = layout.Count();
            FlashString.PushStruct();           //--Ship
            FlashString.Append(count);                              //--Count
            FlashString.Append(b.GetName());                        //--Name
            FlashString.Append(b.hull.flagType);                    //--Flag
            FlashString.Append(s);                                  //--Blueprint ID

            FlashString.PushStruct();           //--Attackers
            foreach (CombatItem item in layout[s])
            {
                FlashString.PushStruct();       //--Attacker
                FlashString.Append(item.uniqueID);                      //--Unique ID
                FlashString.Append(item.health);                        //--HP           
                // The shield flag comes from the blueprint, so every ship of one group reports the
                // same value.
                FlashString.Append(b.shield != null ? 1f : 0);          //--Has Shield
                FlashString.Append(b.GetIcon(civ.race.filename, "holographic"));
                FlashString.PopStruct();        //--Attacker
            }
            FlashString.Append(string.Empty);    //--Attackers Count
            FlashString.PopStruct();            //--Attackers

            FlashString.PopStruct();        //--Ship
        }
        FlashString.Append(string.Empty);   //--Stack Count
        FlashString.PopStruct();            //--Root

        FlashString.PopStruct();            //--Root
    }

    public override void OnStep(CombatItem step)
    {
        base.OnStep(step);
        // A health of exactly 0 plays the destroyed sound; any other value plays the hit sound.
        PlayCombatSound("SHIP", step.health == 0 ? "DESTROYED" : "HIT", step.isAttacker);
        state.GalaxyView.combatVisualization.DestroyShip(step.isAttacker, step.isAttacker && IsPlayerAttacker);
    }

    public override float GetStepTime()
    {
        if (historyEvents.Count > 0)
        {
            // The step shortens as more collapsed events are queued: with 8 events, 8^(1/1.5) is
            // 4, so the step is 0.3 / (4 + 1) = 0.06 s.
            return EVENTS_STEP_DURATION / (Mathf.Pow(historyEvents.Count, 1 / EVENTS_STEP_TIME_EXP) + EVENTS_STEP_TIME_ABS);
        }

        if (battlefieldFallbacked)
        {
            return base.GetStepTime();
        }

        return EVENTS_STEP_DURATION_FF;
    }

    public void OnTacticalStep(TacticalCombatResult.ProcessedResult.ProcessedDamageResult r)
    {
        bool destroyed = r.health <= 0;

        // A destroyed ship always plays its sound; a plain hit plays only once the throttle time
        // has passed.
        if (destroyed || (lastSndHitTime + SND_HIT_DELAY) < Time.time)
        {
            if (!destroyed)
            {
                // The next hit is allowed 0.15 s after this time plus a jitter of up to 0.0375 s
                // either way; with a random value of 0.2 it is allowed from 0.18 s after now.
                lastSndHitTime = Time.time + SND_HIT_DELAY * Random.Range(-SND_HIT_DELAY_RND, SND_HIT_DELAY_RND);
            }

            PlayCombatSound("SHIP", destroyed ? "DESTROYED" : "HIT", r.ownerID == AttackerCiv.ID);
        }

        FlashString.Clear();
        // The side flag is true when the damaged ship belongs to the attacking civilization;
        // health and shield are scaled by 100 before they are sent.
        FlashString.Append(r.ownerID == AttackerCiv.ID);
        FlashString.Append(r.blueprintID);
        FlashString.Append(r.shipID);
        FlashString.Append(r.health * 100);
        FlashString.Append(r.shield * 100);

        CallSWFMethod("OnTacticalCombatStep", FlashString.ToString());
    }

    public override void OnBackClick()
    {
        base.OnBackClick();
    }

    public void OnRetreatClick()
    {
        // The flag is set before the simulate path so that the attack action it sends carries the
        // retreat value.
        retreated = true;
        OnSimulateClick();
    }

    public void OnSimulateClick()
    {
        // A result between allied civilizations returns without any action, and the buttons stay
        // as they were.
        if (combatResult.AttackerCivilization != null && combatResult.DefenderCivilization != null)
        {
            Relationship relWithDefenderCiv = combatResult.AttackerCivilization.GetRelationshipWith(combatResult.DefenderCivilization);
            if (relWithDefenderCiv != null && relWithDefenderCiv.IsAllied)
            {
                return;
            }
        }

        if (IsMultiplayerPrecombat)
        {
            OnBackClick();
            return;
        }

        // Buttons are disabled before any action is sent, so a second click cannot send a second
        // attack.
        CallSWFMethod("OnSimulationStarted");
        CallSWFMethod("SetActionButtonsState", false);

        // An already known tactical resolution is replayed locally instead of asking the server
        // again.
        if (combatResult.tacticalResolution != null)
        {
            OnMessage(combatResult.tacticalResolution);
        }
        else
        {
            if (!IsPlayerAttacker)
            {
                // A defending player answers only when the result carries an AI lock ID of 0 or
                // more; otherwise nothing is sent.
                if (combatResult != null && combatResult.aiLockID >= 0)
                {
                    int defenderFleetID = DefenderFleet == null ? -1 : DefenderFleet.ID;
                    Client.Send(new ActionFleetAttackResult(AttackerFleet.ID, defenderFleetID, combatResult.aiLockID, combatResult.tacticalProfile, true, true, retreated));
                }
            }
            else
            {
                // Differs from the tactical request in OnTacticalClick only in the third flag and
                // the retreat value.
                Client.Send(new ActionFleetAttack(AttackerFleets, DefenderFleets, null, true, false, true, false, retreated));
            }
        }
    }

    public void OnTacticalClick()
    {
        CallSWFMethod("SetActionButtonsState", false);

        if (IsPlayerAttacker)
        {
            Client.Send(new ActionFleetAttack(AttackerFleets, DefenderFleets, null, true, false, false, false, false));
        }
        else
        {
            // The buttons were already disabled above, so this early return leaves them disabled.
            if (AttackerFleet == null)
            {
                Client.LogWarning("Attacker Fleet is NULL");
                return;
            }

            // Same reply as in OnSimulateClick, but with the fifth flag and the retreat value both
            // false.
            Client.Send(new ActionFleetAttackResult(AttackerFleet.ID, DefenderFleet != null ? DefenderFleet.ID : -1, combatResult.aiLockID, combatResult.tacticalProfile, true, false, false));
        }
    }

    public void OnAttackColonyClick()
    {
        if (isAttackingColony == false)     //Prevents clicking the attack button a second time which kills the fleet
        {
            isAttackingColony = true;
            // Restarts step playback from the first step for the colony attack.
            stepIndex = 0;
            AttackerFleet.AttackSettlement(ColonyAttackType.All, true);
        }
    }

    public override void OnMessage(Message message)
    {
        if (message.IsType<MessageTacticalBattleEnded>())
        {
            MessageTacticalBattleEnded m = message as MessageTacticalBattleEnded;

            // The stored message later feeds SendTacticalResults and GetDamageHistory.
            msgTacticalBattleEndend = m;
            stepIndex = 0;
            // The shared result is rewritten as a finished tactical battle before the base handler
            // runs, so the base class sees the final state.
            combatResult.isTactical = true;
            combatResult.isPreCombat = false;
            combatResult.isTacticalSimulated = m.isTacticalSimulated;
            combatResult.combatEnded = true;
            // The attacker won when the winning civilization ID equals the attacker container's
            // civilization ID.
            combatResult.attackerWon = (m.winnerCivID == combatResult.attacker.civilizationID);
            combatResult.events = m.events;
        }

        base.OnMessage(message);
    }

    /// <summary>
    /// Consumes damage history up to a time limit that grows by one per call, keeps only the latest
    /// event of each ship in that window, and queues those events. The early break assumes the
    /// history is sorted by time. Example: ship 3 at 0.5 and 0.8 and ship 4 at 1.2 give, on the
    /// first call, only the 0.8 event, with historyIndex at 2; the second call takes ship 4.
    /// </summary>
    private void PumpData()
    {
        List<TacticalCombatResult.ProcessedResult.ProcessedDamageResult> damageHistory = GetDamageHistory();
        if (damageHistory == null)
        {
            return;
        }

        Dictionary<int, TacticalCombatResult.ProcessedResult.ProcessedDamageResult> lastDamageEvents = new Dictionary<int, TacticalCombatResult.ProcessedResult.ProcessedDamageResult>();
        historyTimeframe++;

        for (int i = historyIndex; i < damageHistory.Count; i++)
        {
            TacticalCombatResult.ProcessedResult.ProcessedDamageResult damageEvent = damageHistory[i];
            if (damageEvent.time > historyTimeframe)
            {
                break;
            }

            if (!lastDamageEvents.ContainsKey(damageEvent.shipID))
            {
                lastDamageEvents.Add(damageEvent.shipID, damageEvent);
            }
            else
            {
                lastDamageEvents[damageEvent.shipID] = damageEvent;
            }

            // Advancing past each consumed entry means the next call resumes right after the
            // window without reading any entry twice.
            historyIndex = i + 1;
        }

        historyEvents.AddRange(lastDamageEvents.Values.ToList());
    }

    private List<TacticalCombatResult.ProcessedResult.ProcessedDamageResult> GetDamageHistory()
    {
        // In single player the server battlefield is read directly and cached; otherwise, or if
        // there is none, the processed damage from the stored tactical message is used, and with
        // neither the result is null.
        if (Backend.Core.Client.Get().IsSinglePlayer())
        {
            if (battlefield == null)
            {
                battlefield = Server.GetUniverse().battlefield;
            }

            if (battlefield != null)
            {
                return battlefield.combatResult.DamageHistory;
            }
        }

        if (msgTacticalBattleEndend != null)
        {
            return msgTacticalBattleEndend.tacticalProcessedResult.damage;
        }

        return null;
    }

    public override bool IsValidKeyToFocus(string key)
    {
        // Only the five combat action buttons can take keyboard focus on this screen.
        return
            (key == "btnAttackColony") ||
            (key == "btnTactical") ||
            (key == "btnSimulate") ||
            (key == "btnRetreat") ||
            (key == "btnBack");
    }

    public override void StartGuidedTutorial(MessageGuidedTutorial msgGuidedTutorial)
    {
        // The focus key is sent once on its own and again inside the help struct, together with
        // the fixed value 1 and the localized title and description.
        FlashString.Clear();
        FlashString.Append(msgGuidedTutorial.widgetToFocusKey);

        FlashString.PushStruct();
        FlashString.Append(msgGuidedTutorial.widgetToFocusKey);
        FlashString.Append(1);
        FlashString.Append(Localization.Get().GetText(msgGuidedTutorial.keyHelpTitle));
        FlashString.Append(Localization.Get().GetText(msgGuidedTutorial.keyHelpDescription));
        FlashString.PopStruct();

        CallSWFMethod("SetTutorialState", FlashString.ToString());
    }

    public override void DisableGuidedTutorial()
    {
        CallSWFMethod("DisabledTutorial");
    }
}
