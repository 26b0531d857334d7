/*
 * Forwards the client's Unity log output to a console on localhost over TCP. The constructor
 * connects and runs network callbacks itself. OnConnected then records the connection ID, sends
 * the process ID and data path, and subscribes HandleLog, after which Update must keep running
 * callbacks.
 */
using System;
using System.Diagnostics;

using Backend.Core;

using UnityEngine;


namespace Backend.Core
{
	/// <summary>
	/// Forwards the game's log output to a logging console listening on the local machine.
	/// </summary>
	public class Logger
	{
		int loggerConnectionID = 0;
		TCPNetwork network = new TCPNetwork("TCPNetwork");


		public Logger()
		{
			network.OnConnected += OnConnected;
			network.Connect("localhost", 62001, true);		// The server should be running by now.

			// Waits at most 100 × 10 ms, about one second, for the connection callback, and
			// returns even if it never fires.
			for (int i = 0; i < 100; ++i) {
				System.Threading.Thread.Sleep(10);
				Update();
				
				if (IsConnected())
					break;
			}
		}


		public void Close()
		{
			network.CloseAllConnections();
			Client.Get().OnUnityLogCallback -= HandleLog;
		}


		public void Update()
        {
            network.RunCallbacks();
        }


		private void OnConnected(int connectionID)
		{
			int pid = System.Diagnostics.Process.GetCurrentProcess().Id;
			loggerConnectionID = connectionID;
			network.SendString(connectionID, "pid|" + pid);
			Client.Get().OnUnityLogCallback += HandleLog;

			Send("path|" + Application.dataPath);
		}


		public void HandleLog(string message, string trace, LogType type)
		{
			// Only asserts and exceptions carry their stack trace, appended on a new line.
			if (type == LogType.Assert || type == LogType.Exception) {
				Send("log|" + type + "|" + message + "\n" + trace);
			} else {
				Send("log|" + type + "|" + message);
			}
		}


		public bool IsConnected()
		{
			return !(loggerConnectionID == 0);
		}


        void Send(string message) {
			if (loggerConnectionID != 0)
			{
                network.SendString(loggerConnectionID, message);
			}
		}
	}
}
