/*
 * Shows a modal panel for an independent civilization, with its identity, status rows and
 * investment options. ShowInfo writes everything into one FlashString and sends it to the movie's
 * SetData; it also stores the civilization for OnInvestClicked. The movie is built with priority 2
 * and always on top, and it blurs the current UI state when added. The back button, the Done
 * button and the back input all remove the blur and escape the state.
 */
using Backend;
using Backend.Civilizations;
using Backend.Core;
using Backend.Settlements;
using System;
using System.Collections.Generic;
using System.Linq;
using Scaleform;

public class SWFIndependentPlanet : SWFMovie
{
    private IndependentCivilization civ;
    public override void OnUpdate()
    {
        base.OnUpdate();
        if (AcceptMouseEvents() != SWFMouseButton.NONE && Visible && VelnotoGame.Get().IsHumanPlayersTurn
            && GameInput.Get().OnUCPEvent("SWFIndependentPlanet::OnUpdate"))
        {
            GameInput.Get().setUCPEventHandled();
            OnBtnBackClicked();
        }
    }
    public SWFIndependentPlanet(string swfPath)
        : base(swfPath, Scaleform.ScaleModeType.SM_ShowAll)
    {
        Priority = 2;
        AlwaysOnTop = true;
    }
    public void ShowInfo(IndependentCivilization civilization)
    {
        MajorCivilization provider = Client.GetUniverse().GetLocalPlayerCivilization() as MajorCivilization;
        // The notification flag for the local player is cleared, and the civilization stored,
        // before the early return, so both happen even when the home planet has no colony.
        civilization.blockingNotifications[provider] = false;
        this.civ = civilization;
        Colony cap = civ.homePlanet.Colony;
        if (cap == null) return;
        List<string> users = IndependentCivilization.CollectAllowedStructureFamilies();
        List<string> owned = new List<string>();
        int protection = 0;
        int owners = 0;
        FlashString.Clear();
        FlashString.Append(Localization.Get().GetText(civ.race.empireName));
        FlashString.Append("assets/races/INDEPENDENT/" + civ.race.key + ".png");
        FlashString.Append(civ.Class.Name);
        FlashString.Append(civ.Class.Icon);
        FlashString.Append("FE_NONE");
        FlashString.Append(cap.Population);
        // Each status row starts with a type code: 3 for blockade, 0 for protector, 1 for the
        // colony and each structure family, and 2 for the owner count.
        FlashString.PushStruct();
        //blockage
        if (civ.CapitalColony.IsBlockaded)
        {
            FlashString.PushStruct();
            FlashString.Append(3);
            FlashString.Append("assets/minorCivs/icons/blockade.png");
            FlashString.Append(Localization.Format("FE_CIV_BLOCKADED", civ.CapitalColony.blockader));
            FlashString.PopStruct();
        }
        //protector
        MajorCivilization protector = civ.GetProtector();
        if (protector != null)
        {
            FlashString.PushStruct();
            FlashString.Append(0);
            FlashString.Append(civ.GetProtector().race.logo);
            FlashString.Append(Localization.Format("FE_PROTECTORATE", civ.GetProtector().Name));
            FlashString.Append(civ.GetProtector().race.color);
            FlashString.PopStruct();
            // Only a protector's structures count as owned; without a protector, every family row
            // shows 0 and the owner count starts at 0.
            owned = IndependentCivilization.CollectMinorCivsInterestedStructures(civ.CapitalColony.Placement.GetStar(),
                protector);
            protection = IndependentCivilization.HasValidColony(civ.CapitalColony.Placement.GetStar(), protector) ? 1 : 0;
            // The owner count begins with the colony (0 or 1) and gains one for each allowed
            // family the protector owns; for example, a valid colony plus 2 owned families gives
            // 3.
            owners = protection;
        }
        else
        {
            FlashString.PushStruct();
            FlashString.Append(0);
            FlashString.Append("assets/races/INDEPENDENT/logo.png");
            FlashString.Append(Localization.Get().GetText("FE_NO_PROTECTORATE"));
            FlashString.Append(0);
            FlashString.PopStruct();
        }
        //colony
        FlashString.PushStruct();
        FlashString.Append(1);
        FlashString.Append("FE_COLONY");
        FlashString.Append(protection);
        FlashString.PopStruct();
        //users
        foreach (string user in users)
        {
            FlashString.PushStruct();
            FlashString.Append(1);
            FlashString.Append(IndependentCivilization.GetStructureFamilyName(user));
            FlashString.Append(owned.Contains(user) ? 1 : 0);
            FlashString.PopStruct();
            if (owned.Contains(user))
                owners++;
        }
        FlashString.PushStruct();
        FlashString.Append(2);
        FlashString.Append(owners);
        FlashString.PopStruct();
        FlashString.Append(string.Empty);
        FlashString.PopStruct();
        //investments
                
        string initialType = civ.Class.GetDefaultBonusType(civ.CurrentInvestLevel);
        string bonus = string.Empty, nextBonus = string.Empty;
        IndependentCivilization.Bonus data;
        // A bonus type missing from BONUSES leaves the text empty.
        if (IndependentCivilization.BONUSES.TryGetValue(initialType, out data))
        {
            bonus = string.Format(data.Desc, 
                civ.Class.GetBonusValue(civ.CurrentInvestLevel, initialType));
        }
        if (civ.HasMoreInvestLevels())
        {
            string nextType = civ.Class.GetDefaultBonusType(civ.CurrentInvestLevel + 1);
            if (IndependentCivilization.BONUSES.TryGetValue(nextType, out data))
                nextBonus = string.Format(data.Next,
                    civ.Class.GetBonusValue(civ.CurrentInvestLevel + 1, nextType));
        }
        else
        {
            // At the top level, a localization key takes the place of the next-bonus text.
            nextBonus = "FE_NO_INVEST_AVAILABLES";
        }
        // The level is shown one-based, and the credits text names the level after it, hence +2.
        FlashString.Append(civ.CurrentInvestLevel + 1);
        FlashString.Append(bonus);
        Civilization localPlayer = Client.GetLocalPlayerCivilization();
        FlashString.Append(civ.CanInvest(localPlayer));
        FlashString.Append(nextBonus);
        FlashString.Append(string.Format(Localization.Get().GetText("FE_INVEST_CREDITS_REQUIRED"),
            civ.GetInvestRequiredCredits(), civ.CurrentInvestLevel + 2));
        FlashString.Append(civ.GetInvestRequiredCredits());
        // The invest option is enabled only when the player has enough credits and CanInvest
        // allows it.
        FlashString.Append(localPlayer.billionCredits >= civ.GetInvestRequiredCredits() 
            && civ.CanInvest(localPlayer));
        FlashString.Append(civ.HasMoreInvestLevels());
        CallSWFMethod("SetData", FlashString.ToString());
        // Applied after SetData, once the panel holds its data.
        Owner.ApplyKeyboardSchemeEx();
    }
    private bool CanShowShareTech()
    {
        MajorCivilization major = Client.GetLocalPlayerCivilization() as MajorCivilization;
        if (!civ.HasMinorRelationshipWith(major))
            return false;
        return false;
    }
    public void OnBtnBackClicked()
    {
        // Removes the blur added in OnAdded before escaping the current state.
        UIManager.Get().GetCurrentState().Blur(false, new SWFMovie[0]);
        UIManager.Get().GetCurrentState().OnEscape();
    }
    public void OnDoneClicked()
    {
        OnBtnBackClicked();
    }

    public void OnInvestClicked()
    {
        // Sends the investment request for the civilization stored by ShowInfo, so ShowInfo must
        // run first.
        Client.Send(new ActionMinorCivInvestment(civ));
    }
    public override void OnAdded(UIState byState)
    {
        base.OnAdded(byState);
        // Blurs the current state while leaving this movie out of the blur.
        UIManager.Get().GetCurrentState().Blur(true, new SWFMovie[] { this });
    }

    public override void OnPopped(UIState byState)
    {

    }
}
