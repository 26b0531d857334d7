/*
 * Receives Galaxy SDK callbacks and turns them into game state: lobby search results, lobby
 * details, sign-in status, encrypted app tickets, join requests and stats retrieval. A lobby
 * search runs in two stages. OnLobbyList rebuilds the shared NetworkGalaxy.GameList with bare
 * entries and requests each lobby's data. OnLobbyDataUpdated then fills the matching entry and
 * tells NetworkLayer the list changed. The operational-state handler sets
 * Client.multiplayerAvailable and refreshes the main menu buttons that SWFMainMenu shows, while
 * the other handlers forward to NetworkLayer, to callbacks set beforehand, or set flags on
 * NetworkGalaxy.
 */
using Galaxy.Api;
using System.Collections.Generic;
using System;
using System.Timers;
using System.Diagnostics;
using Backend.Core;
using UnityEngine;

namespace NetworkGalaxyListeners {
    public class LobbyMatchListListener : GlobalLobbyListListener
    {
        private NetworkGalaxy gog;

        public LobbyMatchListListener(NetworkGalaxy gog)
        {
            this.gog = gog;

        }

        public override void OnLobbyList(uint lobbyCount, bool ioFailure)
        {
            Client.Log("NetworkGalaxy.OnLobbyMatchList. Got " + lobbyCount + " games.");
            // On an IO failure the method returns before the clear, so the previous list and its
            // entries stay as they were.
            if (ioFailure)
                return;

            List<GameInfo> gogGames = gog.GameList;

            // The list is owned by NetworkGalaxy and cleared in place, so any code holding the
            // same list reference sees the new contents.
            gogGames.Clear();

            // Notify GUI that there's no lobbies to show.
            if (lobbyCount == 0) { NetworkLayer.Get().OnGameListUpdated(); }

            for (int i = 0; i < lobbyCount; i++)
            {
                GalaxyID lobbyGalaxyID = null;
                try { lobbyGalaxyID = GalaxyInstance.Matchmaking().GetLobbyByIndex((uint)i); }
                catch (Exception e) { UnityEngine.Debug.LogError("GalaxyError: " + e.ToString()); continue;};

                //in case this is an invalid lobby go to next lobby in the list
                if (lobbyGalaxyID.ToUint64() == 0) continue;

                // The data arrives later through LobbyDataListener.OnLobbyDataUpdated. If this
                // request throws, the lobby is left out of the list, and that listener ignores
                // lobbies it cannot find.
                try { GalaxyInstance.Matchmaking().RequestLobbyData(lobbyGalaxyID); }
                catch (Exception e){ UnityEngine.Debug.LogError("GalaxyError: " + e.ToString()); continue; };

                //Creating the GameInfo with all the information we have.
                GameInfo gameInfo = new GameInfo();
                // IDs are offset from the search index, so skipped lobbies leave gaps: if index 1
                // is skipped, the entries get 10000 and 10002.
                gameInfo.gameID = 10000+i;
                gameInfo.onlineLobbyID = lobbyGalaxyID.ToUint64();
                // The entry has no name or player counts yet. For a non-empty result the GUI is
                // not told here, only once per lobby when its data arrives.
                gogGames.Add(gameInfo);
            }
        }
    }
    
    /**
    * Handle the requested data from the found lobby.
    */
    public class LobbyDataListener : GlobalLobbyDataListener
    {
        private NetworkGalaxy gog;

        public LobbyDataListener(NetworkGalaxy gog)
        {
            this.gog = gog;
        }

        public override void OnLobbyDataUpdated(GalaxyID lobbyID, GalaxyID memberID)
        {
            // Matches by lobby ID, and data for a lobby not in the current list is ignored, for
            // example after a newer search cleared it.
            GameInfo matchingGameInfo = gog.GameList.Find(g => g.onlineLobbyID == lobbyID.ToUint64());
            if (matchingGameInfo == null) return;

            // If any of the four reads throws, all four text fields are reset to empty strings, so
            // an entry never mixes read values with stale ones.
            try
            {
                matchingGameInfo.name = GalaxyInstance.Matchmaking().GetLobbyData(lobbyID, "name");
                matchingGameInfo.galaxyType = GalaxyInstance.Matchmaking().GetLobbyData(lobbyID, "galaxyType");
                matchingGameInfo.galaxySize = GalaxyInstance.Matchmaking().GetLobbyData(lobbyID, "galaxySize");
                matchingGameInfo.galaxyAge = GalaxyInstance.Matchmaking().GetLobbyData(lobbyID, "galaxyAge");
            }
            catch (Exception e) { UnityEngine.Debug.LogError("GalaxyError: " + e.ToString()); matchingGameInfo.name = string.Empty; matchingGameInfo.galaxyType = string.Empty; matchingGameInfo.galaxySize = string.Empty; matchingGameInfo.galaxyAge = string.Empty; };

            // Galaxy lobbies carry no host address; the entry is marked non-LAN and is identified
            // by onlineLobbyID instead.
            matchingGameInfo.hostAddress = null;
            matchingGameInfo.connectedPlayers = (int)GalaxyInstance.Matchmaking().GetNumLobbyMembers(lobbyID);
            matchingGameInfo.isLAN = false;

            matchingGameInfo.maxPlayers = (int)GalaxyInstance.Matchmaking().GetMaxNumLobbyMembers(lobbyID);

            // Called once for each lobby whose data arrives, so one search can refresh the GUI
            // several times.
            NetworkLayer.Get().OnGameListUpdated();
        }
    }
    /**
    * Lets you react when the Galaxy Operational State change and find if the MP is available or not.
    */
    public class OperationalStateChangeListener : GlobalOperationalStateChangeListener
    {
        /// <summary>
        /// Bit flags tested against the state mask passed to OnOperationalStateChanged.
        /// </summary>
        private const uint OperationalStateSignedIn = 1u;
        private const uint OperationalStateLoggedOn = 2u;

