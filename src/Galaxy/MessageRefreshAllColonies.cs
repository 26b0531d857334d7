/*
 * Message asking for a civilization's known colonies to be refreshed. It carries a list built from
 * DeepCopy of each entry. It is relevant to the client only for the local player's civilization,
 * or when no civilization is set.
 */
using System.Collections.Generic;

namespace Galaxy
{
    public class MessageRefreshAllColonies : Backend.Core.MessageQueueable
    {
        public Backend.Civilizations.Civilization affectedCiv;
        public System.Collections.Generic.List<Backend.Civilizations.KnownColonyData> dataCopy;

        public MessageRefreshAllColonies(Backend.Civilizations.Civilization byCiv, Backend.Civilizations.KnownColonyData[] knownColonies) : base(false)
        {
            dataCopy = new List<Backend.Civilizations.KnownColonyData>(knownColonies.Length);
            for (int i = 0; i < knownColonies.Length; ++i)
            {
                // Null slots are skipped, so the list can be shorter than the array: [a, null, b]
                // gives two copies.
                if (knownColonies[i] != null)
                {
                    dataCopy.Add(knownColonies[i].DeepCopy() as Backend.Civilizations.KnownColonyData);
                }
            }
            affectedCiv = byCiv;
        }

        public override bool IsClientRelevant()
        {
            if( affectedCiv != null )
            {
                if (affectedCiv.universe.GetLocalPlayerCivilizationID() != affectedCiv.ID)
                {
                    return false;
                }
            }
           return true;
        }
    }
}
