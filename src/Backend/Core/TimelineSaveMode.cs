/*
 * Static game data record naming a timeline save mode, its frequency and whether it is the
 * default.
 */
using Backend.Core;
using QiHe.Yaml.Grammar;

namespace Backend.Core
{
    [GameStaticData]
    public class TimelineSaveMode : SerializedData<TimelineSaveMode>
    {
        public string name;
        public int frequency;
        public bool isDefault;

        public TimelineSaveMode()
        {
        }
    }
}
