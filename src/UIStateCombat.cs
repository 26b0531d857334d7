/*
 * Runs the combat screen, which shows combat results one at a time. PushCombat takes each
 * MessageOnCombat and, for a fleet attack by a remote player in multiplayer, queues a pre-combat
 * copy ahead of it. ProcessCombatResult then shows the head of the queue in a fleet or colony
 * combat SWF when nothing is shown or the head matches the current combat. ExitCombatScreen moves
 * to the next queued result, or pops the state, restores the galaxy camera and releases any AI
 * lock. The state also passes guided-tutorial messages to the combat SWF and colours a Logitech
 * keyboard from the combat data.
 */
using UnityEngine;
using System.Collections.Generic;

using Backend;
using Backend.Core;
using Backend.Galaxy;
using Backend.Fleets;

using LedCSharp;

public class UIStateCombat : UIState
{
    /// <summary>
    /// Sent in the screen-closed message when this state is popped.
    /// </summary>
    public static string Identifier = "CombatScreen";

    private SWFCombat currentCombat;
    private MessageGuidedTutorial.Step lastTutorialStep;
    private bool combatEnded = false;
    /// <summary>
    /// FIFO queue of results waiting to be shown. The head is removed only once it is displayed.
    /// </summary>
    private List<MessageOnCombat> combatResults = new List<MessageOnCombat>();

    public MessageOnCombat CurrentCombatResult
    {
        get
        {
            return currentCombat != null ? currentCombat.combatResult : null;
        }
    }

    public StageGalaxyView GalaxyView { get { return GameStage.Ref.GetStage<StageGalaxyView>(); } }
    public SWFCombat SWFCombat { get { return currentCombat; } }


    public UIStateCombat()
        : base(string.Empty)
    {
    }

    /// <summary>
    /// When no combat is shown, anything can be processed. Otherwise the attacker, the defender and
    /// the target node must all match the shown result, and one difference is enough to keep the
    /// new result waiting.
    /// </summary>
    public bool CanProcessCombat(MessageOnCombat msg)
    {

        if (CurrentCombatResult == null)
        {
            return true;
        }

        if (CurrentCombatResult.AttackerCivilization != msg.AttackerCivilization)
        {
            return false;
        }

        if (CurrentCombatResult.DefenderCivilization != msg.DefenderCivilization)
        {
            return false;
        }

        if (CurrentCombatResult.targetNavNode != msg.targetNavNode)
        {
            return false;
        }

        return true;
    }

    override public void OnPushed(UIState from)
    {
        // Removes the bottom bar, auto-turn and back-button SWFs and hides the tutorial while
        // combat is shown. OnDemoted and OnPopped bring the tutorial back.
        this.Clear();

        this.RemoveSWF<SWFEmpireBottomBar>(true);
        this.RemoveSWF<SWFAutoTurn>(true);
        this.RemoveSWF<SWFBackButton>(true);

        UIManager.Get().HideTutorial();

        // The observer is registered here and unregistered in OnPopped, so tutorial messages reach
        // OnMessage only while this state is on the stack.
        VelnotoGame.Get().MsgSink.RegisterObserver<MessageGuidedTutorial>(this);
    }

    override public void OnPresented(UIState from)
    {
    }

    override public void OnDemoted(UIState by)
    {
        UIManager.Get().ShowTutorial();
    }

    override public void OnPopped(UIState to)
    {
        // Resets the static popup flag on the combat SWF type before leaving.
        SWFCombat.popupAccepted = false;

        VelnotoGame.Get().MsgSink.UnregisterObserver<MessageGuidedTutorial>(this);
        Backend.Core.Client.Get().DispatchMessage(new MessageOnScreenClosed(Identifier));

        // At this point the current state is the one below combat, and its bottom bar gets fresh
        // notifications.
        SWFEmpireBottomBar bottomBar = UIManager.Get().GetCurrentState().GetSWF<SWFEmpireBottomBar>();
        if (bottomBar != null)
        {
            bottomBar.RefreshNotifications();
        }

        // The tutorial is disabled on the SWF only if a tutorial step other than S00 was received
        // during this combat.
        if (currentCombat != null && lastTutorialStep != MessageGuidedTutorial.Step.S00_NoTutorial)
        {
            currentCombat.DisableGuidedTutorial();
        }

        AudioManager.Ref.Play("MUSIC_AMBIENT");
    }

