/*
 * Galaxy SDK listeners that turn lobby, authentication and app-ticket events into calls on the
 * game's network objects. Most keep the NetworkSteamCross passed to their constructor and read or
 * update its lobby and connection state; some ignore it. A host's flow runs through OnLobbyCreated
 * and OnLobbyEntered, where lobby data is written, while a joining client's OnLobbyEntered
 * connects to the lobby owner. Member state changes then open and close connections. Browsing runs
 * through OnLobbyList, which rebuilds GameList and requests data, and OnLobbyDataUpdated, which
 * fills each entry and notifies NetworkLayer.
 */
namespace NetworkSteamCrossListeners
{
	using Backend.Core;
	using Galaxy.Api;
	using Steamworks;
	using System;
	using System.Collections.Generic;
	using UnityEngine;

	public class AuthListener : GlobalAuthListener
	{
		private NetworkSteamCross gog;

		// Action
		private Action OnAuthSuccessCallback;

		public AuthListener(NetworkSteamCross gog)
		{
			this.gog = gog;
		}

		public override void OnAuthFailure(IAuthListener.FailureReason reason)
		{
            // Marks multiplayer unavailable and refreshes the main-menu buttons only if that menu
            // state exists; the reason is only logged.
            Debug.Log("OnAuthFailure - Reason: " + reason);
			// Galaxy knows we are failing.
			Backend.Core.Client.Get().multiplayerAvailable = false;
			if (UIManager.Get().GetState<UIStateMainMenu>() != null)
			{
				UIManager.Get().GetState<UIStateMainMenu>()
					.GetSWF<SWFMainMenu>().RefreshButtonAvailability();
			}
		}

		public override void OnAuthLost()
		{
			Debug.Log("OnAuthLost");
		}

		public override void OnAuthSuccess()
		{
			// NetworkSteamCross is told first, then the details are logged and the optional
			// callback runs.
			gog.OnAuthSuccess();
			Debug.Log("OnAuthSuccess");
            Debug.Log("Signed in as " + gog.GetPlayerName());
            Debug.Log("Logged on: " + GalaxyInstance.User().IsLoggedOn());
            Debug.Log("ID: " + gog.LocalUserID);

			if (OnAuthSuccessCallback != null)
				OnAuthSuccessCallback();
		}

		/// <summary>
		/// Replaces any earlier callback; passing null disables it.
		/// </summary>
		public void SetOnAuthSuccessCallback(Action OnAuthSuccessCallback)
		{
			this.OnAuthSuccessCallback = OnAuthSuccessCallback;
		}
	}

	public class LobbyCreatedListener : GlobalLobbyCreatedListener
	{
		private NetworkSteamCross gog;

		public LobbyCreatedListener(NetworkSteamCross gog)
		{
			this.gog = gog;
		}

		public override void OnLobbyCreated(GalaxyID lobbyID, LobbyCreateResult _result)
		{
			// CreatingLobby is cleared whatever the result, before success or failure is reported
			// to Client.
			gog.CreatingLobby = false;
			Client.Log("NetworkSteamCross.OnLobbyCreated - Lobby ID: " + lobbyID + " Result: " + _result);
			if (_result == LobbyCreateResult.LOBBY_CREATE_RESULT_SUCCESS)
				Client.Get().OnCreateSucceeded();
			else
				Client.Get().OnCreateFailed();
		}
	}

	public class LobbyEnteredListener : GlobalLobbyEnteredListener
	{
		private NetworkSteamCross gog;

		public LobbyEnteredListener(NetworkSteamCross gog)
		{
			this.gog = gog;
		}

