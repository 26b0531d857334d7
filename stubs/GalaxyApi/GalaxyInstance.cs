// Stand-in for the GOG Galaxy SDK (Galaxy.Api, assembly GalaxyCSharp): only the members the game calls. GOG Galaxy's
// service is not rebuilt; this plain stand-in reaches only the programs on this machine. InitLocal starts it, SignIn
// signs in a local user: the user id is made from the program's persistent folder (each program its own), the persona
// name is the machine's user name. Lobbies are folders shared under the temp folder (IMatchmaking), peer-to-peer
// packets go over loopback (INetworking), stats are kept per user in the persistent folder (IStats), no DLC is owned.
// Callbacks are queued and run from ProcessData on the game's thread, to the listeners registered at that time.
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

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
		static readonly List<Action> callbacks = new List<Action>();

		// What the programs on this machine share: the lobby folders and each signed-in user's loopback port.
		internal static readonly string Shared = Path.Combine(Path.GetTempPath(), "galaxy-standin");
		internal static ulong UserID { get; private set; }

		public static void InitLocal(string clientID, string clientSecret, string configFilePath)
		{
			Shutdown();
			UserID = IdOf(Path.GetFullPath(Application.persistentDataPath));
			networking.Start(UserID);
		}

		public static void Shutdown()
		{
			matchmaking.LeaveAll();
			networking.Stop();
			user.signedIn = false;
			lock (callbacks) callbacks.Clear();
			GalaxyListener.Clear();
		}

		// Runs what arrived since the last call: lobby changes first, then the callbacks; the packets that had arrived
		// before the lobbies were read become readable last, so a packet never comes before its sender's entry.
		public static void ProcessData()
		{
			bool packets = networking.TakeArrived();
			matchmaking.Poll(packets);
			List<Action> now;
			lock (callbacks)
			{
				now = new List<Action>(callbacks);
				callbacks.Clear();
			}
			foreach (Action callback in now)
				callback();
			networking.MakeReadable();
		}

		internal static void Fire<T>(Action<T> call) where T : class
		{
			lock (callbacks) callbacks.Add(() => { foreach (T listener in GalaxyListener.Registered<T>()) call(listener); });
		}

		// FNV-1a of the text, never 0.
		internal static ulong IdOf(string text)
		{
			ulong hash = 14695981039346656037;
			foreach (char c in text)
				hash = (hash ^ c) * 1099511628211;
			return hash == 0 ? 1 : hash;
		}

		public static IUser User() { return user; }
		public static IMatchmaking Matchmaking() { return matchmaking; }
		public static IStats Stats() { return stats; }
		public static INetworking Networking() { return networking; }
		public static IFriends Friends() { return friends; }
		public static IApps Apps() { return apps; }
	}

	// A user's or a lobby's id; two ids are equal when their values are.
	public class GalaxyID
	{
		readonly ulong id;

		public GalaxyID() { }
		public GalaxyID(ulong id) { this.id = id; }

		public ulong ToUint64() { return id; }
		public override string ToString() { return id.ToString(); }
		public override bool Equals(object other) { return other is GalaxyID && ((GalaxyID)other).id == id; }
		public override int GetHashCode() { return id.GetHashCode(); }
		public static bool operator ==(GalaxyID a, GalaxyID b) { return ReferenceEquals(a, null) ? ReferenceEquals(b, null) : a.Equals(b); }
		public static bool operator !=(GalaxyID a, GalaxyID b) { return !(a == b); }
	}

	public sealed class IUser
	{
		internal bool signedIn;

		internal IUser() { }

		public void SignIn()
		{
			signedIn = true;
			GalaxyInstance.Fire<IAuthListener>(l => l.OnAuthSuccess());
		}

		public void SignIn(byte[] steamAppTicket, uint steamAppTicketSize, string personaName) { SignIn(); }
		public bool IsLoggedOn() { return signedIn; }
		public GalaxyID GetGalaxyID() { return new GalaxyID(signedIn ? GalaxyInstance.UserID : 0); }

		// The ticket service is not rebuilt: it refuses.
		public void RequestEncryptedAppTicket(byte[] data, uint dataSize)
		{
			GalaxyInstance.Fire<IEncryptedAppTicketListener>(l => l.OnEncryptedAppTicketRetrieveFailure(IEncryptedAppTicketListener.FailureReason.FAILURE_REASON_UNDEFINED));
		}

		public void GetEncryptedAppTicket(byte[] encryptedAppTicket, uint maxEncryptedAppTicketSize, ref uint currentEncryptedAppTicketSize) { currentEncryptedAppTicketSize = 0; }
	}

	public sealed class IFriends
	{
		internal IFriends() { }

		public string GetPersonaName() { return Environment.UserName; }

		// No overlay on this machine.
		public void ShowOverlayInviteDialog(string connectionString) { }
	}

	// No DLC is bought here.
	public sealed class IApps
	{
		internal IApps() { }

		public bool IsDlcInstalled(ulong productID) { return false; }
	}

	public enum LobbyType { LOBBY_TYPE_PRIVATE, LOBBY_TYPE_PUBLIC }
	public enum LobbyComparisonType { LOBBY_COMPARISON_TYPE_EQUAL }
	public enum LobbyCreateResult { LOBBY_CREATE_RESULT_SUCCESS }
	public enum LobbyEnterResult { LOBBY_ENTER_RESULT_SUCCESS, LOBBY_ENTER_RESULT_ERROR }
	public enum LobbyMemberStateChange { LOBBY_MEMBER_STATE_CHANGED_ENTERED, LOBBY_MEMBER_STATE_CHANGED_LEFT, LOBBY_MEMBER_STATE_CHANGED_DISCONNECTED, LOBBY_MEMBER_STATE_CHANGED_KICKED, LOBBY_MEMBER_STATE_CHANGED_BANNED }
	public enum P2PSendType { P2P_SEND_RELIABLE }
}
