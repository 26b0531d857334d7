namespace Backend.Core {
    /// <summary>
    ///   Enumeration of client game states.
    /// </summary> 
    public enum ClientState {
        /// <summary>
        /// As value 0, this is the default state of a freshly created field.
        /// </summary>
        Initial,
        PreMatch,
        InGame,
        Reconnecting,
        WaitingForPlayers,
        GameEnded
    }
}
