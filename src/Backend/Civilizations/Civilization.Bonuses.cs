/*
 * Handles what happens to a civilization when it gains or loses things: anomaly rewards, lost
 * fleets, ships and leaders, attacks on its colonies, and its full elimination. It also adds up
 * empire-wide values such as production, yield multipliers and ground-combat ratings from
 * colonies, tech achievements, racial perks, the government and known defenses. Reward paths end
 * with a deficit check and an empire refresh message. Destruction tears down hostility bits,
 * diplomacy, fleets, settlements and leaders, then checks for military victory. Notifications are
 * kept in a priority-sorted active list plus a per-turn history. SendP2P routes actions between
 * server and client tiers based on whether each side is AI controlled.
 */
#define USE_ASSERTS
#define USE_PROFILER
using System;
using System.Diagnostics;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using Amazon;
using Backend.Core;
using Backend.Fleets;
using Backend.Galaxy;
using Backend.Research;
using Backend.Diplomacy;
using Object = UnityEngine.Object;

namespace Backend
{
    namespace Civilizations
    {
        #region Civilization and derived

        public abstract partial class Civilization : ObjectBase, IActionHandler, IChecksum
        {
            /// <summary>
            /// Applies one anomaly reward. When SHIP_BLUEPRINT or TECH find no candidate, the
            /// method calls itself with CREDITS and the same quantity, then returns at once. The
            /// nested call runs the closing CheckDeficit and refresh, so they run exactly once per
            /// reward.
            /// </summary>
            public void CollectTreasure(Fleet fleet, Anomaly.AnomalyTypeEnum treasureType, List<string> shipAvailability, int quantity)
            {
                // Computed once, and it only gates the camera focus and popups. Credits, ships and
                // techs are granted on every tier that runs this method, whether or not it is
                // local.
                bool isLocal = IsLocal(false);
                switch (treasureType)
                {
                    case Anomaly.AnomalyTypeEnum.CREDITS:
                        {
                            // Credits are added as given; no multiplier or cap is applied here.
                            this.billionCredits += quantity;

                            if (isLocal)
                            {
                                // The localized amount text is built first and then placed,
                                // colored, into the description template.
                                string ammountText = StringEnrichment.Format(StringEnrichment.Get().GetLoc("GLOBAL_REWARD_CREDITS"), quantity.ToString());
                                string descriptionText = Localization.Get().GetText("ANOMALY_ONVISITED_REWARD_CREDITS");
                                string description = StringEnrichment.Format(descriptionText, "<font color='#e2d000'>\n\n" + ammountText + "</font>");

                                // The camera focus is dispatched before the popup, so the view
                                // moves to the fleet that found the anomaly.
                                Client.Get().DispatchMessage(new MessageCameraFocuser(fleet, null));
                                Client.Get().DispatchMessage(
                                new MessagePopup(ID, "<font color='#b1a0c7'>" + Localization.Get().GetText("ANOMALY_ONVISITED_REWARD_TITLE") + "</font>",
                                    description, "assets/popup_headers/anomaly_credits_reward.png", "ANOMALY_REWARD_CREDITS"));
                            }

                            break;
                        }
                    case Anomaly.AnomalyTypeEnum.SHIP_BLUEPRINT:
                        {
                            // A ship needs a fleet to join. With a null fleet nothing is granted,
                            // but the closing deficit check and refresh still run.
                            if (fleet != null)
                            {
                                // The seed is the current turn plus the universe's initial seed,
                                // so any tier running this on the same turn with the same
                                // candidates picks the same one. For example, turn 12 with initial
                                // seed 1000 gives seed 1012.
                                GameRandom rand = new GameRandom(this.universe.turn + this.universe.GetInitialSeed());
                                List<ShipBlueprint> rndBlueprints = new List<ShipBlueprint>();
                                // Only known blueprints whose hull key is in shipAvailability are
                                // candidates. shipAvailability is read only in this case, which is
                                // why the credits fallback can pass null.
                                foreach (ShipBlueprint blueprint in this.knownBlueprints)
                                {
                                    if (shipAvailability.Contains(blueprint.hull.key))
                                        rndBlueprints.Add(blueprint);
                                }
                                if (rndBlueprints.Count == 0)
                                {
                                    CollectTreasure(fleet, Anomaly.AnomalyTypeEnum.CREDITS, null, quantity);
                                    return;
                                }
                                // Picks one candidate index with the seeded generator.
                                int cloneBlueprintSelector = rand.Next(0, rndBlueprints.Count);
                                // The new ship is owned by this civilization and built from the
                                // chosen blueprint before being added to the fleet.
                                Ship androidShip = new Ship(this, rndBlueprints[cloneBlueprintSelector], this.universe);
                                fleet.AddSingleShip(androidShip);

                                if (isLocal)
                                {
                                    string ship = androidShip.blueprint.GetName();
                                    string descriptionText = Localization.Get().GetText("ANOMALY_ONVISITED_REWARD_SHIP");
                                    string descriptionPopup = StringEnrichment.Format(descriptionText, "<font color='#419dbb'>\n\n" + ship + "</font>");

                                    Client.Get().DispatchMessage(new MessageCameraFocuser(fleet, null));
                                    Client.Get().DispatchMessage(
                                    new MessagePopup(ID, "<font color='#b1a0c7'>" + Localization.Get().GetText("ANOMALY_ONVISITED_REWARD_TITLE") + "</font>",
                                        descriptionPopup, "assets/popup_headers/anomaly_ship_reward.png", "ANOMALY_REWARD_SHIP"));
                                }
                            }
                            break;
                        }
                    case Anomaly.AnomalyTypeEnum.TECH:
                        {
                            // Same turn-based seed as the ship case, so the tech pick is also
                            // repeatable for a given turn.
                            GameRandom rand = new GameRandom(this.universe.turn + this.universe.GetInitialSeed());
                            List<Technology> possibleTechs = new List<Technology>();
                            // Starts from every researchable tech, then drops the current research
                            // so the reward is usually something else. A branch-bearing current
                            // tech can still come back in through the loop below.
                            possibleTechs.AddRange(this.research.GetResearchableTechnologies());
                            possibleTechs.Remove(this.research.CurrentResearch);
                            foreach (Technology branch in this.research.completedBranches.Keys)
                            {
                                // A completed tech becomes a candidate when it still has some
                                // branch other than -1 available. The Contains check keeps it from
                                // being listed twice.
                                if (this.research.GetAvailableBranches(branch).Any(b => b != -1) && !possibleTechs.Contains(branch)) // Terminal node techs
                                {
                                    possibleTechs.Add(branch);
                                }
                            }
                            if (possibleTechs.Count == 0)
                            {
                                CollectTreasure(fleet, Anomaly.AnomalyTypeEnum.CREDITS, null, quantity);
                                return;
                            }
                            int techSelector = rand.Next(0, possibleTechs.Count);
                            Technology tech = possibleTechs[techSelector];
                            int techBranchIdx = -1;
                            List<int> beyondBranches = this.research.GetAvailableBranches(tech);
                            // A tech with no available branches cannot be unlocked, so the reward
                            // turns into credits.
                            if (beyondBranches.Count == 0)
                            {
                                CollectTreasure(fleet, Anomaly.AnomalyTypeEnum.CREDITS, null, quantity);
                                return;
                            }
                            // After the guard above the list is never empty here, so the index
                            // always gets a random value within it.
                            if (beyondBranches.Count > 0)
                            {
                                techBranchIdx = rand.Next(0, beyondBranches.Count);
                            }
                            // Wraps the chosen tech and the branch value at the chosen index. That
                            // value, not the index, is what UnlockTech and the popup receive.
                            TreeNode treeNode = new TreeNode(tech, this, beyondBranches[techBranchIdx]);
                            // True only when the reward hits the tech being researched (matched by
                            // key) and at most one branch was left. In that case this unlock
                            // completes the current research.
                            bool finishedCurrentResearch = (this.research.CurrentResearch != null) && (this.research.CurrentResearch.key == treeNode.technology.key && beyondBranches.Count <= 1);
                            Technology lastResearch = null;
                            // Saved so the current research can be put back if UnlockTech changes
                            // it.
                            lastResearch = this.research.CurrentResearch;

                            if (isLocal)
                            {
                                string techBranch;
                                // A branch value of -1 stands for the tech itself, so the popup
                                // shows the tech name. Any other value shows the name of the first
                                // thing that branch unlocks.
                                if (beyondBranches[techBranchIdx] != -1)
                                {
                                    techBranch = treeNode.technology.GetUnlocks(this, beyondBranches[techBranchIdx], false, false).First().GetName();
                                }
                                else
                                {
                                    techBranch = treeNode.technology.Name;
                                }
                                string descriptionText = Localization.Get().GetText("ANOMALY_ONVISITED_REWARD_TECH");
                                string descriptionPopup = StringEnrichment.Format(descriptionText, "<br><br>" + StringEnrichment.Get().StrColor(techBranch, StringEnrichment.ColorKey.RESEARCH));

                                // Passed to the popup's done button so it can open the research
                                // screen on this tech and branch, marked as coming from an
                                // anomaly.
                                Research.ResearchComponent.NewTechData optParams = new Research.ResearchComponent.NewTechData();
                                optParams.tecnologyKey = treeNode.technology.key;
                                optParams.newTechOrigin = Research.ResearchComponent.NewTechOrigin.ANOMALY;
                                optParams.branch = beyondBranches[techBranchIdx];
                                Client.Get().DispatchMessage(new MessageCameraFocuser(fleet, null));
                                Client.Get().DispatchMessage(
                                new MessagePopup(ID, "<font color='#b1a0c7'>" + Localization.Get().GetText("ANOMALY_ONVISITED_REWARD_TITLE") + "</font>",
                                    descriptionPopup, "assets/popup_headers/anomaly_tech_reward.png", "ANOMALY_REWARD_TECH", new ButtonData("POPUP_DONE_BUTTON", "OnPopupDone", UIStatePopup.LaunchResearchScreen, optParams, false)));
                            }

                            // Evaluated before UnlockTech. It is true when the reward was not the
                            // current research, or when that tech still had more than one branch.
                            // Example: researching X with branches [1,2] and receiving branch 1
                            // leaves branch 2, so X is restored as current research. With only
                            // [1], finishedCurrentResearch is true and nothing is restored.
                            bool oldResearchStatus = (this.research.CurrentResearch != tech) || (this.research.GetAvailableBranches(tech).Count > 1);
                            this.research.UnlockTech(treeNode, beyondBranches[techBranchIdx], finishedCurrentResearch);
                            if (oldResearchStatus)
                            {
                                this.research.CurrentResearch = lastResearch;
                            }
                            break;
                        }
                }

                // Every completed reward ends with a credit deficit check and an empire refresh
                // for this civilization.
                this.CheckDeficit();
                this.universe.DispatchMessage(new MessageRefreshEmpire(ID));
            }

