/*
 * Deal item for keeping a defensive pact: applying it makes the giving civilization send a war
 * declaration to each stored attacker, with the receiving and giving civilization IDs in the
 * declaration options. It is offered only when the relationship is allied.
 */
using System.Collections.Generic;
using Backend.Civilizations;

namespace Backend.Diplomacy
{
    [GameData]
    public class KeepPromiseDefensivePact : DealItem
    {
        /// <summary>
        /// Set by the one-argument constructor and SetParameter; ApplyImmediateEffect reads only
        /// attackersID.
        /// </summary>
        public int attackerID;
        public List<int> attackersID = new List<int>();

        public KeepPromiseDefensivePact()
        {
            itemName = "DEAL_ITEM_KEEP_PROMISE_DEFENSIVE_PACT";
            description = "DEAL_ITEM_KEEP_PROMISE_DEFENSIVE_PACT_DESCRIPTION";
            isSymmetric = false;
            isUniqueInDeal = true;
            Length = 0;
        }

        public KeepPromiseDefensivePact(int attackerID) : this()
        {
            this.attackerID = attackerID;
        }

        public void SetAttackers(int[] attackersID)
        {
            // Appends rather than replaces, so a second call keeps earlier attackers and can
            // repeat them.
            this.attackersID.AddRange(attackersID);
        }

        public int[] GetAttackers()
        {
            return attackersID.ToArray();
        }

        public override void ApplyImmediateEffect(MajorCivilization from, MajorCivilization to)
        {
            for (var i = 0; i < attackersID.Count; i++)
            {
                // IDs that do not resolve to a Civilization are skipped without error; an empty
                // list declares no war.
                var attacker = from.universe.GetObject(attackersID[i]) as Civilization;
                if (attacker != null)
                {
                    var warOptions = new WarDeclarationInformation(
                        Relationship.WarDeclarationType.INVALID,
                        true,
                        to.ID,
                        from.ID,
                        true,
                        false,
                        true);
                    from.diplomacy.SendWarDeclaration(attacker, warOptions);
                }
            }
        }

        public override string GetParameterLegend()
        {
            return string.Empty;
        }

        public override int GetParameter()
        {
            // Returns -1 whatever attackerID holds.
            return -1;
        }

        public override void SetParameter(int parameter)
        {
            attackerID = parameter;
        }

        public override List<string> GetUnavailableReasons(Relationship relationship)
        {
            var unavailableReasons = base.GetUnavailableReasons(relationship);

            // check for non-allies
            if (!relationship.IsAllied) unavailableReasons.Add(UNAVAILABLE_NOT_ALLIES);

            return unavailableReasons;
        }
    }
}
