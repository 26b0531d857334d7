// Stand-in for the GOG Galaxy SDK's lobbies (IMatchmaking), shared by the programs on this machine: a lobby is a folder
// <temp>/galaxy-standin/lobbies/<lobby id> holding "max" (the member limit), "private" for a private lobby, one
// "data-<key>" file a lobby data key and one "member-<user id>" file a member ("<process id> <join time>"). A member
// whose process has ended is gone; the owner is the member who joined first; a lobby without members is not listed and
// is removed, nor is a private lobby listed (it is joined by its id, as an invitation gives it). Each program reads the
// lobbies it is in when ProcessData runs and fires the member and data changes it sees.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace Galaxy.Api
{
	public sealed class IMatchmaking
	{
		// The lobbies this program is in, with the members and data it saw last.
		readonly Dictionary<ulong, KeyValuePair<List<ulong>, string>> entered = new Dictionary<ulong, KeyValuePair<List<ulong>, string>>();
		readonly Dictionary<string, string> filters = new Dictionary<string, string>();
		readonly Random random = new Random(Process.GetCurrentProcess().Id ^ Environment.TickCount);
		readonly Stopwatch sincePoll = Stopwatch.StartNew();
		List<ulong> listed = new List<ulong>();

		internal IMatchmaking() { }

		static string Lobbies { get { return Path.Combine(GalaxyInstance.Shared, "lobbies"); } }
		static string Folder(GalaxyID lobbyID) { return Path.Combine(Lobbies, lobbyID.ToString()); }

		// The lobby's folder is made under another name and renamed when whole.
		public void CreateLobby(LobbyType lobbyType, uint maxMembers)
		{
			GalaxyID lobby = new GalaxyID(((ulong)random.Next(1, int.MaxValue) << 16) + (ulong)random.Next(0, 65536));
			string building = Folder(lobby) + ".new";
			Directory.CreateDirectory(building);
			Write(Path.Combine(building, "max"), maxMembers.ToString());
			if (lobbyType == LobbyType.LOBBY_TYPE_PRIVATE)
				Write(Path.Combine(building, "private"), string.Empty);
			Write(Path.Combine(building, "member-" + GalaxyInstance.UserID), Process.GetCurrentProcess().Id + " " + DateTime.UtcNow.Ticks);
			Directory.Move(building, Folder(lobby));
			entered[lobby.ToUint64()] = new KeyValuePair<List<ulong>, string>(Members(lobby), Data(lobby));
			GalaxyInstance.Fire<GlobalLobbyCreatedListener>(l => l.OnLobbyCreated(lobby, LobbyCreateResult.LOBBY_CREATE_RESULT_SUCCESS));
			GalaxyInstance.Fire<GlobalLobbyEnteredListener>(l => l.OnLobbyEntered(lobby, LobbyEnterResult.LOBBY_ENTER_RESULT_SUCCESS));
		}

		// Refused when the lobby has no members any more or is full.
		public void JoinLobby(GalaxyID lobbyID)
		{
			int members = Members(lobbyID).Count;
			bool open = members > 0 && members < GetMaxNumLobbyMembers(lobbyID) && Enter(lobbyID);
			GalaxyInstance.Fire<GlobalLobbyEnteredListener>(l => l.OnLobbyEntered(lobbyID, open ? LobbyEnterResult.LOBBY_ENTER_RESULT_SUCCESS : LobbyEnterResult.LOBBY_ENTER_RESULT_ERROR));
		}

		public void LeaveLobby(GalaxyID lobbyID)
		{
			if (!entered.Remove(lobbyID.ToUint64()))
				return;
			File.Delete(Path.Combine(Folder(lobbyID), "member-" + GalaxyInstance.UserID));
			if (Members(lobbyID).Count == 0)
				Remove(lobbyID);
			GalaxyInstance.Fire<GlobalLobbyLeftListener>(l => l.OnLobbyLeft(lobbyID, false));
		}

		internal void LeaveAll()
		{
			foreach (ulong lobby in entered.Keys.ToList())
				LeaveLobby(new GalaxyID(lobby));
		}

		public void AddRequestLobbyListStringFilter(string keyToMatch, string valueToMatch, LobbyComparisonType comparisonType)
		{
			filters[keyToMatch] = valueToMatch;
		}

		// Lists the lobbies with members, not private, whose data match the filters added since the last request.
		public void RequestLobbyList()
		{
			var match = new Dictionary<string, string>(filters);
			filters.Clear();
			GalaxyInstance.Fire<GlobalLobbyListListener>(l =>
			{
				listed = new List<ulong>();
				foreach (string folder in Directory.Exists(Lobbies) ? Directory.GetDirectories(Lobbies) : new string[0])
				{
					ulong id;
					if (!ulong.TryParse(Path.GetFileName(folder), out id))
						continue;
					GalaxyID lobby = new GalaxyID(id);
					if (Members(lobby).Count == 0)
						Remove(lobby);
					else if (!File.Exists(Path.Combine(folder, "private")) && match.All(f => GetLobbyData(lobby, f.Key) == f.Value))
						listed.Add(lobby.ToUint64());
				}
				l.OnLobbyList((uint)listed.Count, false);
			});
		}

		public GalaxyID GetLobbyByIndex(uint index) { return new GalaxyID(index < listed.Count ? listed[(int)index] : 0); }

		public void RequestLobbyData(GalaxyID lobbyID)
		{
			GalaxyInstance.Fire<GlobalLobbyDataListener>(l => l.OnLobbyDataUpdated(lobbyID, new GalaxyID()));
		}

		public void SetLobbyData(GalaxyID lobbyID, string key, string value)
		{
			Write(Path.Combine(Folder(lobbyID), "data-" + key), value);
		}

		public string GetLobbyData(GalaxyID lobbyID, string key)
		{
			string file = Path.Combine(Folder(lobbyID), "data-" + key);
			return File.Exists(file) ? File.ReadAllText(file) : string.Empty;
		}

		public GalaxyID GetLobbyOwner(GalaxyID lobbyID) { return new GalaxyID(Members(lobbyID).FirstOrDefault()); }
		public uint GetNumLobbyMembers(GalaxyID lobbyID) { return (uint)Members(lobbyID).Count; }

		public uint GetMaxNumLobbyMembers(GalaxyID lobbyID)
		{
			string file = Path.Combine(Folder(lobbyID), "max");
			return File.Exists(file) ? uint.Parse(File.ReadAllText(file)) : 0;
		}

		// Fires what changed in the lobbies this program is in: members entered, left or disconnected (their program
		// ended) and lobby data. Read every tenth of a second, and whenever packets have arrived.
		internal void Poll(bool now)
		{
			if (!now && sincePoll.ElapsedMilliseconds < 100)
				return;
			sincePoll.Reset();
			sincePoll.Start();
			foreach (ulong id in entered.Keys.ToList())
			{
				GalaxyID lobby = new GalaxyID(id);
				List<ulong> ended = new List<ulong>(), members = Members(lobby, ended);
				string data = Data(lobby);
				foreach (ulong member in members.Except(entered[id].Key))
					MemberChanged(lobby, member, LobbyMemberStateChange.LOBBY_MEMBER_STATE_CHANGED_ENTERED);
				foreach (ulong member in entered[id].Key.Except(members))
					MemberChanged(lobby, member, ended.Contains(member) ? LobbyMemberStateChange.LOBBY_MEMBER_STATE_CHANGED_DISCONNECTED : LobbyMemberStateChange.LOBBY_MEMBER_STATE_CHANGED_LEFT);
				if (data != entered[id].Value)
					GalaxyInstance.Fire<GlobalLobbyDataListener>(l => l.OnLobbyDataUpdated(lobby, new GalaxyID()));
				entered[id] = new KeyValuePair<List<ulong>, string>(members, data);
			}
		}

		static void MemberChanged(GalaxyID lobby, ulong member, LobbyMemberStateChange change)
		{
			GalaxyInstance.Fire<GlobalLobbyMemberStateListener>(l => l.OnLobbyMemberStateChanged(lobby, new GalaxyID(member), change));
		}

		bool Enter(GalaxyID lobby)
		{
			try { Write(Path.Combine(Folder(lobby), "member-" + GalaxyInstance.UserID), Process.GetCurrentProcess().Id + " " + DateTime.UtcNow.Ticks); }
			catch (IOException) { return false; }
			entered[lobby.ToUint64()] = new KeyValuePair<List<ulong>, string>(Members(lobby), Data(lobby));
			return true;
		}

		// The members whose programs run, in the order they joined; the files of members whose programs have ended are
		// removed (and those members added to ended).
		static List<ulong> Members(GalaxyID lobby, List<ulong> ended = null)
		{
			var members = new List<KeyValuePair<long, ulong>>();
			if (!Directory.Exists(Folder(lobby)))
				return new List<ulong>();
			foreach (string file in Directory.GetFiles(Folder(lobby), "member-*"))
			{
				string[] entry;
				try { entry = File.ReadAllText(file).Split(' '); }
				catch (IOException) { continue; }
				ulong member = ulong.Parse(Path.GetFileName(file).Substring("member-".Length));
				if (Running(int.Parse(entry[0])))
					members.Add(new KeyValuePair<long, ulong>(long.Parse(entry[1]), member));
				else
				{
					File.Delete(file);
					if (ended != null)
						ended.Add(member);
				}
			}
			return members.OrderBy(m => m.Key).Select(m => m.Value).ToList();
		}

		static bool Running(int process)
		{
			try
			{
				using (Process.GetProcessById(process))
					return true;
			}
			catch (ArgumentException)
			{
				return false;
			}
		}

		static string Data(GalaxyID lobby)
		{
			if (!Directory.Exists(Folder(lobby)))
				return string.Empty;
			return string.Join("\n", Directory.GetFiles(Folder(lobby), "data-*").OrderBy(f => f).Select(f => Path.GetFileName(f) + "=" + File.ReadAllText(f)).ToArray());
		}

		static void Remove(GalaxyID lobby)
		{
			try { Directory.Delete(Folder(lobby), true); }
			catch (IOException) { }
		}

		// Written whole (a hidden file renamed): readers in other programs see the old text or the new.
		internal static void Write(string file, string text)
		{
			string temporary = Path.Combine(Path.GetDirectoryName(file), "." + Path.GetFileName(file) + "." + Process.GetCurrentProcess().Id);
			File.WriteAllText(temporary, text);
			if (File.Exists(file))
				File.Replace(temporary, file, null);
			else
				File.Move(temporary, file);
		}
	}
}
