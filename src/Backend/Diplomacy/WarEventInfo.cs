/*
 * Plain record of one war event: the turn, where it happened and which civilizations attacked and
 * defended, holding the objects themselves rather than their IDs.
 */
using Backend.Civilizations;
using Backend.Galaxy;

namespace Backend.Diplomacy
{
    [GameData()]
    public class WarEventInfo {
        public WarEventInfo() 
        {
        }

        public WarEventInfo(int turn, NavigationNode location, Civilization attacker, Civilization defender)
        {
            this.turn = turn;
            this.location = location;
            this.attacker = attacker;
            this.defender = defender;
        }

        public int turn;
        public Civilization attacker;
        public Civilization defender;
        public NavigationNode location;
    };
}