    override public void OnUpdate(bool isCurrentState)
    {
        base.OnUpdate(isCurrentState);
    }

    override public void OnMessage(Message message)
    {
        if (message.IsType<MessageOnCombat>())
        {
            MessageOnCombat msgCombatResult = (MessageOnCombat)message;
            PushCombat(msgCombatResult);
        }
        else if (message.IsType<MessageGuidedTutorial>())
        {
            MessageGuidedTutorial msgTut = message.Cast<MessageGuidedTutorial>();
            // The step is recorded so OnPopped can tell whether a tutorial was running.
            lastTutorialStep = msgTut.CurrentStep;

            // The tutorial runs on the combat SWF only if it has a widget matching the focus key.
            // Otherwise the tutorial is turned off there.
            if (currentCombat.IsValidKeyToFocus(msgTut.widgetToFocusKey))
            {
                currentCombat.StartGuidedTutorial(msgTut);
            }
            else
            {
                currentCombat.DisableGuidedTutorial();
            }
        }
    }

    public void PushCombat(MessageOnCombat combatResult)
    {
        // An invalidated result is never queued. The screen exits and a localized popup explains
        // the reason.
        if (combatResult.combatType == MessageCombatType.InvalidatedCombat)
        {
            Backend.Core.Client.LogError("Got invalidated combat result. Closing screen to avoid Soft-Lock.");
            ExitCombatScreen();
            string strindr1 = Localization.Get().GetText("FE_INVALID_ATTACK_TITLE");
            string strindr2 = Localization.Get().GetText("FE_INVALID_ATTACK");
            UIManager.Get().ShowPopup(strindr1, strindr2, new ButtonData[] { new ButtonData(Localization.Get().GetText("FE_OK"), "OK") });
            return;
        }

        // Deselecting the fleet clears the galaxy inspector before combat is shown.
        GameStage.Ref.GetStage<StageGalaxyView>().UnselectFleet(); //Reset the inspector window!
        
        if (this.CurrentCombatResult != null)
        {
            // Always preserve the AI lock, if any.
            if (this.CurrentCombatResult.aiLockID >= 0)
            {
                combatResult.aiLockID = this.CurrentCombatResult.aiLockID;
            }
        }

        // Always pushes a 'precombat' state before pushing an actual combat
        if (combatResult.combatType == MessageCombatType.AttackFleet)
        {
            // check if this battle is local, if it is, we don't need to do any of this
            if (!Backend.Core.Client.Get().IsSinglePlayer())
            {
                // check if the attacker is a remote player
                if (combatResult.AttackerCivilization != Backend.Core.Client.GetLocalPlayerCivilization())
                {
                    // The copy keeps the combat data but has no events and is not marked as ended.
                    // Because it is queued before the real result, the pre-combat view appears
                    // first. A result already marked pre-combat is not duplicated.
                    if (!combatResult.isPreCombat)
                    {
                        // make a pre combat button
                        MessageOnCombat preCombat = combatResult.Clone();
                        preCombat.isPreCombat = true;
                        preCombat.combatEnded = false;
                        preCombat.events.Clear();
                        combatResults.Add(preCombat);
                    }
                }
            }
        }

        // Queued after any pre-combat copy, then processing is tried at once.
        combatResults.Add(combatResult);
        ProcessCombatResult();
    }

    public void ProcessCombatResult()
    {
        if (combatResults.Count == 0)
        {
            return;
        }

        // Only the head is checked. If it does not match the shown combat it stays queued until a
        // later push or exit retries.
        MessageOnCombat result = combatResults[0];

        if (!CanProcessCombat(result))
        {
            return;
        }

        // Removing both SWF kinds ensures a single combat SWF, chosen by the result type.
        RemoveSWF<SWFCombatFleet>(true);
        RemoveSWF<SWFCombatColony>(true);
        if (result.combatType == MessageCombatType.AttackFleet)
        {
            currentCombat = AddSWF<SWFCombatFleet>(string.Empty);
        }
        else
        {
            currentCombat = AddSWF<SWFCombatColony>(string.Empty);
        }
        
        currentCombat.state = this;
        currentCombat.SetCombatResult(result);
        // The result is dequeued only after the SWF holds it.
        combatResults.RemoveAt(0);

        // Both calls read CurrentCombatResult, which now comes from the SWF just set up.
        GameStage.Ref.GetStage<StageGalaxyView>().galaxyCameraController.SetCombatLockType(CurrentCombatResult.combatType);
        GameStage.Ref.GetStage<StageGalaxyView>().combatVisualization.SetCombat(CurrentCombatResult, currentCombat.AttackerCiv, currentCombat.DefenderCiv);
    }

