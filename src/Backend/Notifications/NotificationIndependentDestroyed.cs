/*
 * Builds a high-priority colony notification saying that an independent civilization was wiped
 * out, and by whom. It stores only the two civilization IDs and the reason, and turns the IDs back
 * into civilizations each time a description is asked for. The text is picked by the reason and by
 * which civilizations can still be found.
 */
using GameCore.Utils;

namespace Backend.Notifications
{
    [GameData]
    public class NotificationIndependentDestroyed : Notification
    {
        public int defeatedCivilizationID;
        public int killerCivilizationID;
        /// <summary>
        /// Private and set only by the full constructor, so an instance built with the empty
        /// constructor describes itself as lost in combat.
        /// </summary>
        private Backend.Settlements.Settlement.LostReason destroyedReason = Backend.Settlements.Settlement.LostReason.LostInCombat;

        public NotificationIndependentDestroyed()
        {
        }
        
        public NotificationIndependentDestroyed(Backend.Core.Universe universe, int defeteadCiv, int killerCiv, Backend.Settlements.Settlement.LostReason destroyedReason)
        {
            this.universe = universe;
            priority = Priority.High;
            topic = Notification.Topic.Colony;
            title = Localization.Get().GetText("NOTIFICATION_CIVILIZATION_DESTROYED_TITLE");
            icon = "independent_contact";
            soundKey = "NOTIFICATION_INDEPENDENT_PLANET_DESTROYED";
            defeatedCivilizationID = defeteadCiv;
            killerCivilizationID = killerCiv;
            this.destroyedReason = destroyedReason;
        }

        public override string GetDescription()
        {
            Backend.Civilizations.Civilization defeatedCiv = null;
            Backend.Civilizations.Civilization killerCiv = null;

            // IDs below 0 mean no civilization; an ID whose object is not a Civilization also
            // leaves the variable null through the as-cast.
            if (defeatedCivilizationID > -1)
            {
                defeatedCiv = this.universe.GetObject(defeatedCivilizationID) as Backend.Civilizations.Civilization;
            }
            if (killerCivilizationID > -1)
            {
                killerCiv = this.universe.GetObject(killerCivilizationID) as Backend.Civilizations.Civilization;
            }

            // A destroyed planet with no defeated civilization found is put down to a supernova;
            // otherwise the killer's name falls back to the unknown-race key.
            if (this.destroyedReason == Backend.Settlements.Settlement.LostReason.PlanetDestroyed)
            {
                if (defeatedCiv == null)
                {
                    return Localization.Format("NOTIFICATION_INDEPENDENT_DESTROYED_DESCRIPTION_2", Localization.Get().GetText("SUPERNOVA"));
                }

                string killerRaceName = "RACE_TYPE_UNKNOWN";
                if (killerCiv != null)
                {
                    killerRaceName = killerCiv.race.empireName;
                }

                return Localization.Format("NOTIFICATION_INDEPENDENT_DESTROYED_DESCRIPTION_1", Localization.Get().GetText(defeatedCiv.race.empireName), Localization.Get().GetText(killerRaceName));
            }

            // Without a defeated civilization, the second template names only the killer, or the
            // unknown race.
            if (defeatedCiv == null)
            {
                return Localization.Format("NOTIFICATION_INDEPENDENT_DESTROYED_DESCRIPTION_2", killerCiv != null ? Localization.Get().GetText(killerCiv.race.empireName) : Localization.Get().GetText("RACE_TYPE_UNKNOWN"));
            }

            // Without a killer, the third template names only the defeated civilization.
            if (killerCiv == null)
            {
                return Localization.Format("NOTIFICATION_INDEPENDENT_DESTROYED_DESCRIPTION_3", Localization.Get().GetText(defeatedCiv.race.empireName));
            }

            return Localization.Format("NOTIFICATION_INDEPENDENT_DESTROYED_DESCRIPTION_1", Localization.Get().GetText(defeatedCiv.race.empireName), Localization.Get().GetText(killerCiv.race.empireName));
        }
    }
}
