/*
 * Declares the contract a network backend must fulfil, with no behaviour of its own. It covers
 * lifecycle calls, lobby hosting, listing and joining, host migration, packet delivery between
 * host and clients, the local player's identity, achievements and statistics, and DLC checks.
 * Callers work only through these abstract members.
 */
using System.Collections.Generic;
using Backend.Core;

public abstract class INetwork
{
    public abstract bool Init();
    public abstract void Shutdown();
    public abstract void Update();
    public abstract void Reset();
    public abstract void StopListening();

    public abstract bool CreateHost(string gameName, string gameGalaxyType, string gameGalaxySize, string gameGalaxyAge, bool isPrivate, int maxPlayers);
    public abstract bool CanCreateHost();
    public abstract void CreateClient();

    /// <summary>
    /// Host migration: the local side either takes over as host for the given clients, turns into a
    /// client, or switches to a new host player.
    /// </summary>
    public abstract void MigrateBecomeHost(List<Player> newClients);
    public abstract void MigrateBecomeClient();
    public abstract void MigrateChangeHost(Player newHost);

    public abstract void RefreshGameList();
    public abstract List<GameInfo> GetGameList();
    public abstract bool Join(GameInfo gi);

    /// <summary>
    /// Packets go through as the shared Packet base type. Clients send to the host, and the host
    /// addresses each client by connection ID.
    /// </summary>
    public abstract bool SendToHost(Packet packet);
    public abstract bool SendToClient(int connectionID, Packet packet);
    /// <summary>
    /// The Player is passed by ref, so an implementation can write into the caller's variable or
    /// replace it.
    /// </summary>
    public abstract void StorePlayerAddress(int connectionID, ref Player player);

    public abstract string GetPlayerName();
    public abstract ulong GetPlayerID();

    public abstract void StartGame();

    public abstract void SetMaxPlayers(int maxPlayers);
    public abstract void UpdateGameConfig(string galaxyType, string galaxySize, string galaxyAge);
    public abstract void ShowInviteDialog();

    public abstract bool IsLoggedOn();
    public abstract bool CanSetAchievementsAndStats();
    public abstract bool GetAchievement(string id);
    public abstract void SetAchievement(string id);

    public abstract void SetStat(string name, float value);
    public abstract void SetStat(string name, int value);

    /// <summary>
    /// Takes one session's value and its length, as a double, for a stat averaged over time.
    /// </summary>
    public abstract void UpdateAvgRateStat(string name, float sessionValue, double sessionLength);

    /// <summary>
    /// The value comes back through out parameters, so every overload must assign it.
    /// </summary>
    public abstract void GetStat(string name, out float value);
    public abstract void GetStat(string name, out int value);

    public abstract bool StoreStats();
    public abstract bool ResetStats(bool achievementsToo);

    public abstract bool IsDlcInstalled(uint id);
}
