/*
 * Replays a combat in a Scaleform movie, one event of a MessageOnCombat at a time. SetCombatResult
 * stores the message and decides whether attacking needs a diplomatic warning. OnUpdate then ticks
 * OnStepTick every GetStepTime seconds, which sends each event to Flash through OnStep, calls
 * OnCombatStepsDone after the last event and calls OnCombatEnded once the message reports the end.
 * The civilization, fleet and node properties resolve the message's IDs through the client
 * universe on every read. Attack commands pass through CheckAttackPopup and CheckFirstBattlePopup
 * before AttackPopupOk runs them by name.
 */
using System.Collections.Generic;
using Backend.Civilizations;
using Backend.Core;
using Backend.Diplomacy;
using Backend.Fleets;
using Backend.Galaxy;
using Backend.Settlements;
using UnityEngine;

public class SWFCombat : SWFMovie
{
    public MessageOnCombat combatResult;
    public UIStateCombat state;
    /// <summary>
    /// Shared by every instance. Once set, the hostile-action path of CheckAttackPopup calls
    /// straight back into Flash without asking again.
    /// </summary>
    public static bool popupAccepted;
    /// <summary>
    /// The defender warned about last. Meeting the same defender again clears it, so against one
    /// civilization the warning alternates across combats: warn, skip, warn.
    /// </summary>
    public static Civilization lastCombatCiv;

    /// <summary>
    /// Limits OnCombatEnded to one call per combat result.
    /// </summary>
    protected bool ended;
    /// <summary>
    /// Index of the next event to play; stepTimer carries the elapsed time toward the next step.
    /// </summary>
    public int stepIndex;
    public float stepTimer;

    public int[] kbAttackerShips = new[] { -1, -1, -1 };
    public int[] kbDefenderShips = new[] { -1, -1, -1 };

    public float chances = -1.0f;

	public SWFCombat(string swfPath)
        : base(swfPath, Scaleform.ScaleModeType.SM_ShowAll)
    {
        Priority = 1;
        AlwaysOnTop = true;
    }

    /// <summary>
    /// Decided by SetCombatResult. When false, CheckAttackPopup skips the relationship checks for
    /// non-independent defenders.
    /// </summary>
    public static bool mustShowPopup = false;

    public Civilization PlayerCiv
    {
        get
        {
            return Client.GetLocalPlayerCivilization();
        }
    }
    public Civilization RivalCiv
    {
        get
        {
            return IsPlayerAttacker ? DefenderCiv : AttackerCiv;
        }
    }
    public Civilization AttackerCiv
    {
        get
        {
			return GetObject<Civilization> (combatResult.attacker.civilizationID);
        }
    }
    public Civilization DefenderCiv
    {
        get
        {
			return GetObject<Civilization> (combatResult.defender.civilizationID);
        }
    }
    public Fleet AttackerFleet
    {
        get
        {
			return GetObject<Fleet> (combatResult.attacker.fleetID);
        }
    }
    public List<Fleet> AttackerFleets
    {
        get
        {
            // Null when the fleet ID does not resolve; otherwise the whole group the fleet belongs
            // to.
            return AttackerFleet == null ? null : AttackerFleet.GetFleetGroup();
        }
    }
    public Fleet DefenderFleet
    {
        get
        {
			return GetObject<Fleet> (combatResult.defender.fleetID);
        }
    }
    public List<Fleet> DefenderFleets
    {
        get
        {
            return DefenderFleet == null ? null : DefenderFleet.GetFleetGroup();
        }
    }
    public Fleet PlayerFleet
    {
        get
        {
            return IsPlayerAttacker ? AttackerFleet : DefenderFleet;
        }
    }
    public List<Fleet> PlayerFleets
    {
        get
        {
            return IsPlayerAttacker ? AttackerFleets : DefenderFleets;
        }
    }
    public NavigationNode NavigationNode
    {
        get
        {
			return GetObject<NavigationNode> (combatResult.targetNavNode);
        }
    }
    public Settlement Settlement
    {
        get
        {
            // Reads NavigationNode on every call, so the target node ID must resolve.
            return NavigationNode.GetSettlement();
        }
    }
    public Colony Colony
    {
        get
        {
            return Settlement as Colony;
        }
    }
    public bool IsPreCombat
    {
        get
        {
            return combatResult.isPreCombat;
        }
    }
    public bool IsPlayerAttacker
    {
        get
        {
            // Compares by reference with the local player's civilization; every Player and Rival
            // property branches on this.
            return AttackerCiv == Client.GetLocalPlayerCivilization();
        }
    }
    public bool CanTactical
    {
        get
        {
            // Tactical combat needs a single-player game and an armed attacker. It also needs
            // either an armed defender or a settlement at the node that the defender owns and that
            // has orbital defenses.
            return Client.Get().IsSinglePlayer()
                && FleetCombatHelper.HasAttackingShip(AttackerFleets)
                && ((FleetCombatHelper.HasAttackingShip(DefenderFleets) || (Settlement != null && Settlement.Owner.ID == DefenderCiv.ID && Settlement.HasOrbitalDefenses())));
        }
    }
    public MessageCombatType CombatType
    {
        get
        {
            return combatResult.combatType;
        }
    }

