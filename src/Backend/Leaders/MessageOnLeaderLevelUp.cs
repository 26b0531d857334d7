namespace Backend.Leaders {
	// A message from the backend sent sometimes when a leader has changed a RankInfo
	public class MessageOnLeaderLevelUp : MessageOnLeaderEvent {
		public Leader.RankInfo oldRank;
		public Leader.RankInfo newRank;
		/// <summary>
		/// Level-up messages block the queue, so the interface handles each one before continuing.
		/// </summary>
		public MessageOnLeaderLevelUp(Leader leader, Leader.RankInfo oldRank, Leader.RankInfo newRank) : base(leader, Type.LevelUp) {
			this.oldRank = oldRank;
			this.newRank = newRank;
			blocking = true;
		}

	}
}
