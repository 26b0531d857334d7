/*
 * Defines the prisoner-exchange deal item, which trades a captured spy back. The item stores the
 * spy's ID as its parameter. Its direction runs from the civilization holding the spy to the spy's
 * allegiance. Applying it makes the agent retreat and, for the local side, dispatches a
 * handled-prisoner message. Availability and similarity checks both key on that prisoner ID.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Backend.Core;
using Backend.Civilizations;
using Backend.Espionage;

namespace Backend.Diplomacy {

    /// <summary>
    /// The prisoner exchange deal item
    /// </summary>
    [GameData(order=7)]
    public class PrisonerExchange : DealItem {

        public int prisonerID;

        public PrisonerExchange() {
            itemName = "DEAL_ITEM_PRISONER_EXCHANGE";
            description = "DEAL_ITEM_PRISONER_EXCHANGE_DESCRIPTION";
            // Length 0 marks a one-shot trade that has no per-turn effect.
            Length = 0;
            relevanceOnDeal = 0.9f;
        }

        /// <summary>
        /// Constructs the Prisoner exchange deal item with a spy to trade.
        /// </summary>
        /// <param name="prisoner">The prisoner.</param>
        public PrisonerExchange(SpyAgent prisoner) : this() {
            prisonerID = prisoner.ID;
            // Without a location owner, fromID stays unset and only an error is logged.
            if (prisoner.GetLocationOwner() != null) {
                fromID = prisoner.GetLocationOwner().ID;
            } else {
                Client.LogError("Prisoner does not have a Location Owner!");
            }
            toID = prisoner.Alegiance.ID;
        }

        ///<inheritdoc />
        public override void ApplyImmediateEffect(MajorCivilization from, MajorCivilization to) {
            SpyAgent prisoner = from.universe.GetObject(prisonerID) as SpyAgent;
            // A prisoner ID that no longer resolves to an agent aborts the exchange with an
            // exception.
            if(prisoner==null) {
                throw new NullReferenceException("Could not retrieve the agent to exchange");
            }
            prisoner.Retreat();
            // Only the local side dispatches the handled message.
            if(from.IsLocal( true )) {
                from.universe.DispatchMessage( new MessageOnPrisonerHandled( from.ID ) );
            }
        }

        ///<inheritdoc />
        public override void SetParameter(int parameter) {
            prisonerID = parameter;
        }

        ///<inheritdoc />
        public override int GetParameter() {
            return prisonerID;
        }

        ///<inheritdoc />
        public override string GetParameterLegend() {
            SpyAgent agent = Client.GetUniverse().GetObject(prisonerID) as SpyAgent;
            if(agent!=null) {
                int spyLevel = agent.AgentLevel;
                return Localization.Get().GetText(agent.Name) + string.Format(Localization.Get().GetText("UCP_SPY_TIER"), spyLevel.ToString());
            } else {
                return string.Empty;
            }
            
        }

        ///<inheritdoc />
        public override List<string> GetUnavailableReasons(Relationship relationship) {
            Relationship usedRelationship = relationship;
            // Once a prisoner and holder are known, the captured-agent count is read from the
            // holder's side. The inverse relationship is used when the holder is not this
            // relationship's owner.
            if(prisonerID>0 && fromID>0) {
                Civilization ownerCiv = relationship.universe.GetCivilizationByID(fromID);
                usedRelationship = ownerCiv.ID == relationship.owner.ID ? relationship : relationship.GetInverseRelationship();
            }
            // The base checks still run against the relationship as passed; only the
            // captured-agent test uses the holder-side one.
            var reasons = base.GetUnavailableReasons(relationship);
            if(usedRelationship.GetCapturedAgents().Count( )==0) {
                reasons.Add(UNAVAILABLE_NO_CAPTURED_AGENTS);
            }
            return reasons;
        }

        ///<inheritdoc />
        public override bool IsSimilar( DealItem obj ) {
            // Two exchanges also need the same prisoner ID to be similar, so separate prisoners
            // can sit in one deal.
            return base.IsSimilar( obj ) && (obj as PrisonerExchange).prisonerID == prisonerID;
        }

        ///<inheritdoc />
        public override string ToString() {
            return "Prisoner " + GetParameterLegend();
        }
    }
}
