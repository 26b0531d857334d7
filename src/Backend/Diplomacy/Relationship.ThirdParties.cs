using System.Linq;
using Backend.Civilizations;

namespace Backend.Diplomacy
{
    public partial class Relationship
    {
        /// <summary>
        /// Each living third empire both sides have met adds one entry when it is a shared enemy
        /// or ally, or an enemy of the owner's ally, or an ally of the owner's enemy.
        /// </summary>
        private void ProcessDispositionThirdParties()
        {
            foreach (MajorCivilization third in universe.MajorCivilizations.Where(m => m.IsAlive && IsThirdParty(m)))
            {
                if (!owner.HasRelationshipWith(third) || !target.HasRelationshipWith(third))
                    continue;

                Relationship mine = owner.GetRelationshipWith(third);
                Relationship theirs = target.GetRelationshipWith(third);
                if (mine.IsAtWar && theirs.IsAtWar)
                    AffectDisposition(DispositionChangeReason.SHARED_ENEMY, 1, 0, false);
                else if (mine.IsAllied && theirs.IsAllied)
                    AffectDisposition(DispositionChangeReason.SHARED_ALLY, 1, 0, false);
                else if (mine.IsAllied && theirs.IsAtWar)
                    AffectDisposition(DispositionChangeReason.ENEMY_OF_MY_ALLY, 1, 0, false);
                else if (mine.IsAtWar && theirs.IsAllied)
                    AffectDisposition(DispositionChangeReason.ALLY_OF_MY_ENEMY, 1, 0, false);
            }
        }
    }
}
