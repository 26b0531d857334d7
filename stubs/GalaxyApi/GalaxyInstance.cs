// Stand-in for the GOG Galaxy SDK (Galaxy.Api, assembly GalaxyCSharp) on a machine without Galaxy: only the members
// the game calls. InitLocal throws (so the game plays single player), nobody signs in, every query answers "none".
using System;

namespace Galaxy.Api
{
	public static class GalaxyInstance
	{
		static readonly IUser user = new IUser();
		static readonly IMatchmaking matchmaking = new IMatchmaking();
		static readonly IStats stats = new IStats();
		static readonly INetworking networking = new INetworking();
		static readonly IFriends friends = new IFriends();
		static readonly IApps apps = new IApps();

		public static void InitLocal(string clientID, string clientSecret, string configFilePath)
		{
			throw new InvalidOperationException("GOG Galaxy is not available on this machine");
		}

		public static void Shutdown() { }
		public static void ProcessData() { }
		public static IUser User() { return user; }
		public static IMatchmaking Matchmaking() { return matchmaking; }
		public static IStats Stats() { return stats; }
		public static INetworking Networking() { return networking; }
		public static IFriends Friends() { return friends; }
		public static IApps Apps() { return apps; }
	}

	public class GalaxyID
	{
		readonly ulong id;

		public GalaxyID() { }
		public GalaxyID(ulong id) { this.id = id; }

		public ulong ToUint64() { return id; }
		public override string ToString() { return id.ToString(); }
	}

	public sealed class IUser
	{
		internal IUser() { }

		public void SignIn() { }
		public void SignIn(byte[] steamAppTicket, uint steamAppTicketSize, string personaName) { }
		public bool IsLoggedOn() { return false; }
		public GalaxyID GetGalaxyID() { return new GalaxyID(); }
		public void RequestEncryptedAppTicket(byte[] data, uint dataSize) { }
		public void GetEncryptedAppTicket(byte[] encryptedAppTicket, uint maxEncryptedAppTicketSize, ref uint currentEncryptedAppTicketSize) { currentEncryptedAppTicketSize = 0; }
	}

	public sealed class IMatchmaking
	{
		internal IMatchmaking() { }

		public void CreateLobby(LobbyType lobbyType, uint maxMembers) { }
		public void JoinLobby(GalaxyID lobbyID) { }
		public void LeaveLobby(GalaxyID lobbyID) { }
		public void RequestLobbyList() { }
		public void AddRequestLobbyListStringFilter(string keyToMatch, string valueToMatch, LobbyComparisonType comparisonType) { }
		public GalaxyID GetLobbyByIndex(uint index) { return new GalaxyID(); }
		public void RequestLobbyData(GalaxyID lobbyID) { }
		public void SetLobbyData(GalaxyID lobbyID, string key, string value) { }
		public string GetLobbyData(GalaxyID lobbyID, string key) { return string.Empty; }
		public GalaxyID GetLobbyOwner(GalaxyID lobbyID) { return new GalaxyID(); }
		public uint GetNumLobbyMembers(GalaxyID lobbyID) { return 0; }
		public uint GetMaxNumLobbyMembers(GalaxyID lobbyID) { return 0; }
	}

	public sealed class IStats
	{
		internal IStats() { }

		public void RequestUserStatsAndAchievements(GalaxyID userID) { }
		public void GetAchievement(string name, ref bool unlocked, ref uint unlockTime, GalaxyID userID) { unlocked = false; unlockTime = 0; }
		public void SetAchievement(string name) { }
		public int GetStatInt(string name, GalaxyID userID) { return 0; }
		public float GetStatFloat(string name, GalaxyID userID) { return 0f; }
		public void SetStatInt(string name, int value) { }
		public void SetStatFloat(string name, float value) { }
		public void UpdateAvgRateStat(string name, float countThisSession, double sessionLength) { }
		public void StoreStatsAndAchievements() { }
		public void ResetStatsAndAchievements() { }
	}

	public sealed class INetworking
	{
		internal INetworking() { }

		public bool SendP2PPacket(GalaxyID galaxyID, byte[] data, uint dataSize, P2PSendType sendType) { return false; }
		public bool IsP2PPacketAvailable(ref uint outMsgSize) { outMsgSize = 0; return false; }
		public bool ReadP2PPacket(byte[] dest, uint destSize, ref uint outMsgSize, ref GalaxyID outGalaxyID) { outMsgSize = 0; return false; }
	}

	public sealed class IFriends
	{
		internal IFriends() { }

		public string GetPersonaName() { return string.Empty; }
		public void ShowOverlayInviteDialog(string connectionString) { }
	}

	public sealed class IApps
	{
		internal IApps() { }

		public bool IsDlcInstalled(ulong productID) { return false; }
	}

	public enum LobbyType { LOBBY_TYPE_PUBLIC }
	public enum LobbyComparisonType { LOBBY_COMPARISON_TYPE_EQUAL }
	public enum LobbyCreateResult { LOBBY_CREATE_RESULT_SUCCESS }
	public enum LobbyEnterResult { LOBBY_ENTER_RESULT_SUCCESS }
	public enum LobbyMemberStateChange { LOBBY_MEMBER_STATE_CHANGED_ENTERED, LOBBY_MEMBER_STATE_CHANGED_LEFT, LOBBY_MEMBER_STATE_CHANGED_DISCONNECTED, LOBBY_MEMBER_STATE_CHANGED_KICKED, LOBBY_MEMBER_STATE_CHANGED_BANNED }
	public enum P2PSendType { P2P_SEND_RELIABLE }
}