    public string Localize(string s)
    {
        return Localization.Get().GetText(s);
    }
    protected T GetObject<T>(int ID) where T : ObjectBase
    {
        return Client.GetUniverse().GetObject<T>(ID);
    }

    /// <summary>
    /// Makes the next replay start from the first event and clears the shared popup state.
    /// </summary>
    public override void OnPopped(UIState byState)
    {
        stepIndex = 0;

        mustShowPopup = false;
        popupAccepted = false;
        lastCombatCiv = null;
    }
    public override void OnRemoved(UIState byState)
    {
        ended = false;
    }
    /// <summary>
    /// A warning is needed only when the player attacks a different, major civilization that the
    /// attacker is not at war with and that was not warned about last time. Every other case clears
    /// lastCombatCiv, so the next combat against that civilization warns again.
    /// </summary>
    public virtual void SetCombatResult(MessageOnCombat combatResult)
    {
        this.combatResult = combatResult;
        ended = false;

        if (IsPlayerAttacker
            && DefenderCiv != AttackerCiv
            && DefenderCiv.IsMajorCivilization()
            && lastCombatCiv != DefenderCiv
            && !AttackerCiv.GetCivilizationsAtWarWith().Contains(DefenderCiv))
        {
            lastCombatCiv = DefenderCiv;
            mustShowPopup = true;
        }
        else
        {
            lastCombatCiv = null;
            mustShowPopup = false;
        }
        // Resetting the timer means the first event plays a full step after the result arrives.
        stepTimer = 0f;
    }
    /// <summary>
    /// Plays as many steps as the elapsed time covers. With 0.3 s steps and a 0.7 s frame, the
    /// timer at 0.7 plays one step, at 0.4 plays another and carries 0.1 over. The comparison is
    /// strict, so a timer of exactly 0.3 waits for the next frame.
    /// </summary>
    public override void OnUpdate()
    {
        base.OnUpdate();

        stepTimer += Time.deltaTime;
        while (stepTimer > GetStepTime())
        {
            stepTimer -= GetStepTime();
            OnStepTick();
        }
    }
    /// <summary>
    /// Each tick plays one event, and the tick that plays the last event also calls
    /// OnCombatStepsDone. OnCombatEnded comes on a later tick, and only once combatEnded is true,
    /// so an unfinished combat idles here.
    /// </summary>
    public virtual void OnStepTick()
    {
        if (GetStepsRemaining() > 0)
        {
            CombatItem step = combatResult.events[stepIndex];
            OnStep(step);
            stepIndex++;

            if (stepIndex == combatResult.events.Count)
            {
                OnCombatStepsDone();
            }
        }
        else if (ended == false && combatResult.combatEnded == true)
        {
            OnCombatEnded();
            ended = true;
        }
    }
    public virtual void OnCombatStepsDone()
    {

    }
    /// <summary>
    /// Unlike GetStepsTotal, reads combatResult.events without a null check.
    /// </summary>
    public int GetStepsRemaining()
    {
        return combatResult.events.Count - stepIndex;
    }
    public int GetStepsTotal()
    {
        return combatResult == null || combatResult.events == null ? 0 : combatResult.events.Count;
    }

    public virtual void OnStep(CombatItem step)
    {
        // Clears the shared builder so only this event's five values reach OnCombatStep: side
        // flag, identifier, unique ID, health and a trailing 0.
        FlashString.Clear();
        FlashString.Append(step.isAttacker);
        FlashString.Append(step.identifier);
        FlashString.Append(step.uniqueID);
        FlashString.Append(step.health);
        FlashString.Append((float)0);


        CallSWFMethod("OnCombatStep", FlashString.ToString());
    }
    public virtual void OnCombatEnded()
    {

    }
    /// <summary>
    /// Subclasses override this to change playback speed; OnUpdate reads it on every pass of its
    /// loop.
    /// </summary>
    public virtual float GetStepTime()
    {
        return .3f;
    }

