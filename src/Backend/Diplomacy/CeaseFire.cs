/*
 * Deal item that ends an ongoing war between the two civilizations in the deal. It is symmetric,
 * unique in a deal and not editable, and it forbids attacking and war declarations. It takes no
 * parameter, and it can only be offered while the relationship is at war. Applying it informs both
 * civilizations, clears the war state in both directions, closes the war record at the current
 * turn and signals a signed truce to the universe.
 */
using System.Collections.Generic;
using Backend.Civilizations;
using Backend.Core;
using UnityEngine;

namespace Backend.Diplomacy
{
    [GameData]
    public class CeaseFire : DealItem
    {
        public CeaseFire()
        {
            this.itemName = "DEAL_ITEM_CEASE_FIRE";
            this.description = "DEAL_ITEM_CEASE_FIRE_DESCRIPTION";
            this.icon = "assets/icons/deals/CeaseFire.png";
            this.isSymmetric = true;
            this.isUniqueInDeal = true;
            this.isEditable = false;
            this.forbidsAttacking = true;
            this.preventsWarDeclaration = true;
            this.promiseBreakValue = 1.0f;
            this.promiseKeepValue = 0.2f;
            this.peacemongerValue = 0f;
            this.relevanceOnDeal = 1f;
        }
        
        public override void ApplyImmediateEffect(MajorCivilization from, MajorCivilization to)
        {
            // The whole effect runs only if from's relationship with to is at war; otherwise an
            // error is logged and nothing changes.
            if (from.GetRelationshipWith(to).isAtWar)
            {
                from.OnCeaseFire(to);
                to.OnCeaseFire(from);

                // Both directions are cleared because each civilization holds its own relationship
                // object with the other.
                from.GetRelationshipWith(to).SetWarState(false);
                to.GetRelationshipWith(from).SetWarState(false);
                WarInfo warInfo = from.GetRelationshipWith(to).GetOngoingWarInfo();
                if (warInfo == null)
                {
                    string newMessageString = "Relationship: {0} is at War, but GetOngoingWarInfo() returns null WarInfo! Create a Warinfo with GetOrCreate(). Please Check This!";
                    newMessageString = StringEnrichment.Format( newMessageString,from.GetRelationshipWith( to ));
                    Client.LogError( newMessageString );
                    // A missing war record is logged and then created, so EndWar below always has
                    // a record to close.
                    warInfo = from.GetRelationshipWith( to ).GetOrCreateOngoingWarInfo();
                }

                // The war record is closed with the current universe turn as its end.
                warInfo.EndWar( from.universe.turn );
                
                from.universe.OnTruceSigned(from, to);
            }
            else
            {
                Debug.LogError("[CeaseFire] Civilizations: from -> " + from.race.name + " and to -> " + to.race.name + " they are already on Truce! Invalid ApplyImmediateEffect() on CeaseFire. Return.");
            }
        }

        public override int GetParameter()
        {
            // -1 and an empty legend mean this item has no parameter; SetParameter ignores its
            // input.
            return -1;
        }

        public override string GetParameterLegend()
        {
            return string.Empty;
        }

        public override void SetParameter(int parameter)
        {
        }

        public override List<string> GetUnavailableReasons(Relationship relationship)
        {
            var list = base.GetUnavailableReasons(relationship);

            // Beyond the base reasons, the item cannot be offered when the two are not at war.
            if (!relationship.IsAtWar)
            {
                list.Add(UNAVAILABLE_NOT_AT_WAR);
            }

            return list;
        }

        public override string ToString()
        {
            return "Cease Fire";
        }
    }

}