            /// <summary>
            /// Runs the same deficit check and empire refresh that close CollectTreasure.
            /// </summary>
            public void IndependentCivReward(string reward, int quantity, IndependentCivilization independentCiv, int colonyID = -1)
            {
                this.CheckDeficit();
                this.universe.DispatchMessage(new MessageRefreshEmpire(ID));
            }

            /// <summary>
            /// Moves the amount from this balance to the target's, so the combined total stays the
            /// same. Neither balance is checked, so either can end up negative.
            /// </summary>
            public virtual void DonateCredits(Civilization targetCiv, float amount)
            {
                this.billionCredits -= amount;
                targetCiv.billionCredits += amount;
            }

            /// <summary>
            /// Registers the fleet and sets this civilization's visibility bit on it, so the owner
            /// always sees its own fleets.
            /// </summary>
            public virtual void AddFleet(Fleet fleetToAdd)
            {
                this.fleets.Add(fleetToAdd);
                fleetToAdd.visible.Set(this.index);
            }

            /// <summary>
            /// Clears the owner's visibility bit before removing the fleet, mirroring AddFleet.
            /// </summary>
            public virtual void OnFleetDestroyed(Fleet destroyedFleet, Civilization destroyedBy)
            {
                destroyedFleet.visible.Clear(this.index);
                this.fleets.Remove(destroyedFleet);
            }

