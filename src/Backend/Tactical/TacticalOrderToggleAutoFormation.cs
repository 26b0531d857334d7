/*
 * A one-shot priority order that flips the squadron's automaticFormation flag on entry and reports
 * done on its first Run, so entering it twice restores the original setting.
 */
using GameCore.Utils;

namespace Backend.Tactical
{
    [GameData]
    public class TacticalOrderToggleAutoFormation : TacticalSquadronOrder
    {
        public TacticalOrderToggleAutoFormation()
        {
            
        }
        
        public TacticalOrderToggleAutoFormation(TacticalSquadron squadron) : base(squadron)
        {
            
        }

       
        
        public override bool IsFreeToEngage()
        {
            return true;
        }

        public override void OnEnter()
        { 
            squadron.automaticFormation = !squadron.automaticFormation;
        }
        
        public override bool Run(float deltaTime)
        {
            return true;
        }

        public override bool IsPriorityOrder()
        {
            return true;
        }

        
    }
}
