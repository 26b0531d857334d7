using System.Linq;

namespace Backend.Tactical
{
    public partial class Battlefield
    {
        /// <summary>
        /// The battle's size follows the hull classes of every ship on both sides: from
        /// BATTLE_MEDIUM_SCORE it is Medium, from BATTLE_LARGE_SCORE Large (e.g. ten battleships of
        /// class 4 against nothing make 40, Medium).
        /// </summary>
        private void CalculateBattleSize(TacticalFaction attacker, TacticalFaction defender)
        {
            int score = new[] { attacker, defender }.SelectMany(f => f.forces).SelectMany(tf => tf.ships).Sum(s => s.blueprint.hull.hullClass);

            if (score >= BATTLE_LARGE_SCORE)
            {
                battleSize = BattleSize.Large;
            }
            else if (score >= BATTLE_MEDIUM_SCORE)
            {
                battleSize = BattleSize.Medium;
            }
            else
            {
                battleSize = BattleSize.Small;
            }
        }
    }
}