            /// <summary>
            /// Credits the destroyer with achievement events, then decides the fate of any leader
            /// on the lost ship.
            /// </summary>
            public virtual void OnShipDestroyed(Ship shipDestroyed, Fleet belongningTo, Civilization author, Fleet.DestroyReason reason)
            {
                if (author != null)
                {
                    // Destroying a pirate ship counts twice: once as a pirate kill and once as a
                    // general ship kill.
                    if (this is PirateCivilization)
                        author.OnAchievementEvent(Achievements.AchievementEventType.PIRATE_SHIP_DESTROYED, 1);
                    author.OnAchievementEvent(Achievements.AchievementEventType.DESTROY_SHIP, 1);
                }

                if (shipDestroyed.HasAssignedLeader())
                {
                    
                    // Losing a ship to a supernova or to being consumed into a colony, freighter
                    // or transport always sends the leader back and never kills them.
                    if (reason == Fleet.DestroyReason.Supernova || 
                        reason == Fleet.DestroyReason.ColonyConsumption || 
                        reason == Fleet.DestroyReason.FreighterConsumption || 
                        reason == Fleet.DestroyReason.TransportConsumption)
                    {
                        DoLeaderRecall(shipDestroyed.GetAssignedLeader());
                    }
                    else
                    {
                        // In combat losses, the leader survives (is recalled) if the civilization
                        // has survival pods or the leader was travelling. Otherwise the universe
                        // kills the leader, recording the reason, fleet and ship.
                        if (HasAchievement("techachievement_survival_pods") || shipDestroyed.GetAssignedLeader().IsTravelling)
                        {
                            DoLeaderRecall(shipDestroyed.GetAssignedLeader());
                        }
                        else
                        {
                            this.universe.KillLeader(shipDestroyed.GetAssignedLeader(), new Leaders.MessageOnLeaderKilled.ShipLostReason(reason, belongningTo, shipDestroyed));
                        }
                    }
                }
            }

            /// <summary>
            /// Empty hook for subclasses; the base class does nothing when the last ship is lost.
            /// </summary>
            public virtual void OnLastShipDestroyed(Civilization destroyedBy, Fleet.DestroyReason reason)
            {
            }

            /// <summary>
            /// Only two major civilizations affect each other's disposition. An attack between
            /// majors with no relationship is logged as an error, and the survival check still
            /// runs.
            /// </summary>
            public virtual void OnSettlementAttacked(Civilization attacker)
            {
                if (this.IsMajorCivilization() && attacker.IsMajorCivilization())
                {
                    Relationship relation = this.GetRelationshipWith(attacker);
                    if (relation != null)
                    {
                        relation.AffectDisposition(Relationship.DispositionChangeReason.COLONY_ATTACKED, 1f, 0, true);
                    }
                    else
                    {
                        UnityEngine.Debug.LogError("No relationship found. " + Name + " colony attacked by a civilization we don't know yet (" + attacker.Name + ")");
                    }
                }

                this.CheckSurvival(attacker, Settlements.Settlement.LostReason.Bombarded);
            }

            public virtual void OnFleetBeingAttacked(Civilization attacker, bool OnOurSystem)
            {
                // As in OnSettlementAttacked, two majors that do not know each other yet have no
                // relationship to affect.
                if (this.IsMajorCivilization() && attacker.IsMajorCivilization())
                {
                    // The disposition reason depends on whether the attack happened in this
                    // civilization's own system.
                    this.GetRelationshipWith(attacker)?.AffectDisposition(
                        OnOurSystem ? Diplomacy.Relationship.DispositionChangeReason.FLEET_ATTACKED_IN_MY_SYSTEM : Diplomacy.Relationship.DispositionChangeReason.FLEET_ATTACKED_IN_OTHER_SYSTEM, 1f, 0, true);
                }
            }

            /// <summary>
            /// Eliminates the civilization once no colony with population remains; developments are
            /// not counted. Example: three colonies, two at population 0, leaves a count of 1, so
            /// it survives. With no colonies at all the count is 0 and Destroy runs immediately.
            /// </summary>
            protected virtual void CheckSurvival(Civilization attacker, Settlements.Settlement.LostReason reason)
            {
                // Prevents a second destruction of an already dead civilization.
                if (!this.IsAlive)
                    return;

                int colonyCount = this.colonies.Count;
                if (colonyCount > 0)
                {
                    for (int i = 0; i < this.colonies.Count; i++)
                    {
                        //lets destroy a bit earlier
                        if (this.colonies[i].Population == 0)
                            colonyCount--;
                    }
                }
                if (colonyCount == 0)
                    this.Destroy(attacker != null ? attacker : null, reason);
            }

