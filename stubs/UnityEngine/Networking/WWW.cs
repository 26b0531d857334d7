// Stand-in for the engine's WWW and WWWForm (plain placeholder: there is no network, so a request
// finishes at once with an error; a file:// URL reads the local file).
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace UnityEngine
{
	public class WWW : CustomYieldInstruction
	{
		const string NoNetwork = "Cannot connect to destination host";
		readonly byte[] bytes;

		public string url { get; private set; }
		public string error { get; private set; }
		public bool isDone { get { return true; } }
		public Dictionary<string, string> responseHeaders { get; private set; }
		public override bool keepWaiting { get { return false; } }

		public WWW(string url)
		{
			this.url = url;
			responseHeaders = new Dictionary<string, string>();
			string path = url.StartsWith("file://") ? url.Substring("file://".Length) : null;
			if (path == null)
				error = NoNetwork;
			else if (!File.Exists(path))
				error = "Couldn't open file " + path;
			else
				bytes = File.ReadAllBytes(path);
		}

		public WWW(string url, WWWForm form) : this(url) { }

		public WWW(string url, byte[] postData, Dictionary<string, string> headers) : this(url) { }

		public string text { get { return bytes == null ? "" : new StreamReader(new MemoryStream(bytes), Encoding.UTF8).ReadToEnd(); } }

		public Texture2D texture { get { return new Texture2D(1, 1); } }

		public AudioClip audioClip { get { return GetAudioClip(false, false, AudioType.WAV); } }

		/// <summary>
		/// All arguments and any downloaded data are ignored, and the clip is named after the URL's
		/// file name, unlike Unity, which builds the clip from the downloaded audio.
		/// </summary>
		public AudioClip GetAudioClip(bool threeD, bool stream, AudioType audioType) { return new AudioClip { name = Path.GetFileNameWithoutExtension(url) }; }

		public AudioClip GetAudioClipCompressed(bool threeD, AudioType audioType) { return GetAudioClip(threeD, false, audioType); }
	}

	public class WWWForm
	{
		readonly StringBuilder body = new StringBuilder();

		public void AddField(string fieldName, string value)
		{
			if (body.Length > 0)
				body.Append('&');
			body.Append(System.Uri.EscapeDataString(fieldName)).Append('=').Append(System.Uri.EscapeDataString(value));
		}

		public byte[] data { get { return Encoding.UTF8.GetBytes(body.ToString()); } }
	}
}
