using Backend.Core;
using Backend.Settlements;
using Backend.Civilizations;

namespace Backend.RandomEvents
{
    [GameData]
    public class HyperspaceFluxEvent : RandomEventBase
    {
        public HyperspaceFluxEvent()
        {
        }

        public HyperspaceFluxEvent(Universe localUniverse, RandomEvent template, Civilization civ, Colony colony)
            : base(localUniverse, template, civ, colony)
        {
            this.launchEndGNN = true;
            // The template ttl sets the range of the random part, and the +5 gives the floor. For
            // example, ttl 10 gives a value from 5 to 14 for a Next that returns 0 to n-1.
            this.ttl = this.GetRandom(0).Next(this.ttl) + 5;
        }

        public override void ApplyAttributes()
        {
            Client.UCPDebugLog("HyperspaceFluxEvent::ApplyAttributes()", "RandomEvent");
            // Only launched events set the universe's shared cooldown. For example, turn 40 with
            // cooldown 10 gives 51. A missing or non-numeric attribute makes int.Parse throw.
            if(this.launched) universe.supernovaNextTurnAvailable = universe.turn+1+int.Parse(this.templateEvent.attributes["cooldown"]);
        }
    }
}