            /// <summary>
            /// Telemetry is sent only by a ready client for its own local civilization, and only
            /// when telemetry is enabled.
            /// </summary>
            public virtual void OnTechnologyResearchCompleted(Technology techCompleted, int branch)
            {
                if (!this.universe.IsServer && Client.Get().IsClientReady() && Client.GetLocalPlayerCivilization() == this && Telemetry.UseTelemetry())
                {
                    // Failures are reduced to a warning so a telemetry error cannot interrupt
                    // research completion.
                    try
                    {
                        Telemetry.Instance.AddEvent(GetTelemetryClientEventResearchCompleted(techCompleted, branch));
                    }
                    catch (Exception)
                    {
                        Client.LogWarning("Unable to send telemetry data from research completed");
                    }
                }
            }

            public virtual void OnWarDeclaration(Civilization against)
            {
            }

            /// <summary>
            /// Eliminates this civilization step by step. Flags and records are set first, then
            /// relations, fleets, settlements and leaders are torn down. Victory is checked only
            /// after everything is removed, and universe cleanup comes last.
            /// </summary>
            public virtual void Destroy(Civilization attacker, Settlements.Settlement.LostReason reason)
            {
                // The galactic council is told first, while the civilization is still marked
                // alive.
                this.universe.galacticCouncil.OnCivilizationDestroyed(this);

                if (attacker != null)
                    this.destroyedBy = attacker.ID;

                this.IsAlive = false;
                // On the server, this flags that player statuses changed.
                if (this.universe.IsServer)
                    Backend.Core.Server.Get().bPlayerStatusChanged = true;
                var player = this.universe.GetPlayer(this.playerID);
                if (player != null)
                    player.alive = false;

                // The news flag is set only when the local player is neither the destroyed
                // civilization nor the attacker, and an attacker exists.
                if (Client.GetLocalPlayer().civilizationID != this.ID)
                {
                    if (attacker != null && attacker.ID != Client.GetLocalPlayer().civilizationID)
                        this.universe.gnn.triggered = true;
                }

                // Audience and news events are client-only presentation. The server skips them.
                if (!this.universe.IsServer)
                {
                    // The local player who defeated a major civilization gets a defeat audience
                    // with it.
                    if (attacker != null && Client.GetLocalPlayer().civilizationID == attacker.ID && this.IsMajorCivilization())
                    {
                        MessageAudienceFrontend message = new MessageAudienceFrontend(this, attacker, Backend.Diplomacy.AudienceEvent.EventKey.AUDIENCE_DEFEAT);
                        Client.GetUniverse().DispatchMessage(message);
                    }

                    if (Client.GetLocalPlayer().civilizationID != this.ID && this.IsMajorCivilization())
                    {
                        // If the civilization that has been defeated is a Major Civilization and it's not your own
                        if (attacker != null && attacker.ID != Client.GetLocalPlayer().civilizationID)
                        {
                            // Factory for dispatching GNN Events
                            GNNEvent.GNNEventContext ctx = new GNNEvent.GNNEventContext(this.race, attacker.race);
                            GNNEvent.GNNEventData data = new GNNEvent.GNNEventData(
                                "gnn_event_empire_defeat",
                                "random",
                                ctx            // Filter event contexts
                                );
                            Client.GetUniverse().DispatchMessage(new MessageGNNEvent(Client.GetLocalPlayer().civilizationID, data));

                        }
                    }

                } // !this.universe.IsServer)

                // Clears this civilization's bit from every civilization's hostility field, then
                // its own field, so nobody stays hostile to a dead civilization.
                foreach (Civilization civ in this.universe.civilizations)
                {
                    civ.hostiles.Clear(this.index);
                }
                this.hostiles.Clear();
                this.diplomacy.Destroy();

                // Iterates over a copy, because destroying a fleet can remove it from this.fleets,
                // as OnFleetDestroyed does. The list is cleared afterwards either way.
                var fleetsToDestroy = new List<Fleet>(this.fleets);
                foreach (Fleet fleet in fleetsToDestroy)
                {
                    fleet.DestroyFleet(this, Fleet.DestroyReason.CivilizationDestroyed, null);
                }
                this.fleets.Clear();

                // Placements are collected first and destroyed in a separate loop. That way the
                // colony and development lists are not walked while settlements are being removed
                // from them.
                List<CelestialBody> settlements = new List<CelestialBody>();

                for (int i = this.colonies.Count - 1; i >= 0; i--)
                {
                    settlements.Add(this.colonies[i].Placement);
                }

                for (int i = this.developments.Count - 1; i >= 0; i--)
                {
                    settlements.Add(this.developments[i].Placement);
                }

                foreach (CelestialBody celestialBody in settlements)
                {
                    celestialBody.DestroySettlement(Settlements.Settlement.LostReason.CivilizationDestroyed, attacker, null);
                }

                // Every civilization gets a chance to react after this civilization's assets are
                // gone.
                foreach (Civilization civ in this.universe.Civilizations)
                {
                    civ.ReportCivilizationDestroyed(this);
                }

                // Leaders are deleted individually and the list is emptied, so none outlive the
                // civilization.
                foreach (Leaders.Leader leader in this.leaders)
                {
                    leader.Delete();
                }
                this.leaders.Clear();

                // Run after all fleets and settlements are gone, so the victory check sees the
                // final state.
                this.universe.CheckMilitaryVictoryCondition();

                // The destruction message is client-only.
                if (!this.universe.IsServer)
                {
                    this.universe.DispatchMessage(new MessageCivilizationDestroyed(this, attacker, reason));
                }

                this.universe.Cleanup();
            }

