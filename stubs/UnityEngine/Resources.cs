// Stand-in for the engine (UnityEngine): Resources. A TextAsset (or an untyped load) is read from
// Application.dataPath/Resources/<path>.<txt|yaml|csv|json|bytes|xml>; other asset types are not here (null).
using System;
using System.IO;

namespace UnityEngine
{
	public static class Resources
	{
		static readonly string[] TextExtensions = { ".txt", ".yaml", ".csv", ".json", ".bytes", ".xml" };

		public static Object Load(string path) { return Load(path, typeof(Object)); }

		public static Object Load(string path, Type systemTypeInstance)
		{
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
