using UnityEngine;

namespace Backend.Research {
    /// <summary>
    /// Implicit values, so the normal state is 0 and the default.
    /// </summary>
    [GameDataAttribute]
    public enum TechState {
        //The Tech is available to be researched
        STATE_NORMAL,
        //The Tech has been completed
        STATE_COMPLETED,
        //The Tech is locked down, research is not available, nor seen in the list if not already completed
        STATE_LOCKED,
        //The Tech is being researched
        STATE_RESEARCHING,
        //The Tech is hidden, not allowing any interactions with it
        STATE_HIDDEN,
    }
}
