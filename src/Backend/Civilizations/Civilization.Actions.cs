/*
 * Applies game actions to a civilization. RunAction switches on the action type and hands each
 * action to inline code or a private helper that changes research, tutorials, taxes, focus, ship
 * blueprints, ships, treasury, investments or leaders. Most branches end by dispatching refresh
 * messages through the universe. Several branches behave differently when the universe is the
 * server, skipping UI refreshes and selection there. Credit transfers validate before either
 * treasury changes, then notify the other side through the overridable OnDonationReceived and
 * OnDemandReceived hooks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Backend.Research;
using Backend.Settlements;
using Backend.Tutorials;
using Backend.Core;
using Backend.Fleets;
using UnityEngine;
using Backend.Leaders;
using Backend.Galaxy;
using Backend.Achievements;
using Galaxy;

namespace Backend.Civilizations
{
    public abstract partial class Civilization : ObjectBase, IActionHandler, IChecksum
    {
        /// <summary>
        /// Each case casts the action with as to the class that belongs to its type, so the
        /// action's class must match actionType; action types without a case are ignored.
        /// </summary>
        public virtual void RunAction(GameAction action)
        {
            bool isServer = universe.IsServer;
            switch (action.actionType)
            {
                case ActionType.Research:
                    RunActionResearch(action as ActionResearch);
                    break;

                case ActionType.SelectNodeBranch:
                    RunActionSelectNodeBranch(action as ActionSelectNodeBranch);
                    break;

                // The two flags are independent: showAgain false suppresses the tutorial from now
                // on, and deQueue removes it from the queue now.
                case ActionType.CloseTutorial:
                    ActionTutorialShowAgain showAgainState = action as ActionTutorialShowAgain;
                    if (showAgainState.showAgain == false)
                    {
                        tutorials.DontShowAgain(showAgainState.tutorialKey);
                    }
                    if (showAgainState.deQueue == true)
                    {
                        tutorials.Dequeue(showAgainState.tutorialKey);
                    }
                    break;

                case ActionType.CloseAndClearTutorial:
                    tutorials.DequeueAll();
                    break;

                case ActionType.ShowTutorial:
                    ActionShowTutorial showTutorial = action as ActionShowTutorial;
                    tutorials.ShowAdvice(showTutorial.tutorialKey, showTutorial.waitForID, showTutorial.parameters.ToArray());
                    break;

                // Every listed victory grants its own achievement plus the any-victory one, so
                // such a victory raises exactly two events.
                case ActionType.ReportVictory:
                    ReportVictory rv = action as ReportVictory;
                    if (rv.victoryType == Universe.VictoryType.Economic) OnAchievementEvent(AchievementEventType.WIN_BY_ECONOMIC_VICTORY, 1);
                    if (rv.victoryType == Universe.VictoryType.Scientific) OnAchievementEvent(AchievementEventType.WIN_BY_TECHNOLOGICAL_VICTORY, 1);
                    if (rv.victoryType == Universe.VictoryType.Military) OnAchievementEvent(AchievementEventType.WIN_BY_MILITARY_VICTORY, 1);
                    if (rv.victoryType == Universe.VictoryType.Diplomatic) OnAchievementEvent(AchievementEventType.WIN_BY_DIPLOMATIC_VICTORY, 1);
                    if (rv.victoryType == Universe.VictoryType.Excellence) OnAchievementEvent(AchievementEventType.WIN_BY_EXCELLENCE_VICTORY, 1);
                    if (rv.victoryType == Universe.VictoryType.Antarans) OnAchievementEvent(AchievementEventType.WIN_BY_ANTARAN_VICTORY, 1);
                    OnAchievementEvent(AchievementEventType.WIN_BY_ANY_VICTORY, 1);

                    // Single player switches to sandbox mode on client and server alike. In
                    // multiplayer each side moves to its game-ended state instead, and only the
                    // client refreshes notifications.
                    if (!isServer)
                    {
                        if (!NetworkLayer.Get().IsMultiplayer()) universe.IsSandboxMode = true;
                        else Client.Get().SetState(ClientState.GameEnded);
                        RefreshNotificationValidity();
                    }
                    else
                    {
                        if (!NetworkLayer.Get().IsMultiplayer()) universe.IsSandboxMode = true;
                        else Server.Get().SetState(ServerState.GameEnded, true);
                    }
                    break;

                case ActionType.ForceFleetMovement:
                    ForceMoveFleets();
                    break;

                // A tax change runs in this order: worker production is recomputed for each
                // colony, food is balanced per colonized star, the deficit advice is checked, and
                // finally this civilization's known colony views are refreshed.
                case ActionType.SetTaxLevel:

                    SetTaxationLevel setTaxLevel = action as SetTaxationLevel;
                    taxation = setTaxLevel.newValue;

                    for (int i = 0; i < colonies.Count; ++i)
                    {
                        colonies[i].UpdateWorkersProduction(false);
                    }

                    //refresh food balance
                    List<Star> stars = GetColonizedStars();
                    for (int i = 0; i < stars.Count; ++i)
                    {
                        BalanceSystemFood(stars[i]);
                    }

                    CheckDeficit();

                    // Selects this civilization's own colonies as seen through its known nodes, so
                    // their cached views can be refreshed from the live settlements.
                    KnownColonyData[] knownColonies = KnownNodes
                        .Where(node => node.KnownSettlement != null && node.KnownSettlement.Owner == this && node.KnownSettlement is KnownColonyData)
                        .Select(colony => colony.KnownSettlement as KnownColonyData)
                        .ToArray();
                    for (int i = 0; i < knownColonies.Length; i++)
                    {
                        if (knownColonies[i] != null)
                        {
                            knownColonies[i].Refresh(knownColonies[i].SettlementBase);

                        }
                    }

                    // UI refresh messages are sent only when not running as server.
                    if (!isServer)
                    {
                        universe.DispatchMessage(new MessageRefreshEmpire(ID));
                        universe.DispatchMessage(new MessageRefreshAllColonies(this, knownColonies));
                    }

                    // After a tax change the taxes advice is retired, and CheckStrike raises the
                    // high-taxes advice if any colony now has strikers.
                    tutorials.DontShowAgain("advice_taxes");
                    CheckStrike();

                    break;

                // Follows the same sequence as the tax change, but sets the new focus on every
                // colony and leaves tutorials alone.
                case ActionType.ChangeEmpireFocus:

                    ActionChangeEmpireFocus changeFocus = action as ActionChangeEmpireFocus;
                    empireFocus = changeFocus.focus;

                    for (int i = 0; i < colonies.Count; ++i)
                    {
                        colonies[i].SetFocus(changeFocus.focus, false);
                    }

                    //refresh food balance
                    List<Star> starsWithColonies = GetColonizedStars();
                    for (int i = 0; i < starsWithColonies.Count; ++i)
                    {
                        BalanceSystemFood(starsWithColonies[i]);
                    }

                    CheckDeficit();

                    KnownColonyData[] knownColoniesFromChangingFocus = KnownNodes
                       .Where(node => node.KnownSettlement != null && node.KnownSettlement.Owner == this && node.KnownSettlement is KnownColonyData)
                       .Select(colony => colony.KnownSettlement as KnownColonyData)
                       .ToArray();
                    for (int i = 0; i < knownColoniesFromChangingFocus.Length; i++)
                    {
                        if (knownColoniesFromChangingFocus[i] != null)
                        {
                            knownColoniesFromChangingFocus[i].Refresh(knownColoniesFromChangingFocus[i].SettlementBase);

                        }
                    }

                    if (!isServer)
                    {
                        universe.DispatchMessage(new MessageRefreshEmpire(ID));
                        universe.DispatchMessage(new MessageRefreshAllColonies(this, knownColoniesFromChangingFocus));
                    }

                    break;

                case ActionType.BlueprintEditor:
                    ActionBlueprintEditor abb = action as ActionBlueprintEditor;
                    // Build clones an existing blueprint into a new design, and the new name must
                    // not already be in use.
                    if (abb.editorAction == ActionBlueprintEditor.EditorAction.Build)
                    {
                        if (!IsBlueprintNameAvailable(abb.blueprintData.name))
                        {
                            Debug.LogError("Trying to upgrade a blueprint with an already existing name");
                            return;
                        }
                        // The source is looked up by ID in the universe, not in knownBlueprints.
                        // The clone gets id -1, the editor's modules, weapons and look, and only
                        // then is registered and added to the known blueprints.
                        ShipBlueprint _blueprint = (universe.GetObject(abb.blueprintData.id) as ShipBlueprint).Clone();
                        _blueprint.id = -1;
                        _blueprint.EditorUpgrade(abb.blueprintData.modules, abb.blueprintData.weapons);
                        _blueprint.name = abb.blueprintData.name;
                        _blueprint.model = abb.blueprintData.model;
                        _blueprint.modelIdx = abb.blueprintData.modelIdx;
                        _blueprint.decalIdx = abb.blueprintData.decalIdx;
                        _blueprint.profile = abb.blueprintData.profile;
                        universe.Register(_blueprint);
                        knownBlueprints.Add(_blueprint);
                        universe.DispatchMessage(new MessageBlueprintEdit(ID, _blueprint.ID));
                    }
                    else if (abb.editorAction == ActionBlueprintEditor.EditorAction.Upgrade)
                    {
                        // Only known blueprints can be upgraded; an unknown ID aborts with nothing
                        // changed.
                        ShipBlueprint _blueprint = knownBlueprints.Find(b => b.ID == abb.blueprintData.id);
                        if (_blueprint == null)
                        {
                            Debug.LogError("Trying to upgrade a blueprint with an invalid ID");
                            return;
                        }

                        // The name check applies only on rename, so keeping the blueprint's own
                        // name passes even though that name is taken.
                        bool renameBlueprint = _blueprint.GetName() != abb.blueprintData.name;
                        if (!IsBlueprintNameAvailable(abb.blueprintData.name) && renameBlueprint)
                        {
                            Debug.LogError("Trying to upgrade a blueprint with an already existing name");
                            return;
                        }
                        // The upkeep discount survives only when the blueprint has a suggested
                        // upgrade and the edit keeps every weapon module and every other module
                        // unchanged and in the same order.
                        bool applyUpkeepDiscount = true;

                        //if you dont select any change, no refund applied. 
                        if(_blueprint.sugestedUpgrade != null)
                        {
                            if (abb.blueprintData.weapons.Count != _blueprint.weapons.Count) applyUpkeepDiscount = false;
                            if (applyUpkeepDiscount)
                            {
                                // The edited module list is compared against armor, computer,
                                // engine, shield and then specials, skipping empty slots. A
                                // template with armor, engine and two specials must come back as
                                // exactly those four, in that order.
                                List<ShipModule> templateModules = new List<ShipModule>();
                                if (_blueprint.armor != null) templateModules.Add(_blueprint.armor);
                                if (_blueprint.computer != null) templateModules.Add(_blueprint.computer);
                                if (_blueprint.engine != null) templateModules.Add(_blueprint.engine);
                                if (_blueprint.shield != null) templateModules.Add(_blueprint.shield);
                                if (_blueprint.specials.Count > 0) templateModules.AddRange(_blueprint.specials);
                                if (abb.blueprintData.modules.Count != templateModules.Count) applyUpkeepDiscount = false;

                                if (applyUpkeepDiscount)
                                {
                                    // Weapons are compared by module at each index; the counts
                                    // were already found equal.
                                    for (int i = 0; i < abb.blueprintData.weapons.Count; i++)
                                    {
                                        if (abb.blueprintData.weapons[i].module != _blueprint.weapons[i].module)
                                        {
                                            applyUpkeepDiscount = false;
                                            break;
                                        }
                                    }
                                }

                                if (applyUpkeepDiscount)
                                {
                                    for (int i = 0; i < abb.blueprintData.modules.Count; i++)
                                    {
                                        if (abb.blueprintData.modules[i] != templateModules[i])
                                        {
                                            applyUpkeepDiscount = false;
                                            break;
                                        }
                                    }
                                }
                            }
                        }

                        // The successor is cloned from the old blueprint, so the editor data is
                        // applied on top of the old blueprint's state.
                        ShipBlueprint newUpgradedBlueprint = _blueprint.Clone();
                        newUpgradedBlueprint.name = abb.blueprintData.name;
                        newUpgradedBlueprint.model = abb.blueprintData.model;
                        newUpgradedBlueprint.modelIdx = abb.blueprintData.modelIdx;
                        newUpgradedBlueprint.decalIdx = abb.blueprintData.decalIdx;
                        newUpgradedBlueprint.profile = abb.blueprintData.profile;
                        newUpgradedBlueprint.EditorUpgrade(abb.blueprintData.modules, abb.blueprintData.weapons);

                        //we need to force it after editor upgrade because it defaults to non upgraded
                        if (applyUpkeepDiscount)
                        {
                            newUpgradedBlueprint.sugestedUpgrade = _blueprint.sugestedUpgrade;
                        }

                        // Overfull designs are rejected before anything is registered, leaving the
                        // old blueprint untouched.
                        if (newUpgradedBlueprint.GetAvailableSpace() < 0)
                        {
                            Debug.LogError("Available space is less than 0. Unable to edit this blueprint.");
                            return;
                        }

                        newUpgradedBlueprint.id = -1;
                        universe.Register(newUpgradedBlueprint);

                        //assign old and new blueprint
                        _blueprint.blueprintUpgradedBy = newUpgradedBlueprint;
                        newUpgradedBlueprint.blueprintToUpgrade = _blueprint;
                        _blueprint.blueprintUpgradedBy.progressId = 1;

                        //ensure the name of the ship never naturally reaches 0 progress
                        if (abb.blueprintData.name == _blueprint.name || (abb.blueprintData.name == Localization.Get().GetText(_blueprint.template.name) && string.IsNullOrEmpty(_blueprint.name)))
                        {
                            // Old progressId 2 with the name kept gives the successor 3; a renamed
                            // successor stays at 1.
                            _blueprint.blueprintUpgradedBy.progressId = _blueprint.progressId + 1;
                        }

                        knownBlueprints.Add(_blueprint.blueprintUpgradedBy);

                        // The old blueprint stays known but becomes obsolete and loses its
                        // suggestion, and every colony's production queue is updated for its ID.
                        _blueprint.isObsolete = true;
                        _blueprint.sugestedUpgrade = null;

                        List<int> blueprintIds = new List<int>();
                        blueprintIds.Add(_blueprint.ID);
                        foreach (var colony in this.Colonies)
                        {
                            colony.UpdateObsoleteBlueprintsInProductionQueue(blueprintIds);
                        }

                        // The rename achievement fires only after the upgrade has gone through.
                        if (renameBlueprint) OnAchievementEvent(AchievementEventType.RENAME_BLUEPRINT, 1);

                        universe.DispatchMessage(new MessageBlueprintEdit(ID, _blueprint.ID));
                    }
                    break;

                case ActionType.ScrapBlueprint:
                    ActionScrapBlueprint asb = action as ActionScrapBlueprint;
                    ShipBlueprint blueprint = knownBlueprints.Find(b => b.ID == asb.blueprintID);
                    // Scrapping only marks the known blueprint obsolete; each colony then drops
                    // deleted blueprints from its production queue.
                    blueprint.isObsolete = true;
                    foreach (Colony col in Colonies)
                    {
                        col.RemoveDeletedBlueprintsFromProductionQueue();
                    }

                    CheckDeficit();
                    OnAchievementEvent(AchievementEventType.SCRAP_BLUEPRINT, 1);
                    universe.DispatchMessage(new MessageRefreshEmpire(ID));
                    universe.DispatchMessage(new MessageScrapBlueprint(ID));

                    break;

                case ActionType.UpgradeBlueprint:
                    ActionUpgradeBlueprint upgradeBlueprint = action as ActionUpgradeBlueprint;
                    // civ comes from the action's civID, while the production queues updated
                    // afterwards belong to this civilization.
                    Civilization civ = universe.GetObject(upgradeBlueprint.civID) as Civilization;

                    //create a clone temporaly
                    List<ShipBlueprint> knownBlueprintsTemp = new List<ShipBlueprint>(civ.knownBlueprints.Count);
                    knownBlueprintsTemp.AddRange(civ.knownBlueprints);
                    // The working list holds the known blueprints plus base blueprints that are
                    // not obsolete and match the ship template of some known structure.
                    knownBlueprintsTemp.AddRange(civ.availableBaseBlueprints.Where(b => !b.IsObsolete() && civ.knownStructures.Where(k => k.shipTemplate == b.template).Count() > 0).ToList());

                    List<int> upgradedBlueprintIds = new List<int>();
                    foreach (ShipBlueprint b in knownBlueprintsTemp)
                    {
                        if (b.IsObsolete()) continue;
                        //check upgrade should be done only on the clone when is editing the blueprints
                        b.Upgrade(civ, true);
                        // The first Upgrade call runs as a preview, and only a blueprint it marks
                        // upgraded and preview gets the real upgrade. A blueprintID of -1 upgrades
                        // all such blueprints, while a specific ID stops after its match.
                        if (b.isUpgraded && b.isPreview)
                        {
                            if (b.ID == upgradeBlueprint.blueprintID || upgradeBlueprint.blueprintID == -1)
                            {
                                //already upgraded
                                b.Upgrade(civ, false);
                                b.isUpgraded = false;
                                upgradedBlueprintIds.Add(b.ID);
                                if (upgradeBlueprint.blueprintID != -1) break;
                            }
                        }
                    }
                    foreach (var colony in this.Colonies)
                    {
                        colony.UpdateObsoleteBlueprintsInProductionQueue(upgradedBlueprintIds);
                    }

                    universe.DispatchMessage(new MessageOnShipBlueprintUpgraded(this, upgradeBlueprint.blueprintID));

                    break;

                case ActionType.ScrapShip:
                    ActionScrapShip ass = action as ActionScrapShip;
                    // The fleet must be one of this civilization's fleets and hold at least the
                    // requested number of ships of that blueprint; otherwise nothing changes.
                    Fleet fleetToScrap = fleets.Find(f => f.ID == ass.fleetID);
                    if (fleetToScrap == null)
                    {
                        Debug.LogError("Trying to scrap ships to an invalid fleet");
                        return;
                    }
                    ShipBlueprint blueprintToScrap = knownBlueprints.Find(b => b.ID == ass.bpID);
                    List<Ship> shipsToScrap = fleetToScrap.Ships.FindAll(s => s.blueprint.ID == ass.bpID);
                    if (shipsToScrap.Count < ass.quantity)
                    {
                        Debug.LogError("invalid ship quantity to scrap");
                        return;
                    }

                    // The first quantity matching ships are destroyed, and the treasury gains the
                    // blueprint's scrap value per ship: a scrap value of 5 and a quantity of 3 add
                    // 15.
                    for (int i = 0; i < ass.quantity; i++)
                    {
                        fleetToScrap.DestroyShip(shipsToScrap[i], this, Fleet.DestroyReason.Scrap);
                    }
                    this.billionCredits += blueprintToScrap.GetScrapValue() * ass.quantity;

                    // Fleet upkeep is re-cached after the ships are gone and before the deficit
                    // check.
                    CacheNetFleetUpkeep();
                    CheckDeficit();
                    universe.DispatchMessage(new MessageRefreshEmpire(ID));

                    break;

                case ActionType.UpgradeShips:
                    ActionUpgradeShips aus = action as ActionUpgradeShips;
                    List<Fleet> fleetsToSelect = new List<Fleet>();
                    if (aus.ships != null)
                    {
                        // Ships that no longer exist are skipped with a warning. Ships whose fleet
                        // is not orbiting a settlement valid for upgrades are left as they are.
                        foreach (int shipID in aus.ships)
                        {
                            Ship _ship = universe.GetObject(shipID) as Ship;
                            if (_ship == null)
                            {
                                universe.ReportWarning("trying to update a null ship, probably destroyed in combat.");
                                continue;
                            }
                            Fleet fleet = _ship.GetFleet();
                            if (!fleet.IsOrbitingValidSettlementForUpgrade()) continue;
                            _ship.UpgradeBlueprint();
                            if (!fleetsToSelect.Contains(fleet)) fleetsToSelect.Add(fleet);
                        }
                    }
                    // Each fleet is listed once. Only the first is selected, and only on a client,
                    // when requested and when it belongs to the local player. Nothing is refreshed
                    // if no ship was upgraded.
                    if (fleetsToSelect.Count > 0)
                    {
                        if (aus.selectAfterUpgrade && !universe.IsServer)
                        {
                            if (fleetsToSelect[0].owner.ID == universe.GetLocalPlayerCivilizationID()) universe.DispatchMessage(new MessageSelectFleet(fleetsToSelect[0]));
                        }
                        CheckDeficit();
                        universe.DispatchMessage(new MessageRefreshEmpire(ID));
                    }
                    break;

                case ActionType.DonateCredits:
                    ActionDonateCredits donate = action as ActionDonateCredits;
                    Civilization rc = universe.GetObject(donate.receiverID) as Civilization;
                    DoCreditsDonation(rc, donate.donationAmount);
                    // The achievement counts the donation truncated to whole credits, and only for
                    // independent receivers.
                    if (rc is IndependentCivilization) OnAchievementEvent(AchievementEventType.DONATE_TO_MINOR_CIV, (int)donate.donationAmount);
                    break;

                case ActionType.DemandCredits:
                    ActionDemandCredits demand = action as ActionDemandCredits;
                    Civilization gc = universe.GetObject(demand.giverID) as Civilization;
                    DoDemandCredits(gc, demand.demandingAmount, demand.isAccepted);
                    break;

                case ActionType.Invest:
                    // Share purchases and sales are told apart by class, and any other invest
                    // action is treated as ActionInvest; targetID indexes the universe's stock
                    // exchanges.
                    if (action is ActionBuyShares)
                    {
                        ActionBuyShares buy = action as ActionBuyShares;
                        universe.interstellarStockExchanges[buy.targetID].BuyShares(buy.amount);
                    }
                    else if (action is ActionSellShares)
                    {
                        ActionSellShares sell = action as ActionSellShares;
                        universe.interstellarStockExchanges[sell.targetID].SellShares(sell.amount);
                    }
                    else
                    {
                        ActionInvest invest = action as ActionInvest;
                        universe.interstellarStockExchanges[invest.targetID].Invest(invest.amount);
                    }
                    universe.DispatchMessage(new MessageRefreshEmpire(ID));
                    break;

                case ActionType.LeaderHire:
                    ActionLeaderBase leaderHire = action as ActionLeaderBase;
                    DoHireLeader(leaderHire.leaderID);
                    break;

                case ActionType.LeaderDismiss:
                    ActionLeaderBase leaderDismiss = action as ActionLeaderBase;
                    DoDismissLeader(leaderDismiss.leaderID);
                    break;

                case ActionType.LeaderHold:
                    ActionLeaderBase leaderHold = action as ActionLeaderBase;
                    DoHoldLeader(leaderHold.leaderID);
                    break;

                case ActionType.LeaderAssign:
                    ActionLeaderAssign leaderAssign = action as ActionLeaderAssign;
                    // An assignID of 0 or less means no assignment, which DoAssignLeader receives
                    // as null.
                    int leaderID = leaderAssign.leaderID;
                    int assignID = leaderAssign.assignID;
                    Leader leader = universe.GetObject<Leader>(leaderID);

                    //ugly code due to Unity
                    Leader.IAssignment assign = (assignID <= 0) ? null : (Leader.IAssignment)universe.GetObject<ObjectBase>(assignID);

                    DoAssignLeader(leader, assign);
                    break;

                case ActionType.LeaderBonusLevelUp:
                    ActionLeaderBonusLevelUp bonusLevelUp = action as ActionLeaderBonusLevelUp;
                    DoLeaderBonusLevelUp(GetLeader(bonusLevelUp.leaderID), bonusLevelUp.bonusIndex);
                    break;

                case ActionType.LeaderLevelUp:
                    ActionLeaderLevelUp levelUp = action as ActionLeaderLevelUp;
                    GetLeader(levelUp.leaderID).AutoLevelUp();
                    break;                
            }
        }

        private void DoLeaderBonusLevelUp(Leader leader, int bonusIndex)
        {
            // A missing leader is ignored.
            if (leader == null) return;
            leader.UpgradeBonus(bonusIndex);
        }

        private void CheckStrike()
        {
            // ShowAdvice is called once for each colony that has strikers.
            foreach (Colony colony in colonies)
            {
                if (colony.Strikers > 0)
                {
                    tutorials.ShowAdvice("advice_high_taxes");
                }
            }
        }

        public virtual void CheckDeficit()
        {
            // A deficit is income plus upkeep below zero: 10 and -12 give -2 and show the advice,
            // while a sum of exactly 0 shows nothing.
            float income = CalculateTotalIncome() + CalculateTotalUpkeep();
            if (income < 0)
            {
                tutorials.ShowAdvice("advice_deficit");
            }
        }

        public void DoCreditsDonation(Civilization to, float amount)
        {
            // Both checks throw before any credits move, so a failed donation leaves both
            // treasuries unchanged. A treasury of 100 donating 30 keeps 70 and gives the receiver
            // 30, after which the receiver's OnDonationReceived runs.
            if (amount < 0)
                throw new ArgumentOutOfRangeException("amount", amount, "Donation amount cannot be negative.");

            if (billionCredits < amount)
                throw new InvalidOperationException("Trying to donate more than you have. " +
                    "current treasure: " + billionCredits + " ("+to.Name+") " +
                    "donation amount: " + amount);

            billionCredits -= amount;
            to.billionCredits += amount;
            to.OnDonationReceived(this, amount);

            universe.DispatchMessage(new MessageRefreshEmpire(to.ID));
            universe.DispatchMessage(new MessageRefreshEmpire(ID));
            // The planet refresh targets the receiver's main colony, so the receiver must have
            // one.
            universe.DispatchMessage(new MessageRefreshPlanet(to.GetMainColony().Placement.ID, this, MessageRefreshPlanet.RefreshType.All));
        }

        public virtual void OnDonationReceived(Civilization from, float amount)
        {
        }

        public void DoDemandCredits(Civilization from, float amount, bool isAccepted)
        {
            // The giver must hold the amount even when the demand is refused. Credits move only
            // when it is accepted, while OnDemandReceived is called on the giver either way.
            if (amount < 0)
                throw new ArgumentOutOfRangeException("amount", amount, "Demanded amount cannot be negative.");

            if (from.billionCredits < amount)
                throw new InvalidOperationException(StringEnrichment.Format("Trying to demand more than {0} have. " +
                    "Current treasure: {1}. " +
                    "Demanded amount: {2}", from.Name, from.billionCredits, amount));

            if (isAccepted == true)
            {
                from.billionCredits -= amount;
                billionCredits += amount;
                this.OnAchievementEvent(AchievementEventType.DEMAND_CREDITS, (int)amount);
            }
            from.OnDemandReceived(this, amount);

            universe.DispatchMessage(new MessageRefreshEmpire(from.ID));
            universe.DispatchMessage(new MessageRefreshEmpire(ID));
            universe.DispatchMessage(new MessageRefreshPlanet(from.GetMainColony().Placement.ID, this, MessageRefreshPlanet.RefreshType.All));
        }

        public virtual void OnDemandReceived(Civilization from, float amount)
        {
        }

        private void RunActionResearch(ActionResearch ar)
        {
            // The action must target this civilization, or this throws.
            if (this.ID != ar.civID)
            {
                throw new InvalidOperationException("trying to update tech progress to an invalid civilization");
            }
            var newResearch = SerializedData<Technology>.Get(ar.technologyKey);

            //Check for available tech cached tradeables
            if (ar.technologyKey != null && research.availableTechnologies.Where(t => t.technology.key == newResearch.key).Count() > 0)
            {
                research.CurrentResearch = newResearch;
                research.FutureResearch = null;
                research.SelectBranch(newResearch, ar.branch);
            }
            else
            {
                //Queue up unavaibles
                research.FutureResearch = newResearch;
                research.SelectBranch(newResearch, ar.branch);
            }
            research.forced = ar.forced;
            // Research and empire views refresh only for the local civilization.
            if (IsLocal())
            {
                universe.DispatchMessage(new MessageRefreshResearch(this.ID));
                universe.DispatchMessage(new MessageRefreshEmpire(this.ID));
            }
        }

        private void RunActionSelectNodeBranch(ActionSelectNodeBranch asnb)
        {
            Technology t = SerializedData<Technology>.Get(asnb.technologyKey);

            // A branch can be changed only on the technology currently under research and not yet
            // completed.
            if (research.completedResearch.Contains(t))
            {
                Client.LogError(string.Format("Can't select another branch. {0} has already been researched.", t.Name));
                return;
            }
            if (this.research.CurrentResearch != t)
            {
                Client.LogError(string.Format("Can't select branch. {0} has not been researched.", t.Name));
                return;
            }

            research.SelectBranch(t, asnb.branch);

            uint unspentPoints;
            // Right after the branch changes, research is processed again with the current
            // research points and the resulting knowledge is applied.
            UpdateKnowledge(research.Process((uint)CalculateResearchPoints(), out unspentPoints));
            if (IsLocal())
            {
                universe.DispatchMessage(new MessageRefreshResearch(this.ID, true));
                universe.DispatchMessage(new MessageRefreshEmpire(this.ID));
            }
        }

        /// <summary>
        /// quantity is used only by the credits reward; colonyID only by population, and rewardKey
        /// only by tech.
        /// </summary>
        public void Reward(RaceType.RewardTypeEnum reward, int quantity, int colonyID = -1, string rewardKey = "")
        {
            switch (reward)
            {
                case RaceType.RewardTypeEnum.CREDITS:
                    // Credits are added directly; the popup is shown only for the local
                    // civilization.
                    this.billionCredits += quantity;

                    if (this.IsLocal())
                    {
                        var title = Localization.Get().GetText("PIRATE_COLONY_ONDESTROYED_REWARD_CREDITS");
                        var mid = StringEnrichment.Get().GetLoc("GLOBAL_REWARD_CREDITS");
                        var content = StringEnrichment.Format(title, "<font color='#e2d000'>\n\n" + StringEnrichment.Format(mid, quantity.ToString()) + "</font>");
                        var headerURL = "assets/popup_headers/anomaly_enclaved_destroyed.png";
                        Client.Get().DispatchMessage(new MessagePopup(ID, "<font color='#ff0000'>" + Localization.Get().GetText("PIRATE_COLONY_ONDESTROYED_REWARD_TITLE") + "</font>", content, headerURL, "PIRATE_REWARD_CREDITS"));
                    }
                    break;

                case RaceType.RewardTypeEnum.POPULATION:
                    // A population reward needs the ID of an existing colony, or it does nothing.
                    // It adds one population step for this civilization's race and refreshes the
                    // planet's known data.
                    Colony colony = universe.GetObject(colonyID) as Colony;
                    if (colony != null)
                    {
                        colony.IncreasePopulation(race);
                        GetKnownPlanetData(colony.ColonizedPlanet).Refresh();
                        if (IsLocal())
                        {
                            var title = Localization.Get().GetText("PIRATE_COLONY_ONDESTROYED_REWARD_POPULATION");
                            var ending = Localization.Get().GetText("PIRATE_COLONY_ONDESTROYED_REWARD_POPULATION_ENDING");
                            var planetName = colony.ColonizedPlanet.Name;
                            var headerURL = "assets/popup_headers/anomaly_population_reward.png";
                            var content = StringEnrichment.Format(title,
                                "<font color='#31c231'>\n\n" + ending + "</font>",
                                "<font color='#" + colony.Owner.race.color.ToString("X6") + "'>" + planetName + "</font>");
                            universe.DispatchMessage(new MessagePopup(ID, "<font color='#ff0000'>" + Localization.Get().GetText("PIRATE_COLONY_ONDESTROYED_REWARD_TITLE") + "</font>", content, headerURL, "PIRATE_REWARD_POPULATION"));

                            //Impacts colony and planet size/pop numbers
                            universe.DispatchMessage(new MessageRefreshColony(colonyID, this.ID));
                            universe.DispatchMessage(new MessageRefreshPlanet(colony.ColonizedPlanet.ID, this, MessageRefreshPlanet.RefreshType.All));

                            //Impacts star food and population numbers
                            universe.DispatchMessage(new MessageOnColonyEconomyChanged(colony.ColonizedPlanet, colony.Owner, MessageOnColonyEconomyChanged.Reason.Unknown, Colony.WorkType.None, Colony.WorkType.None));
                        }

                    }                    
                    break;

                case RaceType.RewardTypeEnum.SHIP_BLUEPRINT:
                    // unused
                    break;

                case RaceType.RewardTypeEnum.TECH:
                    // A tech reward with no key or an unknown key grants nothing.
                    if (rewardKey != string.Empty)
                    {
                        Technology t = SerializedData<Technology>.Get(rewardKey);
                        if (t != null)
                        {
                            // The tech is unlocked through a new tree node; the two listed keys
                            // also send the guardian-defeated message to the local client.
                            research.UnlockTech(new TreeNode(t, this), -1);
                            // events after unlocking tech
                            if (IsLocal())
                            {
                                if (rewardKey == "technode_orion_reward")
                                {
                                    Client.Get().DispatchMessage(new MessageGuardianDefeated(ID, t.key));
                                }
                                else if (rewardKey == AntaranCivilization.PORTAL_TECHNOLOGY)
                                {
                                    Client.Get().DispatchMessage(new MessageGuardianDefeated(ID, t.key));
                                }
                            }
                        }
                    }
                    break;
            }

            // Every reward, even one that granted nothing, ends with a deficit check and an empire
            // refresh.
            CheckDeficit();
            universe.DispatchMessage(new MessageRefreshEmpire(ID));
        }
    }
}
