/*
 * Static-data record for a kind of battle notification: an icon, name and description. The string
 * constants give fixed keys for looking up specific notification kinds.
 */
#region

using QiHe.Yaml.Grammar;
using UnityEngine;

#endregion

namespace Backend.Tactical
{
    [GameStaticData]
    public class TacticalNotificationType : SerializedData<TacticalNotificationType>
    {
        public const string SQUADRON_DESTINATION_REACH = "squadron_destination_reach";
        public const string SQUADRON_DESTROYED_TARGET = "squadron_destroyed_target";
        public const string SQUADRON_IS_DESTROYED = "squadron_is_destroyed";
        public const string SPECIAL_READY_TO_FIRE = "special_ready_to_fire";
        public const string ENEMY_SQUADRON_ATTEMPTING_RETREAT = "enemy_squadron_attempting_retreat";
        public const string SQUADRON_IS_RETREATED = "squadron_is_retreated";
        public const string LEAD_SHIP_IS_DESTROYED = "lead_ship_is_destroyed";
        public const string ENEMY_LEAD_SHIP_IS_DESTROYED = "enemy_lead_ship_is_destroyed";
        public string icon;

        public string name;
        public string description;

        /// <summary>
        /// The three settings a notification can take: On, OnAndPause and Off.
        /// </summary>
        public enum State
        {
            On,
            OnAndPause,
            Off
        }
    }
}
