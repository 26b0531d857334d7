// Stand-in for the GOG Galaxy SDK's peer-to-peer packets (INetworking) between the programs on this machine: each
// program listens on a loopback port of its own, written in <temp>/galaxy-standin/users/<user id>; a packet goes to the
// receiver's port over a TCP connection (reliable, in order) as the sender's id, the length and the bytes. A packet is
// readable after the ProcessData that follows its arrival. Nothing leaves the machine.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace Galaxy.Api
{
	public sealed class INetworking
	{
		TcpListener listener;
		ulong user;
		List<TcpClient> accepted = new List<TcpClient>();
		List<KeyValuePair<ulong, byte[]>> arrived = new List<KeyValuePair<ulong, byte[]>>();
		readonly List<KeyValuePair<ulong, byte[]>> taken = new List<KeyValuePair<ulong, byte[]>>();
		readonly List<KeyValuePair<ulong, byte[]>> readable = new List<KeyValuePair<ulong, byte[]>>();
		readonly Dictionary<ulong, TcpClient> peers = new Dictionary<ulong, TcpClient>();

		internal INetworking() { }

		static string Address(ulong user) { return Path.Combine(Path.Combine(GalaxyInstance.Shared, "users"), user.ToString()); }

		internal void Start(ulong user)
		{
			this.user = user;
			TcpListener server = listener = new TcpListener(IPAddress.Loopback, 0);
			List<TcpClient> connections = accepted = new List<TcpClient>();
			List<KeyValuePair<ulong, byte[]>> inbox = arrived = new List<KeyValuePair<ulong, byte[]>>();
			server.Start();
			Directory.CreateDirectory(Path.GetDirectoryName(Address(user)));
			IMatchmaking.Write(Address(user), ((IPEndPoint)server.LocalEndpoint).Port.ToString());
			new Thread(() =>
			{
				try
				{
					while (true)
					{
						TcpClient connection = server.AcceptTcpClient();
						lock (connections) connections.Add(connection);
						new Thread(() => Receive(connection, inbox)) { IsBackground = true }.Start();
					}
				}
				catch (Exception) { }
			}) { IsBackground = true }.Start();
		}

		static void Receive(TcpClient connection, List<KeyValuePair<ulong, byte[]>> inbox)
		{
			try
			{
				BinaryReader reader = new BinaryReader(connection.GetStream());
				while (true)
				{
					ulong from = reader.ReadUInt64();
					int size = reader.ReadInt32();
					byte[] data = reader.ReadBytes(size);
					if (data.Length < size)
						break;
					lock (inbox) inbox.Add(new KeyValuePair<ulong, byte[]>(from, data));
				}
			}
			catch (Exception) { }
			connection.Close();
		}

		internal void Stop()
		{
			if (listener == null)
				return;
			listener.Stop();
			listener = null;
			File.Delete(Address(user));
			lock (accepted) accepted.ForEach(c => c.Close());
			lock (peers)
			{
				foreach (TcpClient peer in peers.Values)
					peer.Close();
				peers.Clear();
			}
			taken.Clear();
			readable.Clear();
		}

		internal bool TakeArrived()
		{
			lock (arrived)
			{
				taken.AddRange(arrived);
				arrived.Clear();
			}
			return taken.Count > 0;
		}

		internal void MakeReadable()
		{
			readable.AddRange(taken);
			taken.Clear();
		}

		// False when the receiver's program does not listen (it has shut down or never started).
		public bool SendP2PPacket(GalaxyID galaxyID, byte[] data, uint dataSize, P2PSendType sendType)
		{
			// sendType is ignored, so packets of the SDK's unreliable send types also arrive whole
			// and in order here.
			byte[] frame = new byte[12 + dataSize];
			BitConverter.GetBytes(user).CopyTo(frame, 0);
			BitConverter.GetBytes((int)dataSize).CopyTo(frame, 8);
			Array.Copy(data, 0, frame, 12, dataSize);
			ulong to = galaxyID.ToUint64();
			lock (peers)
				for (int attempt = 0; attempt < 2; attempt++)
				{
					TcpClient peer = null;
					try
					{
						if (!peers.TryGetValue(to, out peer))
						{
							if (!File.Exists(Address(to)))
								return false;
							peer = new TcpClient();
							peer.Connect(IPAddress.Loopback, int.Parse(File.ReadAllText(Address(to))));
							peers[to] = peer;
						}
						peer.GetStream().Write(frame, 0, frame.Length);
						return true;
					}
					catch (Exception)
					{
						if (peer != null)
							peer.Close();
						peers.Remove(to);
					}
				}
			return false;
		}

		public bool IsP2PPacketAvailable(ref uint outMsgSize)
		{
			outMsgSize = readable.Count > 0 ? (uint)readable[0].Value.Length : 0;
			return readable.Count > 0;
		}

		public bool ReadP2PPacket(byte[] dest, uint destSize, ref uint outMsgSize, ref GalaxyID outGalaxyID)
		{
			if (readable.Count == 0 || readable[0].Value.Length > destSize)
				return false;
			KeyValuePair<ulong, byte[]> packet = readable[0];
			readable.RemoveAt(0);
			packet.Value.CopyTo(dest, 0);
			outMsgSize = (uint)packet.Value.Length;
			outGalaxyID = new GalaxyID(packet.Key);
			return true;
		}
	}
}