		public override void OnLobbyEntered(GalaxyID lobbyID, LobbyEnterResult _result)
		{
			Client.Log("NetworkSteamCross.OnLobbyEnter");
			// Remeber Galaxy lobby
			gog.CurrentLobbyID = lobbyID;
			// CurrentLobbyID is recorded before the result is checked, so it is set even when
			// entering failed.
			bool result = (_result == LobbyEnterResult.LOBBY_ENTER_RESULT_SUCCESS);
			if (gog.IsHost)
			{
				if (!result)
				{
					Client.Get().OnCreateFailed();
					return;
				}

				try
				{
					// A missing or empty name is replaced by the localized lobby-name template
					// filled with the persona name passed through GetSecurePlayerName.
					if ((gog.GameName == null) || (gog.GameName.Length == 0))
						gog.GameName = StringEnrichment.Format(Localization.Get().GetText("FE_MULTIPLAYER_LOBBY_NAME"), NetworkLayer.GetSecurePlayerName(GalaxyInstance.Friends().GetPersonaName()));

					// Initial values
					GalaxyInstance.Matchmaking().SetLobbyData(lobbyID, "name", gog.GameName);
					// These keys, together with name, are the ones LobbyDataListener reads back
					// into GameInfo.
					GalaxyInstance.Matchmaking().SetLobbyData(lobbyID, "galaxyType", gog.GameGalaxyType);
					GalaxyInstance.Matchmaking().SetLobbyData(lobbyID, "galaxySize", gog.GameGalaxySize);
					GalaxyInstance.Matchmaking().SetLobbyData(lobbyID, "galaxyAge", gog.GameGalaxyAge);

					// Version and compat.
					GalaxyInstance.Matchmaking().SetLobbyData(lobbyID, "state", "open");
					// Evaluates to the string 2.1.
					string version = 2 + "." + 1;
					GalaxyInstance.Matchmaking().SetLobbyData(lobbyID, "version", version);
				}
				catch (Exception ex)
				{
					// A failure while writing lobby data is only logged; nothing is reported to
					// Client.
					Debug.LogError("GalaxyError: " + ex.ToString());
				}
			}
			else
			{
				if (!result)
				{
					Client.Get().OnJoinFailed(PacketKick.Reason.Unknown, null);
					return;
				}

				// Get host's identifier.
				try
				{
					// The lobby owner is taken as the host, and its ID is stored before
					// CreateConnection uses it.
					GalaxyID owner = GalaxyInstance.Matchmaking().GetLobbyOwner(lobbyID);
					// And store it.
					gog.HostUserID = owner.ToUint64();

					gog.CreateConnection(gog.HostUserID);

					// NetworkLayer learns of the join only after the connection to the host
					// exists; any exception on the way is reported as a failed join instead.
					NetworkLayer.Get().OnGameJoined();
				}
				catch (Exception ex)
				{
					Debug.LogError("GalaxyError: " + ex.ToString());
					Client.Get().OnJoinFailed(PacketKick.Reason.Unknown, null);
				}
			}
		}
	}

	public class LobbyLeftListener : GlobalLobbyLeftListener
	{
		private NetworkSteamCross gog;

		public LobbyLeftListener(NetworkSteamCross gog)
		{
			this.gog = gog;
		}

		public override void OnLobbyLeft(GalaxyID lobbyID, bool ioFailure)
		{
			Client.Log("NetworkSteamCross.OnLobbyLeft");
			// Leave events for any lobby other than the current one are ignored; for the current
			// one, all connections are closed before the ID is cleared.
			if (gog.CurrentLobbyID != lobbyID)
				return;
			gog.CloseAllConnections();
			gog.CurrentLobbyID = null;
		}
	}

	public class LobbyMemberStateChangedListener : GlobalLobbyMemberStateListener
	{
		private NetworkSteamCross gog;

		public LobbyMemberStateChangedListener(NetworkSteamCross gog)
		{
			this.gog = gog;
		}

		public override void OnLobbyMemberStateChanged(GalaxyID lobbyID, GalaxyID memberID, LobbyMemberStateChange memberStateChange)
		{
			Client.Log("NetworkSteamCross.OnLobbyMemberStateChanged - " + memberStateChange);
			ulong memberUint64 = memberID.ToUint64();
			// If we receive an update from a lobby we don't know about, bail.
			if (gog.CurrentLobbyID != lobbyID)
			{
				Client.LogWarning("Got lobby update from an unknown lobby.");
				return;
			}
			// If we are the host and someone has joined, try to set up a new connection and notify other clients.
			if (gog.IsHost && memberStateChange == LobbyMemberStateChange.LOBBY_MEMBER_STATE_CHANGED_ENTERED && !gog.IsConnected(memberUint64))
			{
				// Only the host connects to newcomers, and only once per member; the new
				// connection ID goes to NetworkLayer and handling stops. Entries seen by a
				// non-host fall through and do nothing.
				int newConnection = gog.CreateConnection(memberUint64);
				Client.Log("A new user has joined the game: " + newConnection);
				NetworkLayer.Get().OnClientConnected(newConnection);
				return;
			}
			// If someone else has left, we need to handle the cleanup gracefully.
			bool playerLeft = (memberStateChange == LobbyMemberStateChange.LOBBY_MEMBER_STATE_CHANGED_LEFT || memberStateChange == LobbyMemberStateChange.LOBBY_MEMBER_STATE_CHANGED_KICKED
							   || memberStateChange == LobbyMemberStateChange.LOBBY_MEMBER_STATE_CHANGED_BANNED || memberStateChange == LobbyMemberStateChange.LOBBY_MEMBER_STATE_CHANGED_DISCONNECTED);
			if (playerLeft)
			{
				// NetworkLayer is told about every departure, including the local user's, before
				// any connection is touched.
				NetworkLayer.Get().OnPlayerLeft(memberUint64);
				// If that person is us, clear the current lobby and its ID
				if (memberUint64 == gog.LocalUserID)
				{
					// When the local user left, the lobby is forgotten without closing connections
					// here.
					gog.CurrentLobbyID = null;
					return;
				}
				else if (memberUint64 != gog.LocalUserID && gog.IsConnected(memberUint64))
				{
					// Another member's connection is closed only if one exists.
					gog.CloseConnection(gog.GetConnectionID(memberUint64, true), true);
				}
			}
		}
	}

