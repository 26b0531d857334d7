/*
 * Notifies the player that a colony's planet has degraded to a new biome, including how many
 * people that cost. The loss is computed once, at construction. Only IDs and keys are stored, and
 * the colony and biome are looked up again whenever validity or text is requested. The
 * notification stays valid until the colony is gone or deleted. Its description picks between two
 * texts, depending on whether anyone died.
 */
using System;
using UnityEngine;
using Backend.Settlements;
using Backend.Galaxy;

namespace Backend.Notifications
{
    [GameData(order = 4)]
    public class NotificationBiomeDegraded : Notification
    {
        public int colonyID;
        public string newBiomeKey;
        public int populationLost;

        /// <summary>
        /// Parameterless constructor for data loading. The fields are filled in afterwards.
        /// </summary>
        public NotificationBiomeDegraded()
        {
        }

        public NotificationBiomeDegraded(Colony degradedColony, PlanetBiomeType newBiome) : base(degradedColony)
        {
            universe = degradedColony.universe;
            icon = "polluting_planet";
            priority = Priority.High;
            priorityNumber = 9;
            topic = Topic.Colony;
            title = Localization.Get().GetText("NOTIFICATION_PLANET_DEGRADED_TITLE");
            colonyID = degradedColony.ID;
            newBiomeKey = newBiome.key;
            // Population above the new biome's tile count is lost. Population 12 with 8 tiles
            // loses 4. Population 5 with 8 tiles clamps to 0, not -3.
            populationLost = Math.Max(degradedColony.Population - ProductionGrid.GetTotalTilesForBiome(degradedColony.ColonizedPlanet, newBiome, degradedColony.Owner), 0);
            // Clicking the notification goes to the planet, using its ID as a navigation node ID.
            msg = new MessageGoToObject(MessageGoToObject.ObjectType.NavigationNode, degradedColony.ColonizedPlanet.ID);
        }

        public override bool IsStillValid()
        {
            Colony degradedColony = universe.GetObject(colonyID) as Colony;
            // Covers both a missing ID and a colony that is still present but flagged as deleted.
            return degradedColony != null && !degradedColony.IsDeleted();
        }

        public override string GetDescription()
        {
            Colony degradedColony = universe.GetObject(colonyID) as Colony;
            if (degradedColony == null)
            {
                Debug.LogError("The object on which this notification depends no longer exists, showing empty text!");
                return string.Empty;
            }
            // Zero loss uses the plain text. Any other value uses the text that includes the death
            // count.
            if (populationLost == 0)
            {
                return Localization.Format("NOTIFICATION_PLANET_DEGRADED", degradedColony.ColonizedPlanet.Name, Localization.Get().GetText(PlanetBiomeType.Get(newBiomeKey).name));
            }
            else
            {
                return Localization.Format("NOTIFICATION_PLANET_DEGRADED_DEATHS", degradedColony.ColonizedPlanet.Name, Localization.Get().GetText(PlanetBiomeType.Get(newBiomeKey).name), populationLost);
            }
        }
        
    }
}
