/*
 * Static game data pairing a research speed name with its multiplier and default flag.
 */
namespace Backend.Core
{
    [GameStaticData]
    public class ResearchSpeed : SerializedData<ResearchSpeed>
    {
        public string name;
        public float multiplier;
        public bool isDefault;
    }
}