	public class LobbyMatchListListener : GlobalLobbyListListener
	{
		private NetworkSteamCross gog;

		public LobbyMatchListListener(NetworkSteamCross gog)
		{
			this.gog = gog;
		}

		public override void OnLobbyList(uint lobbyCount, bool ioFailure)
		{
			Client.Log("NetworkSteamCross.OnLobbyMatchList. Got " + lobbyCount + " games.");
			// On I/O failure the previous GameList is left as it was.
			if (ioFailure)
				return;
			List<GameInfo> gameList = gog.GameList;
			// The list is rebuilt from scratch. With zero lobbies NetworkLayer is notified at
			// once; otherwise the notification comes from LobbyDataListener as each lobby's data
			// arrives.
			gameList.Clear();
			// If we got no games, just notify the NetworkLayer.
			if (lobbyCount == 0)
				NetworkLayer.Get().OnGameListUpdated();
			// Otherwise, get info on all (i.e. request it).
			for (int i = 0; i < lobbyCount; i++)
			{
				// Get game.
				GalaxyID id = null;
				try
				{
					id = GalaxyInstance.Matchmaking().GetLobbyByIndex((uint)i);
				}
				catch (Exception ex)
				{
					Debug.LogError("GalaxyError: " + ex.ToString());
					continue;
				}
				// Lobbies that could not be fetched, have ID 0, or whose data request failed are
				// left out of the list.
				if (id.ToUint64() == 0)
					continue;
				try
				{
					GalaxyInstance.Matchmaking().RequestLobbyData(id);
				}
				catch (Exception ex)
				{
					Debug.LogError("GalaxyError: " + ex.ToString());
					continue;
				}
				// Add to list.
				GameInfo newGame = new GameInfo();
				// Set game ID (must be different than all other lobby/server IDs known in game).
				newGame.gameID = (10000 + i);
				newGame.onlineLobbyID = id.ToUint64();
				gameList.Add(newGame);
			}
		}
	}

	public class LobbyDataListener : GlobalLobbyDataListener
	{
		private NetworkSteamCross gog;

		public LobbyDataListener(NetworkSteamCross gog)
		{
			this.gog = gog;
		}

		public override void OnLobbyDataUpdated(GalaxyID lobbyID, GalaxyID memberID)
		{
			// Updates are matched by lobby ID against GameList; data for a lobby not in the list
			// is ignored.
			GameInfo gameInfo = gog.GameList.Find((GameInfo g) => g.onlineLobbyID == lobbyID.ToUint64());
			if (gameInfo == null)
				return;

			// Get all data and save it in the info object.
			try
			{
				gameInfo.name = GalaxyInstance.Matchmaking().GetLobbyData(lobbyID, "name");
				gameInfo.galaxyType = GalaxyInstance.Matchmaking().GetLobbyData(lobbyID, "galaxyType");
				gameInfo.galaxySize = GalaxyInstance.Matchmaking().GetLobbyData(lobbyID, "galaxySize");
				gameInfo.galaxyAge = GalaxyInstance.Matchmaking().GetLobbyData(lobbyID, "galaxyAge");
			}
			catch (Exception ex)
			{
				Debug.LogError("GalaxyError: " + ex.ToString());
				// If any read fails, all four text fields are set to empty, including those
				// already read.
				gameInfo.name = string.Empty;
				gameInfo.galaxyType = string.Empty;
				gameInfo.galaxySize = string.Empty;
				gameInfo.galaxyAge = string.Empty;
			}
			// Entries filled here have no host address and are not LAN.
			gameInfo.hostAddress = null;
			gameInfo.connectedPlayers = (int)GalaxyInstance.Matchmaking().GetNumLobbyMembers(lobbyID);
			gameInfo.isLAN = false;
			gameInfo.maxPlayers = (int)GalaxyInstance.Matchmaking().GetMaxNumLobbyMembers(lobbyID);

			// Notify the network layer.
			NetworkLayer.Get().OnGameListUpdated();
		}
	}

