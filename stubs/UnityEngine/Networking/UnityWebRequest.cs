// Stand-in for the engine's UnityEngine.Experimental.Networking.UnityWebRequest (plain placeholder:
// there is no network, so a request finishes at once with an error).
using System.Collections.Generic;

namespace UnityEngine.Experimental.Networking
{
	public class UnityWebRequest
	{
		public bool isError { get; private set; }
		public string error { get; private set; }
		public long responseCode { get { return 0; } }

		public static UnityWebRequest Get(string uri) { return new UnityWebRequest(); }

		public static UnityWebRequest Delete(string uri) { return new UnityWebRequest(); }

		public void SetRequestHeader(string name, string value) { }

		public AsyncOperation Send()
		{
			isError = true;
			error = "Cannot connect to destination host";
			return new AsyncOperation { isDone = true, progress = 1f };
		}

		public Dictionary<string, string> GetResponseHeaders() { return new Dictionary<string, string>(); }
	}
}
