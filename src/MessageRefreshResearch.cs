/*
 * Message asking for a civilization's research refresh, with a flag, false by default, for showing
 * research completion.
 */
using Backend.Core;

public class MessageRefreshResearch : Message
{
    public int civID;
    public bool showResearchCompleted;

    public MessageRefreshResearch(int civID, bool showResearchCompleted = false) : base("RefreshResearch", null)
    {
        this.civID = civID;
        this.showResearchCompleted = showResearchCompleted;
    }
}
