/*
 * Implements the network layer over plain TCP on a fixed port, using LAN discovery by UDP
 * broadcast to find games. A host advertises and listens, while a client browses, picks a
 * discovered address and connects. After that, hostConnectionID identifies the host link, with 0
 * meaning none. TCP events reach the Tcp* handlers set in Init, which forward packets and
 * disconnects to NetworkLayer. The Migrate methods swap host and client roles without reporting
 * the dropped host link. Stats and achievements are stubs.
 */
using UnityEngine;
using Backend.MatchSetup;
using Backend.Core;

using System;
using System.Net.Sockets;
using System.Collections.Generic;


/// <summary>
/// TCP implementation of INetwork interface.
/// </summary>
public class NetworkTCP : INetwork
{
    /// <summary>
    /// Used both for listening as host and for every outgoing connection, so all peers must use the
    /// same port.
    /// </summary>
    const int GAME_PORT = 64123;


    LANDiscovery lanDiscovery;
    Backend.Core.TCPNetwork tcp;

    bool bHost = false;
    /// <summary>
    /// 0 stands for no host connection, and CloseConnection and TcpOnConnectionFailed rely on that.
    /// </summary>
    int hostConnectionID = 0;


    public NetworkTCP()
    {
    }


    public override bool Init()
    {
        tcp = new Backend.Core.TCPNetwork("TCPNetwork");
        lanDiscovery = new LANDiscovery();

        tcp.OnNewConnection = TcpOnNewConnection;
        tcp.OnConnected = TcpOnConnected;
        tcp.OnDisconnected = TcpOnDisconnected;
        tcp.OnConnectionLost = TcpOnConnectionLost;
        tcp.OnConnectionFailed = TcpOnConnectionFailed;
        tcp.OnPacket = TcpOnPacket;
        return false;
    }


    public override void Shutdown()
    {
        tcp.Close(true);
        tcp = null;
    }


    public override void Update()
    {
        // Pending TCP events, including those routed to the handlers set in Init, are delivered
        // through this call, so it has to run regularly.
        tcp.RunCallbacks();
    }


    public override void Reset()
    {
        tcp.CloseAllConnections(true);
        lanDiscovery.StopAdvertising();
        lanDiscovery.StopBrowsing();
        bHost = false;
    }


    public override bool CreateHost(string gameName, string gameGalaxyType, string gameGalaxySize, string gameGalaxyAge, bool isPrivate, int maxPlayers)
    {
        // The name and galaxy settings are not passed on, so LAN peers learn only the host's
        // address from the broadcast.
        lanDiscovery.StopBrowsing();
        lanDiscovery.StartAdvertising();

        tcp.Listen(GAME_PORT, maxPlayers);
        bHost = true;

        return true;
    }


    public override bool CanCreateHost()
    {
        return true;
    }


    public override void CreateClient()
    {
    }


    public override void RefreshGameList()
    {
        if (!lanDiscovery.IsBrowsing())
        {
            lanDiscovery.StartBrowsing();
        }

        // Notifies right after starting the browse thread, so the list holds only the games heard
        // so far, and later refreshes pick up newer ones.
        NetworkLayer.Get().OnGameListUpdated();
    }


    public override List<GameInfo> GetGameList()
    {
        List<LANGame> games = lanDiscovery.GetGamesList();
        List<GameInfo> gameInfos = new List<GameInfo>();
        foreach (LANGame g in games)
        {
            GameInfo gi = new GameInfo();
            gi.hostAddress = g.address.ToString();
            gi.isLAN = true;
            // LAN adverts carry no player limit, so every entry reports 8, and gameID is the id
            // that discovery assigned to the LANGame.
            gi.maxPlayers = 8;
            gi.gameID = g.id;
            gameInfos.Add(gi);
        }

        return gameInfos;
    }


    public override bool Join(GameInfo gi)
    {
        // The outcome arrives later through TcpOnConnected or TcpOnConnectionFailed, which match
        // it against the ID stored here.
        hostConnectionID = tcp.Connect(gi.hostAddress, GAME_PORT);
        return false;
    }


    public override bool SendToHost(Packet packet)
    {
        return tcp.SendPacket<Packet>(hostConnectionID, packet);
    }


    public override bool SendToClient(int connectionID, Packet packet)
    {
        return tcp.SendPacket<Packet>(connectionID, packet);
    }


    public override string GetPlayerName()
    {
        return Environment.UserName;
    }


    public override ulong GetPlayerID()
    {
        return 0;
    }


    public override void StartGame()
    {
        lanDiscovery.StopBrowsing();
        lanDiscovery.StopAdvertising();

        // Discovery stops in both roles, but only the host also stops accepting connections once
        // the match begins.
        if (bHost)
        {
            StopListening();
        }
    }


    public override void SetMaxPlayers(int maxPlayers)
    {
        // Guarded because tcp is null before Init and after Shutdown.
        if (tcp != null)
        {
            tcp.SetIncomingConnectionLimit(maxPlayers);
        }
    }


    public override void MigrateBecomeHost(List<Player> newClients)
    {
        // Closed without reporting, so NetworkLayer does not see the planned host change as a host
        // disconnect.
        CloseConnection(hostConnectionID, false);
        hostConnectionID = 0;
        bHost = true;

        // Passes 16 where CreateHost passes maxPlayers.
        tcp.Listen(GAME_PORT, 16);
    }


