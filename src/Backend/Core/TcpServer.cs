/*
 * Exposes TcpListener's protected Active flag, true after Start until Stop.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;

namespace Backend.Core
{
    internal class TcpServer : TcpListener
    {
        public TcpServer(IPAddress localaddr, int port) : base(localaddr, port)
        {
        }

        public bool IsListening()
        {
            return this.Active;
        }
    }
}
