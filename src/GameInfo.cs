/// <summary>
/// Plain mutable holder for one game session's details, with no logic; unset fields keep defaults
/// (zero, false, null).
/// </summary>
public class GameInfo
{
    public int gameID;
    public string name;
    public bool isLAN;
    public int latency;
    public int maxPlayers;
    public int connectedPlayers;
    public string galaxyType;
    public string galaxySize;
    public string galaxyAge;
    public ulong onlineLobbyID;
    public string hostAddress;
}
