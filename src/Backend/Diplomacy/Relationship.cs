/*
 * Keeps one civilization's diplomatic view of another: a decaying disposition score built from a
 * log of weighted changes, a war flag, a fatigue counter and the deals and wars both sides see.
 * The constructor links the pair through one SharedData object, so active deals, deal history and
 * the war log are the same lists in both directions, while the disposition log, tone, fatigue and
 * warning flags stay per side. OnTurn applies and expires the owner's deal items, then adds
 * per-turn disposition entries and updates status. RunAction turns network actions into deal
 * acceptance, rejection, war and audience messages. The Memory methods score past events with the
 * same exponential decay as the disposition log.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Backend.AI;
using Backend.Achievements;
using Backend.Civilizations;
using Backend.Fleets;
using Backend.Core;
using Backend.Espionage;
using Backend.Galaxy;
using Backend.Leaders;
using Backend.Notifications;
using Backend.Research;
using Backend.Settlements;
using UnityEngine;

namespace Backend.Diplomacy
{
    [GameData]
    public partial class Relationship : ObjectBase, IActionHandler, IChecksum
    {
        /// <summary>
        /// Stays -1 until the full constructor stores the turn of meeting;
        /// GetLastDiplomaticContactInitiatedByOwner falls back to it when the owner has sent no
        /// deals.
        /// </summary>
        public int turnMet = -1;
        
        /// <summary>
        /// The civilization whose view this is. The same pair seen from the other side is
        /// target.GetRelationshipWith(owner), which GetInverseRelationship returns.
        /// </summary>
        public MajorCivilization owner;
        /// <summary>
        /// The civilization being judged. Any ID in a deal item that is not the owner's is treated
        /// as this one when effects are applied.
        /// </summary>
        public MajorCivilization target;
        
        public bool hasContact;
        
        /// <summary>
        /// Changed by SetDiplomaticTone actions after construction. It is not recomputed from
        /// disposition each turn; only the constructor derives it, through
        /// GetInitialDiplomaticTone.
        /// </summary>
        public DiplomaticTone diplomaticTone = DiplomaticTone.RELAXED;
        /// <summary>
        /// Cached result of GetDiplomaticStatus, refreshed in OnTurn. A change is also written to
        /// diplomaticStatusOverTurns under that turn.
        /// </summary>
        public DiplomaticStatus diplomaticStatus = DiplomaticStatus.NEUTRAL;
        /// <summary>
        /// Written only through SetWarState, which also sets the hostile bit on both civilizations.
        /// StartWar calls it in both directions so the two flags match.
        /// </summary>
        public bool isAtWar;
        /// <summary>
        /// Raised by AffectOwnerFatigueAgainstTarget, lowered by one per OnTurn and never below
        /// zero. IsOwnerFatiguedAgainstTarget is true while it is above zero.
        /// </summary>
        private int fatigue;

        /// <summary>
        /// One instance serves both directions of a pair, so a deal added here is visible at once
        /// from the inverse relationship.
        /// </summary>
        private Relationship.SharedData sharedData;

        /// <summary>
        /// Shared by all instances and built once on first request. It registers fields and methods
        /// by name, so renaming CS_ methods breaks the checksum.
        /// </summary>
        private static CheckSum checksum;

        /// <summary>
        /// Each entry keeps its own turn, amount and decay rate. Current disposition is recomputed
        /// from the whole log each time, and the shown code only appends to it.
        /// </summary>
        public List<DispositionChange> dispositionChangeLog = new List<DispositionChange>();
        /// <summary>
        /// Keyed by turn, so several status changes in one turn keep only the last. The constructor
        /// seeds it with the starting status.
        /// </summary>
        public Dictionary<int, DiplomaticStatus> diplomaticStatusOverTurns = new Dictionary<int, DiplomaticStatus>();
        public int DEPRECATED_turnLastTribute = -1;

        public bool DEPRECATED_alreadyWarnedSpy;
        public bool DEPRECATED_alreadyWarnedClaiming;
        /// <summary>
        /// Disposition at the end of the previous OnTurn, used to detect a move from negative to
        /// zero or above.
        /// </summary>
        private float previousTurnDisposition;
        
        /// <summary>
        /// Set when a bioweapons warning audience action runs on this relationship.
        /// </summary>
        public bool alreadyWarnedBiobombs;
        /// <summary>
        /// Appended by DiscoverRivalMission; duplicates are not checked.
        /// </summary>
        public List<Mission> discoveredMissions = new List<Mission>();
        /// <summary>
        /// Cached flag recomputed by RefreshHasOpenBorders. HasOpenBorders returns this value
        /// rather than scanning deals.
        /// </summary>
        public bool hasOpenBorders;
        /// <summary>
        /// Civilizations the owner has warned the target about dealing with. Entries are added by
        /// ENEMIES warning audiences and cleared in OnTurn when disposition recovers.
        /// </summary>
        public HashSet<MajorCivilization> alreadyWarnedDealWithEnemy = new HashSet<MajorCivilization>(); 
        public int lastBiobombWarningTurn = -1;
        public int lastFleetsWarningTurn = -1;

        /// <summary>
        /// This constructor assigns nothing, so owner, target and sharedData keep their default
        /// values here.
        /// </summary>
        public Relationship()
        {
        }

        public Relationship(MajorCivilization owner, MajorCivilization target, Universe localUniverse) : base(localUniverse)
        {
            // The order below matters: disposition must be logged before the tone is derived, and
            // the inverse lookup needs both owner and target set.
            this.owner = owner;
            this.target = target;
            this.hasContact = true;
            // Both turnMet and the first status entry use the owner's universe turn, which is the
            // turn of meeting.
            this.turnMet = owner.universe.turn;
            this.diplomaticStatusOverTurns.Add(owner.universe.turn, diplomaticStatus);
            var initialDisposition = 0f;

            // The starting point comes from the racial bias the owner holds toward the target's
            // race.
            initialDisposition = GetRacialBias().initialDisposition;
            // An AI owner meeting a human target is shifted by the difficulty multiplier: a
            // multiplier of 1.2 lowers the start by 0.2, while 0.8 raises it by 0.2.
            if (this.owner.IsAIControlled() && !this.target.IsAIControlled())
                initialDisposition -= this.owner.GetDifficultyMultiplier(Civilization.DifficultyMultiplierType.DISPOSITION) -
                                      1f;

            // A discount rate of 0 makes GetNetValue divide by 1 on every turn, so this entry
            // never fades.
            var weightedEvent = new DispositionChange
            {
                discountRate = 0f,
                reason = DispositionChangeReason.INITIAL_DISPOSITION,
                amount = initialDisposition,
            };
            this.dispositionChangeLog.Add(weightedEvent);

            // Called after the initial entry is in the log, so the tone reflects that starting
            // value.
            diplomaticTone = GetInitialDiplomaticTone();

            // Whichever side of a pair is built first creates the SharedData; the second finds the
            // first through the target and takes the same object. A null inverse is treated as
            // "not built yet".
            if (GetInverseRelationship() == null)
                sharedData = new SharedData();
            else
                sharedData = GetInverseRelationship().sharedData;
        }

        /// <summary>
        /// Maps the clamped disposition in [-1, 1] onto ten bands 0.2 wide, lower bound inclusive.
        /// For example -0.5 is below -0.4 but not below -0.6, so TENSE; exactly 0 gives RELAXED;
        /// 0.8 and above gives HARMONY. THREATENED is never returned here.
        /// </summary>
        public DiplomaticTone GetInitialDiplomaticTone()
        {
            var result = DiplomaticTone.RELAXED;

            var disposition = this.GetCurrentDisposition();
            if (disposition < -0.8f)
                result = DiplomaticTone.HATE;
            else if (disposition < -0.6f)
                result = DiplomaticTone.HOSTILE;
            else if (disposition < -0.4f)
                result = DiplomaticTone.TENSE;
            else if (disposition < -0.2f)
                result = DiplomaticTone.GUARDED;
            else if (disposition < 0)
                result = DiplomaticTone.UNEASE;
            else if (disposition < 0.2f)
                result = DiplomaticTone.RELAXED;
            else if (disposition < 0.4f)
                result = DiplomaticTone.CALM;
            else if (disposition < 0.6f)
                result = DiplomaticTone.AFFABLE;
            else if (disposition < 0.8f)
                result = DiplomaticTone.FRIENDLY;
            else
                result = DiplomaticTone.HARMONY;

            return result;
        }

        #region Initialization

        internal override void PostInit()
        {
            // Base initialisation runs first so that the cached flags below are computed on a
            // ready object.
            base.PostInit();
            // Recomputes the cached open-borders flag for both directions from the active deals.
            RefreshHasOpenBorders();
            // Lets the owner's AI, if any on a server, react to the disposition.
            DispatchOnDispositionChanged();
        }

        /// <summary>
        /// Returns null with a warning when either side is unset; otherwise it asks the target for
        /// its relationship toward the owner.
        /// </summary>
        public Relationship GetInverseRelationship()
        {
            if (this.owner == null)
            {
                Debug.LogWarning("Trying to get an inverse relationship, but relationship owner is null!");
                return null;
            }

            if (this.target == null)
            {
                Debug.LogWarning("Trying to get an inverse relationship, but relationship target is null!");
                return null;
            }

            // The constructor relies on this being null while the target has not yet built its
            // relationship with the owner.
            return this.target.GetRelationshipWith(this.owner);
        }

        /// <summary>
        /// Chooses a bias in three steps: a configured bias for human targets when
        /// PLAYER_RACE_DISPOSITION is not empty; otherwise the owner race's own table; otherwise
        /// the bias named bias_neutral.
        /// </summary>
        public RacialBias GetRacialBias()
        {
            if (!target.IsAIControlled() && PLAYER_RACE_DISPOSITION.Length != 0)
                return SerializedData<RacialBias>.Get(PLAYER_RACE_DISPOSITION);

            RacialBias racialBias;

            // Custom races are looked up by their stereotype rather than their own key, so they
            // share an existing race's entry.
            if (owner.race.racialBiases.TryGetValue(!target.race.isCustom ? target.race.key : target.race.stereotype,
                out racialBias)) return racialBias;

            return SerializedData<RacialBias>.Get("bias_neutral");
        }

        #endregion

        #region Deals

        /// <summary>
        /// Returns the shared list itself, so additions are seen from both directions.
        /// </summary>
        public List<WarInfo> GetWarLog()
        {
            return this.sharedData.warLog;
        }

        /// <summary>
        /// Returns the shared live list; callers add and remove deals through it directly.
        /// </summary>
        protected List<global::Backend.Diplomacy.Deal> GetActiveDeals()
        {
            return this.sharedData.deals;
        }
        
        /// <summary>
        /// Lists items that can be broken and were either sent by the owner or are symmetric, so
        /// symmetric items sent by the target are included.
        /// </summary>
        public List<DealItem> GetBreakableDealsItems()
        {
            return GetActiveDealItems().Where(m => m.isBreakable && (m.fromID == owner.ID || m.isSymmetric))
                .ToList<DealItem>();
        }

        /// <summary>
        /// Builds a new list on each call: active deals that hold at least one item no longer
        /// ACTIVE come first, then archived deals in the order they were archived.
        /// </summary>
        public List<Deal> GetDealHistory()
        {
            var deals = this.GetActiveDeals().Where(m => m.GetItems().Any(n => n.GetStatus() != DealItem.DealItemStatus.ACTIVE)).ToList();
            deals.AddRange(this.sharedData.dealHistory);
            return deals;
        }
        
        /// <summary>
        /// Appends without a duplicate check, so archiving the same deal twice lists it twice.
        /// </summary>
        public void RegistryToDealItemHistory(Deal deal)
        {
            this.sharedData.dealHistory.Add(deal);
        }

        /// <summary>
        /// Matches the exact runtime type, so subclasses of T are left out. A fromID of -1 means
        /// any sender.
        /// </summary>
        public IEnumerable<T> GetActiveDealItems<T>(int fromID = -1) where T : DealItem
        {
            if (fromID > -1)
                return GetActiveDealItems().Where(m => m.GetType() == typeof(T) && m.fromID == fromID).Cast<T>();
            // Lazy query, evaluated again on each enumeration against the current active deals.
            return GetActiveDealItems().Where(m => m.GetType() == typeof(T)).Cast<T>();
        }
        
        /// <summary>
        /// Same exact-type filter as the generic overload, with the type given at run time.
        /// </summary>
        public IEnumerable<DealItem> GetActiveDealItems(Type dealItemtype, int fromID = -1)
        {
            if (fromID > -1)
                return GetActiveDealItems().Where(m => m.GetType() == dealItemtype && m.fromID == fromID);
            return GetActiveDealItems().Where(m => m.GetType() == dealItemtype);
        }
        
        /// <summary>
        /// Flattens the active items of every active deal in the shared list.
        /// </summary>
        public IEnumerable<DealItem> GetActiveDealItems()
        {
            return GetActiveDeals().SelectMany(m=> m.GetActiveDealItems());
        }

        /// <summary>
        /// A negative turnRange returns all items of the history. Otherwise an item is kept when it
        /// ended at most turnRange turns ago: at turn 40 with range 10, an item ended on turn 30 is
        /// kept and one ended on 29 is dropped.
        /// </summary>
        public IEnumerable<DealItem> GetDealItemInDealHistory(int turnRange = -1)
        {
            if (turnRange >= 0)
            {
                return GetDealHistory().SelectMany(m =>
                        m.GetItems())
                    .Where(m => turnRange > 0 && !(this.universe.turn - m.turnTerminated > turnRange));
            }
            
            return GetDealHistory().SelectMany(m => m.GetItems());
        }
        
        /// <summary>
        /// Same window as the untyped overload, narrowed to the exact runtime type.
        /// </summary>
        public IEnumerable<DealItem> GetDealItemInDealHistory(Type dealItemType, int turnRange = -1)
        {
            if (turnRange >= 0)
            {
                return GetDealHistory().SelectMany(m =>
                        m.GetItems())
                    .Where(m => m.GetType() == dealItemType && (turnRange > 0 && !(this.universe.turn - m.turnTerminated > turnRange)));
            }
            
            return GetDealHistory().SelectMany(m => m.GetItems()).Where(m => m.GetType() == dealItemType);
        }

        /// <summary>
        /// Generic form of the typed overload; Cast is safe because the filter already matched T
        /// exactly.
        /// </summary>
        public IEnumerable<T> GetDealItemInDealHistory<T>(int turnRange = -1) where T : DealItem
        {
            var dealItemType = typeof(T);

            if (turnRange >= 0)
            {
                return GetDealHistory().SelectMany(m =>
                        m.GetItems())
                    .Where(m => m.GetType() == dealItemType && (turnRange > 0 && !(this.universe.turn - m.turnTerminated > turnRange))).Cast<T>();
            }
            
            return GetDealHistory().SelectMany(m => m.GetItems()).Where(m => m.GetType() == dealItemType).Cast<T>();
        }
        
        /// <summary>
        /// ACTIVE is refused with an empty result, since the window here tests turnTerminated.
        /// </summary>
        public IEnumerable<DealItem> GetDealItemInDealHistory(Type dealItemType, DealItem.DealItemStatus status, int turnRange = -1)
        {
            if (status == DealItem.DealItemStatus.ACTIVE)
            {
                Debug.Log($"[Relationship] GetDealItemInDealHistory(): DealHistory not contains ACTIVE DealItem status. Use GetActiveDeals() to get ACTIVE DealItems.");
                return Enumerable.Empty<DealItem>();
            }
            
            if (turnRange >= 0)
            {
                return GetDealHistory().SelectMany(m =>
                        m.GetItems())
                    .Where(m => m.GetType() == dealItemType && m.GetStatus() == status && !(this.universe.turn - m.turnTerminated > turnRange));
            }
            
            return GetDealHistory().SelectMany(m => m.GetItems()).Where(m => m.GetType() == dealItemType && m.GetStatus() == status);
        }
        
        /// <summary>
        /// Same status filter without a type check; ACTIVE again returns nothing.
        /// </summary>
        public IEnumerable<DealItem> GetDealItemInDealHistory(DealItem.DealItemStatus status, int turnRange = -1)
        {
            if (status == DealItem.DealItemStatus.ACTIVE)
            {
                Debug.Log($"[Relationship] GetDealItemInDealHistory(): DealHistory not contains ACTIVE DealItem status. Use GetActiveDeals() to get ACTIVE DealItems.");
                return Enumerable.Empty<DealItem>();
            }
            
            if (turnRange >= 0)
            {
                return GetDealHistory().SelectMany(m =>
                        m.GetItems())
                    .Where(m => m.GetStatus() == status && (turnRange >= 0 && !(this.universe.turn - m.turnTerminated > turnRange)));
            }
            
            return GetDealHistory().SelectMany(m => m.GetItems()).Where(m => m.GetStatus() == status);
        }
        
        /// <summary>
        /// Combines exact type, status and window. ACTIVE returns an empty sequence of T.
        /// </summary>
        public IEnumerable<T> GetDealItemInDealHistory<T>(DealItem.DealItemStatus status, int turnRange = -1) where T : DealItem
        {
            if (status == DealItem.DealItemStatus.ACTIVE)
            {
                Debug.Log($"[Relationship] GetDealItemInDealHistory(): DealHistory not contains ACTIVE DealItem status. Use GetActiveDeals() to get ACTIVE DealItems.");
                return Enumerable.Empty<T>();
            }
            
            var dealItemType = typeof(T);

            if (turnRange >= 0)
            {
                return GetDealHistory().SelectMany(m =>
                        m.GetItems())
                    .Where(m => m.GetType() == dealItemType && m.GetStatus() == status && (turnRange > 0 && !(this.universe.turn - m.turnTerminated > turnRange))).Cast<T>();
            }
            
            return GetDealHistory().SelectMany(m => m.GetItems()).Where(m => m.GetType() == dealItemType && m.GetStatus() == status).Cast<T>();
        }

        /// <summary>
        /// Scans offer and demand of every active deal for an item of exactly the given type. Each
        /// break leaves only the inner loop, so the scan goes on through later deals and the deal
        /// returned is the last match in list order.
        /// </summary>
        public Deal GetPactOnActiveDeals(Type pact)
        {
            Deal pactDeal = null;

            foreach (var deal in GetActiveDeals())
            {
                foreach (var dealItem in deal.GetOffer())
                {
                    if (dealItem.GetType() == pact)
                    {
                        pactDeal = deal;
                        break;
                    }
                }

                foreach (var dealItem in deal.GetDemand())
                {
                    if (dealItem.GetType() == pact)
                    {
                        pactDeal = deal;
                        break;
                    }
                }
            }

            return pactDeal;
        }

        #endregion

        /// <summary>
        /// Defaults that DeSerializeGlobalMapping overwrites from configuration.
        /// </summary>
        public static int FATIGUE_CEASE_FIRE_NEGATIVE_ANSWER = 10;
        public static int FATIGUE_WAR_DECLARATION = 20;
        public static int FATIGUE_BREAK_ALLIANCE = 10;
        public static int FATIGUE_DEMAND = 25;

        /// <summary>
        /// Read from the same configuration section as the fatigue values.
        /// </summary>
        public static int AI_MAX_TIME_WAIT_HUMAN_RESPONSE_IN_MULTIPLAYER = 15;

        internal override void OnTurn()
        {
            // Nothing runs for a dead target: no deal effects, disposition entries, status change
            // or fatigue decay.
            if (!this.target.IsAlive)
            {
                return;
            }

            // Walks backwards because ExpireDealItem can remove a finished deal from this list
            // during the loop.
            for (var i = GetActiveDeals().Count - 1; i >= 0; i--)
            {
                // Stops once the list has been emptied by expirations in earlier steps.
                if (GetActiveDeals().Count == 0) 
                    break;
                var deal = GetActiveDeals()[i];

                foreach (var item in deal.GetActiveDealItems())
                {
                    // Only items the owner sends are applied here. The inverse relationship, whose
                    // owner is this target, handles the other items, so each item is applied once
                    // per turn.
                    if (item.fromID == this.owner.ID)
                    {
                        item.ApplyPerTurnEffect(this.owner, this.target);
                        // Counts the coming turn: signed on turn 10, now turn 14, length 5 gives
                        // 14 + 1 - 10 = 5, which meets the length and expires it. Items with a
                        // length of 0 or less never expire here.
                        var remainingTurns = universe.turn + 1 - item.GetSigningTurn();
                        if (item.Length > 0 && remainingTurns >= item.Length)
                        {
                            // Expires first, then tells both sides; the last constructor argument
                            // marks which notification goes to the sending side.
                            ExpireDealItem(item);
                            owner.AppendNotification(
                                new NotificationDealExpired(owner, target, item, true)
                            );
                            target.AppendNotification(
                                new NotificationDealExpired(target, owner, item, false)
                            );
                        }
                    }
                }
            }
            // Logs this turn's disposition entries before the status and disposition are read
            // below.
            ProcessDispositionChange();

            var previousDiplomaticStatus = diplomaticStatus;
            // Status is recomputed every turn; only a change is recorded in the per-turn map.
            diplomaticStatus = GetDiplomaticStatus();
            if (previousDiplomaticStatus != diplomaticStatus)
                diplomaticStatusOverTurns[universe.turn] = diplomaticStatus;

            // Fatigue fades by one per turn and is floored at zero.
            if (fatigue > 0)
                fatigue--;
            if (fatigue < 0)
                fatigue = 0;

            var currentDisposition = GetCurrentDisposition();

            // When disposition moves from negative to zero or above, the target is removed from
            // every owner relationship's already-warned set, so such warnings can be given again.
            if (currentDisposition >= 0 && previousTurnDisposition < 0)
                foreach (var civ in universe.MajorCivilizations)
                {
                    var relationship = owner.GetRelationshipWith(civ);
                    if (relationship != null && relationship.alreadyWarnedDealWithEnemy.Contains(target))
                        relationship.alreadyWarnedDealWithEnemy.Remove(target);
                }

            // Stored for the comparison on the next turn.
            previousTurnDisposition = currentDisposition;

            // The shared war is advanced only from the attacker's relationship, so it moves once
            // per turn and not once per side.
            var myCurentWarInfo = GetOngoingWarInfo();
            if (myCurentWarInfo != null && myCurentWarInfo.attacker == this.owner)
            {
                myCurentWarInfo.OnTurn();
            }
        }

        /// <summary>
        /// Reads the inverse log, so it reports how the target feels about the owner. Reasons other
        /// than the initial one are kept when their summed current value exceeds 0.02 in size,
        /// sorted from most positive to most negative, and keyed DISPOSITION_CHANGE_ plus the
        /// string ID.
        /// </summary>
        public Dictionary<string, float> GetDispositionChangeReasons()
        {
            var memoryEvents = new Dictionary<string, float>();
            // Distinct makes each reason appear once, so the Add below cannot meet a duplicate
            // key.
            var activeMemoryEventReasons = GetInverseRelationship().dispositionChangeLog
                .Select(m => m.reason)
                .Distinct()
                .Where(m => m != DispositionChangeReason.INITIAL_DISPOSITION &&
                            Math.Abs(GetInverseRelationship().GetCurrentDisposition(m)) > 0.02f)
                .OrderByDescending(m => GetInverseRelationship().GetCurrentDisposition(m)).ToList();
            foreach (var dispositionReason in activeMemoryEventReasons)
            {
                var currentDisposition = GetInverseRelationship().GetCurrentDisposition(dispositionReason);
                var memoryStringID = "DISPOSITION_CHANGE_" + GetStringIDFromReason(dispositionReason);
                memoryEvents.Add(memoryStringID, currentDisposition);
            }
            return memoryEvents;
        }

        /// <summary>
        /// Recurring reasons get an _ON or _OFF suffix from the inverse log; other reasons return
        /// their plain name. For example, ONGOING_TRADE_TREATY logged on turn 19 gives
        /// ONGOING_TRADE_TREATY_ON at turn 20 and _OFF at turn 22.
        /// </summary>
        private string GetStringIDFromReason(DispositionChangeReason reason)
        {
            if (reason == DispositionChangeReason.BORDER_TENSION_SHARED_SYSTEM
                || reason == DispositionChangeReason.BORDER_TENSION_SHARED_ROAD
                || reason == DispositionChangeReason.ONGOING_DEFENSIVE_PACT
                || reason == DispositionChangeReason.ONGOING_RESEARCH_TREATY
                || reason == DispositionChangeReason.ONGOING_TRADE_TREATY
                || reason == DispositionChangeReason.ONGOING_EMBASSY
                || reason == DispositionChangeReason.ONGOING_OPEN_BORDERS
                || reason == DispositionChangeReason.ONGOING_NON_AGGRESSION_PACT
                || reason == DispositionChangeReason.SHARED_ALLY
                || reason == DispositionChangeReason.SHARED_ENEMY
                || reason == DispositionChangeReason.FLEET_IN_MY_PLANET
                || reason == DispositionChangeReason.FLEET_IN_MY_STAR)
            {
                var dispositionCount = this.GetInverseRelationship().dispositionChangeLog.Count();
                var reasonFormat = reason + "_OFF";
                for (var i = 0; i < dispositionCount; i++)
                {
                    if (this.GetInverseRelationship().dispositionChangeLog.ElementAt(i).reason == reason)
                    {
                        // The previous turn also counts, so an entry logged in the last turn's
                        // processing still reads as on.
                        if (this.GetInverseRelationship().dispositionChangeLog.ElementAt(i).turn == universe.turn - 1 || 
                            this.GetInverseRelationship().dispositionChangeLog.ElementAt(i).turn == universe.turn)
                        {
                            reasonFormat = reason + "_ON";
                        }
                    }
                }

                return reasonFormat;
            }

            return reason.ToString();
        }

        #region Action Handling

        /// <summary>
        /// Dispatches on the action's type. Each branch decides for itself whether it runs on the
        /// server, on a client, or on every universe that receives the action.
        /// </summary>
        public void RunAction(GameAction action)
        {
            if (action != null)
            {
                switch (action.actionType)
                {
                    case global::Backend.Core.ActionType.SetDiplomaticTone:
                        var actionSetDiplomaticTone = action as ActionSetDiplomaticTone;
                        // Replaces the tone outright; no check against disposition is made.
                        diplomaticTone = actionSetDiplomaticTone.tone;
                        break;

                    case global::Backend.Core.ActionType.AffectDisposition:
                        var actionAffectDisposition = action as ActionAffectDisposition;

                        // Passes the action's pitch and fatigue through, so it goes through the
                        // full bias, perk and difficulty scaling.
                        AffectDisposition(actionAffectDisposition.reason, actionAffectDisposition.value, actionAffectDisposition.fatigue);
                        break;

                    case global::Backend.Core.ActionType.RequestAudience:
                        // Only the server's AI for the owner handles audience requests.
                        if (universe.IsServer && owner.HasAIPlayer())
                        {
                            (universe.GetAIPlayerFor(owner)).RequestAudience(this);
                        }
                        break;
                    case global::Backend.Core.ActionType.AnswerAudienceRequest:
                        // Shown only on the client whose local civilization is the human owner.
                        if (!universe.IsServer && Client.GetLocalCivilizationID() == owner.ID && !owner.IsAIControlled())
                        {
                            ActionAnswerAudienceRequest castedAction = action as ActionAnswerAudienceRequest;
                            universe.DispatchMessage(new MessageAudienceResponse(castedAction.response,
                                new MessageAudienceFrontend(target, owner, AudienceEvent.EventKey.AUDIENCE_HELLO,
                                    AudienceEvent.ContextKey.DEFAULT, null, null)));
                        }

                        break;

                    // OfferDeal sends this action to the receiver's relationship, so here the
                    // owner is the civilization being asked and the target is the proposer.
                    case global::Backend.Core.ActionType.ProposeDeal:
                        var actionProposeDeal = action as ActionProposeDeal;
                        
                        if (universe.IsServer)
                        {
                            if (owner.HasAIPlayer())
                            {
                                (universe.GetAIPlayerFor(owner)).EvaluateDeal(this, actionProposeDeal.dealProposalType,
                                    actionProposeDeal.offer, actionProposeDeal.demand);
                            }
                        }
                        else if (Client.GetLocalCivilizationID() == owner.ID && !owner.IsAIControlled())
                        {
                            // The display deal has the target as sender, matching who proposed it.
                            var proposedDeal = new Deal(target, owner);
                            proposedDeal.AddItems(actionProposeDeal.offer, Deal.ItemSide.Offer);
                            proposedDeal.AddItems(actionProposeDeal.demand, Deal.ItemSide.Demand);
                            var audience = new MessageAudienceFrontend(target, owner, actionProposeDeal.dealProposalType, proposedDeal);
                            audience.SetAILock(true);
                            universe.DispatchMessage(audience);
                        }

                        break;

                    case global::Backend.Core.ActionType.ResponseDeal:
                        // This runs on the proposer's relationship: OnDealAccepted refuses deals
                        // whose sender is not the owner.
                        var actionResponseDeal = action as ActionResponseDeal;

                        // A response for a civilization that has died is ignored on every
                        // universe.
                        if (!owner.IsAlive)
                            return;
                        if (!target.IsAlive)
                            return;

                        // Offer and demand are merged with Union, which drops items equal under
                        // their default equality.
                        var deal = new Deal(universe, owner, target,
                            actionResponseDeal.offer.Union(actionResponseDeal.demand).ToList());

                        if (actionResponseDeal.response)
                        {
                            // Acceptance state is applied on every universe that runs the action;
                            // only the AI callback is limited to the server.
                            OnDealAccepted(deal);
                            if (universe.IsServer)
                            {
                                var ownerAIPlayer = universe.GetAIPlayerFor(owner);
                                if (ownerAIPlayer != null && owner.IsAIControlled())
                                    ownerAIPlayer.OnDealAccepted(this, deal);
                            }
                        }
                        else
                        {
                            OnDealRejected(deal);
                            if (universe.IsServer)
                            {
                                var ownerAIPlayer = universe.GetAIPlayerFor(owner);
                                if (ownerAIPlayer != null && owner.IsAIControlled())
                                    ownerAIPlayer.OnDealRejected(this, deal);
                            }
                        }

                        // Client side only: the proposer sees the response, and the responder sees
                        // a reaction chosen from memory.
                        if (!universe.IsServer)
                        {
                            MessageAudienceFrontend audience = null;
                            if (Client.GetLocalCivilizationID() == owner.ID && !owner.IsAIControlled())
                            {
                                audience = new MessageAudienceFrontend(target, owner,
                                    actionResponseDeal.dealResponseType, deal, actionResponseDeal.response);
                            }
                            else if (Client.GetLocalCivilizationID() == target.ID && !target.IsAIControlled())
                            {
                                var dealResponseReactionType = DealResponseReactionType.GENERIC;

                                // A threatened demand always gets the THREAT reaction, with no
                                // memory check.
                                if (actionResponseDeal.dealProposalType == DealProposalType.THREATEN_DEMAND)
                                {
                                    dealResponseReactionType = DealResponseReactionType.THREAT;
                                }
                                else
                                {
                                    // Memory picks the reaction when the larger of the two weights
                                    // exceeds the tolerance. Rejected 0.3 against expired 0.1 with
                                    // tolerance 0.05 gives HAD_REJECTED; two equal weights of 0.2
                                    // give HAD_ACCEPTED, since rejection must be strictly larger.
                                    var memoryTurnsRange = this.GetMemoryTurnRate();
                                    var minWeightTolerance = this.GetMinWeightTolerance();
                                    var weightSimilarRejectedDeal =
                                        this.MemoryTargetRejectSimilarDeal(deal, memoryTurnsRange);
                                    var weightSimilarDealExpired = this
                                        .MemorySimilarDealExpired(deal, memoryTurnsRange);
                                    var maxMemoryTargetProvokePreviousWar = Mathf.Max(weightSimilarDealExpired,
                                        weightSimilarRejectedDeal);
                                    if (maxMemoryTargetProvokePreviousWar > 0 &&
                                        maxMemoryTargetProvokePreviousWar > minWeightTolerance)
                                    {
                                        if (weightSimilarRejectedDeal > weightSimilarDealExpired)
                                        {
                                            dealResponseReactionType = DealResponseReactionType.HAD_REJECTED;
                                        }
                                        else
                                        {
                                            dealResponseReactionType = DealResponseReactionType.HAD_ACCEPTED;
                                        }
                                    }
                                }

                                // The audience runs from owner to target here, the opposite order
                                // from the proposer's branch above.
                                audience = new MessageAudienceFrontend(owner, target, dealResponseReactionType,
                                    actionResponseDeal.response);
                                audience.SetAILock(false);
                            }

                            this.universe.DispatchMessage(audience);
                        }

                        break;
                    case global::Backend.Core.ActionType.DeclareWar:
                        // The action is refused on any universe where the pair cannot go to war,
                        // for example during a truce.
                        var actionDeclareWar = action as ActionDeclareWar;

                        if (!this.CanDeclareWar())
                        {
                            Client.LogError(ToString()+": Invalid Declare War Action. Owner can't declare war to target.");
                            return;
                        }

                        // StartWar runs on every universe that receives the action, keeping war
                        // state the same on all of them.
                        StartWar();

                        if (!universe.IsServer)
                        {
                            MessageAudienceFrontend audience = null;
                            // The defender's human client sees the declaration; the attacker's
                            // human client sees a reaction chosen below.
                            if (Client.GetLocalCivilizationID() == target.ID && !target.IsAIControlled())
                            {
                                audience = new MessageAudienceFrontend(owner, target,
                                    actionDeclareWar.information);
                            }
                            else if (Client.GetLocalCivilizationID() == owner.ID && !owner.IsAIControlled())
                            {
                                var warDeclarationReactionType = WarDeclarationReactionType.GENERIC;

                                var Memoryweights =
                                    new Dictionary<WarDeclarationReactionType, float>();

                                var memoryTurnRate = this.GetMemoryTurnRate();
                                var minWeightTolerance = this.GetMinWeightTolerance();
                                // WAS_ATTACKED takes the larger of the owner's past war
                                // provocation and its last attack, with attacks on the current
                                // turn left out.
                                Memoryweights.Add(WarDeclarationReactionType.WAS_ATTACKED, Mathf.Max(
                                    this.MemoryOwnerProvokePreviousWar(memoryTurnRate),
                                    this.MemoryOwnerAttack(memoryTurnRate, false)));

                                Memoryweights.Add(WarDeclarationReactionType.DEAL_HISTORY,
                                    this.MemoryHasExpiredDealItems(memoryTurnRate));

                                // A range of 0 keeps only items the owner broke this turn, with
                                // AcceptEmbassy left out.
                                Memoryweights.Add(WarDeclarationReactionType.HAS_DEALS,
                                    this.MemoryOwnerBrokeDealAtCurrentTurn(new []{typeof(AcceptEmbassy)}));

                                // The largest weight wins when it is above zero and above the
                                // tolerance: weights 0.4, 0.1 and 0 with tolerance 0.05 pick
                                // WAS_ATTACKED; if all are below 0.05 the reaction stays GENERIC.
                                var maxMemoryWeight = Mathf.Max(Memoryweights.Values.ToArray());

                                if (maxMemoryWeight > 0 && maxMemoryWeight > minWeightTolerance)
                                {
                                    var memoryKey = Memoryweights.FirstOrDefault(m => m.Value == maxMemoryWeight);
                                    warDeclarationReactionType = memoryKey.Key;
                                }

                                audience = new MessageAudienceFrontend(target, owner,
                                    warDeclarationReactionType, actionDeclareWar.information);
                            }

                            universe.DispatchMessage(audience);
                        }

                        break;
                    case global::Backend.Core.ActionType.RequestFeedback:

                        // Feedback is computed only by the server's AI for an AI owner.
                        if (universe.IsServer)
                        {
                            var ownerAIPlayer = universe.GetAIPlayerFor(owner);
                            if (ownerAIPlayer != null && owner.IsAIControlled())
                            {
                                var actionRequestFeedback = action as ActionRequestFeedback;
                                // The sender and receiver come from the action's IDs, not from
                                // this relationship's owner and target.
                                var dummyDeal = new Deal(universe.GetObject(actionRequestFeedback.dealSenderID)
                                        as MajorCivilization,
                                    universe.GetObject(actionRequestFeedback.dealReceiverID) as MajorCivilization);
                                dummyDeal.AddItems(actionRequestFeedback.offer, Deal.ItemSide.Offer);
                                dummyDeal.AddItems(actionRequestFeedback.demand, Deal.ItemSide.Demand);
                                ownerAIPlayer.OnDealFeedbackRequested(this, dummyDeal);
                            }
                        }
                        else
                        {
                            Debug.LogError("ActionRequestFeedback sent to a non-server universe!");
                        }

                        break;
                    case global::Backend.Core.ActionType.FeedbackResponse:
                        // Only the human owner's client shows feedback; a server that receives
                        // this action logs an error.
                        if (!universe.IsServer)
                        {
                            if (Client.GetLocalCivilizationID() == owner.ID && !owner.IsAIControlled())
                            {
                                var actionFeedbackResponse = action as ActionFeedbackResponse;
                                var localDeal = new Deal(owner, target);
                                localDeal.AddItems(actionFeedbackResponse.offer, Deal.ItemSide.Offer);
                                localDeal.AddItems(actionFeedbackResponse.demand, Deal.ItemSide.Demand);

                                var feedbackType = actionFeedbackResponse.response
                                    ? MessageAudienceFrontend.AudienceNegociateActionType.FEEDBACK_ACCEPT
                                    : MessageAudienceFrontend.AudienceNegociateActionType.FEEDBACK_DECLINE;
                                // An updated deal overrides the accept or decline result.
                                if (actionFeedbackResponse.dealUpdated)
                                    feedbackType =
                                        MessageAudienceFrontend.AudienceNegociateActionType.FEEDBACK_DEAL_UPDATED;

                                universe.DispatchMessage(new MessageAudienceFrontend(target, owner, localDeal,
                                    feedbackType));
                            }
                        }
                        else
                        {
                            Debug.LogError("ActionFeedbackResponse sent to a server universe!");
                        }

                        break;
                    
                    case ActionType.ActionSimpleAudience:
                        var actionSimpleAudience = action as ActionSimpleAudience;

                        // The audience is shown only on the target's human client.
                        if (!universe.IsServer && Client.GetLocalCivilizationID() == target.ID
                            && !target.IsAIControlled())
                        {
                            var eventData =
                                new AudienceEvent.TextContext(actionSimpleAudience.GetRaceFileName(),
                                    actionSimpleAudience.GetLocalizatedRaceFileName(),
                                    actionSimpleAudience.GetLocalizatedOthersRaceName());
                            eventData.SetOthersRacesLocalizatedName(actionSimpleAudience.GetLocalizatedOthersRaceName());

                            var eventDefaultData = new AudienceEvent.AudienceEventData(
                                actionSimpleAudience.GetEventKey(),
                                actionSimpleAudience.GetTypeKey(),
                                actionSimpleAudience.GetContextKey(), eventData);

                            var messageAudience = new MessageAudienceFrontend(owner, target, eventDefaultData, null);
                            messageAudience.SetForcedCloseAudienceView(
                                actionSimpleAudience.CloseAudienceStageWhenFinish());
                            this.universe.DispatchMessage(messageAudience);
                        }

                        // The warning flags below are set on every universe that runs the action,
                        // not just the client that shows the audience.
                        if (actionSimpleAudience.GetEventKey() == AudienceEvent.EventKey.AUDIENCE_WARNING)
                        {
                            if (actionSimpleAudience.GetContextKey() == AudienceEvent.ContextKey.ENEMIES)
                            {
                                alreadyWarnedDealWithEnemy.Add(target);
                            }
                            else if (actionSimpleAudience.GetContextKey() == AudienceEvent.ContextKey.BIOWEAPONS)
                            {
                                alreadyWarnedBiobombs = true;
                            }
                        }

                        break;

                    case ActionType.ActionPlayerDeal:
                        var actionPlayerDeal = action as ActionPlayerDeal;

                        // Stays null when the action is neither a proposition nor a response.
                        Deal diplomaticEvent = null;
                        if (actionPlayerDeal.IsDealProposition())
                        {
                            // A proposition only builds a deal for display, with the target as
                            // sender; nothing is applied.
                            diplomaticEvent = new Deal(target, owner);
                            diplomaticEvent.AddItems(actionPlayerDeal.offer, Deal.ItemSide.Offer);
                            diplomaticEvent.AddItems(actionPlayerDeal.demand, Deal.ItemSide.Demand);
                        }
                        else if (actionPlayerDeal.IsDealResponse())
                        {
                            // A response is applied as acceptance or rejection on every universe
                            // that runs it.
                            diplomaticEvent = new Deal(universe, owner, target,
                                actionPlayerDeal.offer.Union(actionPlayerDeal.demand).ToList());
                            if (actionPlayerDeal.Accepted())
                                OnDealAccepted(diplomaticEvent);
                            else if (actionPlayerDeal.Declined())
                                OnDealRejected(diplomaticEvent);
                        }

                        // Only the owner's client gets the notification.
                        if (!universe.IsServer && Client.GetLocalCivilizationID() == owner.ID)
                        {
                            var notification = new NotificationPlayerDeal(diplomaticEvent, actionPlayerDeal.IsDealResponse(),
                                actionPlayerDeal.Accepted());
                            this.owner.AppendNotification(notification);
                        }

                        break;
                    case ActionType.ActionBreakPact:
                        var actionBreakPact = action as ActionBreakPact;

                        // The deal is looked up by ID among active deals; an unknown ID logs an
                        // error and stops.
                        var dealForBreak =
                            GetActiveDeals().FirstOrDefault(m => m.ID == actionBreakPact.GetDealID());

                        if (dealForBreak == null)
                        {
                            var errorMsg = "[Relationship] Error! Try to Broke DealItem type: [{0}] from non existing Deal id: [{1}] on Relationship: [{2}]";
                            errorMsg = StringEnrichment.Format(errorMsg, actionBreakPact.GetPactType().ToString(),
                                actionBreakPact.GetDealID().ToString(), this.ToString());

                            Client.LogError(errorMsg);
                            return;
                        }

                        // An item the owner sent is preferred. Failing that, a target's item of
                        // the same type may be broken only when it is symmetric.
                        var currentDealItem = dealForBreak.GetItems()
                            .Where(m => m.fromID == owner.ID && m.GetType() == actionBreakPact.GetPactType())
                            .FirstOrDefault();

                        if (currentDealItem == null)
                        {
                            currentDealItem = GetActiveDealItems(actionBreakPact.GetPactType(), target.ID).FirstOrDefault();

                            if (currentDealItem != null && !currentDealItem.isSymmetric)
                            {
                                var warnMsg = "[StageAudienceView] Can not Broke a non Symmetric DealItem: [{0}] from target: [{1}]. Return!";
                                warnMsg = StringEnrichment.Format(warnMsg, currentDealItem.ToString(), target.ToString());
                                Client.LogError(warnMsg);
                                return;
                            }
                        }

                        // The breaker comes from the action and may be either side.
                        var breakerCiv =
                            universe.GetCivilizationByID(actionBreakPact.GetBreakerID()) as
                                MajorCivilization;

                        // When both lookups return nothing, the break is ignored.
                        if (currentDealItem == null)
                            return;

                        // Only the type is passed on, and BreakOwnerDealItem repeats the search
                        // across all active deals.
                        this.BreakOwnerDealItem(currentDealItem.GetType(), breakerCiv);
                        break;
                }
            }
            else
            {
                Debug.LogError("Relationship Run, action = null");
            }
        }

        #endregion

        /// <summary>
        /// Runs on the proposer's relationship, so the owner's view of the rejecting target records
        /// each rejection.
        /// </summary>
        private void OnDealRejected(Deal rejectedDeal)
        {
            if (rejectedDeal == null)
            {
                Debug.LogError(this.ToString() + ": An accept deal action provided an ID that does not belong to a valid deal");
                return;
            }

            // The deal is told that the target rejected it before any disposition is logged.
            rejectedDeal.OnRejected(target);

            // A refused cease-fire adds the configured fatigue to the owner.
            if (rejectedDeal.HasItemCeaseFire())
            {
                AffectOwnerFatigueAgainstTarget(FATIGUE_CEASE_FIRE_NEGATIVE_ANSWER);
            }

            // A refused warning records one specific reason and skips the per-item reasons.
            if (rejectedDeal.IsEspionageWarning())
            {
                AffectDisposition(DispositionChangeReason.DEAL_REJECTED_NOT_SPIES, 1, 0);
            }
            else if (rejectedDeal.IsSettlementWarning())
            {
                AffectDisposition(DispositionChangeReason.DEAL_REJECTED_NOT_COLONIZE, 1, 0);
            }
            else
            {
                // Every item logs its own entry, so a three-item deal records three rejections.
                foreach (var dealItem in rejectedDeal.GetItems())
                {
                    DispositionChangeReason reason;

                    if (dealItem is NonAggressionPact)
                    {
                        reason = DispositionChangeReason.REJECTED_NON_AGGRESSION_PACT;
                    } else if (dealItem is DefensivePact)
                    {
                        reason = DispositionChangeReason.REJECTED_DEFENSIVE_PACT;
                    } else if (dealItem is OffensivePact)
                    {
                        reason = DispositionChangeReason.REJECTED_OFFENSIVE_PACT;
                    } else if (dealItem is OpenBorders)
                    {
                        reason = DispositionChangeReason.REJECTED_OPEN_BORDERS;
                    } else if (dealItem is AcceptEmbassy)
                    {
                        reason = DispositionChangeReason.REJECTED_ACCEPT_EMBASSY;
                    } else if (dealItem is TradeTreaty)
                    {
                        reason = DispositionChangeReason.REJECTED_TRADE_TREATY;
                    } else if (dealItem is ResearchTreaty)
                    {
                        reason = DispositionChangeReason.REJECTED_RESEARCH_TREATY;
                    } else
                    {
                        reason = DispositionChangeReason.DEAL_REJECTED_GENERIC;
                    }

                    AffectDisposition(reason, 1, 0);
                }
            }

            // Rejected deals go straight to history and never join the active list.
            RegistryToDealItemHistory(rejectedDeal);
        }

        /// <summary>
        /// Runs on the proposer's relationship once the target has accepted. Effects are applied
        /// once per item, and disposition goes to whoever receives each item.
        /// </summary>
        private void OnDealAccepted(Deal negotiatedDeal)
        {
            if (negotiatedDeal == null)
            {
                Debug.LogError(this.ToString() +": An accept deal action provided an ID that does not belong to a valid deal");
                return;
            }

            // Only the proposer's relationship may apply a deal; any other sender is refused.
            if (negotiatedDeal.sender.ID != owner.ID)
            {
                Debug.LogError(this.ToString()+": OnDealAccepted: Sender is not the owner!");
                return;
            }

            // A deal that no longer validates is aborted before it is stored, with each item's
            // unavailable reason logged; it is not archived either.
            if (!negotiatedDeal.Validate())
            {
                var reasons = string.Empty;
                var dealUnavailableItems = negotiatedDeal.GetItems().ToList();
                for (var i = 0; i < dealUnavailableItems.Count(); i++)
                {
                    reasons = reasons + dealUnavailableItems[i].GetUnavailableLegend(this) + "\n";
                }

                Client.LogWarning(this.ToString() + " OnDealAccepted(): Deal: " + negotiatedDeal.ToString() + " ID: " + negotiatedDeal.ID + " is not valid anymore! Aborting...");
                Client.LogWarning("UnavailableReasons: " + reasons);
                return;
            }

            // The shared list makes the deal active from both directions at once.
            GetActiveDeals().Add(negotiatedDeal);

            List<string> techForUser = new List<string>();
            List<string> techForTarget = new List<string>();

            foreach (var dealItem in negotiatedDeal.GetItems())
            {
                // Each side is resolved from the item's IDs, so effects run the right way
                // whichever side sent the item.
                var itemOwner = dealItem.fromID == owner.ID ? owner : target;
                var itemTarget = dealItem.toID == owner.ID ? owner : target;
                dealItem.ApplyImmediateEffect(itemOwner, itemTarget);

                // Tech trades are gathered per receiving side so each side gets one notification.
                if (dealItem is TechAppTrade)
                {
                    var techKey = (dealItem as TechAppTrade).GetTechAppKey();
                    if (dealItem.toID == owner.ID)
                    {
                        techForUser.Add(techKey);
                    }
                    else
                    {
                        techForTarget.Add(techKey);
                    }
                }

                // Items with length 0 expire right after their effect; once no item in the deal is
                // active, ExpireDealItem moves the deal to history.
                if (dealItem.Length == 0)
                {
                    ExpireDealItem(dealItem);
                }

                // Refreshed inside the loop so the open-borders flags follow each item as it takes
                // effect.
                RefreshHasOpenBorders();

                DispositionChangeReason reason;
                if (dealItem is OpenBorders)
                {
                    reason = DispositionChangeReason.NEW_OPEN_BORDERS;
                } else if (dealItem is NonAggressionPact)
                {
                    reason = DispositionChangeReason.NEW_NON_AGGRESSION_PACT;
                } else if (dealItem is AcceptEmbassy)
                {
                    reason = DispositionChangeReason.NEW_ACCEPT_EMBASSY;
                } else if (dealItem is DefensivePact)
                {
                    reason = DispositionChangeReason.NEW_DEFENSIVE_PACT;
                } else if (dealItem is TradeTreaty)
                {
                    reason = DispositionChangeReason.NEW_TRADE_TREATY;
                } else if (dealItem is ResearchTreaty)
                {
                    reason = DispositionChangeReason.NEW_RESEARCH_TREATY;
                } else
                {
                    reason = DispositionChangeReason.NEW_ITEM_EXCHANGED;
                }

                // Symmetric items affect both views. An item received by the owner logs in this
                // relationship; one received by the target logs in the inverse. Credits given by
                // the owner therefore raise the target's log with NEW_ITEM_EXCHANGED.
                if (dealItem.isSymmetric)
                {
                    AffectDispositionMutually(reason);
                }
                else if (dealItem.toID == owner.ID)
                {
                    AffectDisposition(reason, 1, 0);
                }
                else if (dealItem.toID == target.ID)
                {
                    GetInverseRelationship().AffectDisposition(reason, 1, 0);
                }
            }

            // Other AI civilizations that know both parties hear of the deal after its effects
            // apply.
            AdviseToAllAIPlayersForThisDeal(negotiatedDeal);

            // The message names only the first tech, while all keys go to the notification as user
            // keys.
            if (techForUser.Count > 0)
            {
                var notificationValues = new[]
                {
                    SerializedData<TechApplication>.Get(techForUser.First()).GetName()
                };
                var notification = new NotificationScripted(
                    SerializedData<global::Backend.Notifications.NotificationType>.Get(
                        "notification_trade_tech"), null, notificationValues);
                notification.SetUserKeys(techForUser);
                owner.AppendNotification(notification);
            }

            if (techForTarget.Count > 0)
            {
                var notificationValues = new[]
                {
                    SerializedData<TechApplication>.Get(techForTarget.First()).GetName()
                };
                var notification = new NotificationScripted(
                    SerializedData<global::Backend.Notifications.NotificationType>.Get(
                        "notification_trade_tech"), null, notificationValues);
                notification.SetUserKeys(techForTarget);
                target.AppendNotification(notification);
            }

            // Fleets and both empires are refreshed, because items such as open borders or
            // colonies change what they show.
            universe.DispatchMessage(new MessageRefreshFleets());
            universe.DispatchMessage(new MessageRefreshEmpire(owner.ID));
            universe.DispatchMessage(new MessageRefreshEmpire(target.ID));

            // Each accepted deal counts once toward the trade achievement for both sides.
            owner.OnAchievementEvent(AchievementEventType.TRADE, 1);
            target.OnAchievementEvent(AchievementEventType.TRADE, 1);
        }

        private void AdviseToAllAIPlayersForThisDeal(Deal deal)
        {
            // Only the server tells AI players about deals.
            if (!universe.IsServer)
                return;
            
            foreach (var meetCiv in universe.LiveMajorCivs)
            {
                // A civilization is told only when it has relationships with both owner and
                // target.
                if (meetCiv.IsAIControlled() && meetCiv.GetRelationshipWith(owner) != null &&
                    meetCiv.GetRelationshipWith(target) != null)
                {
                    var aiplayer = universe.GetAIPlayerFor(meetCiv);
                    if (aiplayer != null)
                        aiplayer.OnKnownCivilizationsMakeDeal(deal);
                }
            }
        }

        #region Working with current values (turn based)
        
        /// <summary>
        /// Sums the decayed value of every log entry, then clamps it to [-1, 1]. At turn 12,
        /// entries of 0.3 with rate 0 and -0.5 from turn 10 with rate 0.1 give 0.3 - 0.5 / 1.21,
        /// about -0.113.
        /// </summary>
        public float GetCurrentDisposition()
        {
            float currentDisposition = this.dispositionChangeLog.Sum(m => m.GetNetValue(this.universe.turn));

            // Each call writes a debug log line, including calls made during per-turn processing.
            Client.UCPDebugLog("Relationship::GetDisposition::" + this.owner.Name + "::" + this.target.Name + "::" + currentDisposition.ToString(),"Diplomacy");
            
            return Math.Max(Math.Min(currentDisposition, 1), -1);
        }

        /// <summary>
        /// Unclamped sum for one reason, used to rank reasons for display.
        /// </summary>
        public float GetCurrentDisposition(DispositionChangeReason reason)
        {
            return this.dispositionChangeLog.Where(m=> m.reason == reason).Sum(m => m.GetNetValue(this.universe.turn));
        }

        /// <summary>
        /// Positive changes are scaled by the bias's positive factor and negative ones by its
        /// negative factor: 0.1 with a positive factor of 1.5 becomes 0.15. Zero stays zero.
        /// </summary>
        public float ApplyRacialBias(float dispositionChange)
        {
            if (dispositionChange == 0)
                return 0;

            var racialBias = GetRacialBias();

            if (dispositionChange > 0)
                dispositionChange *= racialBias.positiveFactor;
            else
                dispositionChange *= racialBias.negativeFactor;

            return dispositionChange;
        }

        /// <summary>
        /// Both directions get the same reason and pitch; each then applies its own bias,
        /// multipliers and decay, so the logged amounts can differ.
        /// </summary>
        public void AffectDispositionMutually(DispositionChangeReason type, float pitch = 1)
        {
            AffectDisposition(type, pitch, 0);
            GetInverseRelationship().AffectDisposition(type, pitch, 0);
        }

        /// <summary>
        /// Turns a configured base event into a log entry: weight times pitch, then racial bias,
        /// the target's diplomacy perk and leader bonus, difficulty for AI toward humans, and a
        /// decay rate set by personality. A reason missing from the table logs an error and adds
        /// neither entry nor fatigue.
        /// </summary>
        public void AffectDisposition(DispositionChangeReason type, float pitch = 1, int fatigue = 0, bool dispatch = true)
        {
            DispositionChangeBaseEvent baseEvent = null;
            if (dispositionChangeBaseEvents.ContainsKey(type))
            {
                baseEvent = dispositionChangeBaseEvents[type];
            }
            else
            {
                Debug.LogError("Aborting AffectDisposition: Could not find DispositionChangeBaseEvent: " + type.ToString());
                return;
            }

            var weightedEvent = new DispositionChange();
            weightedEvent.turn = universe.turn;
            weightedEvent.amount = ApplyRacialBias(baseEvent.weight * pitch);

            // The leader bonus is read as a percentage: 10 becomes 0.1.
            var generalBonusValue = target.GetGeneralLeaderBonusValue(LeaderBonus.TYPE_DISPOSITION) / 100f;

            // Perk and bonus enlarge gains and shrink losses: with perk 0.2 and bonus 0.1, +0.1
            // becomes 0.13 and -0.1 becomes -0.07.
            if (weightedEvent.amount > 0)
                weightedEvent.amount *= (1 + (float)target.GetRacialPerkValue("perk_diplomacy_improved_effects") + generalBonusValue);
            else
                weightedEvent.amount *= (1 - (float)target.GetRacialPerkValue("perk_diplomacy_improved_effects") - generalBonusValue);

            // An AI judging a human has gains divided and losses multiplied by its difficulty
            // multiplier: at 1.25, +0.1 becomes 0.08 and -0.1 becomes -0.125.
            if (owner.IsAIControlled() && !target.IsAIControlled())
            {
                if (weightedEvent.amount > 0)
                    weightedEvent.amount *= 1 / owner.GetDifficultyMultiplier(Civilization.DifficultyMultiplierType.DISPOSITION);
                else
                    weightedEvent.amount *= owner.GetDifficultyMultiplier(Civilization.DifficultyMultiplierType.DISPOSITION);
            }

            weightedEvent.reason = type;

            // Higher gratitude or resentment lowers the decay rate, so the memory lasts longer. A
            // base rate of 0.1 stays 0.1 with gratitude 0.5 and drops to 0.05 with gratitude 1.5.
            weightedEvent.discountRate = baseEvent.discountRate;
            if (weightedEvent.amount > 0)
            {
                weightedEvent.discountRate /= 0.5f + owner.personality.grateful;
                // The target's multiplier slows the decay of good entries and speeds the decay of
                // bad ones when above 1.
                weightedEvent.discountRate /=  target.GetDispositionDiscountRateMultiplier();
            }
            else
            {
                weightedEvent.discountRate /= 0.5f + owner.personality.resentful;
                weightedEvent.discountRate *=  target.GetDispositionDiscountRateMultiplier();
            }
            
            dispositionChangeLog.Add(weightedEvent);

            Client.UCPDebugLog("Relationship::AffectDisposition::" + this.owner.Name + "::" + this.target.Name + "::" + type.ToString() + "::" + weightedEvent.amount.ToString(),"Diplomacy");

            // Applied even when fatigue is 0, which leaves the counter unchanged.
            this.AffectOwnerFatigueAgainstTarget(fatigue);
            
            // Per-turn processing passes false and dispatches once at the end, so the AI is not
            // called once for each entry.
            if (dispatch)
            {
                DispatchOnDispositionChanged();
            }
        }

        private void DispatchOnDispositionChanged()
        {
            // Only the server's AI for the owner is told about disposition changes.
            if (universe.IsServer && owner.HasAIPlayer())
                universe.GetAIPlayerFor(owner).OnDispositionChanged(target);
        }

        public bool IsOwnerFatiguedAgainstTarget()
        {
            return fatigue > 0;
        }

        /// <summary>
        /// Negative differences are allowed; the result is floored at zero.
        /// </summary>
        public void AffectOwnerFatigueAgainstTarget(int difference)
        {
            this.fatigue += difference;
            if (fatigue < 0)
                fatigue = 0;
        }
        
        #endregion

        #region Available Deals Lists

        /// <summary>
        /// Offers nothing during war. Each warning is offered unless the target already has an
        /// active promise of that kind.
        /// </summary>
        public List<DealItem> GetAvailableDeclarations()
        {
            var deals = new List<DealItem>();

            if (!isAtWar)
            {
                var espionageWarningIsActive = this.GetActiveDealItems<EspionageWarning>().Where(m => m.fromID == this.target.id).FirstOrDefault();

                if (espionageWarningIsActive == null)
                    deals.Add(new EspionageWarning());

                var settlementWarningIsActive = this.GetActiveDealItems<SettlementWarning>().Where(m => m.fromID == this.target.id).FirstOrDefault();

                if (settlementWarningIsActive == null)
                    deals.Add(new SettlementWarning());
            }

            return deals;
        }

        /// <summary>
        /// Returns fresh template items for the negotiation screen. The repulse-treaties perk on
        /// either side removes trade and research treaties, GMF shares, star charts, open borders,
        /// defensive pacts and prisoner exchange.
        /// </summary>
        public List<DealItem> GetAllPropositions()
        {
            var dealItens = new List<DealItem>();

            {
                PlanetaryResourceType[] resourceTypes;
                var repulse_treaties = false;

                if ((bool) owner.GetRacialPerkValue("perk_diplomacy_repulse_treaties") ||
                    (bool) target.GetRacialPerkValue("perk_diplomacy_repulse_treaties"))
                    repulse_treaties = true;

                dealItens.Add(new CreditsPayment());
                dealItens.Add(new LongTermPayment());

                if (!repulse_treaties)
                {
                    dealItens.Add(new GMFSharesExchange());
                    dealItens.Add(new ShareStarCharts());
                }

                dealItens.Add(new AcceptEmbassy(owner, target));

                if (!repulse_treaties)
                {
                    dealItens.Add(new TradeTreaty(owner, target));
                    dealItens.Add(new ResearchTreaty(owner, target));
                }

                dealItens.Add(new TechAppTrade(owner, target));
                dealItens.Add(new NonAggressionPact());

                if (!repulse_treaties)
                {
                    dealItens.Add(new OpenBorders());
                }

                dealItens.Add(new OffensivePact());
                
                if (!repulse_treaties)
                {
                    dealItens.Add(new DefensivePact());
                }

                dealItens.Add(new GiveColony());

                if (!repulse_treaties)
                {
                    dealItens.Add(new PrisonerExchange());
                }
                
                // One resource exchange is added for each configured resource type marked
                // tradeable.
                SerializedData<PlanetaryResourceType>.ToArray(out resourceTypes);
                foreach (var resourceType in resourceTypes)
                {
                    if (!resourceType.isTradeable) continue;
                    dealItens.Add(new TradeableResourceExchange(resourceType));
                }

                // VotePact is offered only in single player with diplomatic victory on and a valid
                // galactic council.
                if(!repulse_treaties && NetworkLayer.Get().IsSinglePlayer() && Client.GetUniverse().IsVictoryConditionEnabled(Universe.VictoryType.Diplomatic)
                    && Client.GetUniverse().galacticCouncil != null && Client.GetUniverse().galacticCouncil.IsValid())
                dealItens.Add(new VotePact(owner, target));
            }

            return dealItens;
        }

        #endregion

        #region Diplomacy Status and Changes

        /// <summary>
        /// Sets this side's flag and the hostile bit on both civilizations. The inverse flag is not
        /// touched here, which is why StartWar calls this on both relationships.
        /// </summary>
        public void SetWarState(bool isAtWar)
        {
            this.isAtWar = isAtWar;
            owner.hostiles.Set(target.index, isAtWar);
            target.hostiles.Set(owner.index, isAtWar);
        }

        public bool IsAtWar
        {
            get { return this.isAtWar; }
        }

        /// <summary>
        /// True whenever not at war and not allied, so peace and truce also count as neutral.
        /// </summary>
        public bool IsNeutral
        {
            get { return !isAtWar && !this.IsAllied; }
        }
        /// <summary>
        /// An active defensive pact makes the pair allied, unless they are at war.
        /// </summary>
        public bool IsAllied
        {
            get { return !isAtWar && this.GetActiveDealItems().Any(m => m is DefensivePact); }
        }
        
        /// <summary>
        /// Checks in order: dead target gives INVALID, then war, then alliance, then a
        /// non-aggression pact for PEACE, then a running cease-fire for TRUCE, else NEUTRAL. A pair
        /// with both a defensive pact and a non-aggression pact reads ALLIED.
        /// </summary>
        public DiplomaticStatus GetDiplomaticStatus()
        {
            if (!target.IsAlive)
            {
                return DiplomaticStatus.INVALID;
            }

            var diplomaticStatus = DiplomaticStatus.NEUTRAL;

            if (IsAtWar)
            {
                diplomaticStatus = DiplomaticStatus.ATWAR;
            }
            else if (IsAllied)
            {
                diplomaticStatus = DiplomaticStatus.ALLIED;
            }
            else if (HasNonAggressionPact())
            {
                diplomaticStatus = DiplomaticStatus.PEACE;
            }
            else if (CeaseFireRemainingTurns() > 0)
            {
                diplomaticStatus = DiplomaticStatus.TRUCE;
            }

            return diplomaticStatus;
        }

        internal float GetIncomingLongTermPayments()
        {
            // Sums per-turn amounts of long-term payments the owner receives.
            return this.GetActiveDealItems().Where(m => m is LongTermPayment && m.toID == this.owner.ID).Sum(m =>
                (m as LongTermPayment).perTurnValue);
        }

        internal float GetOutgoingLongTermPayments()
        {
            // Sums per-turn amounts of long-term payments the owner pays.
            return this.GetActiveDealItems().Where(m => m is LongTermPayment && m.fromID == this.owner.ID).Sum(m =>
                (m as LongTermPayment).perTurnValue);
        }

        internal float GetTradeTreatyIncome()
        {
            // Trade treaty reward for the owner this turn, summed over all active treaties.
            return this.GetActiveDealItems().Where(m => m is TradeTreaty).Sum(m =>
                (m as TradeTreaty).GetCurrentTurnReward(this.owner));
        }

        internal float GetResearchTreatyIncome()
        {
            // Spreads each research treaty's reward evenly over its length: 100 over 20 turns
            // counts as 5 per turn.
            return this.GetActiveDealItems().Where(m => m is ResearchTreaty).Sum(m =>
                (m as ResearchTreaty).reward / (m as ResearchTreaty).Length);
        }

        /// <summary>
        /// Sends a demand-only deal asking the target to stop spying. It becomes the REPEAT
        /// proposal when memory shows the target rejected or accepted a similar warning before.
        /// </summary>
        public void WarnOffEspionage(int spiesDiscoveredCount = 1)
        {
            var deal = new Deal(owner, target);
            var espionageWarning = new EspionageWarning();
            espionageWarning.SetSpiesDiscoverdCount(spiesDiscoveredCount);
            deal.AddItem(espionageWarning, Deal.ItemSide.Demand);

            var reason = DealProposalType.ESPIONAGE_WARNING;

            if (MemoryTargetRejectSimilarDeal(deal) > 0 || MemoryTargetAcceptSimilarDealOnPast(deal))
            {
                reason = DealProposalType.ESPIONAGE_WARNING_REPEAT;
            }

            OfferDeal(reason, deal);
        }

        /// <summary>
        /// Same flow as the espionage warning, with a settlement promise as the demand.
        /// </summary>
        public void WarnOffSettlement(bool repeated = false)
        {
            var deal = new Deal(owner, target);
            deal.AddItem(new SettlementWarning(), Deal.ItemSide.Demand);
            var reason = DealProposalType.SETTLEMENT_WARNING;

            if (MemoryTargetRejectSimilarDeal(deal) > 0 || MemoryTargetAcceptSimilarDealOnPast(deal))
            {
                reason = DealProposalType.SETTLEMENT_WARNING_REPEAT;
            }

            OfferDeal(reason, deal);
        }

        public void DiscoverRivalMission(Mission foiledMission)
        {
            // Records missions the owner has uncovered; entries are never removed in this type.
            discoveredMissions.Add(foiledMission);
        }

        public bool HasAcceptEmbassy()
        {
            // True when the owner has accepted the target's embassy, that is, when the owner sent
            // the AcceptEmbassy item.
            return GetActiveDealItems().Any(m => m is AcceptEmbassy && m.fromID == this.owner.ID);
        }
        public bool HasOpenBorders()
        {
            return hasOpenBorders;

        }

        public bool HasPromisedNoEspionage()
        {
            // True when the owner has promised not to spy, that is, when the owner sent the
            // EspionageWarning item.
            return GetActiveDealItems().Any(deal => deal is EspionageWarning && deal.fromID == this.owner.ID);
        }

        public bool HasDefensivePact()
        {
            // The checks below look at items from either sender and match subclasses too, since
            // they use "is".
            return this.GetActiveDealItems().Any(m => m is DefensivePact);
        }

        public bool HasResearchTreaty()
        {
            return this.GetActiveDealItems().Any(m => m is ResearchTreaty);
        }

        public bool HasNonAggressionPact()
        {
            return this.GetActiveDealItems().Any(m => m is NonAggressionPact);
        }

        public bool HasTradeTreaty()
        {
            return this.GetActiveDealItems().Any(m => m is TradeTreaty);
        }

        public bool HasTruce()
        {
            // Any active CeaseFire item counts, even one whose turns have run out but which has
            // not been expired yet.
            return this.GetActiveDealItems().Any(m => m is CeaseFire);
        }

        /// <summary>
        /// A defensive pact counts as open borders; otherwise the flag follows an OpenBorders item
        /// sent by that direction's owner. Both directions are refreshed, so the inverse
        /// relationship must exist.
        /// </summary>
        public void RefreshHasOpenBorders()
        {
            this.hasOpenBorders =
                this.HasDefensivePact() || this.GetActiveDealItems(typeof(OpenBorders)).Any(m => m.fromID == owner.ID);
            this.GetInverseRelationship().hasOpenBorders = this.GetInverseRelationship().HasDefensivePact() ||
                                                           this.GetInverseRelationship()
                                                               .GetActiveDealItems(typeof(OpenBorders))
                                                               .Any(m => m.fromID == target.ID);
        }

        #endregion

        public bool OwnerPromiseNotColonize()
        {
            // Each promise check below filters by sender, so owner and target promises stay apart.
            return this.GetActiveDealItems<SettlementWarning>().Any(m => m.fromID == owner.ID);
        }

        public bool TargetPromiseNotColonize()
        {
            return this.GetActiveDealItems<SettlementWarning>().Any(m => m.fromID == target.ID);
        }

        public bool OwnerPromiseNotSpy()
        {
            return this.GetActiveDealItems<EspionageWarning>().Any(m => m.fromID == owner.ID);
        }

        public bool TargetPromiseNotSpy()
        {
            return this.GetActiveDealItems<EspionageWarning>().Any(m => m.fromID == target.ID);
        }

        public bool TargetPromiseVote()
        {
            return this.GetActiveDealItems<VotePact>().Any(m => m.fromID == target.ID);
        }

        public IEnumerable<Deal> GetOffensivePacts()
        {
            return this.GetActiveDeals().Where(m => m.HasItemOffensivePact());
        }

        /// <summary>
        /// Obtains the Defensive Pact Remaining of this relationship
        /// </summary>
        /// <returns>Turns Remaining. 0 If there is no remaining turns</returns>
        public int DefensivePactRemainingTurns()
        {
            // SingleOrDefault expects at most one active defensive pact and throws on two. With
            // length 30, signed on turn 10, at turn 25 this returns 15.
            var defensivePact = this.GetActiveDealItems().Where(m => m is DefensivePact).SingleOrDefault();

            if (defensivePact == null)
                return 0;

            return defensivePact.Length - (this.universe.turn - defensivePact.GetSigningTurn());
        }

        /// <summary>
        /// Obtains the CeaseFire Remaining of this relationship
        /// </summary>
        /// <returns>Turns Remaining. 0 If there is no remaining turns</returns>
        public int CeaseFireRemainingTurns()
        {
            // Exact type match, so subclasses of CeaseFire are not counted; like the pact above,
            // it throws if two are active.
            var cessastionofFirePact = this.GetActiveDealItems().Where(m => m.GetType() == typeof(CeaseFire)).SingleOrDefault();

            if (cessastionofFirePact == null)
                return 0;

            return cessastionofFirePact.Length - (this.universe.turn - cessastionofFirePact.GetSigningTurn());
        }
        
        public void OfferDeal(DealProposalType type, Deal deal)
        {
            // Splits the deal into its offer and demand lists; the Deal object itself is not sent.
            OfferDeal(type, deal.GetOffer(), deal.GetDemand());
        }

        public void OfferDeal(DealProposalType type, IEnumerable<DealItem> offer, IEnumerable<DealItem> demand)
        {
            // When the server says the human target needs a diplomacy lock, the owner's AI locks
            // itself against that target.
            if (owner.HasAIPlayer() && Server.Get().ShouldLockForDiplomacy(this.target.player))
            {
                universe.GetAIPlayerFor(owner).PushAILock(target.ID);
            }

            // Sent to the inverse relationship, which is why ProposeDeal handling treats its owner
            // as the receiver.
            this.owner.SendP2P(this.target, new ActionProposeDeal(this.GetInverseRelationship(), type, offer, demand));
        }

        /// <summary>
        /// Decides whether an attack needs a war declaration first. A non-aggression or defensive
        /// pact always does; otherwise only a settlement owned by the target does.
        /// </summary>
        public bool AttackImpliesWarDeclaration(Settlement targetSettlement)
        {
            if (IsAtWar)
                return false;

            if (HasNonAggressionPact() || HasDefensivePact())
            {
                return true;
            }

            if (targetSettlement == null)
                return false;

            // An unfinished node development on a star where its owner has no colony does not
            // count as the target's ground, so attacking it needs no declaration.
            if (targetSettlement is NodeDevelopment &&
                ((NodeDevelopment) targetSettlement).IsConstructionNotFinished() &&
                !targetSettlement.Placement.GetStar().GetColonies().Any(m =>
                    m.Owner.ID == targetSettlement.Owner.ID))
                return false;

            return targetSettlement.Owner == target;
        }

        internal bool SendWarDeclaration(WarDeclarationInformation warDeclarationInformation)
        {

            // Clients may not declare for AI civilizations, and the server declares for humans
            // only when automatic.
            if (!universe.IsServer && owner.IsAIControlled())
            {
                Debug.LogError("T"+this.universe.turn+" DeclareWar from Client on an AI-controlled civ, aborting: " + this.ToString());
                return false;
            }

            bool isAutomatic = false;
            if (warDeclarationInformation != null)
                isAutomatic = warDeclarationInformation.isAutomaticDeclaration();

            if (universe.IsServer && !owner.IsAIControlled() && !isAutomatic)
            {
                Debug.Log("T"+this.universe.turn+" non-automatic DeclareWar from Server on a human-controlled civ, aborting: " + this.ToString());
                return false;
            }

            if (!CanDeclareWar())
            {
                Debug.LogError(this.ToString() + " - Trying to declare war to a civilization with whom I cannot declare a war!");
                return false;
            }

            Debug.Log("T"+this.universe.turn+" " +this.ToString()+" DeclareWar correctly called: " + this.ToString());

            // The server fills a missing reason from the owner's AI.
            if (universe.IsServer && owner.HasAIPlayer() && warDeclarationInformation != null &&
                warDeclarationInformation.type == WarDeclarationType.INVALID)
            {
                warDeclarationInformation.type = universe.GetAIPlayerFor(owner).GetWarDeclarationReason(target);
            }

            var declarationAction = new ActionDeclareWar(this, warDeclarationInformation);
            // The server runs the action and broadcasts it; a client sends it unless it is
            // automatic. The return value only says the action was issued.
            if (universe.IsServer)
            {
                Server.Get().RunAndBroadcast(declarationAction);
            }
            else if(!isAutomatic)
            {
                Client.Send(declarationAction);
            }

            return true;
        }


        #region Keep Pact Promises

        /// <summary>
        /// Asks the target, as a demand-only deal, to honour the defensive pact against the given
        /// attackers. The same server and client gating applies, and two humans never get this
        /// request.
        /// </summary>
        internal void RequestKeepPromiseDefensivePact(int[] attackersID)
        {
            if (!universe.IsServer && owner.IsAIControlled())
            {
                Debug.Log("T" + universe.turn + " RequestKeepPromiseDefensivePact from Client on an AI-controlled civ, aborting: " + this.ToString());
                return;
            }

            if (universe.IsServer && !owner.IsAIControlled())
            {
                Debug.Log("T" + universe.turn + " RequestKeepPromiseDefensivePact from Server on a human-controlled civ, aborting: " + this.ToString());
                return;
            }

            if(!owner.IsAIControlled() && !target.IsAIControlled())
            {
                Debug.Log("T" + universe.turn + " RequestKeepPromiseDefensivePact from Human to an human-controlled civ, aborting: " + this.ToString());
                return;
            }

            Debug.Log("T" + universe.turn + " RequestKeepPromiseDefensivePact correctly called: " + this.ToString());

            List<DealItem> myDemand = new List<DealItem>();

            var keepPromiseDefensivePact = new KeepPromiseDefensivePact();
            keepPromiseDefensivePact.SetAttackers(attackersID);
            
            myDemand.Add(keepPromiseDefensivePact);
            
            // An empty offer list makes this a pure demand.
            OfferDeal(DealProposalType.INVALID, new List<DealItem>(), myDemand);
        }

        /// <summary>
        /// Same gating as the defensive request, without the human-to-human exclusion.
        /// </summary>
        internal void RequestKeepPromiseOffensivePact(MajorCivilization other)
        {
            if (!universe.IsServer && owner.IsAIControlled())
            {
                Debug.Log("T" + universe.turn + " RequestKeepPromiseOffensivePact from Client on an AI-controlled civ, aborting: " + this.ToString());
                return;
            }

            if (universe.IsServer && !owner.IsAIControlled())
            {
                Debug.Log("T" + universe.turn + " RequestKeepPromiseOffensivePact from Server on a human-controlled civ, aborting: " + this.ToString());
                return;
            }

            Debug.Log("T" + universe.turn + " RequestKeepPromiseOffensivePact correctly called: " + this.ToString());

            List<DealItem> myDemand = new List<DealItem>();
            myDemand.Add(new KeepPromiseOffensivePact(other.ID));
            OfferDeal(DealProposalType.INVALID, new List<DealItem>(), myDemand);
        }

        #endregion

        #region Espionage

        /// <summary>
        /// All owner colonies except the main colony and the capital, which are never offered.
        /// </summary>
        public Colony[] GetOwnerTradeableColonies()
        {
            var tradeableColonyList = new List<Colony>();
            tradeableColonyList.AddRange(owner.colonies);
            tradeableColonyList.Remove(owner.GetMainColony());

            if (owner.capitalColony != null) tradeableColonyList.Remove(owner.capitalColony);

            return tradeableColonyList.ToArray();
        }

        /// <summary>
        /// Uses only colonies the owner knows of that the target still holds, then drops the
        /// target's main colony.
        /// </summary>
        public Colony[] GetTargetTradeableColonies()
        {
            var tradeableColonyList = owner.GetKnownSettlements().OfType<KnownColonyData>()
                .Where(settlement => settlement is KnownColonyData &&
                                                  settlement.owner == target &&
                                                  target.colonies.Contains(settlement.SettlementBase as Colony))
                .Cast<KnownColonyData>().ToList();

            tradeableColonyList.RemoveAll(knownColony =>
                knownColony.ColonyBase == this.target.GetMainColony());

            return tradeableColonyList.Select(knownColony => knownColony.ColonyBase).ToArray();
        }

        public SpyAgent[] GetCapturedAgents()
        {
            // Agents the owner has captured from the target.
            return owner.GetCapturedAgents(target);
        }
        #endregion

        public DiplomaticTone GetDiplomaticTone()
        {
            return diplomaticTone;
        }

        /// <summary>
        /// Runs only on the owner's client: focuses the camera on the contact, plays the
        /// first-contact effect and opens the introduction audience.
        /// </summary>
        internal void IssueGreetings(IPositionScanner trigger, IPositionDetectable detected)
        {
            if (universe.IsServer)
                return;

            if (Client.GetLocalCivilizationID() != owner.ID)
                return;

            var selectableFleetIDList = new List<int>();
            if (trigger != null)
                selectableFleetIDList.Add(trigger.GetID());
            if (detected != null)
                selectableFleetIDList.Add(detected.GetID());

            // Fleets are focused directly; settlements are focused on their placement.
            if (detected is Fleet)
            {
                universe.DispatchMessage(new MessageCameraFocuser(detected as Fleet, selectableFleetIDList));
                universe.DispatchMessage(new MessageFirstContactBling(detected as Fleet, selectableFleetIDList));
            }
            else if (detected is Settlement)
            {
                universe.DispatchMessage(new MessageCameraFocuser((detected as Settlement).Placement,
                    selectableFleetIDList));
                universe.DispatchMessage(new MessageFirstContactBling((detected as Settlement).Placement,
                    selectableFleetIDList));
            }
            if (Client.GetLocalCivilizationID() == owner.ID)
                universe.DispatchMessage(new MessageAudienceFrontend(target, owner,
                    AudienceEvent.EventKey.AUDIENCE_INTRODUCTION,
                    AudienceEvent.ContextKey.DEFAULT, trigger, null));
        }

        /// <summary>
        /// Breaks one active item of a type: the owner's first, or a symmetric one from the target.
        /// The wronged side's relationship reacts, and items that depend on the broken type are
        /// broken in turn.
        /// </summary>
        public void BreakOwnerDealItem(Type dealItemType, MajorCivilization breakerMajorCivilization)
        {
            var dealItem = GetActiveDealItems(dealItemType, owner.ID).FirstOrDefault();

            if (dealItem == null)
            {
                dealItem = GetActiveDealItems(dealItemType, target.ID).FirstOrDefault();

                // A target's item that is not symmetric can only be broken by the target, so this
                // stops.
                if (dealItem != null && !dealItem.isSymmetric)
                {
                    var warnMsg = "[StageAudienceView] Can not Broke a non Symmetric DealItem: [{0}] from target: [{1}]. Return!";
                    warnMsg = StringEnrichment.Format(warnMsg, dealItem.ToString(), target.ToString());
                    Client.LogError(warnMsg);
                    return;
                }
            }

            if (dealItem == null)
                return;

            // The item is marked broken first so the parent deal's activity check below sees it.
            dealItem.OnItemBroken(breakerMajorCivilization);

            var parentDeal =
                this.GetActiveDeals().FirstOrDefault(m => m.ID == dealItem.GetDealParentID());

            // The deal moves to history once none of its items is active.
            if (parentDeal != null && !parentDeal.IsActive())
            {
                GetActiveDeals().Remove(parentDeal);
                RegistryToDealItemHistory(parentDeal);
            }

            // The relationship of the side that did not break the pact reacts to it.
            if (breakerMajorCivilization.ID == owner.ID)
            {
                GetInverseRelationship().OnPactBroken(dealItem);
            }
            else if (breakerMajorCivilization.ID == target.ID)
            {
                OnPactBroken(dealItem);
            }

            // Dependants are collected first because breaking them changes the active list during
            // the loop. Each is broken through the relationship whose owner sent it.
            List<DealItem> cascadeBreakableDealItem = new List<DealItem>();
            foreach (var dealActiveItem in GetActiveDealItems())
            {
                if (dealActiveItem.GetParentDealItemType().Contains(dealItemType))
                {
                    cascadeBreakableDealItem.Add(dealActiveItem);
                }
            }

            for (var i = 0; i < cascadeBreakableDealItem.Count; i++)
            {
                if (cascadeBreakableDealItem[i].fromID == owner.ID)
                {
                    this.BreakOwnerDealItem(cascadeBreakableDealItem[i].GetType(), breakerMajorCivilization);
                }
                else if (cascadeBreakableDealItem[i].fromID == target.ID)
                {
                    this.GetInverseRelationship().BreakOwnerDealItem(cascadeBreakableDealItem[i].GetType(),
                        breakerMajorCivilization);
                }
            }

            // Open borders can end through any of the breaks above, so both directions are
            // refreshed last.
            RefreshHasOpenBorders();
        }

        /// <summary>
        /// Breaks the first active item again and again until none are left, with the owner named
        /// breaker each time. Ending the loop depends on each break leaving its item inactive.
        /// </summary>
        private void OwnerBreakAllActiveDealItems()
        {
            while (this.GetActiveDealItems().FirstOrDefault() != null)
            {
                var dealItem = this.GetActiveDealItems().FirstOrDefault();

                if (dealItem.fromID == this.owner.ID)
                {
                    this.BreakOwnerDealItem(dealItem.GetType(), this.owner);
                }
                else if (dealItem.fromID == this.target.ID)
                {
                    this.GetInverseRelationship().BreakOwnerDealItem(dealItem.GetType(), this.owner);
                }
            }
        }

        /// <summary>
        /// Runs on the wronged side's relationship. Long-standing pacts hurt more: pitch is the
        /// turns since signing with a floor of 50, so a pact signed on turn 10 and broken on turn
        /// 100 uses 90, while one signed on turn 90 uses 50.
        /// </summary>
        public void OnPactBroken(DealItem brokenDealItem)
        {
            if (universe.IsServer && owner.HasAIPlayer())
                universe.GetAIPlayerFor(owner).OnPactBroken(this, brokenDealItem);

            // Only defensive, non-aggression, embassy and open-borders breaks use this pitch; the
            // others use 1.
            var dispositionAdjust = Math.Max(50, universe.turn - brokenDealItem.GetSigningTurn());

            if (brokenDealItem is DefensivePact)
            {
                AffectDisposition(DispositionChangeReason.BREAK_DEFENSIVE_PACT, dispositionAdjust, 0);
            }
            else if (brokenDealItem is OffensivePact)
            {
                AffectDisposition(DispositionChangeReason.BREAK_OFFENSIVE_PACT, 1, 0);
            }
            else if (brokenDealItem is NonAggressionPact)
            {
                AffectDisposition(DispositionChangeReason.BREAK_NON_AGGRESSION_PACT, dispositionAdjust, 0);
            }
            else if (brokenDealItem is SettlementWarning)
            {
                AffectDisposition(DispositionChangeReason.BREAK_PROMISE_NON_SETTLEMENT, 1, 0);
            }
            else if (brokenDealItem is EspionageWarning)
            {
                AffectDisposition(DispositionChangeReason.BREAK_PROMISE_NON_SPY, 1, 0);
            }
            else if (brokenDealItem is AcceptEmbassy)
            {
                AffectDisposition(DispositionChangeReason.BREAK_ACCEPT_EMBASSY, dispositionAdjust, 0);
            }
            else if (brokenDealItem is OpenBorders)
            {
                AffectDisposition(DispositionChangeReason.BREAK_OPEN_BORDERS, dispositionAdjust, 0);
            }
            else if (brokenDealItem is VotePact)
            {
                AffectDisposition(DispositionChangeReason.BREAK_VOTE_PACT, 1, 0);
            }

            // Fatigue is added to this relationship's owner, the side that was wronged.
            AffectOwnerFatigueAgainstTarget(FATIGUE_BREAK_ALLIANCE);
        }

        public override string ToString()
        {
            return "Rel["+ this.owner.Name + "->" + this.target.Name + "]";
        }

        #region Deal History Queries

        /// <summary>
        /// Returns the turn of the first logged entry, in log order, with any listed reason inside
        /// a window; entries from the current turn are skipped, and -1 means none. At turn 50,
        /// offset 2 and range 10 check turns 38 to 48.
        /// </summary>
        private int CheckReasonInDispositionChanges(int memoryTurnsRange, int turnsOffset, params DispositionChangeReason[] reasons)
        {
            for (var i = 0; i < dispositionChangeLog.Count; i++)
            {
                for (var j = 0; j < reasons.Length; j++)
                {
                    var change = dispositionChangeLog[i];
                    if (change.reason != reasons[j] || change.turn == universe.turn)
                        continue;

                    var changeTurn = change.turn;
                    if (changeTurn >= universe.turn - turnsOffset - memoryTurnsRange &&
                        changeTurn <= universe.turn - turnsOffset)
                        return changeTurn;
                }
            }

            return -1;
        }

        public IEnumerable<Deal> GetExpiredDealsInHistory(int memoryTurnsRange = -1)
        {
            // A non-positive range becomes the lower bound itself, so -1 admits every turn. At
            // turn 50 with range 30, deals expired on turns 20 to 50 qualify.
            var minTurn = memoryTurnsRange > 0 ? universe.turn - memoryTurnsRange : memoryTurnsRange;
            return GetDealHistory().Where(m =>
                m.AllDealItemsAreExpired() && m.GetExpiredTurn() <= universe.turn && m.GetExpiredTurn() >= minTurn);
        }

        public IEnumerable<Deal> GetAcceptedDealsInDealHistory(int memoryTurnsRange = -1)
        {
            // Accepted means at least one item was not rejected; the window uses the creation
            // turn.
            var minTurn = memoryTurnsRange > 0 ? universe.turn - memoryTurnsRange : memoryTurnsRange;
            return GetDealHistory().Where(m =>
                !m.AllDealItemsAreRejected() && m.GetTurnCreated() <= universe.turn && m.GetTurnCreated() >= minTurn);
        }

        public Deal GetLastPureDemandByAccepter(MajorCivilization accepter)
        {
            // Scans active deals from the newest position back, skipping warnings, and returns the
            // first pure demand accepted by the given civilization.
            for (var i = sharedData.deals.Count - 1; i >= 0; i--)
            {
                var deal = sharedData.deals[i];
                if (accepter.ID == deal.receiver.ID && deal.IsPureDemand() && !deal.IsEspionageWarning() &&
                    !deal.IsSettlementWarning())
                    return deal;
            }

            return null;
        }

        public IEnumerable<Deal> GetAcceptedDealsInDealHistoryByAccepter(MajorCivilization accepter, int memoryTurnsRange = -1)
        {
            return GetAcceptedDealsInDealHistory(memoryTurnsRange).Where(m => m.receiver.ID == accepter.ID);
        }

        public IEnumerable<Deal> GetBrokeDealsInDealHistory(int memoryTurnsRange = -1)
        {
            // Same window rule as above, using the turn an item was broken.
            var minTurn = memoryTurnsRange > 0 ? universe.turn - memoryTurnsRange : memoryTurnsRange;
            return GetDealHistory().Where(m =>
                m.AnyDealItemBroken() && m.GetBrokenTurn() <= universe.turn && m.GetBrokenTurn() >= minTurn);
        }

        public IEnumerable<Deal> GetRejectedDealsInDealHistory(int memoryTurnsRange = -1)
        {
            // A non-negative range keeps deals ended within that many turns of now; a negative
            // range keeps all fully rejected deals.
            if (memoryTurnsRange >= 0)
            {
                return GetDealHistory().Where(m =>
                    memoryTurnsRange > 0 && universe.turn - m.GetTerminatedTurn() <= memoryTurnsRange &&
                    m.AllDealItemsAreRejected());
            }

            return GetDealHistory().Where(m => m.AllDealItemsAreRejected());
        }

        public IEnumerable<Deal> GetRejectedDealsInDealHistoryByRejecter(Civilization rejecter, int memoryTurnsRange = -1)
        {
            return GetRejectedDealsInDealHistory(memoryTurnsRange).Where(m => m.receiver.ID == rejecter.ID);
        }

        /// <summary>
        /// Latest creation turn of any deal the owner sent, active or archived, with turnMet as the
        /// fallback when there is none.
        /// </summary>
        public int GetLastDiplomaticContactInitiatedByOwner()
        {
            var lastActiveContact = turnMet;
            var lastHistoryContact = turnMet;

            if (GetActiveDeals() != null)
            {
                lastActiveContact = GetActiveDeals().Where(m => m.sender.ID == owner.ID)
                    .Select(m => m.GetTurnCreated()).DefaultIfEmpty(turnMet).Max();
            }

            if (GetDealHistory() != null)
            {
                lastHistoryContact = GetDealHistory().Where(m => m.sender.ID == owner.ID)
                    .Select(m => m.GetTurnCreated()).DefaultIfEmpty(turnMet).Max();
            }

            return Math.Max(lastActiveContact, lastHistoryContact);
        }

        /// <summary>
        /// Prefers an active settlement promise from the target, then one the target broke, then
        /// one it rejected, and returns its creation turn, or -1 when none exists.
        /// </summary>
        public int GetLastSettlementWarningTurn()
        {
            var activeWarning = this.GetActiveDealItems<SettlementWarning>().FirstOrDefault(m => m.fromID == target.ID);
            var brokenWarning = this.GetDealItemInDealHistory<SettlementWarning>(DealItem.DealItemStatus.BROKEN)
                .FirstOrDefault(m => m.breakerID == target.ID);
            var rejectedWarning = this.GetDealItemInDealHistory<SettlementWarning>(DealItem.DealItemStatus.REJECTED)
                .FirstOrDefault(m => m.rejecterID == target.ID);

            var lastTurn = -1;
            if (activeWarning != null)
                lastTurn = activeWarning.turnCreated;
            else if (brokenWarning != null)
                lastTurn = brokenWarning.turnCreated;
            else if (rejectedWarning != null)
                lastTurn = rejectedWarning.turnCreated;

            return lastTurn;
        }

        #endregion

        #region Memory

        public int GetMemoryTurnRate()
        {
            // Both values come from the shared memory settings, not from this relationship.
            return memoryTurnsRange;
        }

        public float GetMinWeightTolerance()
        {
            return minWeightTolerance;
        }

        /// <summary>
        /// Looks the event up in the global table; a missing name is logged and gives null, which
        /// every caller turns into a weight of 0.
        /// </summary>
        public MemoryEvent GetMemoryEvent(string memoryEventName)
        {
            MemoryEvent memoryEvent = null;
            if (memoryEvents.ContainsKey(memoryEventName))
                memoryEvent = memoryEvents[memoryEventName];
            else
                Debug.Log("[RelationShip] Race: " + owner.race.key + " not contains Memory Event: " + memoryEventName);

            return memoryEvent;
        }

        public float MemoryOwnerAttack(int memoryTurnsRange, bool includeCurrentTurn = true)
        {
            return MemoryWasAttacked(owner, memoryTurnsRange, includeCurrentTurn);
        }

        public float MemoryTargetAttack(int memoryTurnsRange, bool includeCurrentTurn = true)
        {
            return MemoryWasAttacked(target, memoryTurnsRange, includeCurrentTurn);
        }

        /// <summary>
        /// Finds the last battle in the shared war log, within range, where the given civilization
        /// attacked. With includeCurrentTurn false, an attack on this turn gives 0 at once.
        /// </summary>
        private float MemoryWasAttacked(MajorCivilization majorCivilization, int memoryTurnsRange, bool includeCurrentTurn = true)
        {
            var memoryEvent = GetMemoryEvent("wasAttacked");
            if (memoryEvent == null)
            {
                Debug.Log("[RelationShip] Race: " + owner.race.filename + " not contains Memory Events in RaceType.yaml! Memory condition return 0.0f");
                return 0f;
            }

            var lastAttackTurn = -1;
            var lastAttack = GetWarLog().SelectMany(m => m.battleLog)
                .Where(m => universe.turn - m.turn <= memoryTurnsRange)
                .LastOrDefault(m => m.attacker.ID == majorCivilization.ID);

            if (lastAttack != null)
            {
                if (!includeCurrentTurn && universe.turn == lastAttack.turn)
                    return 0f;

                lastAttackTurn = lastAttack.turn;
            }

            return GetMemoryWeight(memoryEvent.weight, memoryEvent.discountRate, lastAttackTurn, universe.turn);
        }

        public float MemoryOwnerAttackAndCauseWar(int memoryTurnsRange)
        {
            return MemoryAttackAndCauseWar(owner, memoryTurnsRange);
        }

        public float MemoryTargetAttackAndCauseWar(int memoryTurnsRange)
        {
            return MemoryAttackAndCauseWar(target, memoryTurnsRange);
        }

        /// <summary>
        /// Uses the last war, ignoring cold wars, started by the given civilization, however long
        /// ago.
        /// </summary>
        private float MemoryAttackAndCauseWar(MajorCivilization majorCivilization, int memoryTurnsRange)
        {
            var memoryEvent = GetMemoryEvent("wasAttacked");
            if (memoryEvent == null)
            {
                Debug.Log("[RelationShip] Race: " + owner.race.filename + " not contains Memory Events in RaceType.yaml! Memory condition return 0.0f");
                return 0f;
            }

            var warTurn = -1;
            var lastWar = GetWarLog().LastOrDefault(m => !m.IsColdWar() && m.attacker.ID == majorCivilization.ID);
            if (lastWar != null)
                warTurn = lastWar.turnInitiated;

            return GetMemoryWeight(memoryEvent.weight, memoryEvent.discountRate, warTurn, universe.turn);
        }

        public float MemoryOwnerBetray(int memoryTurnsRange)
        {
            return MemoryBetray(owner, memoryTurnsRange);
        }

        public float MemoryTargetBetray(int memoryTurnsRange)
        {
            return MemoryBetray(target, memoryTurnsRange);
        }

        /// <summary>
        /// Only broken promises count: spy and settlement warnings, kept-pact promises and vote
        /// pacts. The last one the given civilization broke within range is used.
        /// </summary>
        private float MemoryBetray(MajorCivilization majorCivilization, int memoryTurnsRange)
        {
            var weight = 0f;
            var memoryEvent = GetMemoryEvent("wasBetrayed");
            if (memoryEvent == null)
            {
                Debug.Log("[RelationShip] Race: " + owner.race.filename + " not contains Memory Events in RaceType.yaml! Memory condition return 0.0f");
                return 0f;
            }

            var promiseTypes = new[]
            {
                typeof(EspionageWarning), typeof(SettlementWarning), typeof(KeepPromiseDefensivePact),
                typeof(KeepPromiseOffensivePact), typeof(VotePact)
            };

            var brokenPromise = GetDealItemInDealHistory(DealItem.DealItemStatus.BROKEN, memoryTurnsRange)
                .Where(m => m.breakerID == majorCivilization.ID && promiseTypes.Contains(m.GetType()))
                .LastOrDefault();

            if (brokenPromise != null)
                weight = GetMemoryWeight(memoryEvent.weight, memoryEvent.discountRate, brokenPromise.turnTerminated, universe.turn);

            return weight;
        }

        public float MemoryOwnerProvokePreviousWar(int memoryTurnsRange)
        {
            return MemoryProvokePreviousWar(owner, memoryTurnsRange);
        }

        public float MemoryTargetProvokePreviousWar(int memoryTurnsRange)
        {
            return MemoryProvokePreviousWar(target, memoryTurnsRange);
        }

        /// <summary>
        /// Uses the last non-cold war the civilization started within range; a war started this
        /// turn gives 0.
        /// </summary>
        private float MemoryProvokePreviousWar(MajorCivilization majorCivilization, int memoryTurnsRange)
        {
            var memoryEvent = GetMemoryEvent("wasDeclaredWar");
            if (memoryEvent == null)
            {
                Debug.Log("[RelationShip] Race: " + owner.race.filename + " not contains Memory Events in RaceType.yaml! Memory condition return 0.0f");
                return 0f;
            }

            var weight = 0f;
            var lastWar = GetWarLog().LastOrDefault(m =>
                m.attacker.ID == majorCivilization.ID && !m.IsColdWar() &&
                universe.turn - m.turnInitiated <= memoryTurnsRange);

            if (lastWar != null && lastWar.turnInitiated < universe.turn)
                weight = GetMemoryWeight(memoryEvent.weight, memoryEvent.discountRate, lastWar.turnInitiated, universe.turn);

            return weight;
        }

        public float MemoryOwnerBrokeDealAtCurrentTurn(Type[] excludedDealItemType = null)
        {
            return MemoryBrokeDealItem(owner, 0, excludedDealItemType);
        }

        public float MemoryTargetBrokeDealAtCurrentTurn(Type[] excludedDealItemType = null)
        {
            return MemoryBrokeDealItem(target, 0, excludedDealItemType);
        }

        public float MemoryOwnerBrokeDealItem(int memoryTurnsRange, Type[] excludedDealItemType = null)
        {
            return MemoryBrokeDealItem(owner, memoryTurnsRange, excludedDealItemType);
        }

        public float MemoryTargetBrokeDealItem(int memoryTurnsRange, Type[] excludedDealItemType = null)
        {
            return MemoryBrokeDealItem(target, memoryTurnsRange, excludedDealItemType);
        }

        /// <summary>
        /// Uses the last broken item within range whose breaker is the given civilization, skipping
        /// excluded types.
        /// </summary>
        private float MemoryBrokeDealItem(MajorCivilization majorCivilization, int memoryTurnsRange, Type[] excludedDealItemType = null)
        {
            var memoryEvent = GetMemoryEvent("dealBroken");
            if (memoryEvent == null)
            {
                Debug.Log("[RelationShip] Race: " + owner.race.filename + " not contains Memory Events in RaceType.yaml! Memory condition return 0.0f");
                return 0f;
            }

            var weight = 0f;
            DealItem brokenItem;
            if (excludedDealItemType != null && excludedDealItemType.Length > 0)
            {
                brokenItem = GetDealItemInDealHistory(DealItem.DealItemStatus.BROKEN, memoryTurnsRange)
                    .Where(m => m.breakerID == majorCivilization.ID && !excludedDealItemType.Contains(m.GetType()))
                    .LastOrDefault();
            }
            else
            {
                brokenItem = GetDealItemInDealHistory(DealItem.DealItemStatus.BROKEN, memoryTurnsRange)
                    .Where(m => m.breakerID == majorCivilization.ID)
                    .LastOrDefault();
            }

            if (brokenItem != null)
                weight = GetMemoryWeight(memoryEvent.weight, memoryEvent.discountRate, brokenItem.turnTerminated, universe.turn);

            return weight;
        }

        public float MemoryOwnerBrokeDealAttacking(int memoryTurnsRange)
        {
            return MemoryBrokeDealAttacking(owner, memoryTurnsRange);
        }

        public float MemoryTargetBrokeDealAttacking(int memoryTurnsRange)
        {
            return MemoryBrokeDealAttacking(target, memoryTurnsRange);
        }

        /// <summary>
        /// Looks for a broken item whose end turn equals the start of the last non-cold war, that
        /// is, a deal broken by going to war.
        /// </summary>
        private float MemoryBrokeDealAttacking(MajorCivilization majorCivilization, int memoryTurnsRange)
        {
            var memoryEvent = GetMemoryEvent("dealBroken");
            if (memoryEvent == null)
            {
                Debug.Log("[RelationShip] Race: " + owner.race.filename + " not contains Memory Events in RaceType.yaml! Memory condition return 0.0f");
                return 0f;
            }

            var weight = 0f;
            var lastWar = GetWarLog().LastOrDefault(m => !m.IsColdWar());
            if (lastWar != null)
            {
                var lastWarTurnInitiated = lastWar.turnInitiated;
                var brokenItem = GetDealItemInDealHistory(DealItem.DealItemStatus.BROKEN, memoryTurnsRange)
                    .FirstOrDefault(m => m.turnTerminated == lastWarTurnInitiated);

                if (brokenItem != null)
                    weight = GetMemoryWeight(memoryEvent.weight, memoryEvent.discountRate, brokenItem.turnTerminated, universe.turn);
            }

            return weight;
        }

        /// <summary>
        /// Uses the last expired item that did not end this turn; if the given deal contains that
        /// item, it searches again without it. The weight decays from the item's signing turn.
        /// </summary>
        public float MemoryHasExpiredDealItems(int memoryTurnsRange, Deal deal = null)
        {
            var memoryEvent = GetMemoryEvent("hasDoneDeals");
            if (memoryEvent == null)
            {
                Debug.Log("[RelationShip] Race: " + owner.race.filename + " not contains Memory Events in RaceType.yaml! Memory condition return 0.0f");
                return 0f;
            }

            var weight = 0f;
            var expiredDealItem = GetDealItemInDealHistory(DealItem.DealItemStatus.EXPIRED, memoryTurnsRange)
                .LastOrDefault(m => m.turnTerminated != universe.turn);

            if (deal != null && deal.GetItems().Contains(expiredDealItem))
            {
                var excludedItem = expiredDealItem;
                expiredDealItem = GetDealItemInDealHistory(DealItem.DealItemStatus.EXPIRED, memoryTurnsRange)
                    .Where(m => !ReferenceEquals(m, excludedItem))
                    .LastOrDefault();
            }

            if (expiredDealItem != null)
                weight = GetMemoryWeight(memoryEvent.weight, memoryEvent.discountRate, expiredDealItem.GetSigningTurn(), universe.turn);

            return weight;
        }

        /// <summary>
        /// Compares deals by their most relevant item and skips the deal itself by ID; decay runs
        /// from the similar deal's expiry turn.
        /// </summary>
        public float MemorySimilarDealExpired(Deal deal, int memoryTurnsRange)
        {
            var memoryEvent = GetMemoryEvent("hasDoneSimilarDeal");
            if (memoryEvent == null)
            {
                Debug.Log("[RelationShip] Race: " + owner.race.filename + " not contains Memory Events in RaceType.yaml! Memory condition return 0.0f");
                return 0f;
            }

            var weight = 0f;
            var mostRelevantDealItem = deal.GetMostRelevantDealItem();
            var similarDeal = GetExpiredDealsInHistory(memoryTurnsRange)
                .Where(m => m.GetMostRelevantDealItem().IsSimilar(mostRelevantDealItem) && m.ID != deal.ID)
                .LastOrDefault();

            if (similarDeal != null)
                weight = GetMemoryWeight(memoryEvent.weight, memoryEvent.discountRate, similarDeal.GetExpiredTurn(), universe.turn);

            return weight;
        }

        public bool MemoryOwnerAcceptSimilarDealOnPast(Deal deal)
        {
            return MemoryAcceptSimilarDealOnPast(owner, deal);
        }

        public bool MemoryTargetAcceptSimilarDealOnPast(Deal deal)
        {
            return MemoryAcceptSimilarDealOnPast(target, deal);
        }

        /// <summary>
        /// Any time range counts here; the result is a flag rather than a weight.
        /// </summary>
        private bool MemoryAcceptSimilarDealOnPast(MajorCivilization civ, Deal deal)
        {
            var mostRelevantDealItem = deal.GetMostRelevantDealItem();
            return GetAcceptedDealsInDealHistoryByAccepter(civ)
                .Any(m => m.GetMostRelevantDealItem().IsSimilar(mostRelevantDealItem) && m.ID != deal.ID);
        }

        public float MemoryOwnerRejectSimilarDeal(Deal deal, int memoryTurnsRange = 0)
        {
            return MemoryRejectSimilarDealOnPast(owner, deal, memoryTurnsRange);
        }

        public float MemoryTargetRejectSimilarDeal(Deal deal, int memoryTurnsRange = 0)
        {
            return MemoryRejectSimilarDealOnPast(target, deal, memoryTurnsRange);
        }

        /// <summary>
        /// Uses the last similar deal the given civilization rejected; decay runs from its creation
        /// turn.
        /// </summary>
        private float MemoryRejectSimilarDealOnPast(MajorCivilization civ, Deal deal, int memoryTurnsRange = 0)
        {
            var memoryEvent = GetMemoryEvent("hadRejectedSimilarDeal");
            if (memoryEvent == null)
            {
                Debug.Log("[RelationShip] Race: " + owner.race.filename + " not contains Memory Events in RaceType.yaml! Memory condition return 0.0f");
                return 0f;
            }

            var weight = 0f;
            var mostRelevantDealItem = deal.GetMostRelevantDealItem();
            var similarDeal = GetRejectedDealsInDealHistoryByRejecter(civ, memoryTurnsRange)
                .Where(m => m.GetMostRelevantDealItem().IsSimilar(mostRelevantDealItem) && m.ID != deal.ID)
                .LastOrDefault();

            if (similarDeal != null)
                weight = GetMemoryWeight(memoryEvent.weight, memoryEvent.discountRate, similarDeal.GetTurnCreated(), universe.turn);

            return weight;
        }

        /// <summary>
        /// Non-zero only while the given civilization is the attacker of the ongoing war; decay
        /// runs from the war's start.
        /// </summary>
        public float MemoryDeclareCurrentWar(MajorCivilization civ)
        {
            var memoryEvent = GetMemoryEvent("wasDeclaredWar");
            if (memoryEvent == null)
            {
                Debug.Log("[RelationShip] Race: " + owner.race.filename + " not contains Memory Events in Globals.yaml! Memory condition return 0.0f");
                return 0f;
            }

            var weight = 0f;
            var ongoingWar = GetOngoingWarInfo();
            if (ongoingWar != null && ongoingWar.attacker.ID == civ.ID)
                weight = GetMemoryWeight(memoryEvent.weight, memoryEvent.discountRate, ongoingWar.turnInitiated, universe.turn);

            return weight;
        }

        public float MemoryOwnerDestroyTargetColony(int memoryTurnsRange)
        {
            return MemoryDestroyColony(owner, memoryTurnsRange);
        }

        public float MemoryTargetDestroyOwnerColony(int memoryTurnsRange)
        {
            return MemoryDestroyColony(target, memoryTurnsRange);
        }

        /// <summary>
        /// Takes the last war in which the given civilization destroyed a colony within range, and
        /// weighs its latest such turn.
        /// </summary>
        private float MemoryDestroyColony(MajorCivilization majorCivilization, int memoryTurnsRange)
        {
            if (GetWarLog() == null)
                return 0f;

            var memoryEvent = GetMemoryEvent("colonyDestroyed");
            if (memoryEvent == null)
            {
                Debug.Log("[RelationShip] Race: " + owner.race.filename + " not contains Memory Events in RaceType.yaml! Memory condition return 0.0f");
                return 0f;
            }

            var weight = 0f;
            var war = GetWarLog().LastOrDefault(m =>
                universe.turn - m.LatestTurnWhenDestroyAnyColony(majorCivilization) <= memoryTurnsRange);

            if (war != null)
                weight = GetMemoryWeight(memoryEvent.weight, memoryEvent.discountRate,
                    war.LatestTurnWhenDestroyAnyColony(majorCivilization), universe.turn);

            return weight;
        }

        public float MemoryOwnerUseBioWarfare(int memoryTurnsRange)
        {
            return MemoryUseBioWarfare(owner, memoryTurnsRange);
        }

        public float MemoryTargetUseBioWarfare(int memoryTurnsRange)
        {
            return MemoryUseBioWarfare(target, memoryTurnsRange);
        }

        /// <summary>
        /// Same scheme as colony destruction, using the latest biological bomb use.
        /// </summary>
        private float MemoryUseBioWarfare(MajorCivilization majorCivilization, int memoryTurnsRange)
        {
            if (GetWarLog() == null)
                return 0f;

            var memoryEvent = GetMemoryEvent("wasAttackedBioweapons");
            if (memoryEvent == null)
            {
                Debug.Log("[RelationShip] Race: " + owner.race.filename + " not contains Memory Events in RaceType.yaml! Memory condition return 0.0f");
                return 0f;
            }

            var weight = 0f;
            var war = GetWarLog().LastOrDefault(m =>
                universe.turn - m.LatestTurnWhenUseBiologicalBomb(majorCivilization) <= memoryTurnsRange);

            if (war != null)
                weight = GetMemoryWeight(memoryEvent.weight, memoryEvent.discountRate,
                    war.LatestTurnWhenUseBiologicalBomb(majorCivilization), universe.turn);

            return weight;
        }

        public float MemoryOwnerGiveGift(int memoryTurnsRange)
        {
            return MemoryGiveGift(owner, memoryTurnsRange);
        }

        public float MemoryTargetGiveGift(int memoryTurnsRange)
        {
            return MemoryGiveGift(target, memoryTurnsRange);
        }

        /// <summary>
        /// Only gift deals the given civilization sent that have expired count; decay runs from the
        /// deal's creation turn.
        /// </summary>
        private float MemoryGiveGift(MajorCivilization majorCivilization, int memoryTurnsRange)
        {
            var memoryEvent = GetMemoryEvent("receivedGift");
            if (memoryEvent == null)
            {
                Debug.Log("[RelationShip] Race: " + owner.race.filename + " not contains Memory Events in RaceType.yaml! Memory condition return 0.0f");
                return 0f;
            }

            var weight = 0f;
            var giftDeal = GetExpiredDealsInHistory(memoryTurnsRange)
                .LastOrDefault(m => m.IsGift() && m.sender.ID == majorCivilization.ID);

            if (giftDeal != null)
                weight = GetMemoryWeight(memoryEvent.weight, memoryEvent.discountRate, giftDeal.GetTurnCreated(), universe.turn);

            return weight;
        }

        public float MemoryOwnerHonoredOffensivePact(int memoryTurnsRange)
        {
            return MemoryHonoredOffensivePact(owner, memoryTurnsRange);
        }

        public float MemoryTargetHonoredOffensivePact(int memoryTurnsRange)
        {
            return MemoryHonoredOffensivePact(target, memoryTurnsRange);
        }

        /// <summary>
        /// Counts kept offensive-pact promises that have expired and whose receiver is the given
        /// civilization.
        /// </summary>
        private float MemoryHonoredOffensivePact(MajorCivilization majorCivilization, int memoryTurnsRange)
        {
            var memoryEvent = GetMemoryEvent("hasHonoredOffPact");
            if (memoryEvent == null)
            {
                Debug.Log("[RelationShip] Race: " + owner.race.filename + " not contains Memory Events in RaceType.yaml! Memory condition return 0.0f");
                return 0f;
            }

            var weight = 0f;
            DealItem keptPromise = this.GetDealItemInDealHistory<KeepPromiseOffensivePact>(DealItem.DealItemStatus.EXPIRED, memoryTurnsRange)
                .LastOrDefault(m => m.toID == majorCivilization.ID);

            if (keptPromise != null)
                weight = GetMemoryWeight(memoryEvent.weight, memoryEvent.discountRate, keptPromise.GetSigningTurn(), universe.turn);

            return weight;
        }

        public float MemoryOwnerHonoredDefensivePact(int memoryTurnsRange)
        {
            return MemoryHonoredDefensivePact(owner, memoryTurnsRange);
        }

        public float MemoryTargetHonoredDefensivePact(int memoryTurnsRange)
        {
            return MemoryHonoredDefensivePact(target, memoryTurnsRange);
        }

        /// <summary>
        /// Same as the offensive case, for kept defensive-pact promises.
        /// </summary>
        private float MemoryHonoredDefensivePact(MajorCivilization majorCivilization, int memoryTurnsRange)
        {
            var memoryEvent = GetMemoryEvent("hasHonoredDefPact");
            if (memoryEvent == null)
            {
                Debug.Log("[RelationShip] Race: " + owner.race.filename + " not contains Memory Events in RaceType.yaml! Memory condition return 0.0f");
                return 0f;
            }

            var weight = 0f;
            DealItem keptPromise = this.GetDealItemInDealHistory<KeepPromiseDefensivePact>(DealItem.DealItemStatus.EXPIRED, memoryTurnsRange)
                .LastOrDefault(m => m.toID == majorCivilization.ID);

            if (keptPromise != null)
                weight = GetMemoryWeight(memoryEvent.weight, memoryEvent.discountRate, keptPromise.GetSigningTurn(), universe.turn);

            return weight;
        }

        public float MemoryOwnerAcceptPeace(int memoryTurnsRange)
        {
            return MemoryPeaceAccepted(owner, memoryTurnsRange);
        }

        public float MemoryTargetAcceptPeace(int memoryTurnsRange)
        {
            return MemoryPeaceAccepted(target, memoryTurnsRange);
        }

        /// <summary>
        /// Gives 0 during an ongoing war. An active cease-fire deal wins and its last item is used;
        /// otherwise the last cease-fire in history toward the given civilization that was not
        /// rejected.
        /// </summary>
        private float MemoryPeaceAccepted(MajorCivilization majorCivilization, int memoryTurnsRange)
        {
            if (GetOngoingWarInfo() != null)
                return 0f;

            var memoryEvent = GetMemoryEvent("peaceOfferAccepted");
            if (memoryEvent == null)
            {
                Debug.Log("[RelationShip] Race: " + owner.race.filename + " not contains Memory Events in RaceType.yaml! Memory condition return 0.0f");
                return 0f;
            }

            var weight = 0f;
            DealItem peaceItem;
            var activeCeaseFireDeal = GetActiveDeals().LastOrDefault(m => m.HasItemCeaseFire());
            if (activeCeaseFireDeal != null)
            {
                peaceItem = activeCeaseFireDeal.GetItems().LastOrDefault();
            }
            else
            {
                peaceItem = this.GetDealItemInDealHistory<CeaseFire>(memoryTurnsRange)
                    .LastOrDefault(m => m.toID == majorCivilization.ID && m.GetStatus() != DealItem.DealItemStatus.REJECTED);
            }

            if (peaceItem != null)
                weight = GetMemoryWeight(memoryEvent.weight, memoryEvent.discountRate, peaceItem.GetSigningTurn(), universe.turn);

            return weight;
        }

        /// <summary>
        /// True when the owner started the ongoing war, an expired offensive pact or kept defensive
        /// promise was signed on the war's first turn, and the current war still weighs above zero.
        /// </summary>
        public bool MemoryWantApologies(int turn)
        {
            OffensivePact offensivePact = null;
            KeepPromiseDefensivePact keptDefensivePact = null;
            var ownerStartedWar = false;

            var ongoingWarInfo = GetOngoingWarInfo();
            if (ongoingWarInfo != null && ongoingWarInfo.attacker.ID == owner.ID)
            {
                ownerStartedWar = true;
                var relationship = owner.GetRelationshipWith(target);
                offensivePact = relationship.GetDealItemInDealHistory<OffensivePact>(DealItem.DealItemStatus.EXPIRED)
                    .FirstOrDefault(m => m.GetSigningTurn() == ongoingWarInfo.turnInitiated);
                keptDefensivePact = relationship.GetDealItemInDealHistory<KeepPromiseDefensivePact>(DealItem.DealItemStatus.EXPIRED)
                    .FirstOrDefault(m => m.GetSigningTurn() == ongoingWarInfo.turnInitiated);
            }

            return ownerStartedWar && (offensivePact != null || keptDefensivePact != null) &&
                   MemoryDeclareCurrentWar(owner) > 0f;
        }

        /// <summary>
        /// Collects the pacts of type T sent to the target, active or expired, and takes the
        /// earliest signed. It counts only when at least memoryTurnsRange turns old: at turn 50
        /// with range 30, a pact from turn 15 counts and one from turn 25 does not.
        /// </summary>
        public float MemoryTargetHasAgreedWithPactOnPast<T>(int memoryTurnsRange) where T : DealItem
        {
            var memoryEvent = GetMemoryEvent("hasDoneSimilarDeal");
            if (memoryEvent == null)
            {
                Debug.Log("[RelationShip] Race: " + owner.race.filename + " not contains Memory Events in RaceType.yaml! Memory condition return 0.0f");
                return 0f;
            }

            var weight = 0f;
            var pacts = new List<T>();
            pacts.AddRange(this.GetActiveDealItems<T>().Where(m => m.toID == target.ID));
            pacts.AddRange(this.GetDealItemInDealHistory<T>(DealItem.DealItemStatus.EXPIRED).Where(m => m.toID == target.ID));

            DealItem earliestPact = pacts.OrderByDescending(m => m.GetSigningTurn()).LastOrDefault();

            if (earliestPact != null && earliestPact.GetSigningTurn() < universe.turn &&
                universe.turn - earliestPact.GetSigningTurn() >= memoryTurnsRange)
                weight = GetMemoryWeight(memoryEvent.weight, memoryEvent.discountRate, earliestPact.GetSigningTurn(), universe.turn);

            return weight;
        }

        /// <summary>
        /// The owner forgives when the target's own relationship says an apology is due.
        /// </summary>
        public bool MemoryWantForgiving(int turn)
        {
            return GetInverseRelationship().MemoryWantApologies(turn);
        }

        public bool TargetIsMorePowerful()
        {
            // Compares total scores; a tie counts as not more powerful.
            return target.GetScore().GetTotalScore() > owner.GetScore().GetTotalScore();
        }

        public int GetLastPeaceSignedTurn()
        {
            var lastPeaceTurn = -1;
            // Uses the shared memory window, not a parameter.
            var peaceDeal = GetAcceptedDealsInDealHistory(memoryTurnsRange).LastOrDefault(m => m.HasItemCeaseFire());
            if (peaceDeal != null)
                lastPeaceTurn = peaceDeal.GetTurnCreated();

            return lastPeaceTurn;
        }

        public float GetGrudgeFactor()
        {
            return GetRacialBias().grudgeFactor;
        }

        public bool RacesHaveGrudge()
        {
            // A grudge factor above 1 marks a grudge between the races.
            return GetRacialBias().grudgeFactor > 1f;
        }

        public bool TargetIsOathBreaker()
        {
            return target.IsOathBreaker();
        }

        /// <summary>
        /// Weight divided by (1 + rate) to the power of turns elapsed; -1 means no event and gives
        /// 0. A weight of 0.7 at rate 0.1 is about 0.435 after 5 turns and falls below the 0.05
        /// tolerance after 28 turns.
        /// </summary>
        private float GetMemoryWeight(float eventWeight, float discountRate, int eventTurn, int universeTurn)
        {
            if (eventTurn == -1)
                return 0f;

            return eventWeight / (float)Math.Pow(1 + discountRate, universeTurn - eventTurn);
        }

        #endregion

        #region War

        /// <summary>
        /// The expiry hook runs only when both IDs resolve to major civilizations. The parent deal
        /// goes to history once none of its items is active.
        /// </summary>
        public void ExpireDealItem(DealItem dealItem)
        {
            var fromCiv = universe.GetCivilizationByID(dealItem.fromID) as MajorCivilization;
            var toCiv = universe.GetCivilizationByID(dealItem.toID) as MajorCivilization;
            if (fromCiv != null && toCiv != null)
                dealItem.OnItemExpired(fromCiv, toCiv);

            var parentDeal = GetActiveDeals().FirstOrDefault(m => m.GetExpiredDealItems().Contains(dealItem));
            if (parentDeal != null && !parentDeal.IsActive())
            {
                GetActiveDeals().Remove(parentDeal);
                RegistryToDealItemHistory(parentDeal);
            }

            RefreshHasOpenBorders();
        }

        /// <summary>
        /// Reuses an ongoing war that is not cold. An ongoing cold war is ended on the given turn
        /// and replaced by a new war.
        /// </summary>
        private WarInfo AddNewWar(int turn, MajorCivilization attacker, MajorCivilization defender)
        {
            var ongoingWar = GetOngoingWarInfo();
            if (ongoingWar != null)
            {
                if (!ongoingWar.IsColdWar())
                    return ongoingWar;

                ongoingWar.EndWar(turn);
            }

            var newWar = new WarInfo(turn, attacker, defender, false);
            GetWarLog().Add(newWar);
            return newWar;
        }

        public WarInfo GetOngoingWarInfo()
        {
            // SingleOrDefault assumes at most one ongoing war per pair in the shared log and
            // throws otherwise.
            return GetWarLog().Where(m => m.IsOngoing()).SingleOrDefault();
        }

        public WarInfo GetOrCreateOngoingWarInfo()
        {
            // Returns the ongoing war, or starts one with the owner as attacker.
            return AddNewWar(universe.turn, owner, target);
        }

        public WarInfo RegistryColdWarInfo(WarEventInfo wareventInfo)
        {
            // Cold wars log hostile events outside a declared war; the event is recorded in the
            // new entry at once.
            var coldWar = new WarInfo(universe.turn, wareventInfo.attacker, wareventInfo.defender, true);
            coldWar.RegistryWarEventInfo(wareventInfo);
            GetWarLog().Add(coldWar);
            return coldWar;
        }

        /// <summary>
        /// Both sides alive, not already at war, and no cease-fire item active.
        /// </summary>
        public bool CanDeclareWar()
        {
            return owner.IsAlive && target.IsAlive && !IsAtWar && !HasTruce();
        }

        /// <summary>
        /// The early return makes repeated calls, such as from the inverse side, do nothing. Order:
        /// both war flags, fatigue, the target's DECLARED_WAR entry with its own fatigue, breaking
        /// all deals, civilization hooks, and finally the war log entry and universe event.
        /// </summary>
        public void StartWar()
        {
            if (IsAtWar)
                return;

            SetWarState(true);
            GetInverseRelationship().SetWarState(true);
            AffectOwnerFatigueAgainstTarget(FATIGUE_WAR_DECLARATION);
            GetInverseRelationship().AffectDisposition(DispositionChangeReason.DECLARED_WAR, 1, FATIGUE_WAR_DECLARATION);
            // Runs after the war flags are set, so everything broken here is already seen as
            // broken during a war.
            OwnerBreakAllActiveDealItems();
            owner.OnWarDeclaration(target);
            owner.IncreaseWarmongerScore();
            target.diplomacy.AddRequestDefenseFromAllies(owner.ID);
            target.OnWarDeclaration(owner);
            AddNewWar(universe.turn, owner, target);
            universe.OnWarDeclared(target, owner);
        }

        #endregion

        #region Disposition Processing

        /// <summary>
        /// Per-turn disposition steps all log with dispatch off; the AI is told once at the end.
        /// </summary>
        private void ProcessDispositionChange()
        {
            ProcessDispositionEnemyFleetsInMyStars();
            ProcessDispositionEnemyFleetsInMyPlanets();
            ProcessDispositionBorderTension();
            ProcessDispositionActiveDeals();
            ProcessDispositionThirdParties();
            ProcessDispositionRelativeScore();
            ProcessDispositionOverstretchColonies();
            DispatchOnDispositionChanged();
        }

        private void ProcessDispositionEnemyFleetsInMyStars()
        {
            // Pitch grows with the owner's territoriality and the fleet count: territoriality 0.5
            // and three fleets give 2 × 0.5 × 3 = 3.
            var fleetWeight = 2f * owner.personality.territoriality;
            // Only counted while the owner is neutral toward the target.
            if (!owner.diplomacy.NeutralTowards(target))
                return;

            var fleetCount = 0;
            foreach (var star in owner.GetColonizedStars())
            {
                // A fleet counts if any of its ships cannot auto-explore, so fleets made only of
                // auto-explorers are ignored.
                fleetCount += star.GetAllFleets().Count(m =>
                    m.owner.ID == target.ID && m.Ships.Any(n => !n.blueprint.CanAutoExplore()));
            }

            if (fleetCount > 0)
                AffectDisposition(DispositionChangeReason.FLEET_IN_MY_STAR, fleetWeight * fleetCount, 0, false);
        }

        /// <summary>
        /// Same rule as for stars, counting target fleets at the owner's colonised planets.
        /// </summary>
        private void ProcessDispositionEnemyFleetsInMyPlanets()
        {
            var fleetWeight = 2f * owner.personality.territoriality;
            if (!owner.diplomacy.NeutralTowards(target))
                return;

            var fleetCount = 0;
            foreach (var colony in owner.Colonies)
            {
                fleetCount += colony.ColonizedPlanet.GetAllFleets().Count(m =>
                    m.owner.ID == target.ID && m.Ships.Any(n => !n.blueprint.CanAutoExplore()));
            }

            if (fleetCount > 0)
                AffectDisposition(DispositionChangeReason.FLEET_IN_MY_PLANET, fleetWeight * fleetCount, 0, false);
        }

        /// <summary>
        /// Logs one entry per target presence in each owner star, then one per presence in each
        /// neighbouring star. A neighbour of two owner stars is counted twice.
        /// </summary>
        private void ProcessDispositionBorderTension()
        {
            if (!owner.diplomacy.NeutralTowards(target))
                return;

            var tension = 2f * owner.personality.territoriality;

            foreach (var star in owner.GetColonizedStars())
            {
                var targetPresence = star.GetMajorCivilizations().Count(m => m.ID == target.ID);
                for (var i = 0; i < targetPresence; i++)
                    AffectDisposition(DispositionChangeReason.BORDER_TENSION_SHARED_SYSTEM, tension, 0, false);
            }

            foreach (var star in owner.GetColonizedStars())
            {
                foreach (var neighbour in star.GetNeighbouringStars(null))
                {
                    var targetPresence = neighbour.GetMajorCivilizations().Count(m => m.ID == target.ID);
                    for (var i = 0; i < targetPresence; i++)
                        AffectDisposition(DispositionChangeReason.BORDER_TENSION_SHARED_ROAD, tension, 0, false);
                }
            }
        }

        /// <summary>
        /// One entry per active item each turn. Open borders and embassies count only when the
        /// owner is the receiver; the other kinds count from either sender.
        /// </summary>
        private void ProcessDispositionActiveDeals()
        {
            foreach (var dealItem in GetActiveDealItems())
            {
                if (dealItem is DefensivePact)
                    AffectDisposition(DispositionChangeReason.ONGOING_DEFENSIVE_PACT, 1, 0, false);
                else if (dealItem is ResearchTreaty)
                    AffectDisposition(DispositionChangeReason.ONGOING_RESEARCH_TREATY, 1, 0, false);
                else if (dealItem is TradeTreaty)
                    AffectDisposition(DispositionChangeReason.ONGOING_TRADE_TREATY, 1, 0, false);
                else if (dealItem is OpenBorders && dealItem.toID == owner.ID)
                    AffectDisposition(DispositionChangeReason.ONGOING_OPEN_BORDERS, 1, 0, false);
                else if (dealItem is AcceptEmbassy && dealItem.toID == owner.ID)
                    AffectDisposition(DispositionChangeReason.ONGOING_EMBASSY, 1, 0, false);
                else if (dealItem is NonAggressionPact)
                    AffectDisposition(DispositionChangeReason.ONGOING_NON_AGGRESSION_PACT, 1, 0, false);
            }
        }

        private void ProcessDispositionRelativeScore()
        {
            // Pitch is the owner's score minus the target's, so its sign flips with who leads;
            // gaps of 0.005 or less are ignored.
            var scoreDifference = (float)owner.GetScore().GetTotalScore() - target.GetScore().GetTotalScore();
            if (Math.Abs(scoreDifference) > 0.005f)
                AffectDisposition(DispositionChangeReason.RELATIVE_SCORE, scoreDifference, 0, false);
        }

        private void ProcessDispositionOverstretchColonies()
        {
            // Targets with two colonies or fewer are never judged overstretched.
            if (target.colonies.Count <= 2)
                return;

            // The reference is the larger of the owner's colony count and the average over all
            // major civilizations. Target 10, owner 3, average 4 gives 2.5; with territoriality
            // 0.5 the limit is 2.0, so the pitch is 1.5.
            var referenceColonyCount = Math.Max(owner.colonies.Count,
                (float)universe.MajorCivilizations.Average(m => m.colonies.Count));
            var overstretch = target.colonies.Count / referenceColonyCount;

            if (overstretch > 2.5f - owner.personality.territoriality)
                AffectDisposition(DispositionChangeReason.EMPIRE_OVERSTRETCH_COLONIES, overstretch - 1f, 0, false);
        }

        #endregion

        /// <summary>
        /// One logged disposition event; its value fades by its own rate from the turn it was
        /// logged.
        /// </summary>
        [GameData]
        public class DispositionChange : IChecksum
        {
            public int turn;
            public float amount;
            public DispositionChangeReason reason;
            public float discountRate; // Represents how quickly this relationship event forgotten over time. 
            
            public DispositionChange()
            {
            }

            private static CheckSum checksum;

            public override string ToString()
            {
                return StringEnrichment.Format("[DispositionChangeOverTurn] Turn: {0}  Disposition Change: {1}  reason: {2} ", this.turn, this.amount, this.reason.ToString());
            }

            /// <summary>
            /// The amount divided by (1 + rate) to the power of turns since logging: 0.2 at rate
            /// 0.1 after 3 turns is about 0.150. A rate of 0 keeps the amount unchanged.
            /// </summary>
            public float GetNetValue(int currentTurn)
            {
                return this.amount / (float)Math.Pow(1 + this.discountRate, currentTurn - this.turn);
            }
            /// <summary>
            /// Built once for all entries; the reason goes in through CS_Reason as its integer
            /// value.
            /// </summary>
            public CheckSum GetChecksumObject()
            {
                if (checksum == null)
                {
                    checksum = new CheckSum();
                    checksum.AddField(this, "turn");
                    checksum.AddField(this, "amount");
                    checksum.AddField(this, "discountRate");
                    checksum.AddMethod(this, "CS_Reason");
                }
                return checksum;
            }

            public int CS_Reason()
            {
                return (int)reason;
            }

            public List<IChecksum> GetSubChecksums()
            {
                return null;
            }

            public string GetChecksumName()
            {
                return "ChangeReason[" + turn + "->" + reason.ToString() + "(" + amount + ")]";
            }
        }

        #region Checksum

        /// <summary>
        /// Identity, number of active deals and current disposition form the relationship's
        /// checksum; deals and log entries are checked as sub-checksums.
        /// </summary>
        public CheckSum GetChecksumObject()
        {
            if (checksum == null)
            {
                checksum = new CheckSum();
                checksum.AddMethod(this, "CS_Owner");
                checksum.AddMethod(this, "CS_Target");
                checksum.AddMethod(this, "CS_DealCount");
                checksum.AddMethod(this, "CS_CurrentDisposition");
            }
            return checksum;
        }

        public int CS_Owner()
        {
            return owner.ID;
        }

        public int CS_Target()
        {
            return target.ID;
        }

        public int CS_DealCount()
        {
            // Counts the shared list, so both directions report the same number.
            return GetActiveDeals().Count;
        }

        public float CS_CurrentDisposition()
        {
            return GetCurrentDisposition();
        }

        /// <summary>
        /// Sub-checksums list active deals first, then each log entry in log order.
        /// </summary>
        public List<IChecksum> GetSubChecksums()
        {
            var checksumObjects = new List<IChecksum>();
            foreach (Deal deal in GetActiveDeals())
            {
                checksumObjects.Add(deal);
            }
            foreach (DispositionChange c in dispositionChangeLog)
            {
                checksumObjects.Add(c);
            }
            return checksumObjects;
        }

        public string GetChecksumName()
        {
            return "Relationship[" + owner.Name + "->" + target.Name + "]";
        }

        #endregion
        #region Serializable Data

        /// <summary>
        /// Loads static settings shared by every relationship. Fatigue values are replaced;
        /// disposition events merge into the table, with a later entry for the same reason
        /// replacing the earlier one; memory settings replace the whole memory table; unknown keys
        /// only warn.
        /// </summary>
        public static void DeSerializeGlobalMapping(QiHe.Yaml.Grammar.Mapping source)
        {
            if (source == null)
            {
                Debug.LogError("Unable to deserialize null mapping");
                return;
            }

            foreach (var entry in source.Entries)
            {
                switch (((QiHe.Yaml.Grammar.Scalar)entry.Key).Text)
                {
                    case "FATIGUE_CEASE_FIRE_NEGATIVE_ANSWER":
                        // Int32.Parse throws on text that is not an integer, which stops the load.
                        FATIGUE_CEASE_FIRE_NEGATIVE_ANSWER = Int32.Parse(entry.Value.ToString());
                        break;
                    case "FATIGUE_WAR_DECLARATION":
                        FATIGUE_WAR_DECLARATION = Int32.Parse(entry.Value.ToString());
                        break;
                    case "FATIGUE_BREAK_ALLIANCE":
                        FATIGUE_BREAK_ALLIANCE = Int32.Parse(entry.Value.ToString());
                        break;
                    case "FATIGUE_DEMAND":
                        FATIGUE_DEMAND = Int32.Parse(entry.Value.ToString());
                        break;
                    case "AI_MAX_TIME_WAIT_HUMAN_RESPONSE_IN_MULTIPLAYER":
                        AI_MAX_TIME_WAIT_HUMAN_RESPONSE_IN_MULTIPLAYER = Int32.Parse(entry.Value.ToString());
                        break;
                    case "dispositionChangeEvents":

                        var items =
                            ((QiHe.Yaml.Grammar.Sequence)entry.Value).Entries;

                        foreach (QiHe.Yaml.Grammar.Mapping item in items)
                        {
                            DispositionChangeBaseEvent dispositionChangeBaseEvent =
                                new DispositionChangeBaseEvent();

                            // An entry with no event key is stored under INITIAL_DISPOSITION.
                            DispositionChangeReason eventReason =
                                DispositionChangeReason.INITIAL_DISPOSITION;

                            foreach (QiHe.Yaml.Grammar.MappingEntry configEntry in item.Entries)
                            {
                                switch (((QiHe.Yaml.Grammar.Scalar)configEntry.Key).Text)
                                {
                                    case "event":
                                        // Enum.Parse throws when the name is not a reason in the
                                        // enum.
                                        eventReason =
                                            (DispositionChangeReason)Enum.Parse(
                                                typeof(DispositionChangeReason),
                                                ((QiHe.Yaml.Grammar.Scalar)configEntry.Value).Text);
                                        break;
                                    case "weight":
                                        dispositionChangeBaseEvent.weight =
                                            Utils.ParseFloat(((QiHe.Yaml.Grammar.Scalar)configEntry.Value).Text);
                                        break;
                                    case "discountRate":
                                        dispositionChangeBaseEvent.discountRate =
                                            Utils.ParseFloat(((QiHe.Yaml.Grammar.Scalar)configEntry.Value).Text);
                                        break;
                                }
                            }

                            // Later entries replace earlier ones for the same reason.
                            if (dispositionChangeBaseEvents.ContainsKey(eventReason))
                                dispositionChangeBaseEvents.Remove(eventReason);
                            dispositionChangeBaseEvents.Add(eventReason, dispositionChangeBaseEvent);
                        }

                        break;
                    case "memory":
                        // Cleared first, so each load replaces every memory event.
                        memoryEvents.Clear();

                        var memoryItems = ((QiHe.Yaml.Grammar.Mapping)entry.Value).Entries;

                        foreach (QiHe.Yaml.Grammar.MappingEntry item in memoryItems)
                        {
                            switch (((QiHe.Yaml.Grammar.Scalar)item.Key).Text)
                            {
                                case "turnsRange":
                                    memoryTurnsRange = Int32.Parse(((QiHe.Yaml.Grammar.Scalar)item.Value).Text);
                                    break;
                                case "minWeightTolerance":
                                    minWeightTolerance =
                                        Utils.ParseFloat(((QiHe.Yaml.Grammar.Scalar)item.Value).Text);
                                    break;
                                case "memoryEvents":
                                    var memoryEventsItems =
                                        ((QiHe.Yaml.Grammar.Sequence)item.Value).Entries;

                                    foreach (QiHe.Yaml.Grammar.Mapping memoryEventsItem in memoryEventsItems)
                                    {
                                        MemoryEvent memoryEvent = new MemoryEvent();
                                        string eventKey = string.Empty;

                                        foreach (QiHe.Yaml.Grammar.MappingEntry configEntry in memoryEventsItem.Entries)
                                        {
                                            switch (((QiHe.Yaml.Grammar.Scalar)configEntry.Key).Text)
                                            {
                                                case "event":
                                                    eventKey =
                                                        ((QiHe.Yaml.Grammar.Scalar)configEntry.Value).Text;
                                                    break;
                                                case "weight":
                                                    memoryEvent.weight =
                                                        Utils.ParseFloat(((QiHe.Yaml.Grammar.Scalar)configEntry.Value)
                                                            .Text);
                                                    break;
                                                case "discountRate":
                                                    memoryEvent.discountRate =
                                                        Utils.ParseFloat(((QiHe.Yaml.Grammar.Scalar)configEntry.Value)
                                                            .Text);
                                                    break;
                                            }
                                        }

                                        // Dictionary.Add throws on a duplicate event name within
                                        // one load.
                                        memoryEvents.Add(eventKey, memoryEvent);
                                    }

                                    break;
                            }
                        }

                        break;

                    case "PLAYER_RACE_DISPOSITION":
                        // Stored as text; GetRacialBias uses it only when not empty.
                        PLAYER_RACE_DISPOSITION = entry.Value.ToString();
                        break;

                    default:
                        Debug.LogWarning("Unknown field " + ((QiHe.Yaml.Grammar.Scalar)entry.Key).Text);
                        break;
                }
            }
        }

        /// <summary>
        /// The defaults, weight 0.7 and rate 0.1, apply to any value the configuration leaves out.
        /// </summary>
        public class MemoryEvent
        {
            public float weight = 0.7f;
            public float discountRate = 0.1f;
        }

        /// <summary>
        /// Defaults for the memory window and tolerance, overwritten by the memory section.
        /// </summary>
        public static int memoryTurnsRange = 30;
        public static float minWeightTolerance = 0.05f;
        public static Dictionary<string, MemoryEvent> memoryEvents = new Dictionary<string, MemoryEvent>();

        /// <summary>
        /// Weight defaults to 0, so an event configured without one logs zero amounts.
        /// </summary>
        public class DispositionChangeBaseEvent
        {
            public float weight;
            public float discountRate = 0.1f;
        }

        public static Dictionary<DispositionChangeReason, DispositionChangeBaseEvent> dispositionChangeBaseEvents =
            new Dictionary<DispositionChangeReason, DispositionChangeBaseEvent>();

        /// <summary>
        /// Listed from worst to best; GetInitialDiplomaticTone never returns THREATENED.
        /// </summary>
        public enum DiplomaticTone
        {
            HATE,
            HOSTILE,
            TENSE,
            GUARDED,
            UNEASE,
            RELAXED,

            CALM,
            AFFABLE,
            FRIENDLY,
            HARMONY,
            
            THREATENED
        }
        
        /// <summary>
        /// Configuration refers to these by name, while CS_Reason hashes their integer values, so
        /// inserting a member shifts every later value in checksums.
        /// </summary>
        public enum DispositionChangeReason
        {
            INITIAL_DISPOSITION,
            // Relative to Position
            BORDER_TENSION_SHARED_SYSTEM,
            BORDER_TENSION_SHARED_ROAD,
            EMPIRE_OVERSTRETCH_CLAIMING,
            EMPIRE_OVERSTRETCH_COLONIES,

            // Ongoing Disposition Affect 
            ONGOING_NON_AGGRESSION_PACT,
            ONGOING_DEFENSIVE_PACT,
            ONGOING_RESEARCH_TREATY,
            ONGOING_TRADE_TREATY,
            ONGOING_OPEN_BORDERS,
            ONGOING_EMBASSY,

            // Relative Disposition: Shared Enemies/Allies and the dispositions of a third party 
            SHARED_ENEMY,
            SHARED_ALLY,
            ENEMY_OF_MY_ALLY,
            ALLY_OF_MY_ENEMY,

            // Dealt with a Enemy
            MADE_DEAL_WITH_ENEMY,

            // Military Threat
            FLEET_IN_MY_STAR,
            FLEET_IN_MY_PLANET,

            // Relative Disposition: difference in influence/power/wealth/tech
            RELATIVE_SCORE,

            // New Colony
            NEW_FOREIGN_COLONY,

            // War stuff
            COLONY_INVADED,
            COLONY_ATTACKED,
            FLEET_ATTACKED_IN_MY_SYSTEM,
            FLEET_ATTACKED_IN_OTHER_SYSTEM,

            // Espionage
            SPY_DISCOVERED,
            SPY_ELIMINATED,

            // Deal things
            GIFT,
            DEMAND,
            DIPLOMATIC_SABOTAGE,

            GALACTIC_COUNCIL_ABSTAIN,
            GALACTIC_COUNCIL_FOR,
            GALACTIC_COUNCIL_AGAINST,

            DEAL_REJECTED_GENERIC,
            DEAL_REJECTED_NOT_SPIES,
            DEAL_REJECTED_NOT_COLONIZE,

            DEMAND_ACCEPTED,
            DEMAND_REJECTED,

            // BrokenPact
            BREAK_NON_AGGRESSION_PACT,
            BREAK_DEFENSIVE_PACT,
            BREAK_OFFENSIVE_PACT,
            BREAK_ACCEPT_EMBASSY,
            BREAK_OPEN_BORDERS,
            BREAK_PROMISE_NON_SETTLEMENT,
            BREAK_PROMISE_NON_SPY,
            BREAK_VOTE_PACT,
            VOTE_PACT_HONORED,

            NEW_NON_AGGRESSION_PACT,
            NEW_DEFENSIVE_PACT,
            NEW_ACCEPT_EMBASSY,
            NEW_OPEN_BORDERS,
            NEW_TRADE_TREATY,
            NEW_RESEARCH_TREATY,

            USE_BIOLOGICAL_BOMBS,
            USE_STELLAR_CONVERTER,

            NEW_ITEM_EXCHANGED,

            GIFT_ACCEPTED,
            GIFT_REJECTED,

            UNFAIR_DEAL,

            REJECTED_NON_AGGRESSION_PACT,
            REJECTED_DEFENSIVE_PACT,
            REJECTED_ACCEPT_EMBASSY,
            REJECTED_OPEN_BORDERS,
            REJECTED_TRADE_TREATY,
            REJECTED_RESEARCH_TREATY,

            DECLARED_WAR,

            GALACTIC_COUNCIL_AGAINST_ALLY,
            GALACTIC_COUNCIL_FOR_ALLY,
            GALACTIC_COUNCIL_ABSTAIN_ALLY,
            
            REJECTED_OFFENSIVE_PACT,

            RANDOM_EVENT_MISUNDERSTANDING,
            RANDOM_EVENT_ASSASSINATION,
            RANDOM_EVENT_COOPERATION,
            RANDOM_EVENT_UNION
        }
        #endregion
        
        public enum WarDeclarationType
        {
            INVALID,
            DEFAULT,
            GRUDGE,
            OPPORTUNITY,
            PACT,
            REVENGE,
            REVENGE_BETRAYED,
            REVENGE_ATTACKED
        }
        public enum DealProposalType
        {
            INVALID,

            GENERIC,
            GENERIC_FORGIVING,
            GENERIC_RENEWAL,

            CEASE_FIRE,
            CEASE_FIRE_FORGIVING,
            CEASE_FIRE_APOLOGIES,

            CEASE_FIRE_FORGIVING_PACT,
            CEASE_FIRE_APOLOGIES_PACT,

            OFFENSIVE_PACT,
            DEFENSIVE_PACT,

            SETTLEMENT_WARNING,
            SETTLEMENT_WARNING_REPEAT,
            ESPIONAGE_WARNING,
            ESPIONAGE_WARNING_REPEAT,
            
            DEMAND,
            THREATEN_DEMAND,
            
            GIFT,
        }

        public enum WarDeclarationReactionType
        {
            INVALID,
            GENERIC,
            HAS_DEALS,
            DEAL_HISTORY,
            WAS_ATTACKED
        }
        public enum DealResponseReactionType
        {
            INVALID,
            GENERIC,
            HAD_ACCEPTED,
            HAD_REJECTED,
            THREAT
        }
        
        public enum DealResponseType
        {
            INVALID,
            GENERIC,
            GENERIC_GLAD,
            GENERIC_GUARDED,
            GENERIC_REBUKED,
            GENERIC_GRUDGE,
            
            CEASE_FIRE,
            CEASE_FIRE_GLAD,
            CEASE_FIRE_GUARDED,
            CEASE_FIRE_REBUKED,
            CEASE_FIRE_GRUDGE,

            DEFENSIVE_PACT,
            DEFENSIVE_PACT_GLAD,
            DEFENSIVE_PACT_GUARDED,
            DEFENSIVE_PACT_REBUKED,
            DEFENSIVE_PACT_GRUDGE,
            
            OFFENSIVE_PACT,
            OFFENSIVE_PACT_GLAD,
            OFFENSIVE_PACT_GUARDED,
            OFFENSIVE_PACT_REBUKED,
            OFFENSIVE_PACT_GRUDGE,
            
            GIFT,
            
            SETTLEMENT_WARNING,
            ESPIONAGE_WARNING
        }
        
        /// <summary>
        /// GetDiplomaticStatus uses INVALID for a dead target.
        /// </summary>
        public enum DiplomaticStatus
        {
            INVALID,
            NEUTRAL,
            ALLIED,
            ATWAR,
            TRUCE,
            PEACE,
        }

        public enum BrokeDealType
        {
            DEFAULT,
            NOT_ESPIONAGE,
            NOT_COLONIZATION
        }
        
        /// <summary>
        /// Empty means human targets get the same race-based bias as anyone else.
        /// </summary>
        public static string PLAYER_RACE_DISPOSITION = "";
        
        /// <summary>
        /// One instance per pair of civilizations, held by both relationships.
        /// </summary>
        [GameData]
        protected class SharedData
        {
            public List<Deal> deals = new List<Deal>();
            public List<Deal> dealHistory = new List<Deal>();
            public List<WarInfo> warLog = new List<WarInfo>();
        }

		private bool IsThirdParty(MajorCivilization m) {
			// True for any civilization other than owner and target.
			return m.ID != this.owner.ID && !(m.ID == this.target.ID);
		}

		/// <summary>
		/// Collects the applications unlocked by completed branches of the owner's branched techs,
		/// removes nameless ones and those the target has, and drops duplicates. Both lists pass
		/// the owner to GetUnlocks.
		/// </summary>
		public TechApplication[] GetOwnerTechnologyApplicationToShare()
		{
			ResearchComponent researchComponent = this.owner.research;
			Technology[] ownerTechs = researchComponent.completedBranches.Keys.ToArray<Technology>();
			List<TechApplication> list = new List<TechApplication>();
			for (int i = 0; i < ownerTechs.Length; i++)
			{
				if (ownerTechs[i].IsBranchedNode())
				{
					List<int> ownerBranches = researchComponent.completedBranches[ownerTechs[i]];
					for (int j = 0; j < ownerBranches.Count; j++)
					{
						list.AddRange(ownerTechs[i].GetUnlocks(this.owner, ownerBranches[j], false, false));
					}
				}
			}
			list = list.Where((TechApplication m) => m.GetName() != string.Empty).ToList<TechApplication>();
			ResearchComponent researchComponent2 = this.target.research;
			Technology[] targetTechs = researchComponent2.completedBranches.Keys.ToArray<Technology>();
			List<TechApplication> targetApplications = new List<TechApplication>();
			for (int k = 0; k < targetTechs.Length; k++)
			{
				if (targetTechs[k].IsBranchedNode())
				{
					List<int> targetBranches = researchComponent2.completedBranches[targetTechs[k]];
					for (int l = 0; l < targetBranches.Count; l++)
					{
						targetApplications.AddRange(targetTechs[k].GetUnlocks(this.owner, targetBranches[l], false, false));
					}
				}
			}
			targetApplications = targetApplications.Where((TechApplication m) => m.GetName() != string.Empty).ToList<TechApplication>();
			// Except also drops duplicates; the Distinct after it leaves the result as it is.
			list = list.Except(targetApplications).ToList<TechApplication>();
			list = list.Distinct<TechApplication>().ToList<TechApplication>();
			return list.ToArray();
		}

		public IEnumerable<KnownStarData> GetOwnerStarDataToShare()
		{
			// Explored stars the owner knows, of exactly type KnownStarData, that the target has
			// not explored by ID.
			IEnumerable<KnownStarData> ownerKnownStarsData = (from m in this.owner.KnownNodes
			where m.IsExplored() && m.GetType() == typeof(KnownStarData)
			select m).Cast<KnownStarData>();
			IEnumerable<int> targetKnownStarsID = from m in this.target.KnownNodes
			where m.IsExplored() && m.GetType() == typeof(KnownStarData)
			select m.ID;
			return from m in ownerKnownStarsData
			where !targetKnownStarsID.Contains(m.ID)
			select m;
		}

		public IEnumerable<KnownPlanetData> GetOwnerPlanetDataToShare()
		{
			// Unlike stars, planets count whether or not they are explored.
			IEnumerable<KnownPlanetData> ownerKnownPlanetsData = (from m in this.owner.KnownNodes
			where m.GetType() == typeof(KnownPlanetData)
			select m).Cast<KnownPlanetData>();
			IEnumerable<int> targetKnownPlanetsID = from m in this.target.KnownNodes
			where m.GetType() == typeof(KnownPlanetData)
			select m.ID;
			return from m in ownerKnownPlanetsData
			where !targetKnownPlanetsID.Contains(m.ID)
			select m;
		}

		public IEnumerable<KnownNodeData> GetOwnerCharsDataToShare()
		{
			// Explored stars and planets together, kept by ID where the target has not explored
			// them.
			IEnumerable<KnownNodeData> ownerKnownStarsAndPlanetsData = from m in this.owner.KnownNodes
			where m.IsExplored() && (m.GetType() == typeof(KnownPlanetData) || m.GetType() == typeof(KnownStarData))
			select m;
			IEnumerable<int> targetKnownStarsAndPlanetsID = from m in this.target.KnownNodes
			where m.IsExplored() && (m.GetType() == typeof(KnownPlanetData) || m.GetType() == typeof(KnownStarData))
			select m.ID;
			return from m in ownerKnownStarsAndPlanetsData
			where !targetKnownStarsAndPlanetsID.Contains(m.ID)
			select m;
		}

		/// <summary>
		/// Civilizations the owner is not hostile to, alive and major, other than the target, known
		/// to the target, and with no war or cease-fire with the owner.
		/// </summary>
		public List<MajorCivilization> GetOwnerDeclareWarOnTargets()
		{
			Civilization[] nonEnemies = this.owner.diplomacy.GetNonEnemies();
			List<MajorCivilization> list = new List<MajorCivilization>();
			foreach (Civilization civilization in nonEnemies)
			{
				Relationship relationshipWith = this.owner.GetRelationshipWith(civilization);
				if (relationshipWith != null && civilization.IsAlive && civilization.IsMajorCivilization() && civilization.ID != this.target.ID && this.target.GetRelationshipWith(civilization) != null && !relationshipWith.IsAtWar && !relationshipWith.HasTruce())
				{
					list.Add(civilization as MajorCivilization);
				}
			}
			return list;
		}

        /// <summary>
        /// An event joins the ongoing war; without one, and outside war, it opens a cold-war entry.
        /// A cold war during real war, or a war flag with no ongoing entry, only logs a warning and
        /// drops the event.
        /// </summary>
        public void RegistryWarEventInfo(WarEventInfo wareventInfo)
        {
            var ongoingWar = GetOngoingWarInfo();
            if (ongoingWar != null)
            {
                if (IsAtWar && ongoingWar.IsColdWar())
                {
                    Client.LogWarning("[Relationship] " + ToString() + " GetOngoingWarInfo() returns Cold War info but relationship is at war! Please end Cold War and start new War! Return.");
                }
                else
                {
                    ongoingWar.RegistryWarEventInfo(wareventInfo);
                }
            }
            else if (!IsAtWar)
            {
                RegistryColdWarInfo(wareventInfo);
            }
            else
            {
                Client.LogWarning("[Relationship] " + ToString() + " GetOngoingWarInfo() returns null War info but relationship is at war! Please check it! Return.");
            }
        }

        /// <summary>
        /// Turns since the target last rejected a deal whose most relevant item has the given type;
        /// int.MaxValue when there is none. A rejection ended on turn 40 gives 7 at turn 47.
        /// </summary>
        public int GetLastRejectedDealbyTargetElapsedTurns(Type mostRelevantDealItemType)
        {
            var elapsedTurns = int.MaxValue;
            if (mostRelevantDealItemType != typeof(DealItem) || !mostRelevantDealItemType.IsSubclassOf(typeof(DealItem)))
            {
                var lastRejectedDeal = GetRejectedDealsInDealHistoryByRejecter(target).LastOrDefault(m =>
                    m.GetMostRelevantDealItem() != null &&
                    m.GetMostRelevantDealItem().GetType() == mostRelevantDealItemType);

                if (lastRejectedDeal != null)
                    elapsedTurns = universe.turn - lastRejectedDeal.GetTerminatedTurn();
            }

            return elapsedTurns;
        }

        public void OnOwnerDestroyed()
        {
            // Every active item is broken with the owner named as breaker.
            OwnerBreakAllActiveDealItems();
        }
	}
}