    /// <summary>
    /// Clears the same shared state as OnPopped before the state leaves the combat screen.
    /// </summary>
    public virtual void OnBackClick()
    {
        stepIndex = 0;

        mustShowPopup = false;
        popupAccepted = false;
        lastCombatCiv = null;

        state.ExitCombatScreen();
    }

    /// <summary>
    /// parameter names a public parameterless method on the runtime type, such as
    /// "OnTacticalClick", which is found by reflection and invoked. popupAccepted is set only after
    /// that call returns.
    /// </summary>
    public void AttackPopupOk(object parameter)
    {
        System.Reflection.MethodInfo mi = this.GetType().GetMethod(parameter as string);
        mi.Invoke(this, null);

        popupAccepted = true;
    }

    public void AttackPopupCancel(object parameter)
    {
    }

    /// <summary>
    /// A guided tutorial skips every check. A tactical command with the ShowFirstBattlePopup
    /// setting on opens the preferences popup instead of running now; anything else runs
    /// immediately.
    /// </summary>
    private void CheckFirstBattlePopup(object parameter)
    {
        string s = parameter as string;

        if (Backend.Core.Client.Get().IsRunningGuidedTutorial == true)
        {
            AttackPopupOk(s);
            return;
        }

        if (s == "OnTacticalClick" && UserSettings.GetSettings(UserSettings.Type.Gameplay).GetBool("ShowFirstBattlePopup", false))
        {
            OnShowFirstBattlePopup(s);
        }
        else
        {
            AttackPopupOk(s);
        }
    }

    /// <summary>
    /// An independent defender always gets a yes/no warning. Otherwise, when mustShowPopup is set,
    /// the relationship decides. A truce, or an alliance or open borders at a star the defender
    /// claims, shows only a Close button wired to cancel, so the command does not run. A null
    /// relationship shows nothing and runs nothing.
    /// </summary>
    public void CheckAttackPopup(string cmd)
    {
        string yesButton = Localization.Get().GetText("FE_YES");
        string noButton = Localization.Get().GetText("FE_NO");
        if (DefenderCiv is IndependentCivilization)
        {
            string popupTitle = Localization.Get().GetText("FE_POPUP_TITLE_INDEPENDENT_CIV_WARNING");
            string popupMessage = Localization.Format("FE_ATTACK_WARNING_INDEPENDENT_CIV", DefenderCiv.Name, DefenderCiv.GetMainColony().Placement.Name);
            UIManager.Get().ShowPopup(popupTitle, popupMessage,
                new ButtonData(yesButton, "Yes", CheckFirstBattlePopup, cmd),
                 new ButtonData(noButton, "No", AttackPopupCancel, null));
        }
        else
        {
            if (mustShowPopup == false)
            {
                CheckFirstBattlePopup(cmd);
            }
            else
            {
                Relationship relationship = DefenderCiv.GetRelationshipWith(AttackerCiv);
                if (relationship != null)
                {
                    string popupTitle = string.Empty;
                    string popupMessage = string.Empty;

                    // Truce
                    if (relationship.HasTruce())
                    {
                        popupTitle = Localization.Get().GetText("FE_POPUP_TITLE_ATTACK_ON_TRUCE_TITLE");
                        popupMessage = Localization.Get().GetText("FE_POPUP_TITLE_ATTACK_ON_TRUCE_MESSAGE");
                        string closeButton = Localization.Get().GetText("FE_CLOSE");
                        UIManager.Get().ShowPopup(popupTitle, popupMessage,
                            new ButtonData(closeButton, "Close", AttackPopupCancel, cmd));
                    }
                    else if (relationship.IsAllied && Settlement != null && DefenderCiv.claimedStars.Contains(NavigationNode.GetStar()))
                    {
                        popupTitle = Localization.Get().GetText("FE_POPUP_TITLE_ATTACK_ALLIANCE_TITLE");
                        popupMessage = Localization.Get().GetText("FE_POPUP_TITLE_ATTACK_ALLIANCE_MESSAGE");
                        string closeButton = Localization.Get().GetText("FE_CLOSE");
                        UIManager.Get().ShowPopup(popupTitle, popupMessage,
                            new ButtonData(closeButton, "Close", AttackPopupCancel, cmd));
                    }
                    else if (relationship.HasOpenBorders() && Settlement != null && DefenderCiv.claimedStars.Contains(NavigationNode.GetStar()))
                    {
                        popupTitle = Localization.Get().GetText("FE_POPUP_TITLE_ATTACK_OPEN_BORDERS_TITLE");
                        popupMessage = Localization.Get().GetText("FE_POPUP_TITLE_ATTACK_OPEN_BORDERS_MESSAGE");
                        string closeButton = Localization.Get().GetText("FE_CLOSE");
                        UIManager.Get().ShowPopup(popupTitle, popupMessage,
                            new ButtonData(closeButton, "Close", AttackPopupCancel, cmd));
                    }
                    else
                    {
                        // After one confirmed attack, the command returns to the movie through
                        // CheckAttackPopupCallback rather than CheckFirstBattlePopup.
                        if (popupAccepted)
                        {
                            CallSWFMethod("CheckAttackPopupCallback", cmd);
                        }
                        else
                        {
                            popupTitle = Localization.Get().GetText("FE_POPUP_TITLE_HOSTILE_ACTION");

                            // Pacts are checked first. Without one, a warning appears only if the
                            // inverse relationship reports that attacking Settlement implies a war
                            // declaration.
                            if (relationship.HasDefensivePact())
                            {
                                popupMessage = Localization.Format("FE_ATTACK_WARNING_DEFENSIVE_PACT", DefenderCiv.Name);
                            }
                            else if (relationship.HasNonAggressionPact())
                            {
                                popupMessage = Localization.Format("FE_ATTACK_WARNING_NON_AGGRESSION_PACT", DefenderCiv.Name);
                            }
                            else if (relationship.GetInverseRelationship().AttackImpliesWarDeclaration(Settlement))
                            {
                                popupMessage = Localization.Format("FE_ATTACK_WARNING", DefenderCiv.Name);
                            }

                            // No chosen message means no warning is needed, so the command
                            // proceeds immediately.
                            if (popupMessage == string.Empty)
                            {
                                CheckFirstBattlePopup(cmd);
                            }
                            else
                            {
                                UIManager.Get().ShowPopup(popupTitle, popupMessage,
                                    new ButtonData(yesButton, "Yes", CheckFirstBattlePopup, cmd),
                                     new ButtonData(noButton, "No", AttackPopupCancel, null));
                            }
                        }
                    }
                }
            }
        }
    }

