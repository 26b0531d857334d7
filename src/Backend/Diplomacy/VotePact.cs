/*
 * Deal item in which the giver pledges its vote to a target civilization, both stored as fromID
 * and toID. Unlike the credit items it is not unique in a deal but unique per side, is not
 * symmetric, has Length -1 and is breakable. The target ID serves as parameter, name and
 * description are filled with civilization names from the client universe, and availability hinges
 * on single-player diplomatic victory, an operational galactic council and the two sides not being
 * allied.
 */
using System.Collections.Generic;
using Backend.Civilizations;
using Backend.Core;

namespace Backend.Diplomacy
{
    [GameData()]
    public class VotePact : DealItem
    {
        public VotePact(): base() 
        {
            itemName                    =   "DEAL_ITEM_VOTE_PACT";
            description                 =   "DEAL_ITEM_VOTE_PACT_DESCRIPTION";
            icon                        =   "assets/icons/deals/VotePact.png";
            isUniqueInDeal              =   false;
            promiseBreakValue           =   0.6f;
            promiseKeepValue            =   0.2f;
            isUniqueInSide              =   true;
            isSymmetric                 =   false;
            Length                      =   -1;
            isBreakable                 =   true;
            relevanceOnDeal             =   0.7f;
        }

        public VotePact(MajorCivilization owner, MajorCivilization target) : this() 
        {
            fromID                      =   owner.ID;
            toID                        =   target.ID;
        }

        /// <summary>
        /// Reports toID; SetParameter ignores input, so the target is fixed at construction.
        /// </summary>
        public override int GetParameter() 
        {
            return toID;
        }

        public override void SetParameter(int parameter)
        {
            // Not needed in this class
            return;            
        }

        public override string ToString()
        {
            return this.GetDealItemName();
        }

        public override string GetParameterLegend() 
        {
            return string.Empty;
        }

        public override string GetDealItemDescription() 
        {
            string rawDescription       = description;

            // Falls back to the raw description key unless a target is set and found and the key
            // has localized text; that text then takes the owner name as {0} and the target name
            // as {1}.
            if (toID > 0) {
                Civilization owner           = Client.GetUniverse().GetObject(fromID) as Civilization;
                Civilization target          = Client.GetUniverse().GetObject(toID) as Civilization;
                if (target != null && Localization.Get().GetText(rawDescription) != string.Empty) {
                    rawDescription              = Localization.Get().GetText(rawDescription);
                    rawDescription              = StringEnrichment.Format(rawDescription, owner.Name, target.Name);
                }
            }

            return rawDescription;
        }

        public override List<string> GetUnavailableReasons(Relationship relationship)
        {
            List<string> r              = base.GetUnavailableReasons(relationship);

            // Multiplayer games and games without diplomatic victory both give the
            // not-diplomatic-victory reason.
            if (!NetworkLayer.Get().IsSinglePlayer() || !Client.GetUniverse().IsVictoryConditionEnabled(Universe.VictoryType.Diplomatic)) 
            {
                r.Add(DealItem.UNAVAILABLE_NOT_DIPLOMATIC_VICTORY);
            }

            if (!relationship.universe.galacticCouncil.IsGalacticCouncilOperational()) 
            {
                r.Add(UNAVAILABLE_GALACTIC_COUNCIL_NOT_OPERATIONAL);
            }

            if (relationship.IsAllied)
            {
                r.Add(UNAVAILABLE_ALREADY_HAS_DEFENSIVE_PACT);
            }

            return r;
        }

        public override string GetDealItemName() 
        {
            // Needs toID to name a civilization in the client universe; the localized item name
            // takes its name as {0}.
            Civilization votingFor          = Client.GetUniverse().GetObject(toID) as Civilization;

            string rawDealItemName          = Localization.Get().GetText(itemName);

            return StringEnrichment.Format(rawDealItemName, votingFor.Name);
        }
    }
}
