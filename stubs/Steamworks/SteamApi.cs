// Stand-in for the Steamworks.NET API (Steam not running): only the members the game calls.
// Init fails, nobody is logged on, every query answers "none" (0, "", false), nothing is sent or received.
using System.Text;

namespace Steamworks
{
	public delegate void SteamAPIWarningMessageHook_t(int nSeverity, StringBuilder pchDebugText);

	public static class SteamAPI
	{
		public static bool Init() { return false; }
		public static void RunCallbacks() { }
		public static void Shutdown() { }
	}

	public static class SteamClient
	{
		/// <summary>
		/// This stub drops the hook; Steamworks.NET hands it to Steam, which then calls it with
		/// warning and debug text.
		/// </summary>
		public static void SetWarningMessageHook(SteamAPIWarningMessageHook_t function) { }
	}

	public static class Packsize
	{
		/// <summary>
		/// This stub always gives true; Steamworks.NET checks at run time that its structs use the
		/// packing Steam expects.
		/// </summary>
		public static bool Test() { return true; }
	}

	public static class DllCheck
	{
		public static bool Test() { return true; }
	}

	public static class SteamUtils
	{
		public static AppId_t GetAppID() { return new AppId_t(0); }
	}

	public static class SteamUser
	{
		public static bool BLoggedOn() { return false; }
		public static CSteamID GetSteamID() { return new CSteamID(); }
		public static SteamAPICall_t RequestEncryptedAppTicket(byte[] pDataToInclude, int cbDataToInclude) { return new SteamAPICall_t(); }

		public static bool GetEncryptedAppTicket(byte[] pTicket, int cbMaxTicket, out uint pcbTicket)
		{
			pcbTicket = 0;
			return false;
		}
	}

	public static class SteamFriends
	{
		public static string GetPersonaName() { return string.Empty; }
		public static string GetFriendPersonaName(CSteamID steamIDFriend) { return string.Empty; }
		public static void ActivateGameOverlayInviteDialog(CSteamID steamIDLobby) { }
	}

	public static class SteamApps
	{
		public static bool BIsDlcInstalled(AppId_t appID) { return false; }

		public static uint GetAppInstallDir(AppId_t appID, out string pchFolder, uint cchFolderBufferSize)
		{
			pchFolder = string.Empty;
			return 0;
		}
	}

	public static class SteamUserStats
	{
		public static bool RequestCurrentStats() { return false; }
		public static bool StoreStats() { return false; }
		public static bool ResetAllStats(bool bAchievementsToo) { return false; }
		public static bool SetAchievement(string pchName) { return false; }
		public static bool SetStat(string pchName, int nData) { return false; }
		public static bool SetStat(string pchName, float fData) { return false; }
		public static bool UpdateAvgRateStat(string pchName, float flCountThisSession, double dSessionLength) { return false; }

		public static bool GetAchievement(string pchName, out bool pbAchieved)
		{
			pbAchieved = false;
			return false;
		}

		public static bool GetStat(string pchName, out int pData)
		{
			pData = 0;
			return false;
		}

		public static bool GetStat(string pchName, out float pData)
		{
			pData = 0f;
			return false;
		}
	}

	public static class SteamMatchmaking
	{
		public static SteamAPICall_t CreateLobby(ELobbyType eLobbyType, int cMaxMembers) { return new SteamAPICall_t(); }
		public static SteamAPICall_t JoinLobby(CSteamID steamIDLobby) { return new SteamAPICall_t(); }
		public static void LeaveLobby(CSteamID steamIDLobby) { }
		public static SteamAPICall_t RequestLobbyList() { return new SteamAPICall_t(); }
		public static void AddRequestLobbyListStringFilter(string pchKeyToMatch, string pchValueToMatch, ELobbyComparison eComparisonType) { }
		public static void AddRequestLobbyListResultCountFilter(int cMaxResults) { }
		public static CSteamID GetLobbyByIndex(int iLobby) { return new CSteamID(); }
		public static bool SetLobbyData(CSteamID steamIDLobby, string pchKey, string pchValue) { return false; }
		public static string GetLobbyData(CSteamID steamIDLobby, string pchKey) { return string.Empty; }
		public static bool SetLobbyMemberLimit(CSteamID steamIDLobby, int cMaxMembers) { return false; }
		public static int GetLobbyMemberLimit(CSteamID steamIDLobby) { return 0; }
		public static CSteamID GetLobbyOwner(CSteamID steamIDLobby) { return new CSteamID(); }
		public static int GetNumLobbyMembers(CSteamID steamIDLobby) { return 0; }
	}

	public static class SteamNetworking
	{
		public static bool SendP2PPacket(CSteamID steamIDRemote, byte[] pubData, uint cubData, EP2PSend eP2PSendType) { return false; }
		public static bool AcceptP2PSessionWithUser(CSteamID steamIDRemote) { return false; }
		public static bool CloseP2PSessionWithUser(CSteamID steamIDRemote) { return false; }

		public static bool IsP2PPacketAvailable(out uint pcubMsgSize)
		{
			pcubMsgSize = 0;
			return false;
		}

		public static bool ReadP2PPacket(byte[] pubDest, uint cubDest, out uint pcubMsgSize, out CSteamID psteamIDRemote)
		{
			pcubMsgSize = 0;
			psteamIDRemote = new CSteamID();
			return false;
		}
	}

	public static class SteamUGC
	{
		public static SteamAPICall_t CreateItem(AppId_t nConsumerAppId, EWorkshopFileType eFileType) { return new SteamAPICall_t(); }
		public static UGCUpdateHandle_t StartItemUpdate(AppId_t nConsumerAppId, PublishedFileId_t nPublishedFileID) { return new UGCUpdateHandle_t(); }
		public static bool SetItemTitle(UGCUpdateHandle_t handle, string pchTitle) { return false; }
		public static bool SetItemDescription(UGCUpdateHandle_t handle, string pchDescription) { return false; }
		public static bool SetItemUpdateLanguage(UGCUpdateHandle_t handle, string pchLanguage) { return false; }
		public static bool SetItemVisibility(UGCUpdateHandle_t handle, ERemoteStoragePublishedFileVisibility eVisibility) { return false; }
		public static bool SetItemPreview(UGCUpdateHandle_t handle, string pszPreviewFile) { return false; }
		public static bool SetItemContent(UGCUpdateHandle_t handle, string pszContentFolder) { return false; }
		public static SteamAPICall_t SubmitItemUpdate(UGCUpdateHandle_t handle, string pchChangeNote) { return new SteamAPICall_t(); }
		public static SteamAPICall_t SendQueryUGCRequest(UGCQueryHandle_t handle) { return new SteamAPICall_t(); }
		public static SteamAPICall_t UnsubscribeItem(PublishedFileId_t nPublishedFileID) { return new SteamAPICall_t(); }
	}
}
