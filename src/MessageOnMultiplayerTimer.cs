/// <summary>
/// Message carrying only a countdown state; the base text is empty and the payload null.
/// </summary>
public class MessageOnMultiplayerTimer : Message {
    public MessageOnMultiplayerTimer.State state;

    public MessageOnMultiplayerTimer(MessageOnMultiplayerTimer.State state) : base(string.Empty, null) {
        this.state = state;
    }

    public enum State : int {
        /// <summary>   Timer Started. </summary>
        Started = 0,

        /// <summary>   Timer Ended. </summary>
        Ended = 1,
    }
}
