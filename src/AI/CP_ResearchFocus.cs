/*
 * Declares an empty Plan subclass, tagged as game data, with no members.
 */
namespace AI
{
    using Backend;
    using Backend.AI;
    using Backend.Civilizations;
    using Backend.Diplomacy;

    [GameDataAttribute]
    public class CP_ResearchFocus : Plan
    {
    }
}
