// Stand-in for the engine's AssetBundle (plain placeholder: no bundle can be loaded, so CreateFromFile
// gives null and a bundle holds no assets).
namespace UnityEngine
{
	public class AssetBundle : Object
	{
		public static AssetBundle CreateFromFile(string path) { return null; }

		public bool Contains(string name) { return false; }

		public Object LoadAsset(string name, System.Type type) { return null; }

		public string[] GetAllAssetNames() { return new string[0]; }
	}
}
