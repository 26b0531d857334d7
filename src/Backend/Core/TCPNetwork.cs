/*
 * Runs a framed TCP messaging layer on one background thread that both accepts incoming clients
 * and tracks outgoing connections, each keyed by an integer id. On each pass, under lock(this),
 * the thread accepts a pending client, drops closed connections, reads available bytes into each
 * connection's buffer and splits them into frames made of a 4-byte marker, a 4-byte length, a type
 * byte and a body. Decoded frames and connection changes are queued as events under a separate
 * lock. The delegates only run when the owner calls RunCallbacks, and they run on that caller's
 * thread. Send methods write frames to the socket stream on the caller's thread, and Close joins
 * the background thread.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using UnityEngine;

namespace Backend.Core
{
    public class TCPNetwork
    {
        /// <summary>
        /// Carries the network instance and the pending connection through BeginConnect's state
        /// object, because the static AsyncConnected receives only the IAsyncResult.
        /// </summary>
        class ConnectState
        {
            public ConnectState(TCPNetwork network, Connection c)
            {
                this.network = network;
                this.c = c;
            }
            public TCPNetwork network;
            public Connection c;
        }

        /// <summary>
        /// Every frame written by the send methods starts with these four bytes. ProcessPackets
        /// compares each incoming frame's first four bytes with them and fails the connection on
        /// any mismatch.
        /// </summary>
        private byte[] PACKET_HEADER_ID = new byte[] { 160, 35, 254, 24 };

        /// <summary>
        /// A header takes 9 bytes: the marker, an Int32 body length in BitConverter's machine byte
        /// order, and one type byte. Parsing waits until that many bytes are buffered.
        /// </summary>
        private const int PACKET_HEADER_SIZE = 4 + 4 + 1; // header ,size, type
        private const int RECV_BUFF_SIZE = 1024;
        /// <summary>
        /// 1024 * 1024 = 1,048,576 bytes. A received length above this is rejected, and packetData
        /// is sized to hold one body of this size.
        /// </summary>
        public const int MAX_PACKET_DATA_SIZE = RECV_BUFF_SIZE * RECV_BUFF_SIZE; // 1MB

        /// <summary>
        /// Holds accepted clients and completed outgoing connections. It is read and changed under
        /// lock(this), and the accept limit is compared against its whole count, including outgoing
        /// entries.
        /// </summary>
        private Dictionary<int, Connection> connections = new Dictionary<int,Connection>();
        /// <summary>
        /// Reused scratch list, so RunLoop can collect closed ids during enumeration and remove
        /// them afterwards.
        /// </summary>
        private List<int> removeList = new List<int>();

        private Thread networkThread;
        private TcpServer listener;
        /// <summary>
        /// Set true by the constructor and cleared by Close. RunLoop checks it once per iteration
        /// to decide whether to continue.
        /// </summary>
        private bool   running = false;

        public DelegateConnection OnNewConnection;
        public DelegateConnection OnConnected;
        public DelegateConnection OnDisconnected;
        public DelegateConnection OnConnectionLost;
        public DelegateConnection OnConnectionFailed;
        public DelegateOnPacket   OnPacket;

        /// <summary>
        /// Filled by the network thread and the async connect callback through AddEvent. It is
        /// swapped out wholesale by RunCallbacks.
        /// </summary>
        List<TCPNetworkEvent> networkEvents = new List<TCPNetworkEvent>();
        object networkEventLock = new object();

        /// <summary>
        /// Shared body buffer that the network thread reuses for every frame. Each body is turned
        /// into a string or a deserialized packet before the next frame is copied in.
        /// </summary>
        byte[] packetData = new byte[MAX_PACKET_DATA_SIZE];

        private string name = "";
        /// <summary>
        /// Accepting stops while connections.Count is at or above this value. A value of zero or
        /// less keeps the listener from ever starting.
        /// </summary>
        private int maxIncomingConnections = 16;

        private const int NETWORK_SLEEP = 2;


        /// <summary>
        /// The thread starts immediately. Its loop only polls and sleeps until Listen or Connect
        /// supplies something to work on.
        /// </summary>
        public TCPNetwork(string name = "TCPNetwork")
        {
            this.name = name;
            running = true;
            networkThread = new Thread(Run);
            networkThread.Start();
        }

        ~TCPNetwork()
        {
            Close();
        }

        private void AddEvent(TCPNetworkEvent.EventType type, int connectionID, PacketType packetType = PacketType.None, Packet packet = null)
        {
            lock (networkEventLock)
            {
                networkEvents.Add(new TCPNetworkEvent(type,connectionID,packetType,packet));
            }
        }

        private void AddEvent(TCPNetworkEvent.EventType type, int connectionID, PacketType packetType, byte[] data)
        {
            lock (networkEventLock)
            {
                networkEvents.Add(new TCPNetworkEvent(type, connectionID, packetType, data));
            }
        }

        /// <summary>
        /// Must be called regularly by the owner; otherwise events accumulate and handlers never
        /// run. Events are delivered in the order the network thread queued them.
        /// </summary>
        public void RunCallbacks()
        {
            List < TCPNetworkEvent > tmpEvents;
            lock(networkEventLock)
            {
                // Swapping the list lets handlers run outside the lock. Events queued while
                // handlers run land in the new list and are delivered on the next call.
                tmpEvents = networkEvents;
                networkEvents = new List<TCPNetworkEvent>();
            }

            foreach( TCPNetworkEvent ev in tmpEvents)
            {
                switch(ev.type)
                {
                    case TCPNetworkEvent.EventType.Connected:
                        { 
                            Client.Log("TCPNetwork|[" + name + "] : Connected: " + ev.connectionID);
                            if (OnConnected != null)
                                OnConnected(ev.connectionID);      
                        }
                    break;

                    case TCPNetworkEvent.EventType.Disconnected:
                        {
                            Client.Log("TCPNetwork|[" + name + "] : Disconnected: " + ev.connectionID);
                            if (OnDisconnected != null)
                                OnDisconnected(ev.connectionID);
                        }
                        break;

                    case TCPNetworkEvent.EventType.ConnectionLost:
                        {
                            Client.Log("TCPNetwork|[" + name + "] : ConnectionLost: " + ev.connectionID);
                            if (OnConnectionLost != null)
                                OnConnectionLost(ev.connectionID);
                        }
                        break;

                    case TCPNetworkEvent.EventType.ConnectionFailed:
                        {
                            Client.Log("TCPNetwork|[" + name + "] : ConnectionFailed: " + ev.connectionID);
                            if( OnConnectionFailed != null )
                                OnConnectionFailed(ev.connectionID);
                        }
                        break;

                    case TCPNetworkEvent.EventType.NewConnection:
                        {
                            Client.Log("TCPNetwork|[" + name + "] : NewConnection: " + ev.connectionID);
                            if( OnNewConnection != null)
                                OnNewConnection(ev.connectionID);
                        }
                        break;

                    // Delivers the packet built in ProcessPackets. The packetType here is the type
                    // byte read from the wire.
                    case TCPNetworkEvent.EventType.Packet:
                        {
                            if (OnPacket != null)
                                OnPacket(ev.connectionID, ev.packetType, ev.packet);
                        }
                    break;
                }
            }
        }

        /// <summary>
        /// Stops the listener, optionally sends a Disconnect frame, and marks every connection
        /// closed. Removal and the Disconnected or ConnectionLost events come from the next RunLoop
        /// pass, if the loop is still running.
        /// </summary>
        public void CloseAllConnections(bool notify = true)
        {
            lock(this)
            {
                if (listener != null)
                {
                    listener.Stop();
                    listener = null;
                }

                foreach(Connection c in connections.Values)
                {
                    if(notify)
                        SendInternal(c.id, PacketType.Disconnect, true);

                    c.Close();
                }
            }
        }

        /// <summary>
        /// Closes connections before stopping the thread. Join blocks the caller until RunLoop
        /// finishes its current iteration and sees running false. A second call skips the join.
        /// </summary>
        public void Close(bool bNotify = true)
        {
            CloseAllConnections(bNotify);

            if (running)
            {
                running = false; //signalling thread to shut down.
                networkThread.Join();
            }
        }

        /// <summary>
        /// An unknown id returns without effect. The peer's ProcessPackets closes its side on the
        /// zero-length Disconnect frame. The local entry stays in connections until RunLoop sees it
        /// closed and removes it.
        /// </summary>
        public void CloseConnection(int connectionID, bool notify = true)
        {
            lock (this)
            {
                Connection c;
                if( ! connections.TryGetValue(connectionID, out c) )
                {
                    return;
                }

                Client.Log("TCPNetwork|["+name+"] : CloseConnection " + connectionID);

                if(notify)
                    SendInternal(connectionID, PacketType.Disconnect);

                c.Close();
            }
        }

        /// <summary>
        /// Replaces the listener with one on all interfaces. With maxConnections at zero or less it
        /// is created but not started, and RunLoop's restart check (count &lt; limit) never passes
        /// either.
        /// </summary>
        public void Listen(int port, int maxConnections = 16)
        {
            Client.Log("TCPNetwork|[" + name + "] : Listening on " + GetLocalHostAddress() + " : " + port );

            lock (this)
            {
                maxIncomingConnections = maxConnections;

                listener = new TcpServer(IPAddress.Any, port);
                listener.Server.NoDelay = true;

                if( maxConnections > 0)
                    listener.Start();
            }
        }

        /// <summary>
        /// Takes effect on the next RunLoop pass. Lowering the limit below the current count blocks
        /// further accepts. Raising it lets RunLoop restart a listener that was stopped on reaching
        /// the limit.
        /// </summary>
        public void SetIncomingConnectionLimit(int maxConnections)
        {
            maxIncomingConnections = maxConnections;
        }

        /// <summary>
        /// Returns the first entry of the resolved address list for the local host name.
        /// </summary>
        public string GetLocalHostAddress()
        {
            return Dns.GetHostAddresses(Dns.GetHostName())[0].ToString();
        }

        public void StopListen()
        {
            lock (this)
            {
                if (listener != null)
                {
                    listener.Stop();
                    listener = null;
                }
            }
        }

        /// <summary>
        /// Any exception escaping RunLoop is logged and ends the thread. running stays true, so a
        /// later Close still joins, and that join returns at once.
        /// </summary>
        void Run()
        {
            try
            {
                RunLoop();
            }
            catch(System.Exception e)
            {
                Client.LogError("TCPNetwork|["+ name +"] : Network thread exception: " + e.Message);
            }
        }

        /// <summary>
        /// Works as a state machine on c.packetSize, where -1 means a header is awaited. It keeps
        /// parsing while a full header or body is buffered. For example, a header with length 20
        /// followed by 15 body bytes sets packetSize to 20 and then stops; the next pass finishes
        /// the frame once more bytes arrive. Returning false makes RunLoop close the connection as
        /// lost.
        /// </summary>
        private bool ProcessPackets(Connection c)
        {
            while(true)
            {
                if( c.packetSize == -1 && c.data.Length >= PACKET_HEADER_SIZE )
                {
                    byte[] intData = new byte[4];
                    c.data.Read(intData, 4);

                    if(!intData.SequenceEqual(PACKET_HEADER_ID))
                    {
                        Client.LogError("TCPNetwork|[" + name + "] : Invalid packet header");
                        return false;
                    }

                    c.data.Read(intData, 4);
                    // The sender writes this value with BitConverter.GetBytes, so both ends must
                    // share byte order.
                    int packetSize = System.BitConverter.ToInt32(intData,0);

                    // Zero is allowed and marks a control frame without a body.
                    if( packetSize < 0 || packetSize > MAX_PACKET_DATA_SIZE )
                    {
                        Client.LogError("TCPNetwork|[" + name + "] : Invalid packet size");
                        return false;
                    }

                    c.packetSize = packetSize;
                    // After the type byte the header is fully consumed. The next loop pass goes to
                    // the body branch, even for a zero-length body.
                    c.packetID = c.data.ReadByte();
                }
                else 
                if( c.packetSize != -1 && c.data.Length >= c.packetSize )
                {
                    int read = c.data.Read(packetData, c.packetSize );
                    if( read != c.packetSize )
                    {
                        Client.LogError("TCPNetwork|[" + name + "] : failed to read packet data");
                        return false;
                    }

                    try
                    {
                        Packet packet = null;
                        string str = null;

                        // Nonempty StringPacket bodies are decoded as UTF-8, and other nonempty
                        // bodies are deserialized by GameSerializer. Zero-length frames act only
                        // for Disconnect. SendString("") therefore arrives as a zero-length
                        // StringPacket frame and yields no event.
                        if(c.packetSize > 0 && c.packetID == (byte)PacketType.StringPacket)
                        {
                            str = System.Text.Encoding.UTF8.GetString(packetData, 0, c.packetSize);
                            StringPacket p = new StringPacket(str);

                            AddEvent(TCPNetworkEvent.EventType.Packet, c.id, (PacketType)c.packetID, p);
                        }
                        else if(c.packetSize > 0)
                        {
                            MemoryStream stream = new MemoryStream(packetData, 0, c.packetSize);
                            packet =  GameSerializer.FromStream<Packet>(stream);

                            // packet is queued here
                            AddEvent(TCPNetworkEvent.EventType.Packet, c.id, (PacketType)c.packetID, packet);
                        }
                        else
                        {
                            switch((PacketType)c.packetID)
                            {
                                case PacketType.Disconnect:
                                    c.Close();
                                    break;
                            }
                            
                        }

                        if (c.packetSize > MAX_PACKET_DATA_SIZE)
                        {
                            Client.LogWarning("TCPNetwork|[" + name + "] : packet size exceeds max size : "+(c.packetSize / RECV_BUFF_SIZE)+"k > "+ RECV_BUFF_SIZE +"k, Type = " + ((PacketType)c.packetID) );

                            if( packet != null )
                            {
                                GameAction action = packet as GameAction;
                                if (action != null)
                                    Client.LogWarning("TCPNetwork|[" + name + "] : Packet is Action = " + action.actionType);
                            }
                        }
                    }
                    catch(System.Exception e)
                    {
                        // Any decoding exception fails the whole connection rather than skipping
                        // the frame.
                        Client.LogError(e.ToString());
                        return false;
                    }

                    // Drops the consumed header and body bytes together, and resets to
                    // header-waiting so the loop can parse a following frame.
                    c.data.RemoveReadData();
                    c.packetSize = -1;
                }
                else
                    break;
            }

            return true;
        }

        /// <summary>
        /// Each iteration holds lock(this) while it accepts at most one client, purges closed
        /// connections, restarts the listener if below the limit, and polls every connection. The
        /// sleep sits outside the lock so other threads can take it.
        /// </summary>
        public void RunLoop()
        {
            while (running)
            {
                lock (this)
                {
                    // process new connections
                    if ( listener != null && listener.IsListening() && listener.Pending() && connections.Count < maxIncomingConnections)
                    {
                        TcpClient client = listener.AcceptTcpClient();
                        client.NoDelay = true;

                        Connection c = new Connection();
                        c.bConnected = true;
                        c.client = client;
                        c.address = c.GetAddressString();

                        connections.Add(c.id, c);

                        // Accepting stops at the limit. The restart check further down starts the
                        // listener again once a connection is removed.
                        if(connections.Count >= maxIncomingConnections)
                        {
                            listener.Stop();
                        }

                        // Only accepted clients get NewConnection; outgoing connections report
                        // Connected instead.
                        AddEvent(TCPNetworkEvent.EventType.NewConnection, c.id);
                    }

                    removeList.Clear();

                    // remove closed connections
                    foreach (Connection c in connections.Values)
                    {
                        if (! c.IsClosed())
                            continue;

                        // bConnectionLost decides which event is reported. It is set by the loss
                        // and error paths in this loop.
                        if(c.bConnectionLost)
                            AddEvent(TCPNetworkEvent.EventType.ConnectionLost, c.id);
                        else
                            AddEvent(TCPNetworkEvent.EventType.Disconnected, c.id);

                        c.client.Close();
                        removeList.Add(c.id);
                    }

                    // Removal happens after enumeration because changing a Dictionary during
                    // foreach throws.
                    foreach (int id in removeList)
                    {
                        connections.Remove(id);
                    }

                    // accept new connections if below limit
                    if( listener != null && connections.Count < maxIncomingConnections && !listener.IsListening())
                    {
                        listener.Start();
                    }

                    // foreach connection RECV packets
                    foreach (Connection c in connections.Values)
                    {
                        // Outgoing connections enter the dictionary with bConnected false, so the
                        // first pass that sees the socket connected queues Connected. Accepted
                        // clients start with bConnected true and never get this event.
                        if (c.client.Connected && !c.bConnected)
                        {
                            // client connection succeeded
                            c.bConnected = true;
                            AddEvent(TCPNetworkEvent.EventType.Connected, c.id);
                        }
                        else
                        if (!c.client.Connected && c.bConnected)
                        {
                            // disconnected
                            c.bConnectionLost = true;
                            // The connection is only marked here. The removal step on a later pass
                            // reports ConnectionLost and closes the socket.
                            c.Close();
                            continue;
                        }
                        
                        if (c.IsConnected())
                        {
                            try
                            {
                                NetworkStream ns = c.client.GetStream();
                                if (ns.DataAvailable)
                                {
                                    // Drains everything available in 1 KB chunks before parsing,
                                    // so ProcessPackets sees as many whole frames as possible.
                                    while (ns.DataAvailable)
                                    {
                                        byte[] b = new byte[RECV_BUFF_SIZE];
                                        int r = ns.Read(b, 0, RECV_BUFF_SIZE);
                                        if (r <= 0) break;
                                        c.data.Write(b, r);
                                    }
                                }

                                // A framing or decoding failure is treated as a lost connection,
                                // so ConnectionLost is reported when it is purged.
                                if (!ProcessPackets(c))
                                {
                                    Client.LogError("TCPNetwork|[" + name + "] : error while reading incoming data from socket, closing connection to " + c.client.Client.RemoteEndPoint);
                                    c.bConnectionLost = true;
                                    c.Close();
                                    c.error = true;
                                    continue;
                                }

                            }
                            catch (System.Exception e)
                            {
                                // error reading from socket, close connection
                                Client.LogError("TCPNetwork|[" + name + "] : error while processing packets, closing connection to " + c.client.Client.RemoteEndPoint);
                                Client.LogError("TCPNetwork|[" + name + "] : exception was " + e.Message);
                                c.bConnectionLost = true;
                                c.Close();
                                c.error = true;
                            }
                        }

                    } // foreach()

                } // lock()

                // Sleeps outside the lock, which gives the send methods and CloseConnection a
                // chance to acquire it.
                Thread.Sleep(2);
            } // while (running)
            
        } // RunLoop()

        /// <summary>
        /// Returns the new id before the connection completes, or 0 if BeginConnect throws. The
        /// entry joins connections only in the callback, so sends with this id return false until
        /// then. The outcome arrives later as a Connected or ConnectionFailed event.
        /// </summary>
        public int Connect(string host, int port, bool bSilent = false)
        {
            Client.Log("TCPNetwork|[" + name + "] : Connecting to <" + host + "> : " + port);

            TcpClient client = new TcpClient();
            client.NoDelay = true;

            Connection c = new Connection();
            c.client = client;
            c.address = host+":"+port;

            try
            {
                client.BeginConnect(host, port, AsyncConnected, new ConnectState(this, c));
            }
            catch (System.Exception e)
            {
                if( ! bSilent )
                    Client.LogError(e.Message);
                return 0;
            }

            return c.id;
        }

        // called in async thread
        private static void AsyncConnected(System.IAsyncResult result)
        {
            ConnectState cs = result.AsyncState as ConnectState;
            cs.network.Connected(cs.c);
        }

        /// <summary>
        /// On success the entry is added under the lock, and RunLoop then queues Connected. On
        /// failure ConnectionFailed is queued directly, and the connection never enters the
        /// dictionary.
        /// </summary>
        protected void Connected(Connection c)
        {
            if (c.client.Connected)
            {
                lock (this)
                {
                    c.address = c.GetAddressString();
                    connections.Add(c.id, c);
                }
            }
            else
            {
                AddEvent(TCPNetworkEvent.EventType.ConnectionFailed, c.id);
            }
        }

        /// <summary>
        /// Writes a header-only frame with length 0, used for Disconnect. It takes no lock itself;
        /// the shown callers hold lock(this). A write failure closes the connection and sets error.
        /// </summary>
        bool SendInternal(int connectionID, PacketType packetType, bool Silent = false)
        {
            if( ! connections.ContainsKey(connectionID) )
            {
                return false;
            }

            Connection c = connections[connectionID];

            if (!c.IsConnected())
            {
                return false;
            }

            try
            {
                NetworkStream ns = c.client.GetStream();

                ns.Write(PACKET_HEADER_ID, 0, 4 );

                Int32 len = 0;

                byte[] lenBytes = System.BitConverter.GetBytes(len);
                ns.Write(lenBytes, 0, lenBytes.Length );

                byte prefix = (byte)packetType;
                ns.WriteByte(prefix);
            }
            catch (System.Exception e)
            {
                if (!Silent)
                {
                    Debug.LogException(e);
                    Client.LogError("TCPNetwork|[" + name + "] : failed to send minimal packet " + packetType + ", closing connection to " + c.client.Client.RemoteEndPoint);
                }

                c.Close();
                c.error = true;

                return false;
            }

            return true;
        }

        /// <summary>
        /// Only the lookup is locked. Serialization and writing happen on the caller's thread. The
        /// receiving ProcessPackets rejects lengths above MAX_PACKET_DATA_SIZE, so serialized
        /// bodies must stay within it.
        /// </summary>
        public bool SendPacket<T>(int connectionID, T o, bool Silent = false) where T : Packet
        {
            Connection c;
            lock (this)
            {
                if( ! connections.TryGetValue(connectionID, out c) )
                {
                    return false;
                }
            }

            if (!c.IsConnected())
            {
                return false;
            }

            byte prefix = (byte)o.packetType;

            MemoryStream stream = GameSerializer.ToStream<T>(o);
            Int32 dataLength = (Int32) stream.Length;

            try
            {
                NetworkStream ns = c.client.GetStream();

                ns.Write(PACKET_HEADER_ID, 0, 4 );

                byte[] lenBytes = System.BitConverter.GetBytes(dataLength);
                ns.Write(lenBytes, 0, lenBytes.Length );

                ns.WriteByte(prefix);
                // GetBuffer can return an array longer than the stream, so the count is limited to
                // dataLength.
                ns.Write(stream.GetBuffer(), 0, dataLength);
            }
            catch (System.Exception e)
            {
                if (!Silent)
                {
                    Debug.LogException(e);
                    Client.LogError("TCPNetwork|[" + name + "] : failed to send packet " + o.GetType().ToString() + ", size = " + stream.Length + ", closing connection to " + c);
                }

                c.Close();
                c.error = true;

                return false;
            }

            return true;
        }

        /// <summary>
        /// A null message is sent as an empty string, which goes out as a zero-length frame.
        /// </summary>
        public bool SendString(int connectionID, string message, bool Silent = false)
        {
            Connection c;
            lock (this)
            {
                if( ! connections.TryGetValue(connectionID, out c) )
                {
                    return false;
                }
            }

            if (!c.IsConnected())
            {
                return false;
            }

            byte prefix = (byte)PacketType.StringPacket;

            byte[] messageBytes = System.Text.Encoding.UTF8.GetBytes(message ?? "");
            // publiclyVisible is true so GetBuffer is permitted; MemoryStream throws
            // UnauthorizedAccessException otherwise.
            MemoryStream stream = new MemoryStream(messageBytes, 0, messageBytes.Length, false, true);
            Int32 dataLength = (Int32)stream.Length;

            try
            {
                NetworkStream ns = c.client.GetStream();

                ns.Write(PACKET_HEADER_ID, 0, 4 );

                byte[] lenBytes = System.BitConverter.GetBytes(dataLength);
                ns.Write(lenBytes, 0, lenBytes.Length );

                ns.WriteByte(prefix);
                ns.Write(stream.GetBuffer(), 0, dataLength);
            }
            catch (System.Exception e)
            {
                if (!Silent)
                {
                    Debug.LogException(e);
                    Client.LogError("TCPNetwork|[" + name + "] : failed to send string packet size=" + dataLength + ", closing connection to " + c);
                }

                c.Close();
                c.error = true;

                return false;
            }

            return true;
        }

        /// <summary>
        /// Returns the first resolved address, or IPAddress.None when resolution fails or yields no
        /// addresses.
        /// </summary>
        public static IPAddress Resolve(string host)
        {
            try
            {
                IPHostEntry hst = Dns.GetHostEntry(host);

                if (hst.AddressList.Length > 0)
                    return hst.AddressList[0];
            }
            catch
            {
                Client.LogWarning("host name not found");
            }

            return IPAddress.None;
        }

        /// <summary>
        /// Reads connections without the lock. Returns null for an unknown id, and only the IP part
        /// of the remote endpoint, without the port.
        /// </summary>
        public string GetRemoteEndPointAddress(int connectionID)
        {
            if (!connections.ContainsKey(connectionID))
            {
                Debug.Log("TCPNetwork.GetRemoteEndPointAddress: invalid connectionID");
                return null;
            }

            Connection c = connections[connectionID];
            IPEndPoint endpoint = c.client.Client.RemoteEndPoint as IPEndPoint;
            string result = endpoint.Address.ToString();

            Debug.Log("Remote End Point for connectionID " + connectionID + " is " + result);

            return result;
        }

    }
}
