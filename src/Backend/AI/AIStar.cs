/*
 * Stores what the AI knows about one star, split per civilization into AIStarCivInfo entries
 * indexed by the civilization's index. The list grows on demand: each lookup first pads it with
 * new, PostInit-ed entries up to the index asked for. Each AIStarCivInfo keeps fleet-power
 * figures, a defense quota and two 30-slot lists, dynamicFP and memoryFP. MemoryFP holds what was
 * last seen at the star and can be reset to "never seen".
 */
using System;
using System.Collections.Generic;
using Backend.Civilizations;
using Backend.Galaxy;
using UnityEngine;
using Object = System.Object;

namespace Backend.AI
{
    [GameData]
    public class AIStar{
        private List<AIStarCivInfo> byCiv = new List<AIStarCivInfo>();

        public AIStar(){
        }

        public AIStarCivInfo ByCiv(Civilization civ){
            // Both ByCiv overloads grow the list first, so asking for any non-negative index
            // returns an entry and never goes out of range.
            CheckCapacity(civ.index);
            return byCiv[civ.index];
        }

        public AIStarCivInfo ByCiv(int civIndex){
            CheckCapacity(civIndex);
            return byCiv[civIndex];
        }

        public void CheckCapacity(int index){
            // Example: with 1 entry and index 3, the loop adds entries 1, 2 and 3. A negative
            // index adds nothing and then fails in the list lookup.
            while(index >= byCiv.Count){
                AIStarCivInfo info = new AIStarCivInfo();
                info.PostInit();
                byCiv.Add(info);
            }
        }
    }

    [GameData]
    public class AIStarCivInfo
    {
        public float DELETED_localFP;
        public float DELETED_staticFP;
        public float otherDynamicFP;
        public float hostilesMemoryFP;

        public List<DynamicFP> DELETED_dynamicFPList = new List<DynamicFP>();
        public List<float> dynamicFP = new List<float>();
        public float hostilesDynamicFP;
        public List<MemoryFP> memoryFP = new List<MemoryFP>();
        public int lastTurnUpdated;
        public float defenseQuota; // how many ships should defend this base
        public float defensiveFP; // fp that we should have stationed here as defenses
        public float offensiveFP; // fp that we want to use to attack from  here
        public AIStarCivInfo()
        {
        }

        public void PostInit(){
            // create some empty entries
            // this prevents null errors
            while(dynamicFP.Count < 30)
                dynamicFP.Add(0.0f);

            while(memoryFP.Count < 30)
                memoryFP.Add(new MemoryFP());
        }

        public string ToDebug(Star star, Civilization civ)
        {
            string output = "AIStarCivInfo::" + civ.Name;

            output += "::" + star.Name;

            output += ", hostilesDynamicFP = " + hostilesDynamicFP;
            output += ", defenseQuota = " + defenseQuota;

            return output;
        }
    }

    [GameData]
    public class DynamicFP
    {
        public int dist;
        public float FP;

        public DynamicFP()
        {
        }

        public DynamicFP(float FP, int dist)
        {
            this.FP = FP;
            this.dist = dist;
        }
    }

    [GameData]
    public class MemoryFP
    {
        /// <summary>
        /// -1 means the star has not been seen; Reset brings it back to this value.
        /// </summary>
        public int seenTurn = -1;
        public float result;
        public float seen;
        public float expected;
        public bool visible;
        public float weight;
        public float weightN;
        public float staticFP;

        public MemoryFP()
        {
        }

        internal void Reset()
        {
            // Puts every field back to the same values a new MemoryFP has.
            this.result = 0;
            this.seen = 0;
            this.seenTurn = -1;
            this.expected = 0;
            this.visible = false;
            this.weight = 0;
            this.weightN = 0;
            this.staticFP = 0;
        }
    }
}
