/*
 * Reports a change in relations between two major civilizations. It holds direct references to
 * both rather than IDs. The war or truce wording is decided only when the description is read.
 */
using UnityEngine;
using Backend.Settlements;
using Backend.Fleets;
using Backend.Civilizations;

namespace Backend.Notifications
{
    [GameData]
    public class NotificationDiplomacyChanged : Notification
    {
        public MajorCivilization civA;
        public MajorCivilization civB;

        public NotificationDiplomacyChanged()
        {
        }

        public NotificationDiplomacyChanged(MajorCivilization civA, MajorCivilization civB)
        {
            priority = Priority.Moderate;
            topic = Topic.Diplomacy;
            title = "Diplomatic Event";
            this.civA = civA;
            this.civB = civB;
        }

        /// <summary>
        /// Checks the current war state at read time, not at creation, so the text reflects
        /// relations when shown. Any state other than war produces the truce wording.
        /// </summary>
        public override string GetDescription()
        {
            if (civA.diplomacy.AtWarWith(civB))
            {
                return Localization.Format("NOTIFICATION_WAR_DESCRIPTION", Localization.Get().GetText(civA.race.empireName), Localization.Get().GetText(civB.race.empireName));
            }
            return Localization.Format("NOTIFICATION_TRUCE_DESCRIPTION", Localization.Get().GetText(civA.race.empireName), Localization.Get().GetText(civB.race.empireName));
        }
    }
}
