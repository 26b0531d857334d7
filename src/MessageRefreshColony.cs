/*
 * Message carrying a colony ID and its civilization ID for a colony refresh.
 */
using Backend.Core;

public class MessageRefreshColony : Message
{
    public int colonyID = -1;
    public int civID = -1;

    public MessageRefreshColony(int colonyID, int civID) : base("RefreshColony", null)
    {
        this.colonyID = colonyID;
        this.civID = civID;
    }
}
