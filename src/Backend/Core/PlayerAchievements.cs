using System.Collections.Generic;
using System.Linq;

namespace Backend.Core
{
    /// <summary>
    /// Hall of fame of single-player victories. The table itself (the ten best rows of all
    /// difficulties, "name|race|difficulty|score" joined by '^') is kept by TimelineManager; this
    /// holds the players of the session, ranked per difficulty, until they are saved into it.
    /// </summary>
    public class PlayerAchievements
    {
        private static PlayerAchievements instance;

        private List<HallOfFamePlayer> players = new List<HallOfFamePlayer>();
        private Dictionary<string, HallOfFameDifficulty> difficulties = new Dictionary<string, HallOfFameDifficulty>();

        public static PlayerAchievements Get()
        {
            if (instance == null)
                instance = new PlayerAchievements();
            return instance;
        }

        public HallOfFamePlayer AddPlayer(string emperorName, int portraitIndex, string raceName, string portraitName, string difficultyKey)
        {
            var player = new HallOfFamePlayer(emperorName, portraitIndex, raceName, portraitName, difficultyKey);
            players.Add(player);
            return player;
        }

        /// <summary>
        /// True when the score beats a row of the table (as TimelineManager.AddHallOfFameScore
        /// places it).
        /// </summary>
        public bool PlayerQualifies(int score)
        {
            return TimelineManager.Get().ReadHallOfFameData().Split('^').Select(r => r.Split('|')).Any(r => r.Length == 4 && Utils.ParseInt(r[3]) < score);
        }

        public HallOfFameDifficulty GetDifficultyData(string difficultyKey)
        {
            HallOfFameDifficulty data;
            if (!difficulties.TryGetValue(difficultyKey, out data))
            {
                data = new HallOfFameDifficulty(difficultyKey);
                difficulties.Add(difficultyKey, data);
            }
            return data;
        }

        /// <summary>
        /// Keeps only the players that entered a difficulty ranking.
        /// </summary>
        public void ConsolidatePlayerList()
        {
            players.RemoveAll(p => !difficulties.Values.Any(d => d.players.Contains(p)));
        }

        /// <summary>
        /// Writes the players not saved yet into the table; each gets the row it took.
        /// </summary>
        public void SavePlayerAchievements()
        {
            foreach (HallOfFamePlayer player in players.Where(p => !p.saved))
            {
                // The race and the difficulty go in as the localization keys the table's own rows hold.
                player.rank = TimelineManager.Get().AddHallOfFameScore(player.emperorName, "RACE_TYPE_" + player.portraitName.ToUpper() + "_RACE_NAME", player.difficultyKey.ToUpper(), (int)player.score);
                player.saved = true;
            }
        }
    }
}
