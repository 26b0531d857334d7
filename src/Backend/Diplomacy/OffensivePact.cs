/*
 * Deal item in which the from side agrees to declare war on a third civilization whose ID is
 * stored in targetCivID, with -1 meaning none. The target is the item's parameter, which is shown
 * by name through the client universe. The item needs an embassy, at least one civilization the
 * owner could declare war on and a NonAggressionPact parent. On the server, applying it sends a
 * PACT-type war declaration from the from side to the target, carrying both signers' IDs.
 * IsSimilar also compares targets, so pacts against different civilizations are told apart.
 */
using System.Collections.Generic;
using Backend.Achievements;
using Backend.Civilizations;
using Backend.Core;

namespace Backend.Diplomacy
{
    [GameData]
    public class OffensivePact : DealItem
    {
        // The civilization being treatened
        public int targetCivID = -1;

        public OffensivePact()
        {
            this.itemName = "DEAL_ITEM_OFFENSIVE_PACT";
            this.description = "DEAL_ITEM_OFFENSIVE_PACT_DESCRIPTION";
            // Not unique on one side, so a deal may hold more than one offensive pact; IsSimilar
            // separates them by target.
            this.isUniqueInSide = false;
            this.forbidsAttacking = true;
            // Length is 0, while DefensivePact uses -1.
            this.Length = 0;
            this.promiseBreakValue = 0.5f;
            this.promiseKeepValue = 0.2f;
            this.relevanceOnDeal = 0.8f;
        }

        public OffensivePact(MajorCivilization targetCiv)
        :this()
        {
            this.targetCivID = targetCiv.ID;
        }

        public override int GetParameter ()
        {
            return targetCivID;
        }

        /// <summary>
        /// The parameter is the target civilization's ID, the same value GetParameter returns.
        /// </summary>
        public override void SetParameter(int parameter)
        {
            this.targetCivID = parameter;
        }

        public override string GetParameterLegend()
        {
            if(targetCivID != -1)
            {
                // Looked up in the client's universe, not through a civilization passed in, so
                // this needs a client universe that has the target.
                Civilization targetCiv = Client.GetUniverse().GetObject(targetCivID) as Civilization;
                return targetCiv.Name;
            }

            return string.Empty;
        }

        //override check, we need an embassy first...
        public override List<string> GetUnavailableReasons(Relationship relationship)
        {
            var list = base.GetUnavailableReasons(relationship);

            if (!relationship.HasAcceptEmbassy())
            {
                list.Add(DealItem.UNAVAILABLE_NO_EMBASSY);
            }

            // Needs at least one third civilization the owner could declare war on, otherwise
            // there is no one to name as target.
            if (relationship.GetOwnerDeclareWarOnTargets().Count <= 0)
            {
                list.Add(DealItem.UNAVAILABLE_NO_THIRD_PARTY);
            }

            return list;
        }
        
        public override void ApplyImmediateEffect(MajorCivilization from, MajorCivilization to)
        {
            // Only the server sends the declaration; clients apply no effect.
            if (!to.universe.IsServer)
            {
                return;
            }

            MajorCivilization targetCiv = to.universe.GetObject(targetCivID) as MajorCivilization;

            // The declaration is sent only if from may declare war on the target right now;
            // otherwise the item has no effect.
            if (from.GetRelationshipWith(targetCiv).CanDeclareWar())
            {
              from.diplomacy.SendWarDeclaration(targetCiv,new WarDeclarationInformation(Relationship.WarDeclarationType.PACT, true, from.ID, to.ID));
            }
        }

        private void DeclareWarByPact(MajorCivilization attacker, MajorCivilization deffender, MajorCivilization other)
        {
            Relationship rs = attacker.GetRelationshipWith(deffender);

            if (rs == null)
            {
                return;
            }

            if (rs.IsAtWar)
            {
                UnityEngine.Debug.LogError( rs + ": trying to declare a war to a civilization I'm already at war with!" );
                return;
            }

            if (rs.HasTruce())
            {
                UnityEngine.Debug.LogError( rs + ": trying to declare a war to a civilization I have an unbreakable pact that prevents it!" );
                return;
            }

            rs.StartWar();
        }

        public override string ToString()
        {
            return "Offensive Pact against " + GetParameterLegend();
        }

        public override IEnumerable<System.Type> GetParentDealItemType()
        {
            return new System.Type[] {typeof (NonAggressionPact)};
        }

        public override bool IsSimilar(DealItem obj)
        {
            // Besides the base comparison, two offensive pacts are similar only when they name the
            // same target civilization.
            return base.IsSimilar( obj ) && (obj as OffensivePact).targetCivID == this.targetCivID;
        }
    }
}
