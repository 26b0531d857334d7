// Stand-in for the GOG Galaxy SDK's stats and achievements (IStats), kept per user in the program's persistent folder:
// galaxy-stats-<user id>.txt, one "name<TAB>value" line a stat and one "achievement<TAB>name<TAB>unlock time" line an
// unlocked achievement. Requesting reads the file, storing writes it; both answer their listeners.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using UnityEngine;

namespace Galaxy.Api
{
	public sealed class IStats
	{
		readonly Dictionary<string, double> stats = new Dictionary<string, double>();
		readonly Dictionary<string, uint> achievements = new Dictionary<string, uint>();

		internal IStats() { }

		static string StatsFile(ulong user) { return Path.Combine(Application.persistentDataPath, "galaxy-stats-" + user + ".txt"); }

		public void RequestUserStatsAndAchievements(GalaxyID userID)
		{
			stats.Clear();
			achievements.Clear();
			if (File.Exists(StatsFile(userID.ToUint64())))
				foreach (string[] line in File.ReadAllLines(StatsFile(userID.ToUint64())).Select(l => l.Split('\t')))
					if (line[0] == "achievement")
						achievements[line[1]] = uint.Parse(line[2]);
					else
						stats[line[0]] = double.Parse(line[1], CultureInfo.InvariantCulture);
			GalaxyInstance.Fire<IUserStatsAndAchievementsRetrieveListener>(l => l.OnUserStatsAndAchievementsRetrieveSuccess(userID));
		}

		public void GetAchievement(string name, ref bool unlocked, ref uint unlockTime, GalaxyID userID)
		{
			unlocked = achievements.TryGetValue(name, out unlockTime);
		}

		public void SetAchievement(string name)
		{
			if (!achievements.ContainsKey(name))
				achievements[name] = (uint)(DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalSeconds;
		}

		public int GetStatInt(string name, GalaxyID userID) { return (int)GetStatFloat(name, userID); }

		public float GetStatFloat(string name, GalaxyID userID)
		{
			double value;
			return stats.TryGetValue(name, out value) ? (float)value : 0f;
		}

		public void SetStatInt(string name, int value) { stats[name] = value; }
		public void SetStatFloat(string name, float value) { stats[name] = value; }

		// The rate over all sessions: the counts and the lengths are summed under the stat's name.
		public void UpdateAvgRateStat(string name, float countThisSession, double sessionLength)
		{
			double count, length;
			stats.TryGetValue(name + " count", out count);
			stats.TryGetValue(name + " length", out length);
			stats[name + " count"] = count += countThisSession;
			stats[name + " length"] = length += sessionLength;
			stats[name] = length > 0 ? count / length : 0;
		}

		public void StoreStatsAndAchievements()
		{
			File.WriteAllLines(StatsFile(GalaxyInstance.UserID), stats.Select(s => s.Key + "\t" + s.Value.ToString("R", CultureInfo.InvariantCulture))
				.Concat(achievements.Select(a => "achievement\t" + a.Key + "\t" + a.Value)).ToArray());
			GalaxyInstance.Fire<IStatsAndAchievementsStoreListener>(l => l.OnUserStatsAndAchievementsStoreSuccess());
		}

		public void ResetStatsAndAchievements()
		{
			stats.Clear();
			achievements.Clear();
			StoreStatsAndAchievements();
		}
	}
}