            /// <summary>
            /// Sums production points over all colonies. With tradeGoodsIncluded false, colonies
            /// currently trading goods are skipped. Example: colonies producing 10, 5 and 8, where
            /// the 5 is trading goods, give 23 with the flag and 18 without it.
            /// </summary>
            public float GetTotalProduction(bool tradeGoodsIncluded = true)
            {
                float prod = 0.0f;
                foreach (Settlements.Colony colony in this.colonies)
                {
                    if (tradeGoodsIncluded)
                    {
                        prod += colony.GetProductionPoints();
                    }
                    else
                    {
                        if (!colony.IsTradingGoods())
                        {
                            prod += colony.GetProductionPoints();
                        }
                    }
                }
                return prod;
            }

            /// <summary>
            /// Sums each colony's total life production.
            /// </summary>
            public float GetTotalLifeProduction()
            {
                float prod = 0.0f;
                foreach (Settlements.Colony colony in this.colonies)
                {
                    prod += colony.GetTotalLifeProduction();
                }
                return prod;
            }

            /// <summary>
            /// Returns the stored aggregate instead of summing colonies the way GetTotalProduction
            /// does.
            /// </summary>
            public float GetTotalProductionAgg()
            {
                return this.totalProductionAgg;
            }

            public float GetTotalProductionAggNoTrade()
            {
                return this.totalProductionAggNoTrade;
            }

            public float GetTotalFoodProductionAgg()
            {
                return this.totalFoodProductionAgg;
            }

            /// <summary>
            /// Adds the cost of every structure in every colony, whatever the colony's state.
            /// </summary>
            public float GetTotalBuildingValue()
            {
                float totalValue = 0f;
                foreach (Settlements.Colony c in this.colonies)
                {
                    foreach (Settlements.ColonyStructureType structureType in c.structures)
                    {
                        totalValue += structureType.cost;
                    }
                }
                return totalValue;
            }

            /// <summary>
            /// A null target is logged and yields null. Otherwise the relationship is looked up by
            /// the target's ID, and the result is null when the two have not met.
            /// </summary>
            public Relationship GetRelationshipWith(Civilization target)
            {
                if (target == null)
                {
                    UnityEngine.Debug.LogError("Civilization.GetRelationshipWith: requested target is null!");
                    return null;
                }
                Relationship relation = null;
                this.diplomacy.relationships.TryGetValue(target.ID, out relation);
                return relation;
            }

            /// <summary>
            /// A dead target is never hostile. Otherwise the answer is the bit at the target's
            /// index in this civilization's hostility field.
            /// </summary>
            public bool IsHostileTo(Civilization target)
            {
                return target.IsAlive && this.hostiles.Get(target.index);
            }

            /// <summary>
            /// False for civilizations without an AI player or awareness data. Otherwise true only
            /// if the AI lists the target as engageable.
            /// </summary>
            public bool AICanEngage(Civilization target)
            {
                global::AI.AIPlayer myPlayer = this.universe.GetAIPlayerFor(this) as global::AI.AIPlayer;
                if (myPlayer == null || myPlayer.awareness == null || myPlayer.awareness.engageableCivs == null)
                    return false;
                return myPlayer.awareness.engageableCivs.Contains(target);
            }

            /// <summary>
            /// True only for a civilization with a player that is not AI.
            /// </summary>
            public bool IsUser()
            {
                return this.player != null && !this.player.IsAIPlayer();
            }

            /// <summary>
            /// Each turn starts with an empty notification list and cleared blueprint flags. Fleets
            /// marked deleted are skipped.
            /// </summary>
            internal override void OnPreTurn()
            {
                this.CleanNotifications();
                this.ClearShipBlueprintsFlags();
                foreach (Fleet fleet in this.fleets)
                {
                    if (!fleet.IsDeleted())
                    {
                        fleet.OnPreTurn();
                    }
                }
            }

            /// <summary>
            /// Adds a notification unless it duplicates one already active, gives it the next ID,
            /// re-sorts the list, announces it and records it in the current turn's history.
            /// Rejected duplicates return the notification's existing ID without changing anything.
            /// </summary>
            public int AppendNotification(Notifications.Notification notification, int targetID = -1)
            {
                if (notification.unique && this.notifications.Contains(notification))
                {
                    return notification.id;
                }
                // Unless it must be resolved, a notification is dropped when one of the same type
                // with the same non-zero context ID is already active. A context ID of 0 never
                // counts as a duplicate.
                if (notification.priority != Notifications.Notification.Priority.MustResolve &&
                    this.notifications.Any(n => n.GetType() == notification.GetType() && n.context.id != 0 && n.context.id == notification.context.id))
                {
                    return notification.id;
                }
                // IDs increase by one per accepted notification and are not reused, even after
                // CleanNotifications empties the list.
                notification.id = this.lastNotificationIDAssigned + 1;
                this.notifications.Add(notification);
                // Higher priority comes first. Within a priority, the lower priorityNumber wins.
                // OrderBy is stable, so full ties keep insertion order.
                this.notifications = this.notifications.OrderByDescending(notif => (int)notif.priority).ThenBy(notif => notif.priorityNumber).ToList();
                this.lastNotificationIDAssigned++;
                this.universe.DispatchMessage(new MessageNotificationReceived(notification, this.ID, targetID));
                // History is keyed by turn and is never cleared by CleanNotifications. It keeps
                // every accepted notification, even ones later removed as invalid.
                if (!this.notificationHistory.ContainsKey(this.universe.turn))
                {
                    this.notificationHistory.Add(this.universe.turn, new List<Notifications.Notification>());
                }
                var history = this.notificationHistory[this.universe.turn];
                history.Add(notification);

                return notification.id;
            }

