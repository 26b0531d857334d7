// Stand-in for the Steamworks.NET handle types and enums (Steam not running): plain values.
namespace Steamworks
{
	public struct CSteamID
	{
		public ulong m_SteamID;

		public CSteamID(ulong id) { m_SteamID = id; }

		public static explicit operator ulong(CSteamID id) { return id.m_SteamID; }

		public override string ToString() { return m_SteamID.ToString(); }
	}

	public struct AppId_t
	{
		public uint m_AppId;

		public AppId_t(uint value) { m_AppId = value; }

		public static explicit operator uint(AppId_t id) { return id.m_AppId; }
		public static bool operator ==(AppId_t a, AppId_t b) { return a.m_AppId == b.m_AppId; }
		public static bool operator !=(AppId_t a, AppId_t b) { return a.m_AppId != b.m_AppId; }

		public override bool Equals(object other) { return other is AppId_t && this == (AppId_t)other; }
		public override int GetHashCode() { return m_AppId.GetHashCode(); }
		public override string ToString() { return m_AppId.ToString(); }
	}

	public struct PublishedFileId_t
	{
		public ulong m_PublishedFileId;

		public PublishedFileId_t(ulong value) { m_PublishedFileId = value; }

		public override string ToString() { return m_PublishedFileId.ToString(); }
	}

	public struct SteamAPICall_t { }
	public struct UGCUpdateHandle_t { }
	public struct UGCQueryHandle_t { }

	/// <summary>
	/// Only k_EResultOK keeps its Steamworks number; the rest count on from 2 here, while Steam
	/// spaces them apart, so compare them by name, not by raw number.
	/// </summary>
	public enum EResult { k_EResultOK = 1, k_EResultInvalidParam, k_EResultTimeout, k_EResultNotLoggedOn, k_EResultInsufficientPrivilege }
	public enum ELobbyType { k_ELobbyTypeFriendsOnly = 1, k_ELobbyTypePublic = 2 }
	public enum ELobbyComparison { k_ELobbyComparisonEqual = 0 }
	public enum EChatMemberStateChange { k_EChatMemberStateChangeEntered = 1, k_EChatMemberStateChangeLeft = 2, k_EChatMemberStateChangeDisconnected = 4, k_EChatMemberStateChangeKicked = 8, k_EChatMemberStateChangeBanned = 16 }
	public enum EChatRoomEnterResponse { k_EChatRoomEnterResponseSuccess = 1 }
	public enum EP2PSend { k_EP2PSendReliable = 2 }
	public enum EP2PSessionError { }
	public enum EWorkshopFileType { k_EWorkshopFileTypeCommunity = 0 }
	public enum ERemoteStoragePublishedFileVisibility { k_ERemoteStoragePublishedFileVisibilityPublic = 0 }
}
