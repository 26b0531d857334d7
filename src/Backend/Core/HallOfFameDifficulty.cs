/*
 * Keeps one difficulty's players in a list sorted by descending score, so a player's index in that
 * list is its zero-based rank.
 */
using System.Collections.Generic;

namespace Backend.Core
{
    /// <summary>
    /// The players of one difficulty, best score first.
    /// </summary>
    public class HallOfFameDifficulty
    {
        public string difficultyKey;
        public List<HallOfFamePlayer> players = new List<HallOfFamePlayer>();

        public HallOfFameDifficulty(string difficultyKey)
        {
            this.difficultyKey = difficultyKey;
        }

        public void AddPlayer(HallOfFamePlayer player, float score)
        {
            player.SetScore(score);
            // The new player goes before the first strictly lower score, so an equal score lands
            // after earlier ones. For example, scores 9, 5 plus a new 5 gives 9, 5, 5. With no
            // lower score, FindIndex returns -1 and the player is appended.
            int index = players.FindIndex(p => p.score < score);
            players.Insert(index < 0 ? players.Count : index, player);
        }

        public int GetPlayerRank(HallOfFamePlayer player)
        {
            // Returns -1 for a player not in this list.
            return players.IndexOf(player);
        }
    }
}
