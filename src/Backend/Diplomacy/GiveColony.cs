/*
 * Deal item that cedes one colony, identified by its ID, from the giving civilization to the
 * receiver. The ID doubles as the deal parameter; applying the item looks the colony up in the
 * giver's universe and changes its owner with the Gifted reason, while availability and legend
 * resolve the same ID to check main-colony status and show the planet name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Backend;
using Backend.Civilizations;
using Backend.Core;
using Backend.Fleets;
using Backend.Galaxy;
using Backend.Settlements;
using UnityEngine;
namespace Backend.Diplomacy 
{
    /// <summary>
    /// Represents a colony cesssion.
    /// </summary>
    [GameData()]
    public class GiveColony : DealItem 
    {
        public int colonyID;

        public GiveColony() : base() 
        {
            itemName        =       "DEAL_ITEM_COLONY_CESSION";
            description     =       "DEAL_ITEM_COLONY_CESSION_DESCRIPTION";

            Length          =       0;
            relevanceOnDeal =       0.9f;
        }

        public GiveColony(Colony colony) : this() 
        {
            colonyID     =       colony.ID;
        }

        public override void ApplyImmediateEffect (MajorCivilization from, MajorCivilization to) 
        {
            // A colony that can no longer be found makes the exchange throw rather than silently
            // skip.
            Colony thisColony =         from.universe.GetObject (colonyID) as Colony;
            if (thisColony == null)
                throw new NullReferenceException("Could not retrieve the colony to exchange");

            thisColony.ChangeOwner(to, Settlement.LostReason.Gifted, null);
        }

        public override void SetParameter(int parameter)
        {
            this.colonyID           =   parameter;
        }

        public override int GetParameter()
        {
            return colonyID;
        }

        public override string GetParameterLegend ()
        {
            // Resolved through the client universe; an unknown ID gives an empty legend.
            Colony col      =   Client.GetUniverse().GetObject(colonyID) as Colony;

            if (col != null)
                return col.ColonizedPlanet.Name;

            return string.Empty;
        }

        public override List<string> GetUnavailableReasons (Relationship relationship) 
        {
            Relationship        rel         =   relationship;
            bool                equalToMainColony   =   false;
            // Only when both the colony and the giver are known does the main-colony check run,
            // and rel is turned so its owner is the giver, using the inverse relationship when the
            // giver is the target.
            if (colonyID > 0 && fromID > 0)
            {
                Civilization    owner       =   relationship.universe.GetCivilizationByID(fromID);
                equalToMainColony           =   owner.GetMainColony().ID == colonyID;

                if (owner.ID == relationship.owner.ID)
                    rel         =   relationship;
                else
                    rel         =   relationship.GetInverseRelationship();
            }

            List<string> r      =   base.GetUnavailableReasons(relationship);

            // Unavailable when the giver has no tradeable colonies or the chosen colony is its
            // main colony.
            if (rel.GetOwnerTradeableColonies().Count() == 0 || equalToMainColony)
                r.Add(UNAVAILABLE_NOT_ENOUGH_COLONIES);
            
            return r;
        }

        public override bool IsSimilar (DealItem obj) 
        {
            return (base.IsSimilar (obj) 
                    && (obj as GiveColony).colonyID == this.colonyID);
        }

        public override string ToString() 
        {
			return "Colony " + GetParameterLegend(); ;
		}
    }
}
