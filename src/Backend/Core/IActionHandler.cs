using UnityEngine;

namespace Backend.Core {
    /// <summary>
    /// Marked with the game data attribute together with the other game data types.
    /// </summary>
    [GameDataAttribute]
    public interface IActionHandler {
        // Runs a game action
        void RunAction ( GameAction action );
    }
}