	public class OperationalStateChangeListener : GlobalOperationalStateChangeListener
	{
		public OperationalStateChangeListener(NetworkSteamCross gog)
		{

		}

		public override void OnOperationalStateChanged(uint operationalState)
		{
			Client.Log("NetworkSteamCross.OnOperationalStateChanged");

			// The value 2 means logged on and 1 means signed in: a state of 3 sets both flags,
			// while a state of 1 sets only signed in.
			const uint LOGGED_ON = (1 << 1);                /// < The user is logged on.
			const uint SIGNED_IN = (1 << 0);                /// < The user is signed in.

			bool loggedOn = ((operationalState & LOGGED_ON) != 0);
			bool signedIn = ((operationalState & SIGNED_IN) != 0);

			Client.Log("NetworkSteamCross.OnOperationalStateChanged - signed in: " + signedIn);
			Client.Log("NetworkSteamCross.OnOperationalStateChanged - logged on: " + loggedOn);

			// Multiplayer needs Steam to be logged on as well as both Galaxy flags, so a state of
			// 1 leaves it unavailable.
			Client.Get().multiplayerAvailable = (SteamUser.BLoggedOn() && signedIn && loggedOn);
			// UIManager itself is checked for null before the menu is refreshed.
			if (UIManager.Get() != null && UIManager.Get().GetState<UIStateMainMenu>() != null)
			{
				UIManager.Get().GetState<UIStateMainMenu>().GetSWF<SWFMainMenu>().RefreshButtonAvailability();
			}
		}
	}

	public class EncryptedAppTicketListener : GlobalEncryptedAppTicketListener
	{
		public EncryptedAppTicketListener(NetworkSteamCross gog)
		{

		}

		/// <summary>
		/// Set through the setter below; while it is unset, failures are only logged as errors.
		/// </summary>
		Action<IEncryptedAppTicketListener.FailureReason> failureCallback;

		public void SetOnEncryptedAppTicketRetrieveFailureCallback(Action<IEncryptedAppTicketListener.FailureReason> failureCallback)
		{
			this.failureCallback = failureCallback;
		}

		public override void OnEncryptedAppTicketRetrieveFailure(IEncryptedAppTicketListener.FailureReason failureReason)
		{
			if (failureCallback != null)
				failureCallback(failureReason);
			else
				Debug.LogError("[NetworkSteamCrossListeners] OnEncryptedAppTicketRetrieveFailure() : No failureCallback seted! Use SetOnEncryptedAppTicketRetrieveFailureCallback()");
		}

		/// <summary>
		/// Set through the setter below; while it is unset, success is only logged as an error.
		/// </summary>
		Action successCallback;
		public void SetOnEncryptedAppTicketRetrieveSuccessCallback(Action successCallback)
		{
			this.successCallback = successCallback;
		}

		public override void OnEncryptedAppTicketRetrieveSuccess()
		{
			if (successCallback != null)
				successCallback();
			else
				Debug.LogError("[NetworkSteamCrossListeners] OnEncryptedAppTicketRetrieveSuccess() : No success seted! Use SetOnEncryptedAppTicketRetrieveSuccessCallback()");
		}
	}

    public class GameJoinRequestedListener : GlobalGameJoinRequestedListener
    {
        public GameJoinRequestedListener(NetworkSteamCross gog)
        {
			
		}

        public override void OnGameJoinRequested(GalaxyID userID, String connectionString)
        {
            Client.Log("NetworkSteamCross.OnGameJoinRequested");

            GameInfo gameInfo = new GameInfo();
            // The connection string is parsed as the numeric lobby ID, and ulong.Parse throws on
            // text that is not a number in range. Only onlineLobbyID is filled before the info is
            // passed to NetworkLayer.
            gameInfo.onlineLobbyID = ulong.Parse(connectionString);

            NetworkLayer.Get().OnJoinRequested(gameInfo);
        }
    }
}
