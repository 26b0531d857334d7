/*
 * UI state for the known settlements screen. It swaps the bottom bar and auto-turn movies for the
 * known planets movie and fills it with planet and civilization data.
 */
using Backend;
using Backend.Core;
using Backend.Settlements;
using UnityEngine;

public class UIStateKnownPlanets : UIState {
    SWFKnownPlanets swfKnownPlanets;

    public UIStateKnownPlanets() : base() { }

    public override void OnPushed(UIState from)
    {
      RemoveSWF<SWFEmpireBottomBar>(true);
      RemoveSWF<SWFAutoTurn>(true);
      swfKnownPlanets = AddSWF<SWFKnownPlanets>(string.Empty, true);
      swfKnownPlanets.LoadKnownPlanetsData();
      swfKnownPlanets.FillCivsData();
    }

    public override void OnPopped(UIState to)
    {
      // A highlight message with null is sent to the universe on pop.
      Client.GetUniverse().DispatchMessage(new MessageHighlightNode(null));
      base.OnPopped(to);
    }

    public override bool OnEscape() {
        // Leaves only when the movie allows it, yet always returns true, so Escape is consumed
        // either way.
        if(swfKnownPlanets != null && swfKnownPlanets.canEscape)
        {
             OnExit();
        }
       
        return true;
    }

  public void OnExit() {
        PopState();
    }

}
