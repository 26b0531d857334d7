/*
 * Holds cinematic subtitle data per subscene, read from a YAML mapping whose "subScenes" entry
 * lists subscenes, each with a name and per-language sequences of timed lines.
 * DeSerializeMappingEntry walks that tree into CinematicSubScene objects keyed by subscene name,
 * each storing a SubtitleLine array per language. The player looks up a subscene with GetSubScene
 * and then the lines for its language. Each line holds a text key and start and end times.
 */
using QiHe.Yaml.Grammar;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Yaml for cinematic subtitles
/// </summary>
[GameStaticData]
public class CinematicSubtitles : SerializedData<CinematicSubtitles>
{
    /// <summary>
    /// Keyed by subscene name exactly as written in the data; rebuilt whenever a subScenes entry is
    /// read.
    /// </summary>
    private Dictionary<string, CinematicSubScene> cinematicSubScenes = new Dictionary<string, CinematicSubScene>();

    public CinematicSubtitles()
	{
	}

    public Dictionary<string, CinematicSubScene> GetCinematicSubScenes()
    {
        return cinematicSubScenes;
    }

    /// <summary>
    /// Unlike GetSubScene, an unknown subscene name throws KeyNotFoundException here instead of
    /// returning null; an unknown language gives null.
    /// </summary>
    public SubtitleLine[] GetSubtitleLine(string subsceneName, string language)
    {
        return cinematicSubScenes[subsceneName].GetSubtitleLine(language);
    }

    public CinematicSubScene GetSubScene(string subSceneName)
    {
        if (cinematicSubScenes.ContainsKey(subSceneName) == true)
            return cinematicSubScenes[subSceneName];

        return null;
    }

    /// <summary>
    /// One timed line: a localization key, plus start and end times that the player compares
    /// against seconds since its Init.
    /// </summary>
    public class SubtitleLine
    {
        private string key = string.Empty;
        private float start, end;

        public SubtitleLine(string key, float start, float end)
        {
            this.key = key;
            this.start = start;
            this.end = end;
        }

        public string GetKey() { return key; }
        public float GetStartTime() { return start; }
        public float GetEndTime() { return end; }
    }

    public class CinematicSubScene
    {
        private string raceKey = string.Empty;
        private string name = string.Empty;
        private Dictionary<string, SubtitleLine[]> subtitles = new Dictionary<string, SubtitleLine[]>();

        public CinematicSubScene() { }

        public void SetName(string name) { this.name = name; }
        public string GetName() { return name; }

        public void SetRaceKey(string raceKey) { this.raceKey = raceKey; }
        public string GetRacekey() { return raceKey; }

        /// <summary>
        /// The first array added for a language is kept; later ones for the same language are
        /// ignored.
        /// </summary>
        public void AddSubtitleData(string language, SubtitleLine[] subtitleData)
        {
            if (subtitles.ContainsKey(language) == false)
            {
                subtitles.Add(language, subtitleData);
            }
        }

        public SubtitleLine[] GetSubtitleLine(string language)
        {
            if (subtitles.ContainsKey(language))
                return subtitles[language];

            return null;
        }
    }

    public override void DeSerializeMappingEntry(MappingEntry entry)
    {
        // Only the subScenes key is handled; other entries at this level are ignored. Every cast
        // assumes the expected YAML node kind and throws InvalidCastException otherwise.
        switch (((Scalar)entry.Key).Text)
        {
            case "subScenes":
                {
                    // Clearing first means a repeated subScenes entry replaces the earlier
                    // subscenes rather than merging with them.
                    cinematicSubScenes.Clear();
                    List<DataItem> subScenes = ((Sequence)entry.Value).Entries;
                    foreach (Mapping subScene in subScenes)
                    {
                        CinematicSubScene subSceneData = new CinematicSubScene();
                        // Each subscene records the key of the data object it was read into.
                        subSceneData.SetRaceKey(key);

                        string subSceneName = string.Empty;
                        foreach (MappingEntry subSceneEntry in subScene.Entries)
                        {
                            switch (((Scalar)subSceneEntry.Key).Text)
                            {
                                case "subScene":
                                    {
                                        subSceneName = ((Scalar)subSceneEntry.Value).Text;
                                        subSceneData.SetName(subSceneName);

                                        break;
                                    }
                                case "languages":
                                    {
                                        List<DataItem> languages = ((Sequence)subSceneEntry.Value).Entries;

                                        // Declared outside the loop, so a language mapping must
                                        // give "language" before "lines"; otherwise its lines are
                                        // filed under the previous mapping's language, or under
                                        // the empty string for the first one.
                                        string language = string.Empty;
                                        foreach (Mapping e in languages)
                                        {
                                            foreach (MappingEntry player in e.Entries)
                                            {
                                                switch (((Scalar)player.Key).Text)
                                                {
                                                    case "language":
                                                        {
                                                            language = ((Scalar)player.Value).Text;
                                                            break;
                                                        }
                                                    case "lines":
                                                        {
                                                            List<SubtitleLine> lineDrawSequence = new List<SubtitleLine>();

                                                            var lines = ((Sequence)player.Value).Entries;
                                                            foreach (Mapping line in lines)
                                                            {
                                                                string subtitleKey = string.Empty;
                                                                // A line missing start or end keeps 0 for that time,
                                                                // and a missing line key stays empty.
                                                                float startTime = 0, endTime = 0;

                                                                foreach (MappingEntry point in line.Entries)
                                                                {
                                                                    switch (((Scalar)point.Key).Text)
                                                                    {
                                                                        case "line":
                                                                            {
                                                                                string lineKey = ((Scalar)point.Value).Text;
                                                                                subtitleKey = lineKey;
                                                                                break;
                                                                            }
                                                                        case "start":
                                                                            {
                                                                                string start = ((Scalar)point.Value).Text;
                                                                                startTime = Utils.ParseFloat(start);
                                                                                break;
                                                                            }
                                                                        case "end":
                                                                            {
                                                                                string end = ((Scalar)point.Value).Text;
                                                                                endTime = Utils.ParseFloat(end);
                                                                                break;
                                                                            }
                                                                    }
                                                                }

                                                                // Lines keep their order from the file, and the
                                                                // player shows them in that order whatever their
                                                                // times.
                                                                lineDrawSequence.Add(new SubtitleLine(subtitleKey, startTime, endTime));
                                                            }

                                                            subSceneData.AddSubtitleData(language, lineDrawSequence.ToArray());
                                                            break;
                                                        }
                                                }
                                            }
                                        }

                                        break;
                                    }
                            }
                        }

                        // Dictionary.Add throws if two subscenes share a name; a subscene with no
                        // subScene entry is stored under the empty string.
                        cinematicSubScenes.Add(subSceneName, subSceneData);
                    }
                    break;
                }
        }
    }
}