    public override void MigrateBecomeClient()
    {
        hostConnectionID = 0;
        bHost = false;

        tcp.StopListen();
        // Nothing to be done here. The new host will connect when it's ready.
    }


    public override void MigrateChangeHost(Player newHost)
    {
        CloseConnection(hostConnectionID, false);
        hostConnectionID = 0;

        Debug.Log("MigrateChangeHost: should connect now to " + newHost.tcpAddress);
        // Connects to the address StorePlayerAddress recorded for that player, and TcpOnConnected
        // later compares against this new ID.
        hostConnectionID = tcp.Connect(newHost.tcpAddress, GAME_PORT);
    }


    public override void StopListening()
    {
        tcp.StopListen();
    }


    public override void StorePlayerAddress(int connectionID, ref Player player)
    {
        // Connection ID 1 is taken to be the local player, and every other ID gets its remote end
        // point's address.
        if (connectionID == 1)
        {
            // The local player gets the localhost address.
            player.tcpAddress = tcp.GetLocalHostAddress();
            Debug.Log("Address for (local) player " + player.name + " = " + player.tcpAddress);
        }
        else
        {
            player.tcpAddress = tcp.GetRemoteEndPointAddress(connectionID);
            Debug.Log("Address for player " + player.name + " = " + player.tcpAddress);
        }
    }


    public void TcpOnNewConnection(int connectionID)
    {
        Debug.Log("NetworkTCP.TcpOnNewConnection " + connectionID);
    }


    public void TcpOnConnected(int connectionID)
    {
        Debug.Log("NetworkTCP.TcpOnConnected " + connectionID);

        // Logs an error but still stops browsing and reports the join.
        if (connectionID != hostConnectionID)
        {
            Debug.LogError("Connection established to unknown host");
        }

        lanDiscovery.StopBrowsing();

        // Report to NetworkLayer.
        NetworkLayer.Get().OnGameJoined();
    }


    public void TcpOnDisconnected(int connectionID)
    {
        Debug.Log("NetworkTCP.TcpOnDisconnected " + connectionID);
        CloseConnection(connectionID);
    }


    public void TcpOnConnectionLost(int connectionID)
    {
        Debug.Log("NetworkTCP.TcpOnConnectionLost " + connectionID);
        CloseConnection(connectionID);
    }


    public void TcpOnConnectionFailed(int connectionID)
    {
        Debug.Log("NetworkTCP.TcpOnConnectionFailed " + connectionID);

        // Only a failure on the pending host connection counts as a failed join, and the nonzero
        // check keeps ID 0 from matching when no host is set.
        if (hostConnectionID != 0 && connectionID == hostConnectionID)
        {
            Client.Get().OnJoinFailed(PacketKick.Reason.Unknown);
        }

        CloseConnection(connectionID);
    }


    public void TcpOnPacket(int connectionID, PacketType packetType, Packet packet)
    {
        if (packet == null)
        {
            Debug.LogError("Packet type " + packetType + " does not have a packet class.");
        }

        NetworkLayer.Get().OnIncomingRemotePacket(connectionID, packet);
    }


    /// <summary>
    /// Closes the socket, then reports by role: the host link as a host disconnect after clearing
    /// hostConnectionID, and any other ID as a client disconnect. Passing false for bReport
    /// suppresses the report, as the Migrate methods do.
    /// </summary>
    void CloseConnection(int connectionID, bool bReport = true)
    {
        Debug.Log("NetworkTCP.CloseConnection = " + connectionID);

        // Close the connection if open.
        tcp.CloseConnection(connectionID);

        // Report to NetworkLayer.
        if (connectionID == hostConnectionID)
        {
            hostConnectionID = 0;

            if (bReport)
            {
                NetworkLayer.Get().OnHostDisconnected();
            }
        }
        else
        {
            if (bReport)
            {
                NetworkLayer.Get().OnClientDisconnected(connectionID);
            }
        }
    }


    public override void UpdateGameConfig(string galaxyType, string galaxySize, string galaxyAge)
    {
    }


    public override void ShowInviteDialog()
    {
    }
    

    public override bool IsLoggedOn()
    {
        return true;
    }


    /// <summary>
    /// Stats, achievements and DLC are unsupported here: queries give false or zero, setters do
    /// nothing, and StoreStats reports success.
    /// </summary>
    public override bool CanSetAchievementsAndStats()
    {
        return false;
    }


    public override bool GetAchievement(string id)
    {
        return false;
    }


    public override void SetAchievement(string id)
    {
    }


    public override void SetStat(string name, float value)
    {
    }


    public override void SetStat(string name, int value)
    {
    }


    public override void UpdateAvgRateStat(string name, float sessionValue, double sessionLength)
    {
    }


    public override void GetStat(string name, out float value)
    {
        value = 0f;
    }


    public override void GetStat(string name, out int value)
    {
        value = 0;
    }


    public override bool StoreStats()
    {
        return true;
    }


    public override bool ResetStats(bool achievementsToo)
    {
        return false;
    }


    public override bool IsDlcInstalled(uint id)
    {
        return false;
    }
}
