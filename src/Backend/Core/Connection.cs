/*
 * Holds the state of one TCP connection: the client socket, a read buffer, the size and id of the
 * message being assembled, and flags for connected, closing, lost and error conditions. Each
 * instance gets its id from a static counter, and Close only sets the flag that IsClosed reports.
 */
using System;
using System.Collections.Concurrent;
using System.Net.Sockets;

namespace Backend.Core
{
    public class Connection
    {
        /// <summary>
        /// Ids follow construction order: the first instance gets 100, the next 101, and so on.
        /// </summary>
        public readonly int id = globalID++;

        private static int globalID = 100;

        public string address = "null";

        public TcpClient client;

        public RWBuffer data; //Byte stream where the message will be stored

        public int packetSize; //Represents the size of a given message

        public byte packetID;

        public bool bConnected;

        public bool bClose;

        public bool bConnectionLost;

        public bool error;


        public Connection()
        {
            this.data = new RWBuffer();
            // Starts at -1, not 0, before any message size has been read.
            this.packetSize = -1;
            this.packetID = 0;
            this.bConnected = false; //The socket is connected
            this.bClose = false; //When is true, the socket needs to close
            this.bConnectionLost = false;
            this.error = false;
        }

        public void Close()
        {
            this.bClose = true;
        }

        public bool IsClosed()
        {
            return this.bClose;
        }

        public bool IsConnected()
        {
            // True only when the connection was marked connected, is neither closing nor in error,
            // and the TcpClient exists and reports Connected.
            return bConnected && !bClose && client != null && this.client.Connected && !error;
        }

        public override string ToString()
        {
            return GetAddressString();
        }

        public string GetAddressString()
        {
            // Uses the live remote endpoint while connected; otherwise it falls back to the stored
            // address, which defaults to the text "null".
            if (client != null && client.Connected)
                return client.Client.RemoteEndPoint.ToString();
            else
                return address;
        }
    }
}
