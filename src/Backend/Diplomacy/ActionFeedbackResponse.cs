using System;
using System.Collections.Generic;
using Backend.Core;

namespace Backend.Diplomacy
{
    // ReSharper disable once InconsistentNaming
    [GameData]
    public class ActionFeedbackResponse : GameAction
    {
        /// <summary>
        ///     The deal.
        /// </summary>
        public int dealSenderID;
        public int dealReceiverID;

        public bool response;

        /// <summary>
        ///     Is the deal a counter offer?
        /// </summary>
        public bool dealUpdated;

        /// <summary>
        ///     Items of the new deal suggested by the UI.
        ///     Promises are always the same in counter offer.
        ///     So only items of the deal can change.
        /// </summary>
        public List<DealItem> offer = new List<DealItem>();

        public List<DealItem> demand = new List<DealItem>();

        public ActionFeedbackResponse()
        {
        }

        /// <summary>
        /// At least one of offer or demand must be non-null; a null side is left as an empty list.
        /// </summary>
        public ActionFeedbackResponse(Relationship target, IEnumerable<DealItem> offer, IEnumerable<DealItem> demand, int dealSenderID, int dealReceiverID, bool response, bool dealUpdated = false)
            : base(ActionType.FeedbackResponse, target.ID)
        {
            if (offer == null && demand == null)
            {
                // null pointer exception
                throw new NullReferenceException("newDeal parameter for AcceptDeal cannot be null");
            }

            // Items are copied into the lists this action owns, so later changes to the caller's
            // sequences are not seen.
            if (offer != null) this.offer.AddRange(offer);
            if (demand != null) this.demand.AddRange(demand);
            this.response = response;
            this.dealSenderID = dealSenderID;
            this.dealReceiverID = dealReceiverID;
            this.dealUpdated = dealUpdated;
        }
    }
}
