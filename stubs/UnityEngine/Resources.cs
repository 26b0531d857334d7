// Stand-in for the engine (UnityEngine): Resources. A TextAsset (or an untyped load) is read from
// Application.dataPath/Resources/<path>.<txt|yaml|csv|json|bytes|xml>; other assets are those the host registered
// (EngineHost.RegisterResource), else not here (null).
using System;
using System.Collections.Generic;
using System.IO;

namespace UnityEngine
{
	public static class Resources
	{
		static readonly string[] TextExtensions = { ".txt", ".yaml", ".csv", ".json", ".bytes", ".xml" };

		internal static readonly Dictionary<string, Object> s_Assets = new Dictionary<string, Object>();

		public static Object Load(string path) { return Load(path, typeof(Object)); }

		public static Object Load(string path, Type systemTypeInstance)
		{
			Object asset;
			if (s_Assets.TryGetValue(path, out asset) && systemTypeInstance.IsInstanceOfType(asset)) return asset;
			if (systemTypeInstance != typeof(Object) && systemTypeInstance != typeof(TextAsset)) return null;
			string basePath = Path.Combine(Path.Combine(Application.dataPath, "Resources"), path);
			foreach (string ext in TextExtensions)
			{
				string file = basePath + ext;
				if (File.Exists(file)) return new TextAsset(Path.GetFileName(path), File.ReadAllText(file));
			}
			return null;
		}
	}
}
