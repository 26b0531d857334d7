/*
 * Announces that a civilization was defeated. It stores the IDs of the defeated civilization and
 * the killer, together with the reason. The icon is built at creation from the defeated race's
 * color. The description is assembled when requested, by looking both civilizations up again and
 * choosing text based on the reason and on whether a killer exists. It is shown only during the
 * player's turn.
 */
using UnityEngine;
using Backend.Civilizations;
using Backend.Settlements;

namespace Backend.Notifications
{
    [GameData]
    public class NotificationCivilizationDefeated : Notification
    {
        public int defeatedCivilizationID;
        public int killerCivilizationID;
        /// <summary>
        /// Defaults to combat loss, which is kept when the parameterless constructor is used for
        /// loading.
        /// </summary>
        private Settlement.LostReason defeatReason = Settlement.LostReason.LostInCombat;

        public NotificationCivilizationDefeated()
        {
        }

        /// <summary>
        /// The base receives the defeated civilization object, looked up by ID.
        /// </summary>
        public NotificationCivilizationDefeated(Core.Universe universe, int defeteadCiv, int killerCiv, Settlement.LostReason defeatReason) : base(universe.GetObject(defeteadCiv))
        {
            this.universe = universe;
            priority = Priority.High;
            topic = Topic.Colony;
            title = Localization.Get().GetText("NOTIFICATION_CIVILIZATION_DESTROYED_TITLE");
            Civilization defeatedCiv = universe.GetObject(defeteadCiv) as Civilization;
            // The race color string is appended to the icon name after an ampersand.
            icon = StringEnrichment.Format("race_destroyed&{0}", defeatedCiv.race.color.ToString());
            soundKey = "NOTIFICATION_CIVILIZATION_DEFEATED";
            defeatedCivilizationID = defeteadCiv;
            killerCivilizationID = killerCiv;
            this.defeatReason = defeatReason;
            showOnlyWhenPlayerTurn = true;
        }

        public override string GetDescription()
        {
            Civilization defeatedCiv = universe.GetObject(defeatedCivilizationID) as Civilization;
            Civilization killerCiv = universe.GetObject(killerCivilizationID) as Civilization;
            string description = string.Empty;
            // Combat, bombardment and invasion all use the "destroyed by" text, which names both
            // empires. These reasons require a killer civilization to exist.
            if (defeatReason == Settlement.LostReason.LostInCombat || defeatReason == Settlement.LostReason.Bombarded || defeatReason == Settlement.LostReason.Invaded)
            {
                description = Localization.Format("NOTIFICATION_CIVILIZATION_DESTROYED_DESCRIPTION", Localization.Get().GetText(defeatedCiv.race.empireName), Localization.Get().GetText(killerCiv.race.empireName));
            }
            else if (defeatReason == Settlement.LostReason.PlanetDestroyed)
            {
                // A planet destroyed with no killer civilization gets the supernova text, naming
                // the star system where the empire died.
                if (killerCiv == null)
                {
                    description = Localization.Format("NOTIFICATION_CIVILIZATION_DESTROYED_SUPERNOVA", defeatedCiv.GetStarSystemNameWhenDestroyed(), Localization.Get().GetText(defeatedCiv.race.empireName));
                }
                else
                {
                    description = Localization.Format("NOTIFICATION_CIVILIZATION_DESTROYED_DESCRIPTION", Localization.Get().GetText(defeatedCiv.race.empireName), Localization.Get().GetText(killerCiv.race.empireName));
                }
            }
            else
            {
                // Any other reason gets the internal-collapse text, which names only the defeated
                // empire.
                description = Localization.Format("NOTIFICATION_CIVILIZATION_DESTROYED_INTERNAL", Localization.Get().GetText(defeatedCiv.race.empireName));
            }
            return description;
        }
    }
}
