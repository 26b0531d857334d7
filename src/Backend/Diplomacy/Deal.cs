/*
 * Holds a diplomatic proposal between two major civilizations as one list of deal items, each
 * tagged with fromID and toID. Offer and demand are not stored apart: GetOffer and GetDemand
 * filter the list by whether an item flows from or to the sender. AddItem assigns those IDs and
 * applies uniqueness and merging rules, and Validate re-checks liveness, availability,
 * affordability and uniqueness before the deal is used. The remaining queries classify the deal,
 * such as gift, pact or warning, and work out lifecycle turns from the items' state. Checksum
 * support exposes the creation turn, both party IDs and the side counts through a shared CheckSum
 * descriptor.
 */
namespace Backend.Diplomacy
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using Backend.Civilizations;
    using Backend.Core;
    using UnityEngine;

    [GameDataAttribute]
    public class Deal : ObjectBase, IChecksum
    {
        /// <summary>
        /// Stays -1 unless the universe-taking constructor stamps the current turn; GetTurnCreated
        /// and the checksum read it.
        /// </summary>
        public int turnCreated = -1;
        public MajorCivilization sender;
        public MajorCivilization receiver;
        /// <summary>
        /// Static, so every Deal shares one descriptor, built lazily by the first GetChecksumObject
        /// call.
        /// </summary>
        private static CheckSum checksum;

        /// <summary>
        /// The single store for both sides; an item's side is derived from its fromID and toID, not
        /// kept separately.
        /// </summary>
        protected List<DealItem> items = new List<DealItem>();

        public Deal()
        {
        }

        public Deal(MajorCivilization sender, MajorCivilization receiver)
        {
            this.sender = sender;
            this.receiver = receiver;
        }

        /// <summary>
        /// Each incoming item is stamped with the current turn and this deal's ID before it is
        /// cloned, so the stored copy carries both values. The caller's items are changed too, but
        /// the deal keeps only the clones. An item still lacking fromID or toID is logged as an
        /// error but is added anyway.
        /// </summary>
        public Deal(Backend.Core.Universe universe, MajorCivilization sender, MajorCivilization receiver, List<DealItem> items) : base(universe)
        {
            this.sender = sender;
            this.receiver = receiver;
            this.turnCreated = universe.turn;
            foreach (DealItem item in items)
            {
                item.turnCreated = universe.turn;
                if ((item.fromID == -1) || (item.toID == -1))
                {
                    UnityEngine.Debug.LogError("Deal ctor: item " + item + " is not properly created");
                }
                item.SetDealParentID(this.ID);
                DealItem itemCopy = GameSerializer.Clone<DealItem>(item);
                this.items.Add(itemCopy);
            }
        }

        /// <summary>
        /// Re-links each item to this deal after loading; it does nothing when the object is not
        /// attached to a universe.
        /// </summary>
        [GameDataPostDeserializeCallback]
        public void PostDeserialize()
        {
            if (universe == null) return;

            // Iterates a ToList snapshot rather than the live list.
            foreach (DealItem item in this.items.ToList<DealItem>())
            {
                item.SetDealParentID(this.ID);
            }
        }

        /// <summary>
        /// MemberwiseClone is shallow, so sender and receiver are shared with the source. The item
        /// list is replaced by a serializer deep copy so that item edits on either deal stay
        /// independent.
        /// </summary>
        public Deal Clone()
        {
            Deal deal = base.MemberwiseClone() as Deal;
            deal.items = GameSerializer.Clone<List<DealItem>>(this.items);

            return deal;
        }

        public void ClearItems()
        {
            this.items.Clear();
        }

        public IEnumerable<DealItem> GetItems()
        {
            return this.items;
        }

        /// <summary>
        /// Offer means items flowing from the sender to the receiver. Symmetric items get fromID
        /// set to the sender in AddItem, so they appear here.
        /// </summary>
        public IEnumerable<DealItem> GetOffer()
        {
            return Enumerable.Where(this.items, (DealItem m) => m.fromID == this.sender.ID);
        }

        /// <summary>
        /// Demand means items flowing to the sender. Symmetric items have toID set to the receiver,
        /// so they never appear here.
        /// </summary>
        public IEnumerable<DealItem> GetDemand()
        {
            return Enumerable.Where(this.items, (DealItem m) => m.toID == this.sender.ID);
        }

        public IEnumerable<DealItem> GetActiveDealItems()
        {
            return Enumerable.Where(this.items, (DealItem m) => m.IsActive());
        }

        public IEnumerable<DealItem> GetBrokenDealItems()
        {
            return Enumerable.Where(this.items, (DealItem m) => m.IsBroken());
        }

        public IEnumerable<DealItem> GetExpiredDealItems()
        {
            return Enumerable.Where(this.items, (DealItem m) => m.IsExpired());
        }

        public IEnumerable<DealItem> GetRejectedDealItems()
        {
            return Enumerable.Where(this.items, (DealItem m) => m.IsRejected());
        }

        public void OnRejected(MajorCivilization rejecter)
        {
            foreach (DealItem item in this.items)
            {
                item.OnItemRejected(rejecter);
            }
        }

        /// <summary>
        /// Availability is judged from the giver's point of view: the relationship as given for an
        /// offer, or its inverse for a demand. Only after that check passes is AddItem called, and
        /// the warning logs the case where AddItem still refuses the item.
        /// </summary>
        public bool TryToAddItem(Relationship relationship, DealItem item, ItemSide side)
        {
            if (!item.IsAvailable((side != ItemSide.Offer) ? relationship.GetInverseRelationship() : relationship))
            {
                return false;
            }

            var result = this.AddItem(item, side);
            if (!result)
            {
                Debug.LogWarning("Deal.TryToAddItem " + item + ": Item.IsAvailable returns true, but AddItem returns false (meaning the item already exists in deal)! Deal:" + this);
            }

            return result;
        }

        /// <summary>
        /// Ignores each AddItem result, so refused items are dropped without notice.
        /// </summary>
        public void AddItems(IEnumerable<DealItem> items, ItemSide side)
        {
            foreach (DealItem item in items)
            {
                this.AddItem(item, side);
            }
        }

        /// <summary>
        /// Applies the rules in a fixed order: deal-wide uniqueness with merging, then side
        /// uniqueness, then symmetric placement, then exact duplicate rejection, then direction
        /// assignment. It returns true when the item was added or merged into an existing one. The
        /// caller's object is stored directly, not copied, and its fromID and toID are overwritten.
        /// </summary>
        public bool AddItem(DealItem newItem, ItemSide side)
        {
            // Whenever an item marked unique in the deal is similar to any existing item, it is
            // never added as a new entry; only credit payments can still succeed by merging.
            if (newItem.isUniqueInDeal && Enumerable.Any(this.items, (DealItem m) => m.IsSimilar(newItem)))
            {
                if (newItem is CreditsPayment)
                {
                    // Merging targets the first CreditsPayment on the requested side. For example,
                    // adding 50 to an offer that already holds 100 leaves a single offer of 150.
                    // If the similar item sits only on the other side, GetItem returns null and
                    // the method falls through to return false.
                    CreditsPayment item = this.GetItem(typeof(CreditsPayment), side) as CreditsPayment;
                    if (item != null)
                    {
                        item.totalValue += (newItem as CreditsPayment).totalValue;
                        return true;
                    }
                }

                if (newItem is LongTermPayment)
                {
                    LongTermPayment longTermPayment = this.GetItem(typeof(LongTermPayment), side) as LongTermPayment;
                    if (longTermPayment != null)
                    {
                        // Long-term payments are merged per turn, so adding 5 per turn to an
                        // existing 10 gives 15 per turn.
                        longTermPayment.perTurnValue += (newItem as LongTermPayment).perTurnValue;
                        return true;
                    }
                }

                return false;
            }

            // Checks the requested side only, so a similar item on the other side does not block
            // this one.
            if (newItem.isUniqueInSide)
            {
                var IEnumerableDealItem = (side == ItemSide.Offer) ? this.GetOffer() : this.GetDemand();
                if (IEnumerableDealItem.Any<DealItem>(m => m.IsSimilar(newItem)))
                {
                    string placeHolderText = "[Deal] AddItem() Can not add DealItem: [{0}] to current Deal because DealItem: [{0}] is mark [Unique In Side] and check find similar (using DealItem.IsSimilar()) DealItem in list of [{1}]: [{2}]";
                    string SideText = (side == ItemSide.Offer) ? "Offer List" : "Demand List";
                    placeHolderText = StringEnrichment.Format(placeHolderText, newItem.ToString(), SideText, IEnumerableDealItem.ToString());
                    Debug.LogWarning(placeHolderText);
                    return false;
                }
            }

            // Symmetric items bind both parties equally, so they are always recorded as sender to
            // receiver, whatever side is given, and they skip the duplicate check below.
            if (newItem.isSymmetric)
            {
                newItem.fromID = this.sender.ID;
                newItem.toID = this.receiver.ID;

                this.items.Add(newItem);
                return true;
            }

            // An exact duplicate needs the same similarity and the same direction. newItem's IDs
            // are compared before the switch rewrites them, so they hold whatever the caller set.
            var existingItem = this.items.FirstOrDefault(m => m.IsSimilar(newItem) && m.fromID == newItem.fromID && m.toID == newItem.toID);
            if (existingItem != null)
            {
                return false;
            }

            switch (side)
            {
                case ItemSide.Offer:
                    newItem.fromID = this.sender.ID;
                    newItem.toID = this.receiver.ID;
                    break;
                case ItemSide.Demand:
                    newItem.fromID = this.receiver.ID;
                    newItem.toID = this.sender.ID;
                    break;
            }

            this.items.Add(newItem);

            return true;
        }

        /// <summary>
        /// Matches on similarity and fromID only, ignoring toID. When several items match, the loop
        /// keeps overwriting foundIndex, so the last matching item is the one removed.
        /// </summary>
        public bool RemoveItem(DealItem dealItem)
        {
            if (dealItem == null)
            {
                return false;
            }

            var foundIndex = -1;

            for (var index = 0; index < this.items.Count<DealItem>(); index++)
            {
                if (this.items[index].IsSimilar(dealItem) && (this.items[index].fromID == dealItem.fromID))
                {
                    foundIndex = index;
                }
            }

            if (foundIndex != -1)
            {
                this.items.RemoveAt(foundIndex);
            }

            return true;
        }

        /// <summary>
        /// The checks run cheapest first: dead parties, then an empty deal, then each side's
        /// availability and total immediate credit cost against that side's billionCredits. Last
        /// come the uniqueness rules. The first failure returns false.
        /// </summary>
        public bool Validate()
        {
            if ((this.sender != null) && !this.sender.IsAlive)
            {
                return false;
            }

            if ((this.receiver != null) && !this.receiver.IsAlive)
            {
                return false;
            }

            if (this.items.Count == 0)
            {
                Backend.Core.Client.Log("[Deal] Validate() Returns false: deal is empty!");
                return false;
            }

            // senderCost sums the sender's immediate costs, receiverCost the receiver's; each is compared with
            // that party's own billionCredits.
            var senderCost = 0f;
            var receiverCost = 0f;

            foreach (DealItem item in this.GetOffer())
            {
                if (!item.IsAvailable(this.sender.GetRelationshipWith(this.receiver)))
                {
                    return false;
                }

                senderCost += item.GetImmediateCreditCost();
            }

            // For example, offers costing 30 and 20 give senderCost 50, which fails when the
            // sender holds 40 billion credits.
            if (senderCost > this.sender.billionCredits)
            {
                return false;
            }

            foreach (DealItem demanded in this.GetDemand())
            {
                if (!demanded.IsAvailable(this.receiver.GetRelationshipWith(this.sender)))
                {
                    return false;
                }

                receiverCost += demanded.GetImmediateCreditCost();
            }

            if (receiverCost > this.receiver.billionCredits)
            {
                return false;
            }

            // A unique item must match exactly one similar item on its own side, which is itself.
            // A non-symmetric item unique in the deal must also have no similar item on the
            // opposite side.
            foreach (DealItem offerItem in this.GetOffer().Where(m => m.isUniqueInDeal || m.isUniqueInSide))
            {
                if (this.GetOffer().Count<DealItem>(m => m.IsSimilar(offerItem)) != 1)
                {
                    return false;
                }

                if (offerItem.isUniqueInDeal && !offerItem.isSymmetric && this.GetDemand().Count(m => m.IsSimilar(offerItem)) > 0)
                {
                    return false;
                }
            }

            foreach (DealItem demandItem in this.GetDemand().Where(m => m.isUniqueInDeal || m.isUniqueInSide))
            {
                if (this.GetDemand().Count<DealItem>(m => m.IsSimilar(demandItem)) != 1)
                {
                    return false;
                }

                if (demandItem.isUniqueInDeal && !demandItem.isSymmetric && this.GetOffer().Count(m => m.IsSimilar(demandItem)) > 0)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// True when at least one item is still active; an empty deal is not active.
        /// </summary>
        public bool IsActive()
        {
            return Enumerable.Any(this.items, m => m.IsActive());
        }

        /// <summary>
        /// Uses exact runtime type equality, so subclasses of itemType are not matched. Side
        /// defaults to Offer, and any value other than Offer or Demand returns null rather than an
        /// empty list.
        /// </summary>
        public List<DealItem> GetItems(Type itemType, ItemSide side = 0)
        {
            if (side == ItemSide.Offer)
            {
                return Enumerable.Where(this.GetOffer(), m => m.GetType() == itemType).ToList();
            }
            if (side == ItemSide.Demand)
            {

                return Enumerable.Where(this.GetDemand(), m => m.GetType() == itemType).ToList();
            }
            return null;
        }

        /// <summary>
        /// Returns the first item of exactly that type on the side, or null. Like GetItems, it
        /// defaults to Offer.
        /// </summary>
        public DealItem GetItem(Type itemType, ItemSide side = 0)
        {
            if (side == ItemSide.Offer)
            {
                foreach (DealItem item in this.GetOffer())
                {
                    if (item.GetType() == itemType)
                    {
                        return item;
                    }
                }
                return null;
            }
            if (side == ItemSide.Demand)
            {
                foreach (DealItem demandItem in this.GetDemand())
                {
                    if (demandItem.GetType() == itemType)
                    {
                        return demandItem;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Same exact-type test as GetItem, but it returns a flag and yields false for an unknown
        /// side.
        /// </summary>
        internal bool HasItemType(Type item, ItemSide side = 0)
        {
            if (side == ItemSide.Offer)
            {
                foreach (DealItem offerItem in this.GetOffer())
                {
                    if (offerItem.GetType() == item)
                    {
                        return true;
                    }
                }
                return false;
            }
            if (side == ItemSide.Demand)
            {
                foreach (DealItem demandItem in this.GetDemand())
                {
                    if (demandItem.GetType() == item)
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Resource exchanges count as present only when the traded resource is the same. Any other
        /// item matches on runtime type alone, so its values are ignored.
        /// </summary>
        public bool HasItem(DealItem item, ItemSide side = 0)
        {
            if (side == ItemSide.Offer)
            {
                foreach (DealItem offerItem in this.GetOffer())
                {
                    if ((offerItem.GetType() == typeof(TradeableResourceExchange)) && (item.GetType() == typeof(TradeableResourceExchange)))
                    {
                        TradeableResourceExchange exchange = offerItem as TradeableResourceExchange;
                        TradeableResourceExchange exchange2 = item as TradeableResourceExchange;
                        if (exchange.resource == exchange2.resource)
                        {
                            return true;
                        }
                    }
                    else if (offerItem.GetType() == item.GetType())
                    {
                        return true;
                    }
                }
                return false;
            }
            if (side == ItemSide.Demand)
            {
                foreach (DealItem demandItem in this.GetDemand())
                {
                    if ((demandItem.GetType() == typeof(TradeableResourceExchange)) && (item.GetType() == typeof(TradeableResourceExchange)))
                    {
                        TradeableResourceExchange exchange3 = demandItem as TradeableResourceExchange;
                        TradeableResourceExchange exchange4 = item as TradeableResourceExchange;
                        if (exchange3.resource == exchange4.resource)
                        {
                            return true;
                        }
                    }
                    else if (demandItem.GetType() == item.GetType())
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Symmetric items always count toward the offer, so the symmetric check mainly documents
        /// intent. An empty deal counts as both a pure demand and a pure offer.
        /// </summary>
        public bool IsPureDemand()
        {
            return (!this.ContainsSymetricDealItem() && (this.GetOffer().Count() == 0));
        }

        public bool IsPureOffer()
        {
            return (!this.ContainsSymetricDealItem() && (this.GetDemand().Count() == 0));
        }

        public bool ContainsSymetricDealItem()
        {
            foreach (DealItem item in this.items)
            {
                if (item.isSymmetric)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Any single item with the flag is enough for the whole deal to forbid attacking.
        /// </summary>
        public bool ForbidsAttacking()
        {
            return Enumerable.Any(this.items, m => m.forbidsAttacking);
        }

        public bool PreventsWarDeclaration()
        {
            return Enumerable.Any(this.items, m => m.preventsWarDeclaration);
        }

        /// <summary>
        /// Warnings are detected only as demands, meaning the sender asks the receiver to stop.
        /// </summary>
        public bool IsSettlementWarning()
        {
            return this.HasItemType(typeof(SettlementWarning), ItemSide.Demand);
        }

        public bool IsEspionageWarning()
        {
            return this.HasItemType(typeof(EspionageWarning), ItemSide.Demand);
        }

        /// <summary>
        /// Promise-keeping pacts are checked on both sides, unlike the plain pact checks below,
        /// which look only at the offer side.
        /// </summary>
        public bool IsKeepPromiseDefensivePact()
        {
            return (this.HasItemType(typeof(KeepPromiseDefensivePact), ItemSide.Offer) || this.HasItemType(typeof(KeepPromiseDefensivePact), ItemSide.Demand));
        }

        public bool IsKeepPromiseOffensivePact()
        {
            return (this.HasItemType(typeof(KeepPromiseOffensivePact), ItemSide.Offer) || this.HasItemType(typeof(KeepPromiseOffensivePact), ItemSide.Demand));
        }

        public bool HasItemOffensivePact()
        {
            return this.HasItemType(typeof(OffensivePact), ItemSide.Offer);
        }

        /// <summary>
        /// Looks only at offered offensive pacts whose targetCivID matches the given civilization.
        /// </summary>
        public bool HasItemOffensivePact(MajorCivilization targetCiv)
        {
            return (Enumerable.Count(this.GetItems(typeof(OffensivePact), ItemSide.Offer), m => (m as OffensivePact).targetCivID == targetCiv.ID) > 0);
        }

        public bool HasItemDefensivePact()
        {
            return this.HasItemType(typeof(DefensivePact), ItemSide.Offer);
        }

        public bool HasItemLongTermPayment()
        {
            return (this.HasItemType(typeof(LongTermPayment), ItemSide.Offer) || this.HasItemType(typeof(LongTermPayment), ItemSide.Demand));
        }

        public bool HasItemCeaseFire()
        {
            return this.HasItemType(typeof(CeaseFire), ItemSide.Offer);
        }

        public bool HasItemVotePact()
        {
            return this.HasItemType(typeof(VotePact), ItemSide.Demand);
        }

        /// <summary>
        /// Remaining turns equal the pact length minus the turns elapsed since the item was
        /// created. For example, length 20, created on turn 10 and now turn 15 gives 20 - 5 = 15.
        /// The result is not clamped, so it can go negative, and it is 0 when no pact is offered.
        /// </summary>
        public int GetOffensivePactRemainingTurns()
        {
            DealItem item = this.GetItem(typeof(OffensivePact), ItemSide.Offer);
            if (item == null)
            {
                return 0;
            }

            return (item.Length - (this.universe.turn - item.turnCreated));
        }

        /// <summary>
        /// Looks at every OffensivePact regardless of side and resolves each target through the
        /// universe; the cast yields null when the object is not a MajorCivilization.
        /// </summary>
        public IEnumerable<MajorCivilization> GetOffensivePactTargets()
        {
            return Enumerable.Select(Enumerable.Where(this.items, m => m is OffensivePact), m => universe.GetObject((m as OffensivePact).targetCivID) as MajorCivilization);
        }

        /// <summary>
        /// Unlike IsPureOffer, this needs at least one offered item, so an empty deal is not a
        /// gift.
        /// </summary>
        public bool IsGift()
        {
            return (((this.GetOffer().Count() > 0) && (this.GetDemand().Count() == 0)) && !this.ContainsSymetricDealItem());
        }

        /// <summary>
        /// Only a fully expired deal has an expired turn: the latest turnTerminated among its
        /// items. With no items, AllDealItemsAreExpired is vacuously true, Max throws on the empty
        /// sequence, and the exception is logged while -1 is returned.
        /// </summary>
        public int GetExpiredTurn()
        {
            int expiredTurn = -1;

            if (this.AllDealItemsAreExpired())
            {
                try
                {
                    expiredTurn = Enumerable.Max<DealItem>(this.items, m => m.turnTerminated);
                }
                catch (Exception exception)
                {
                    Debug.LogException(exception);
                }
            }

            return expiredTurn;
        }

        /// <summary>
        /// The maximum covers all items, not just broken ones, so a later expiry on another item
        /// can give the result.
        /// </summary>
        public int GetBrokenTurn()
        {
            if (this.AnyDealItemBroken())
            {
                return Enumerable.Max<DealItem>(this.items, m => m.turnTerminated);
            }

            return -1;
        }

        /// <summary>
        /// Breaking takes priority over full expiry, and full expiry over full rejection. A fully
        /// rejected deal reports its creation turn, and -1 means the deal has not ended.
        /// </summary>
        public int GetTerminatedTurn()
        {
            if (AnyDealItemBroken())
            {
                return GetBrokenTurn();
            }

            if (AllDealItemsAreExpired())
            {
                return GetExpiredTurn();
            }

            if (AllDealItemsAreRejected())
            {
                return GetTurnCreated();
            }

            return -1;
        }

        /// <summary>
        /// Vacuously true for an empty deal.
        /// </summary>
        public bool AllDealItemsAreExpired()
        {
            if (Enumerable.Any(this.items, m => !m.IsExpired()))
            {
                return false;
            }

            return true;
        }

        public bool AllDealItemsAreRejected()
        {
            if (Enumerable.Any(this.items, m => !m.IsRejected()))
            {
                return false;
            }

            return true;
        }

        public bool AnyDealItemBroken()
        {
            if (Enumerable.Any(this.items, m => m.IsBroken()))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// A loose match: side counts must agree and every item type in the other deal must exist
        /// on the same side here. Item values are ignored, and two items of one type are both
        /// satisfied by a single item of that type here.
        /// </summary>
        public bool IsSimilarDeal(Deal deal)
        {
            if ((this.GetDemand().Count() != deal.GetDemand().Count()) || (this.GetOffer().Count() != deal.GetOffer().Count()))
            {
                return false;
            }

            foreach (DealItem item in deal.GetDemand())
            {
                if (this.GetItem(item.GetType(), ItemSide.Demand) == null)
                {
                    return false;
                }
            }

            foreach (DealItem offerItem in deal.GetOffer())
            {
                if (this.GetItem(offerItem.GetType(), ItemSide.Offer) == null)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Each item text is followed by "+", including the last one, and the deal ID, creation
        /// turn and side counts are wrapped between the party names and braces.
        /// </summary>
        public override string ToString()
        {
            string str = string.Empty;
            string demandText = string.Empty;

            foreach (DealItem item in this.GetOffer())
            {
                str = str + item.ToString() + "+";
            }

            foreach (DealItem item2 in this.GetDemand())
            {
                demandText = demandText + item2.ToString() + "+";
            }

            string description = "{Deal " + this.ID + ", signed on " + this.turnCreated + " has " + this.GetOffer().Count() + " offers (" + str + ") and " + this.GetDemand().Count() + " demands (" + demandText + ")}";

            return "Sender: " + sender.Name + " Receiver: " + receiver.Name + " - " + description;
        }

        public IEnumerable<DealItem> GetSymetricalDealItems()
        {
            return Enumerable.Where(this.items, m => m.isSymmetric);
        }

        public int GetTurnCreated()
        {
            return this.turnCreated;
        }

        /// <summary>
        /// Returns the item with the highest GetRelevanceOnDeal, or null when there are no items.
        /// OrderByDescending is stable, so among equal scores the earliest-added item wins.
        /// </summary>
        public DealItem GetMostRelevantDealItem()
        {
            return Enumerable.FirstOrDefault<DealItem>(Enumerable.OrderByDescending<DealItem, float>(this.items, delegate (DealItem m)
            {
                return m.GetRelevanceOnDeal();
            }));
        }

        /// <summary>
        /// The descriptor is built once and then reused for every deal. It registers the
        /// creation-turn field and four CS_ methods by name, so renaming any of them must be
        /// matched here.
        /// </summary>
        public CheckSum GetChecksumObject()
        {
            if (checksum == null)
            {
                checksum = new CheckSum();
                checksum.AddField(this, "turnCreated");
                checksum.AddMethod(this, "CS_OfferCount");
                checksum.AddMethod(this, "CS_DemandCount");
                checksum.AddMethod(this, "CS_SenderID");
                checksum.AddMethod(this, "CS_ReceiverID");
            }
            return checksum;
        }

        public int CS_SenderID()
        {
            return this.sender.ID;
        }

        public int CS_ReceiverID()
        {
            return this.receiver.ID;
        }

        public int CS_OfferCount()
        {
            return this.GetOffer().Count();
        }

        public int CS_DemandCount()
        {
            return this.GetDemand().Count();
        }

        /// <summary>
        /// Items are not checksummed on their own; only the side counts in CS_OfferCount and
        /// CS_DemandCount reflect them.
        /// </summary>
        public List<IChecksum> GetSubChecksums()
        {
            return null;
        }

        public string GetChecksumName()
        {
            return "Deal[" + sender.Name + "->" + receiver.Name + "," + turnCreated + "]";
        }

        /// <summary>
        /// Offer is 0, so it is also what the `side = 0` defaults on the lookup methods mean.
        /// </summary>
        public enum ItemSide
        {
            Offer = 0,
            Demand = 1
        }
    }
}