            /// <summary>
            /// Empties only the active list; the ID counter and history are kept.
            /// </summary>
            public void CleanNotifications()
            {
                this.notifications.Clear();
            }

            /// <summary>
            /// Starships count as buildable only when the ship builder has some best drive module.
            /// </summary>
            public bool CanBuildStarships()
            {
                var drives = this.shipBuilder.GetBestModule("shipslot_drive", null);

                return (drives != null);

            }

            public bool CanBuildInvasionShips()
            {
                return this.knownBlueprints.Any(m => m.CanInvade());
            }

            public bool CanBuildBombardmentShips()
            {
                return this.knownBlueprints.Any(m => m.CanBombard(Fleets.ColonyAttackType.AnyBomb));
            }

            /// <summary>
            /// The virtual reality network achievement value plus the morale perk.
            /// </summary>
            public float GetMoraleBonus()
            {
                float bonus = GetAchievementValue("techachievement_virtual_reality_network");
                bonus += (float)this.GetRacialPerkValue("perk_morale_bonus");
                return bonus;
            }

            public float GetCreditYieldBonus()
            {
                return (float)this.GetRacialPerkValue("perk_income_bonus");
            }

            /// <summary>
            /// A base of 1 plus the perk. For example, a perk of 0.25 gives 1.25.
            /// </summary>
            public float GetPollutionControl()
            {
                return 1.0f + (float)this.GetRacialPerkValue("perk_pollution_control");
            }

            /// <summary>
            /// Counts only if a colony that is not in revolt has the currency exchange. Otherwise
            /// it is 0.
            /// </summary>
            public float GetCurrencyExchangeModifier()
            {
                if (this.HasBuiltStructure("structure_galactic_currency_exchange"))
                    return SerializedData<Settlements.ColonyStructureType>.Get("structure_galactic_currency_exchange").totalEmpireMultiplierBonus;
                else
                    return 0;
            }

            /// <summary>
            /// 1 plus the currency exchange bonus plus the leader credit bonus, which is given as a
            /// percentage. Example: exchange 0.1 and leader 20 give 1 + 0.1 + 0.2 = 1.3.
            /// </summary>
            public float GetEmpireIncomeModifier()
            {
                float empireIncomeModifier = 1;

                empireIncomeModifier += this.GetCurrencyExchangeModifier();

                //Credits Bonus from leader
                empireIncomeModifier += GetGeneralLeaderBonusValue(Backend.Leaders.LeaderBonus.TYPE_CREDITS, 0f) / 100.0f;

                return empireIncomeModifier;
            }

            public float GetCreditYieldMultiplier()
            {
                return this.Government.creditYieldMultiplier;
            }

            public float GetResearchYieldBonus()
            {
                float bonus = 0.0f;

                bonus += GetAchievementValue("techachievement_heightened_intelligence");

                return bonus;
            }

            public float GetResearchYieldMultiplier()
            {
                return this.Government.researchYieldMultiplier;
            }

            public float GetFoodYieldMultiplierBonus()
            {
                return this.Government.lifeYieldMultiplierBonus;
            }

            /// <summary>
            /// The microbiotics value is added only when universal antidote contributes nothing, so
            /// the two never stack. The growth perk is always added.
            /// </summary>
            public float GetPopulationGrowthMultiplierBonus()
            {
                float bonus = 0.0f;

                bonus += GetAchievementValue("techachievement_universal_antidote");
                if (bonus == 0.0f)
                {
                    bonus += GetAchievementValue("techachievement_microbiotics");
                }

                bonus += (float)this.GetRacialPerkValue("perk_population_growth_modifier");

                return bonus;
            }

            /// <summary>
            /// Combines the best base rating among known planet defenses, the best ground bonus
            /// among known ship modules, the sum of infantry bonuses and the perk. Max needs both
            /// lists non-empty. Example: 0.5 + 2 + 1 + 0.5 + 0 = 4.
            /// </summary>
            public float GetInfantryCombatRating()
            {
                float bonus = 0.5f; // all troops get an innate race-independent bonus
                bonus += this.knownPlanetDefenses.Max(m => m.baseCombatRating);
                bonus += this.knownShipModules.Max(p => p == null ? 0 : p.groundDefenseCombatBonus);
                bonus += this.knownPlanetDefenses.Sum(m => m.infantryCombatRatingBonus);
                bonus += (float)this.GetRacialPerkValue("perk_ground_combat_rating");

                return bonus;
            }

            /// <summary>
            /// Base of 1 plus every known defense's infantry hit point bonus.
            /// </summary>
            public float GetInfantryHitPoints()
            {
                float bonus = 1; // all troops get an innate race-independent bonus of 1
                bonus += this.knownPlanetDefenses.Sum(m => m.infantryHitPointBonus);

                return bonus;
            }

            /// <summary>
            /// Same sources as the infantry rating, but with a base of 1 and armor-specific
            /// bonuses. Both lists must also be non-empty here.
            /// </summary>
            public float GetArmorCombatRating()
            {
                float bonus = 1;
                bonus += this.knownPlanetDefenses.Max(m => m.baseCombatRating);
                bonus += this.knownShipModules.Max(p => p == null ? 0 : p.groundDefenseCombatBonus);
                bonus += this.knownPlanetDefenses.Sum(m => m.armorCombatRatingBonus);
                bonus += (float)this.GetRacialPerkValue("perk_ground_combat_rating");

                return bonus;
            }

