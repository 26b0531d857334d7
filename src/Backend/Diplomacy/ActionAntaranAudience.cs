/*
 * Records an audience that an Antaran civilization opens toward a set of target civilizations. It
 * carries the event, type and context keys that select its text in AudienceEvent. The constructor
 * stores these values and the getters hand them back unchanged.
 */
using Backend.Core;
using Backend.Civilizations;
using System.Linq;
using System.Collections.Generic;

namespace Backend.Diplomacy
{
    [GameData]
    public class ActionAntaranAudience : GameAction
    {
        /// <summary>
        /// The constructor copies the caller's array into this list, and the getter returns a fresh
        /// array, so changes made by callers never reach the stored targets.
        /// </summary>
        List<int> targetCivilizationsID;
        AudienceEvent.EventKey eventKey;
        AudienceEvent.TypeKey typeKey;
        AudienceEvent.ContextKey contextKey;

        public ActionAntaranAudience ()
        {

        }

        public ActionAntaranAudience (AntaranCivilization antaranCivilization, int[] targetCivilizationsID, AudienceEvent.EventKey eventKey, AudienceEvent.TypeKey typeKey, AudienceEvent.ContextKey contextKey) 
            : base (ActionType.ActionAntaranAudience, antaranCivilization.ID)
        {
            this.targetCivilizationsID = targetCivilizationsID.ToList ();
            this.eventKey = eventKey;
            this.typeKey = typeKey;
            this.contextKey = contextKey;
        }

        public  int [] GetTargetCivilizationsID ()
        {
            return this.targetCivilizationsID.ToArray ();
        }

        public AudienceEvent.EventKey GetEventKey ()
        {
            return this.eventKey;
        }
        public AudienceEvent.TypeKey GetTypeKey ()
        {
            return this.typeKey;
        }

        public AudienceEvent.ContextKey GetContextKey ()
        {
            return this.contextKey;
        }
    }
}
