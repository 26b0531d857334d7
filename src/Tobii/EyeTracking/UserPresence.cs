namespace Tobii.EyeTracking
{ 
    /// <summary>
    /// Holds user presence status information received from the Tobii Eye Tracking Core Software.
    /// </summary>
    public class UserPresence
    {
        public UserPresence(UserPresenceStatus userPresenceStatus)
        {
            Status = userPresenceStatus;
        }

        /// <summary>
        /// The current user presence status.
        /// </summary>
        public UserPresenceStatus Status { get; private set; }

        /// <summary>
        /// Set to <c>true</c> when the user is present, <c>false</c> otherwise.
        /// </summary>
        public bool IsUserPresent
        {
            // Only Present counts as present; every other status reads as absent.
            get { return Status == UserPresenceStatus.Present; }
        }
    }
}
