namespace Backend.Core
{
    /// <summary>
    /// A victorious player put forward for the hall of fame.
    /// </summary>
    public class HallOfFamePlayer
    {
        public string emperorName;
        public int portraitIndex;
        public string raceName;
        public string portraitName;
        public string difficultyKey;
        public float score;
        /// <summary>
        /// Row in the hall of fame table once saved, -1 when it did not place.
        /// </summary>
        public int rank = -1;
        public bool saved;

        public HallOfFamePlayer(string emperorName, int portraitIndex, string raceName, string portraitName, string difficultyKey)
        {
            this.emperorName = emperorName;
            this.portraitIndex = portraitIndex;
            this.raceName = raceName;
            this.portraitName = portraitName;
            this.difficultyKey = difficultyKey;
        }

        public void SetScore(float score)
        {
            this.score = score;
        }

        /// <summary>
        /// The hall of fame table with this player's row highlighted.
        /// </summary>
        public string GetScorePopup()
        {
            return TimelineManager.Get().GetHallOfFameData(rank);
        }
    }
}
