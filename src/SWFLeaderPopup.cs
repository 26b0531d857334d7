/*
 * Shows a leader in one of three popup modes: newly offered, levelling up, or dead. Fill remembers
 * the mode and the leader, then writes the leader's fields into FlashString in a fixed order. It
 * adds one nested struct per bonus, whose fields depend on the mode, and sends the result to Flash
 * together with a title key. Flash button callbacks forward that remembered leader to the
 * ILeaderPopup callback, and a click is ignored when no callback is set. While the popup is on
 * screen, game input is disabled and the current UI state is blurred.
 */
using System;
using System.Linq;

using UnityEngine;
using Scaleform;

using Backend;
using Backend.Core;
using Backend.Civilizations;
using Leader = Backend.Leaders.Leader;
using LeaderBonus = Backend.Leaders.LeaderBonus;

using Action = System.Action;

public class SWFLeaderPopup : SWFMovie
{
    ///////////////////////////////////////////////////////////////////////////
    #region enums
    public enum LeaderPopupType
    {
        /// <summary>
        /// The enum's integer value is sent to Flash by Fill, so the order matters: NEW_LEADER is
        /// 0, LEVEL_LEADER 1 and DEAD_LEADER 2.
        /// </summary>
        NEW_LEADER,
        LEVEL_LEADER,
        DEAD_LEADER
    }

    /// <summary>
    /// Implemented by the popup's owner; each request carries the leader passed to the latest Fill
    /// call.
    /// </summary>
    public interface ILeaderPopup
    {
        /// <summary>
        /// The index is passed through unchanged from Flash via OnAcceptButtonClicked.
        /// </summary>
        void OnBonusLevelUpRequested(Leader leader, int index);
        void OnHireRequested(Leader leader);
        void OnDismissRequested(Leader leader);
        void OnHoldRequested(Leader leader);
    }
    #endregion

    ///////////////////////////////////////////////////////////////////////////
    #region public fields
    public ILeaderPopup callback;
    #endregion

    ///////////////////////////////////////////////////////////////////////////
    #region private fields
    Leader leader;
    /// <summary>
    /// OnUpdate reads this so that the hold shortcut works only in new-leader popups.
    /// </summary>
    public LeaderPopupType popupType;
    #endregion

    ///////////////////////////////////////////////////////////////////////////
    #region construction
    public SWFLeaderPopup(string swfPath) : base(swfPath, ScaleModeType.SM_ShowAll)
    {
        Priority = 99;
        AlwaysOnTop = true;
    }
    #endregion

