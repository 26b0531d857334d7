/*
 * Tells the player that a colony's blockade has started or ended. The state is read at creation.
 * The title, priority, icon and sort number differ between the two cases. The notification stays
 * valid only while the colony's current blockade state still matches the recorded one, so a lifted
 * blockade retires a "started" notice. The description is built from live data, and it is empty if
 * the data it needs is gone.
 */
using UnityEngine;
using Backend.Civilizations;
using Backend.Settlements;

namespace Backend.Notifications
{
    [GameData]
    public class NotificationColonyBlockaded : Notification
    {
        public int colonyID;
        public bool blockadeStarted;


        public NotificationColonyBlockaded()
        {
        }

        public NotificationColonyBlockaded(Settlement blockadedColony) : base(blockadedColony)
        {
            universe = blockadedColony.universe;
            colonyID = blockadedColony.ID;
            topic = Topic.Colony;
            // Records which transition this notice describes. Later checks compare against it
            // rather than re-reading the colony.
            blockadeStarted = blockadedColony.IsBlockaded;
            if (blockadeStarted)
            {
                title = Localization.Get().GetText("NOTIFICATION_COLONY_BLOCKADED_TITLE");
                priority = Priority.High;
                removeOnClick = true;
                icon = "colony_blockaded";
                // 10 for a start and 2 for a release, ranking the start notice well above the
                // release.
                priorityNumber = 10;
            }
            else
            {
                title = Localization.Get().GetText("NOTIFICATION_COLONY_RELEASED_TITLE");
                priority = Priority.Moderate;
                removeOnClick = true;
                icon = "colony_released";
                priorityNumber = 2;
            }
        }

        public override bool IsStillValid()
        {

            Colony blockadedColony = universe.GetObject(colonyID) as Colony;
            // Valid only while the colony exists and its IsBlockaded still equals the recorded
            // state.
            return blockadedColony != null && ((blockadeStarted && blockadedColony.IsBlockaded) || (!blockadeStarted && !blockadedColony.IsBlockaded));
        }

        public override string GetDescription()
        {
            Colony blockadedColony = universe.GetObject(colonyID) as Colony;
            if (blockadeStarted)
            {
                // The start text also needs the blockader's name. If the blockader is null, the
                // code falls through to the empty result.
                if (blockadedColony != null && blockadedColony.ColonizedPlanet != null && blockadedColony.blockader != null)
                {
                    return Localization.Format("NOTIFICATION_COLONY_BLOCKADED_DESCRIPTION", blockadedColony.ColonizedPlanet.Name, blockadedColony.blockader.Name);
                }
            }
            else if (blockadedColony != null && blockadedColony.ColonizedPlanet != null)
            {
                return Localization.Format("NOTIFICATION_COLONY_RELEASED_DESCRIPTION", blockadedColony.ColonizedPlanet.Name);
            }
            Debug.LogWarning("NotificationColonyBlockaded returning empty description!");
            return string.Empty;
        }
    }
}
