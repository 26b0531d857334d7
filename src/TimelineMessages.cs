/*
 * Defines message types for timeline events: a queueable notice of a server status change with the
 * civilization now playing, a new-turn notice carrying its number, a player-list refresh request,
 * and a notice that a player's turn ended.
 */
using Backend;
using UnityEngine;
using Backend.Core;
using Backend.Civilizations;
using ProtoBuf;

public class MessageServerStatusChanged : MessageQueueable
{
    public Universe.ServerStatus newServerStage;
    public Civilization playingCivilization;
    public MessageServerStatusChanged(Universe.ServerStatus newStage, Civilization playingCiv) : base(true)
    {
        playingCivilization = playingCiv;
        newServerStage = newStage;
    }

    public override string ToString()
    {
        // The civilization name is replaced by an empty string when no civilization is playing, so
        // no null is dereferenced.
        return string.Format("{0} {1} {2}", base.ToString(), newServerStage.ToString(), playingCivilization != null ?playingCivilization.Name : string.Empty);
    }
}

public class MessageOnNewTurn : Message
{
    public int turnNumber;
    public MessageOnNewTurn(int turnNumber) : base(string.Empty)
    {
        this.turnNumber = turnNumber; 
    }
}


public class MessageRefreshPlayerList : Message
{
    public MessageRefreshPlayerList() : base("RefreshPlayerList") { }
}

public class MessageOnPlayerTurnEnded : Message
{
    public MessageOnPlayerTurnEnded() : base() { }
}
