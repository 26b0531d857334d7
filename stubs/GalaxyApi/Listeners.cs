// Stand-in for the GOG Galaxy SDK listener classes: the game derives from them and overrides the callbacks. A listener
// is registered while it lives (from its creation to Dispose); GalaxyInstance.ProcessData calls the registered ones.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Galaxy.Api
{
	public abstract class GalaxyListener : IDisposable
	{
		static readonly List<GalaxyListener> registered = new List<GalaxyListener>();

		protected GalaxyListener() { lock (registered) registered.Add(this); }

		public void Dispose() { lock (registered) registered.Remove(this); }

		internal static List<T> Registered<T>() where T : class { lock (registered) return registered.OfType<T>().ToList(); }

		internal static void Clear() { lock (registered) registered.Clear(); }
	}

	public abstract class IAuthListener : GalaxyListener
	{
		/// <summary>
		/// Declares no values, unlike the SDK's enum, which names the failure reasons, so a reason
		/// here can only be a cast number.
		/// </summary>
		public enum FailureReason { }

		public abstract void OnAuthSuccess();
		public abstract void OnAuthFailure(FailureReason failureReason);
		public abstract void OnAuthLost();
	}

	public abstract class IEncryptedAppTicketListener : GalaxyListener
	{
		/// <summary>
		/// Holds only the undefined reason of the several that the SDK names.
		/// </summary>
		public enum FailureReason { FAILURE_REASON_UNDEFINED }

		public abstract void OnEncryptedAppTicketRetrieveSuccess();
		public abstract void OnEncryptedAppTicketRetrieveFailure(FailureReason failureReason);
	}

	public abstract class IUserStatsAndAchievementsRetrieveListener : GalaxyListener
	{
		/// <summary>
		/// No values, unlike the SDK's named reasons.
		/// </summary>
		public enum FailureReason { }

		public abstract void OnUserStatsAndAchievementsRetrieveSuccess(GalaxyID userID);
		public abstract void OnUserStatsAndAchievementsRetrieveFailure(GalaxyID userID, FailureReason failureReason);
	}

	public abstract class IStatsAndAchievementsStoreListener : GalaxyListener
	{
		/// <summary>
		/// Also empty, unlike the SDK.
		/// </summary>
		public enum FailureReason { }

		public abstract void OnUserStatsAndAchievementsStoreSuccess();
		public abstract void OnUserStatsAndAchievementsStoreFailure(FailureReason failureReason);
	}

	public abstract class GlobalAuthListener : IAuthListener { }
	public abstract class GlobalEncryptedAppTicketListener : IEncryptedAppTicketListener { }
	public abstract class GlobalUserStatsAndAchievementsRetrieveListener : IUserStatsAndAchievementsRetrieveListener { }
	public abstract class GlobalStatsAndAchievementsStoreListener : IStatsAndAchievementsStoreListener { }

	public abstract class GlobalLobbyCreatedListener : GalaxyListener
	{
		public abstract void OnLobbyCreated(GalaxyID lobbyID, LobbyCreateResult result);
	}

	public abstract class GlobalLobbyEnteredListener : GalaxyListener
	{
		public abstract void OnLobbyEntered(GalaxyID lobbyID, LobbyEnterResult result);
	}

	public abstract class GlobalLobbyLeftListener : GalaxyListener
	{
		public abstract void OnLobbyLeft(GalaxyID lobbyID, bool ioFailure);
	}

	public abstract class GlobalLobbyListListener : GalaxyListener
	{
		public abstract void OnLobbyList(uint lobbyCount, bool ioFailure);
	}

	public abstract class GlobalLobbyDataListener : GalaxyListener
	{
		public abstract void OnLobbyDataUpdated(GalaxyID lobbyID, GalaxyID memberID);
	}

	public abstract class GlobalLobbyMemberStateListener : GalaxyListener
	{
		public abstract void OnLobbyMemberStateChanged(GalaxyID lobbyID, GalaxyID memberID, LobbyMemberStateChange memberStateChange);
	}

	public abstract class GlobalOperationalStateChangeListener : GalaxyListener
	{
		public abstract void OnOperationalStateChanged(uint operationalState);
	}

	public abstract class GlobalGameJoinRequestedListener : GalaxyListener
	{
		public abstract void OnGameJoinRequested(GalaxyID userID, string connectionString);
	}
}
