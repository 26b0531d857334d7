// Stand-in for the Steamworks.NET callback types (Steam not running): handlers are accepted and never called.
using System;

namespace Steamworks
{
	public sealed class Callback<T>
	{
		public static Callback<T> Create(Action<T> func) { return new Callback<T>(); }
	}

	public sealed class CallResult<T>
	{
		public static CallResult<T> Create(Action<T, bool> func) { return new CallResult<T>(); }
		/// <summary>
		/// This stub ignores the call handle; in Steamworks.NET, Set binds the CallResult to that
		/// call so its handler receives the result.
		/// </summary>
		public void Set(SteamAPICall_t hAPICall) { }
	}

	public struct LobbyCreated_t { public EResult m_eResult; }
	public struct LobbyEnter_t { public ulong m_ulSteamIDLobby; public uint m_EChatRoomEnterResponse; }
	public struct LobbyChatUpdate_t { public ulong m_ulSteamIDLobby; public ulong m_ulSteamIDUserChanged; public uint m_rgfChatMemberStateChange; }
	public struct LobbyKicked_t { public ulong m_ulSteamIDLobby; }
	public struct LobbyMatchList_t { public uint m_nLobbiesMatching; }
	public struct GameLobbyJoinRequested_t { public CSteamID m_steamIDLobby; }
	public struct P2PSessionRequest_t { public CSteamID m_steamIDRemote; }
	public struct P2PSessionConnectFail_t { public CSteamID m_steamIDRemote; public byte m_eP2PSessionError; }
	public struct SocketStatusCallback_t { }
	public struct UserStatsReceived_t { public ulong m_nGameID; public EResult m_eResult; }
	public struct UserStatsStored_t { public ulong m_nGameID; public EResult m_eResult; }
	public struct UserAchievementStored_t { public ulong m_nGameID; public string m_rgchAchievementName; public uint m_nCurProgress; public uint m_nMaxProgress; }
	public struct EncryptedAppTicketResponse_t { public EResult m_eResult; }
	public struct GetAuthSessionTicketResponse_t { }
	public struct CreateItemResult_t { public EResult m_eResult; public PublishedFileId_t m_nPublishedFileId; }
	public struct SubmitItemUpdateResult_t { public EResult m_eResult; public bool m_bUserNeedsToAcceptWorkshopLegalAgreement; }
	public struct SteamUGCQueryCompleted_t { }
	public struct RemoteStoragePublishedFileUnsubscribed_t { public AppId_t m_nAppID; }
	public struct ItemInstalled_t { public AppId_t m_unAppID; }
	public struct DownloadItemResult_t { public AppId_t m_unAppID; }
	public struct DlcInstalled_t { public AppId_t m_nAppID; }
}