        public OperationalStateChangeListener(NetworkGalaxy gog)
        {

        }

        public override void OnOperationalStateChanged(uint operationalState)
        {
            Client.Log("NetworkGalaxy.OnOperationalStateChanged");
            // With state 3 both bits are set and multiplayer becomes available; with state 1 only
            // signed-in is true, so multiplayer is marked unavailable.
            bool isSignedIn = (operationalState & OperationalStateSignedIn) != 0;
            bool isLoggedOn = (operationalState & OperationalStateLoggedOn) != 0;

            Client.Log("NetworkGalaxy.OnOperationalStateChanged - signed in: " + isSignedIn);
            Client.Log("NetworkGalaxy.OnOperationalStateChanged - logged on: " + isLoggedOn);

            //set here because we want to know when this happens.
            Client.Get().multiplayerAvailable = isSignedIn && isLoggedOn;
            //Trigger visual refresh if in main menu
            if(UIManager.Get().GetState<UIStateMainMenu>() != null)
                UIManager.Get().GetState<UIStateMainMenu>().GetSWF<SWFMainMenu>().RefreshButtonAvailability();
        }
    }

    public class EncryptedAppTicketListener : GlobalEncryptedAppTicketListener
    {
        /// <summary>
        /// Both callbacks stay null until their setters are called. A setter replaces any earlier
        /// callback, and a handler with no callback logs an error instead.
        /// </summary>
        Action<IEncryptedAppTicketListener.FailureReason> failureCallback = null;
        Action successCallback = null;

        public EncryptedAppTicketListener(NetworkGalaxy gog)
        {
        }
        /**
        * Set the function callback for when this listener triggers.
        */
        public void SetOnEncryptedAppTicketRetrieveFailureCallback(Action<IEncryptedAppTicketListener.FailureReason> failureCallback) { this.failureCallback = failureCallback; }
        public override void OnEncryptedAppTicketRetrieveFailure(IEncryptedAppTicketListener.FailureReason failureReason)
        {
            if (failureCallback != null) failureCallback(failureReason); else UnityEngine.Debug.LogError("[NetworkGalaxyListeners] OnEncryptedAppTicketRetrieveFailure() : No failureCallback seted! Use SetOnEncryptedAppTicketRetrieveFailureCallback()");
        }

        /**
        * Set the function callback for when this listener triggers.
        */
        public void SetOnEncryptedAppTicketRetrieveSuccessCallback(Action successCallback) { this.successCallback = successCallback; }
        public override void OnEncryptedAppTicketRetrieveSuccess()
        {
            if (successCallback != null) successCallback(); else UnityEngine.Debug.LogError("[NetworkGalaxyListeners] OnEncryptedAppTicketRetrieveSuccess() : No success seted! Use SetOnEncryptedAppTicketRetrieveSuccessCallback()");
        }
    }
    
    public class GameJoinRequestedListener : GlobalGameJoinRequestedListener
    {
        public GameJoinRequestedListener(NetworkGalaxy gog)
        {
        }

        public override void OnGameJoinRequested(GalaxyID userID, string connectionString)
        {
            Client.Log("NetworkGalaxy.OnGameJoinRequested");
            //Creating the GameInfo with all the information we have.
            GameInfo gameInfo = new GameInfo();
            // The connection string must be a plain unsigned number; otherwise UInt64.Parse
            // throws, and nothing in this handler catches it.
            gameInfo.onlineLobbyID = UInt64.Parse(connectionString);
    
            // Only the lobby ID is set; name, counts and gameID keep their defaults.
            NetworkLayer.Get().OnJoinRequested(gameInfo);
        }
    }

    public class UserStatsReceivedListener : GlobalUserStatsAndAchievementsRetrieveListener
    {
        NetworkGalaxy gog;
        public UserStatsReceivedListener(NetworkGalaxy gog)
        {
            this.gog = gog;
        }

        public override void OnUserStatsAndAchievementsRetrieveSuccess(GalaxyID userID)
        {
            // Success and failure both set the two flags to the same value, true on success and
            // false on failure.
            gog.StatsValid = true;
            gog.RequestedStats = true;
        }

        public override void OnUserStatsAndAchievementsRetrieveFailure(GalaxyID userID, IUserStatsAndAchievementsRetrieveListener.FailureReason failureReason)
        {
            gog.StatsValid = false;
            gog.RequestedStats = false;
        }
    }

    public class UserStatsStoredListener : GlobalStatsAndAchievementsStoreListener
    {
        public UserStatsStoredListener(NetworkGalaxy gog)
        {

        }

        public override void OnUserStatsAndAchievementsStoreSuccess()
        {
        }

        public override void OnUserStatsAndAchievementsStoreFailure(IStatsAndAchievementsStoreListener.FailureReason failureReason)
        {
        }
    }
}