    public override bool OnForcedClose()
    {
        ExitCombatScreen();
        return true;
    }

    public void ExitCombatScreen()
    {
        // Returns only when no combat is shown and combat is not the current UI state, so a second
        // close has no effect.
        if (currentCombat == null && !(UIManager.Get().GetCurrentState() is UIStateCombat))
        {
            Debug.LogWarning("Error! Closing same combat screen twice??");
            return;
        }
        
        // With results still queued, the shown combat is dropped and the next one is shown instead
        // of closing the screen.
        if (combatResults.Count > 0)
        {
            currentCombat = null;
            ProcessCombatResult();
            return;
        }

        PopState();

        StageGalaxyView galaxyView = GameStage.Ref.GetStage<StageGalaxyView>();
        galaxyView.galaxyCameraController.ExitLockView();
        galaxyView.combatVisualization.EndCombat();

        // Reactivate camera zoom
        GameInput.Get().DisableMouseWheel(false);

        // CurrentCombatResult is derived from currentCombat, so this check must run before
        // currentCombat is cleared below. An ID of -1 means there is no lock to release.
        if (CurrentCombatResult.aiLockID != -1)
        {
            Backend.Core.Client.Send(new ActionReleaseAILock(CurrentCombatResult.aiLockID));
        }

        combatEnded = false;

        currentCombat = null;
    }

    public void OnCombatEnded()
    {
        combatEnded = true;
        // Reapplies the keyboard colours once the combat is over.
        ApplyKeyboardSchemeEx();
    }

    override public bool OnEscape()
    {
        // Escape is always consumed but only acts through the SWF's back handler after the combat
        // has ended.
        if (combatEnded)
        {
            this.currentCombat.OnBackClick();
        }

        return true;
    }

    protected override void ApplyKeyboardScheme()
    {
        base.ApplyKeyboardScheme();

        if (currentCombat is SWFCombatFleet)
        {
            // Each attacker ship entry with a colour lights a key in the Q column, one row per
            // index. Entries of -1 are skipped.
            for (int kbi = 0; kbi < currentCombat.kbAttackerShips.Length; ++kbi)
            {
                if (currentCombat.kbAttackerShips[kbi] == -1)
                    continue;
                LogitechKeyboardManager.Get().GetKey(LGKey.Q, kbi).Set(Utils.IntToColor((uint)currentCombat.kbAttackerShips[kbi]));
            }

            int rowOffset = 0;
            int removed = 0;
            // The offset drops by one for each lit defender key, so successive lit keys get
            // offsets 0, -1, -2. Skipped -1 entries do not change it. removed stays 0.
            for (int kbi = 0; kbi < currentCombat.kbDefenderShips.Length; ++kbi)
            {
                if (currentCombat.kbDefenderShips[kbi] == -1)
                    continue;
                LogitechKeyboardManager.Get().GetKey(LGKey.CLOSE_BRACKET, kbi, rowOffset - removed).Set(Utils.IntToColor((uint)currentCombat.kbDefenderShips[kbi]));
                rowOffset--;
            }

            // display chance
            if (currentCombat.IsPreCombat)
            {
                // Lerp clamps its factor, so the colour goes from red at 0 to green at 1.
                // newChance maps chances from 0..1 onto 0..6 keys. For example, 0.5 gives 3.0 and
                // lights 3 keys, while 0.34 gives 2.04 and rounds up to 3.
                Color chanceColor = Color.Lerp(Color.red, Color.green, currentCombat.chances / 1f);
                float maxRange = 6;
                float minRange = 0;
                float oldMaxRange = 1;
                float oldMinRange = 0;
                float newChance = (((maxRange - minRange) * (currentCombat.chances - oldMinRange)) / (oldMaxRange - oldMinRange)) + minRange;
                Debug.Log(currentCombat.chances + "   " + newChance);
                LogitechKeyboardManager.Get().SetKeys(LGKey.C, Mathf.CeilToInt(newChance), chanceColor, chanceColor);
            }

            // Key changes are only sent to the keyboard on Flush.
            LogitechKeyboardManager.Get().Flush();
        }
    }
}