    ///////////////////////////////////////////////////////////////////////////
    #region methods
    public void Fill(LeaderPopupType type, Leader leader)
    {
        // Type and leader are stored before any data is built, so the button handlers and OnUpdate
        // act on this leader until Fill is called again.
        popupType = type;
        var civ = Client.GetLocalPlayerCivilization();
        string title = string.Empty;
        this.leader = leader;

        Leader.RankInfo rank = leader.GetCurrentRankInfo();

        // FlashString is a shared buffer, so it must be cleared before this popup's positional
        // fields are written.
        FlashString.Clear();

        // Leader data
        FlashString.Append(leader.Name);
        FlashString.Append(leader.Title);
        FlashString.Append(leader.Portrait);
        FlashString.Append(leader.Level);
        FlashString.Append(leader.GetCurrentLevelProgress());
        // Flash gets 0 for a colony leader and 1 for a ship leader.
        FlashString.Append((leader.PostTypeAllowed == Leader.PostType.Colony) ? 0 : 1);
        FlashString.Append(rank.icon);
        FlashString.Append(rank.Name);
        FlashString.Append(leader.GetSalary(civ));
        FlashString.Append(leader.Lore);
        // The mode's number tells Flash which bonus layout follows the shared leader fields.
        FlashString.Append((int)type);

        switch (type)
        {
            case LeaderPopupType.NEW_LEADER:
            {
                // Available bonuses
                FlashString.PushStruct();
                {
                    foreach (string bonusKey in leader.AllBonuses)
                    {
                        LeaderBonus bonus = SerializedData<LeaderBonus>.Get(bonusKey);
                        FlashString.PushStruct();
                        {
                            // Line breaks in the bonus name become spaces, as they also do in the
                            // dead-leader mode.
                            FlashString.Append(bonus.Name.Replace("\n", " "));
                            FlashString.Append(bonus.Icon);
                            // Desc is a format string whose {0} receives the bonus value; for
                            // example "+{0}% research" with a value of 10 gives "+10% research".
                            FlashString.Append(string.Format(bonus.Desc, leader.GetBonusValue(bonusKey)));
                            FlashString.Append(bonus.Color);
                        }
                        FlashString.PopStruct();
                    }
                    
                    // In all three modes, an empty string follows the last bonus struct inside the
                    // list struct.
                    FlashString.Append(string.Empty);
                }
                FlashString.PopStruct();
                FlashString.Append(leader.GetCost(civ));
                // True when the cost is at most the player's credits; a cost of 5 with exactly 5
                // credits counts as affordable.
                FlashString.Append(leader.GetCost(civ) <= Client.GetLocalPlayerCivilization().billionCredits);
                title = "FE_NEW_LEADER";
            }
            break;
            case LeaderPopupType.LEVEL_LEADER:
            {
                FlashString.PushStruct();
                foreach (string bonusKey in leader.AllBonuses)
                {
                    float currentBonus = leader.GetBonusValue(bonusKey);
                    int level = leader.GetCurrentBonusLevel(bonusKey);
                    // The value one level above the current one is shown as a preview; with Desc
                    // "+{0}%", a current value of 10 and a next value of 15, the rows read "+10%"
                    // and "(+15%)".
                    float nextBonus = leader.GetBonusValue(bonusKey, level + 1);
                    // This is the salary for this bonus, shown in parentheses; a value of 2 gives
                    // "(2)".
                    float extraCost = leader.GetSalary(civ, bonusKey);
                    LeaderBonus bonus = SerializedData<LeaderBonus>.Get(bonusKey);

                    FlashString.PushStruct();
                    {
                        FlashString.Append(bonus.Name);
                        FlashString.Append(bonus.Icon);
                        FlashString.Append(string.Format(bonus.Desc, currentBonus));
                        FlashString.Append(string.Format("(" + bonus.Desc + ")", nextBonus));
                        FlashString.Append(string.Format("({0})", extraCost));
                        FlashString.Append(bonus.Color);
                    }
                    FlashString.PopStruct();
                }
                FlashString.Append(string.Empty);
                FlashString.PopStruct();
                title = "FE_LEVEL_LEADER";
            }
            break;
            case LeaderPopupType.DEAD_LEADER:
            {
                FlashString.PushStruct();
                foreach (string bonusKey in leader.AllBonuses)
                {
                    // A dead leader's bonuses show only their current values, with no next level
                    // or cost.
                    float currentBonus = leader.GetBonusValue(bonusKey);
                    LeaderBonus bonus = SerializedData<LeaderBonus>.Get(bonusKey);

                    FlashString.PushStruct();
                    {
                        FlashString.Append(bonus.Name.Replace("\n", " "));
                        FlashString.Append(bonus.Icon);
                        FlashString.Append(string.Format(bonus.Desc, currentBonus));
                        FlashString.Append(bonus.Color);
                    }
                    FlashString.PopStruct();

                }
                FlashString.Append(string.Empty);
                FlashString.PopStruct();
                title = "FE_DEAD_LEADER";
            }
            break;
        }

        // The title is a key sent as its own argument, apart from the packed data.
        CallSWFMethod("SetData", title, FlashString.ToString());
    }

    public void OnClickOutside()
    {
    }

    /// <summary>
    /// The bonus index from Flash is passed through unchanged, together with the stored leader.
    /// </summary>
    public void OnAcceptButtonClicked(int bonusIndex)
    {
        if (callback != null)
            callback.OnBonusLevelUpRequested(leader, bonusIndex);
    }

    public void OnDissmissButtonClicked()
    {
        if (callback != null)
            callback.OnDismissRequested(leader);
    }

    public void OnHoldButtonClicked()
    {
        if (callback != null)
            callback.OnHoldRequested(leader);
    }
    
    public void OnHireButtonClicked()
    {
        if (callback != null)
            callback.OnHireRequested(leader);
    }

    public override void OnAdded(UIState byState)
    {
        // Input is disabled before the base call, and the current state is blurred with this popup
        // as the source; OnRemoved undoes both steps.
        GameInput.Get().RequestDisableInput(this);
        base.OnAdded(byState);
        UIManager.Get().GetCurrentState().Blur(true, this);
    }

    public override void OnRemoved(UIState byState)
    {
        GameInput.Get().ReleaseDisableInput(this);
        base.OnRemoved(byState);
        UIManager.Get().GetCurrentState().Blur(false, this);
    }

    public override void OnUpdate()
    {
        base.OnUpdate();

        // The shortcut applies only while the popup takes mouse events and is visible, during a
        // human player's turn, and in new-leader mode.
        if (AcceptMouseEvents() != SWFMouseButton.NONE && Visible && VelnotoGame.Get().IsHumanPlayersTurn && popupType == LeaderPopupType.NEW_LEADER)
        {
            if (GameInput.Get().OnUCPEvent("SWFLeaderPopup::OnUpdate"))
            {
                // The event is marked handled here and then treated exactly like a Hold click.
                GameInput.Get().setUCPEventHandled();
                OnHoldButtonClicked();
            }
        }
    }
    #endregion
}