            /// <summary>
            /// Base of 2 plus every known defense's armor hit point bonus.
            /// </summary>
            public float GetArmorHitPoints()
            {
                float bonus = 2;
                bonus += this.knownPlanetDefenses.Sum(m => m.armorHitPointBonus);

                return bonus;
            }

            /// <summary>
            /// Takes the highest of the three communication achievements rather than their sum.
            /// Example: values 1, 2 and 0 give 2.
            /// </summary>
            internal float GetFleetSupportBonus()
            {
                float bonus = 0.0f;
                bonus = Math.Max(bonus, GetAchievementValue("techachievement_hyperspace_communications"));
                bonus = Math.Max(bonus, GetAchievementValue("techachievement_subspace_communications"));
                bonus = Math.Max(bonus, GetAchievementValue("techachievement_tachyon_communications"));
                return bonus;
            }

            /// <summary>
            /// Looks up the achievement data by name and checks whether this civilization knows
            /// that entry.
            /// </summary>
            public bool HasAchievement(string achievementName)
            {
                return this.knownTechAchievements.Contains(SerializedData<TechAchievement>.Get(achievementName));
            }

            /// <summary>
            /// The achievement's configured value, or 0 when it is not known.
            /// </summary>
            public float GetAchievementValue(string achievementName)
            {
                return this.HasAchievement(achievementName) ? SerializedData<TechAchievement>.Get(achievementName).value : 0;
            }

            /// <summary>
            /// With perks disabled, or when the race lookup throws, the race's default value is
            /// used. Callers cast the returned object to float, so the value must be boxed as a
            /// float.
            /// </summary>
            public object GetRacialPerkValue(string perkKey)
            {
                if (universe.allowPerks)
                {
                    try
                    {
                        return this.race.GetRacialPerkValue(perkKey);
                    }
                    catch (Exception)
                    { } // keep silenced, void checking, fall back to default
                }
                return this.race.GetDefaultRacialPerkValue(perkKey);
            }

            /// <summary>
            /// Walks backwards so that RemoveAt does not shift entries that are still to be
            /// checked. Returns whether anything was removed.
            /// </summary>
            public bool RefreshNotificationValidity()
            {
                bool changed = false;

                for (int i = this.notifications.Count - 1; i >= 0; i--)
                {
                    Notifications.Notification notification = this.notifications[i];
                    if (!notification.IsStillValid())
                    {
                        this.notifications.RemoveAt(i);
                        changed = true;
                    }
                }

                return changed;
            }

            /// <summary>
            /// A base of 1 plus the marine training perk.
            /// </summary>
            internal float GetTroopGrowthMultiplier()
            {
                return 1.0f + (float)this.GetRacialPerkValue("perk_ground_units_marine_training_rate");
            }

            /// <summary>
            /// Capacity is the larger of the hull's marine requirement and the troop pods
            /// achievement value. Example: hull 2 and pods 4 give 4; without the achievement the
            /// result is 2.
            /// </summary>
            internal int GetTransportInfantryCapacity(ShipBlueprint blueprint)
            {
                return Math.Max(blueprint.hull.marinesRequired, (int)this.GetAchievementValue("techachievement_troop_pods"));
            }

            // Only with *blueprint* achievements - NO subsystem achievements!
            internal int GetTransportInfantryCapacityBPOnly(ShipBlueprint blueprint)
            {
                // Uses the hull value alone, ignoring the troop pods achievement.
                return blueprint.hull.marinesRequired;
            }

            internal int GetTransportInfantryCapacity()
            {
                // Uses the first non-obsolete available blueprint that carries marines, so the
                // list order decides which one. The result is 0 when there is none.
                ShipBlueprint blueprint = this.shipBuilder.availableBlueprints.Where(b => !b.IsObsolete() && b.hull.marinesRequired != 0).FirstOrDefault();
                if (blueprint != null)
                    return GetTransportInfantryCapacity(blueprint);
                else
                    return 0;
            }

            internal int GetTransportArmorCapacity()
            {
                return 0;
            }

            /// <summary>
            /// Sets the bit at the index of each other major civilization this one is hostile to.
            /// Minor civilizations and itself are never included.
            /// </summary>
            public int GetHostilesMask()
            {
                BitField field = new BitField();

                foreach (Civilization civ in this.universe.civilizations)
                {
                    if (!civ.IsMajorCivilization())
                        continue;

                    if (civ.ID != this.ID && this.IsHostileTo(civ))
                    {
                        field.Set(civ.index);
                    }
                }
                return field.flags;
            }

            /// <summary>
            /// The counterpart of GetHostilesMask among majors. Because IsHostileTo is false for
            /// dead targets, dead majors appear here as neutral.
            /// </summary>
            public int GetNeutralsMask()
            {
                BitField field = new BitField();

                foreach (Civilization civ in this.universe.civilizations)
                {
                    if (!civ.IsMajorCivilization())
                        continue;

                    if (civ.ID != this.ID && !this.IsHostileTo(civ))
                    {
                        field.Set(civ.index);
                    }
                }

                return field.flags;
            }

            /// <summary>
            /// The megafluxers achievement value plus the future tech bonus.
            /// </summary>
            public float GetShipSpaceMultiplier()
            {
                return GetAchievementValue("techachievement_megafluxers") + GetFutureTechBonus();
            }