    public void PlayCombatSound(string type, string id, bool isAttackerLoss)
    {
        // True when the losing side is the player's: an attacker loss while the player attacks, or
        // a defender loss while the player defends.
        bool playerLoss = isAttackerLoss == IsPlayerAttacker;

        if (type.Equals("FLEET"))
        {
            id = "SHIP"; /*short term fix to stop trying to play individual fleet ship sounds (SHIP_SPACE_SCOUT doesn't exist for example) */
        }

        // For example, type T with id COMBAT_RESULT_ab gives the base link SOUND_COMBAT_T_AB.
        id = id.Replace("COMBAT_RESULT_", string.Empty);
        string soundBase = "SOUND_COMBAT_" + type + "_" + id.ToUpper();

        string linkNameWithPlayer = soundBase + "_" + (playerLoss ? "PLAYER_LOSS" : "ENEMY_LOSS");
        // The variant with a _PLAYER_LOSS or _ENEMY_LOSS suffix plays when the link table has it;
        // otherwise the base sound plays. In both cases the extra argument is "Left" for an
        // attacker loss and "Right" otherwise.
        if (LinkTable.Get().HasLink(linkNameWithPlayer))
        {
            AudioManager.Ref.Play(linkNameWithPlayer, null, false, new object[] { isAttackerLoss ? "Left" : "Right" });
        }
        else
        {
            AudioManager.Ref.Play(soundBase, null, false, new object[] { isAttackerLoss ? "Left" : "Right" });
        }
    }

    public virtual bool IsValidKeyToFocus(string key)
    {
        return false;
    }

    public virtual void StartGuidedTutorial(MessageGuidedTutorial msgGuidedTut)
    {

    }

    public virtual void DisableGuidedTutorial()
    {

    }

    public void OnShowFirstBattlePopup(string cmd)
    {
        SettingsGroup gameplaySettings = UserSettings.GetSettings(UserSettings.Type.Gameplay);

        // Skips the push when the preferences popup is already the current state, so repeated
        // clicks do not stack it. cmd is stored on its movie after the push.
        if (gameplaySettings.GetBool("ShowFirstBattlePopup", false)
            && UIManager.Get().GetCurrentState() != UIManager.Get().GetState<UIStateTacticalPreferencesPopup>())
        {
            UIManager.Get().PushState<UIStateTacticalPreferencesPopup>();
            UIManager.Get().GetState<UIStateTacticalPreferencesPopup>().SWFPreferencePopup.cmd = cmd;
        }

    }
}
