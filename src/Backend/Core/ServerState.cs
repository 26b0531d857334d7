/*
 * States of the server across setup, per-turn player and AI stages, simulation, migration and game
 * end.
 */
namespace Backend.Core {
    public enum ServerState {
        Initial,
        Prematch,
        WaitingForPlayers,
        PlayersStage,
        AIStage,
        AIStageLocked,
        Simulating,
        GameEnded,
        Migrating,
        PostTurn,
        PostTurnComplete
    }
}