            /// <summary>
            /// Records the anomaly once. Advice and a notification are shown only when exactly one
            /// scanner is counted with the true argument. The client message needs a started game
            /// and exactly one scanner counted with false.
            /// </summary>
            public void OnAnomalyDetected(Anomaly anomaly, IPositionScanner scanner)
            {
                if (!this.knownAnomalies.Contains(anomaly))
                {
                    this.knownAnomalies.Add(anomaly);
                }

                if (anomaly.GetScannersCount(this, true) == 1)
                {
                    this.tutorials.ShowAdvice("advice_anomaly_detected", scanner.GetID(), new object[] { anomaly.ID });
                    this.AppendNotification(new Notifications.NotificationAnomalyDetected(this.universe, this, anomaly));
                }
                if (!this.universe.IsServer && this.universe.isStarted && anomaly.GetScannersCount(this, false) == 1)
                {
                    this.universe.DispatchMessage(new MessageOnAnomalyDetected(this.ID));
                }
            }

            /// <summary>
            /// Same scanner-count rule as anomalies, but without recording the portal. The camera
            /// focus and client message go only to the local civilization.
            /// </summary>
            public void OnAntaranSpawnDetected(Galaxy.AntaranSpawnPortal antaranSpawnPortal, IPositionScanner scanner)
            {
                if (antaranSpawnPortal.GetScannersCount(this, true) == 1)
                {                    
                    this.AppendNotification(new Notifications.NotificationAntaranSpawnPortalDetected(this, antaranSpawnPortal));
                }
                // GET LOCAL PLAYER AND INTERACTION WITH SERVER
                if (!this.universe.IsServer && this.universe.isStarted && antaranSpawnPortal.GetScannersCount(this, false) == 1)
                {
                    if (this.IsLocal(true))
                    {
                        this.universe.DispatchMessage(new MessageCameraFocuser(antaranSpawnPortal, new List<int>() { antaranSpawnPortal.ID }));
                    }
                    if (this.IsLocal(true))
                    {
                        this.universe.DispatchMessage(new MessageOnAntaranSpawnPortalDetected(antaranSpawnPortal, this));
                    }
                }
            }

            #region Networking

            /*!
             * \brief
             * Determines whether this civilization should run acess methods in the 
             * server or can run them in current tier.
             */
            public bool ShouldRunInServer()
            {
                // AI-controlled civilizations run their actions on the server; others run on their
                // client tier.
                return this.IsAIControlled();
            }

            /*!
             * \brief
             * Sends an action originating from this civilization to the target civilization. This 
             * valid call determines if this civ and the target civ should run the action in the server 
             * or the in the local tier and routes it accordingly.  If both civs are controlled by client 
             * tiers it will route this message to the target civ instad of the server for reduced latency.
             * 
             * \remarks
             * This method currently sets the broadcast and immediate flags of the action to false by default.
             * Any action sent via this method is not deserved to be broadcasted and should always be applied
             * as soon as possible
             */
            public void SendP2P(Civilization target, Core.GameAction action)
            {
                bool thisInServer = this.ShouldRunInServer();
                bool targetInServer = target.ShouldRunInServer();
                Core.Player targetPlayer = this.universe.GetPlayer(target.playerID);

                // The sender must be running on its own tier. For example, a human civilization's
                // action sent from the server is rejected.
                if (thisInServer != this.universe.IsServer)
                {
                    Client.LogError("Trying to send a P2P action from the wrong tier [IsServer=" +
                        this.universe.IsServer + "]. Will not send.");
                    return;
                }

                // A target on a client tier must be a human player, since the action is delivered
                // to that player's connection or ID.
                if (!targetInServer)
                {
                    if (targetPlayer == null || targetPlayer.type != Core.PlayerType.Player)
                    {
                        Client.LogError("Cannot send P2P message to a non - player client tier. Will not send.");
                        return;
                    }
                }

                // A P2P message does not need to be immediate nor broadcasted, this will not be sent to any 
                // other civ than the sender and the target
                action.broadcast = false;
                action.immediate = false;

                // Server to server calls
                if (thisInServer && targetInServer)
                {
                    // When both run on the server, the action is dispatched straight into the
                    // server universe.
                    Core.Server.GetUniverse().DispatchAction(action);
                }
                else if (thisInServer && !targetInServer)
                {
                    Backend.Core.Server.Get().SendTo(targetPlayer.connectionID, action);
                }
                else if (!thisInServer && targetInServer)
                {
                    Backend.Core.Client.Send(action);
                }
                else if (!thisInServer && !targetInServer)
                {
                    // For client-to-client, the target player ID is set on the action before it is
                    // sent.
                    action.targetPlayerID = targetPlayer.playerID;
                    Backend.Core.Client.Send(action);
                }
            }

            #endregion

            /// <summary>
            /// Empty hook; the base civilization does nothing when a vote is requested.
            /// </summary>
            public virtual void RequestVote()
            {
            }

            /// <summary>
            /// Colonies in revolt are ignored, so a structure that exists only in revolting
            /// colonies counts as not built.
            /// </summary>
            public bool HasBuiltStructure(string structureKey)
            {
                Settlements.ColonyStructureType type = SerializedData<Settlements.ColonyStructureType>.Get(structureKey);
                foreach (Settlements.Colony col in this.colonies.Where(m => !m.IsInRevolt))
                {
                    if (col.HasStructure(type))
                        return true;
                }
                return false;
            }

            /// <summary>
            /// Same rule as HasBuiltStructure, but it checks upgrades instead of structures.
            /// </summary>
            public bool HasBuiltUpgrade(string structureKey)
            {
                Settlements.ColonyStructureType type = SerializedData<Settlements.ColonyStructureType>.Get(structureKey);
                foreach (Settlements.Colony col in this.colonies.Where(m => !m.IsInRevolt))
                {
                    if (col.HasUpgrade(type))
                        return true;
                }
                return false;
            }
        }
        #endregion

    }
}
