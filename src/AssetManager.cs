/*
 * Resolves a path to an asset by trying, in order, loose text files under the streaming assets
 * folder, asset bundles loaded from its ucp/ subfolder, the Resources folder, and finally a direct
 * file read, caching each result by path. One shared instance is created by Get, which on first
 * use builds the static caches and scans the streaming assets folder once, so later lookups can
 * test whether a file exists against a set held in memory. Per-type default objects stand in when
 * a load fails. An optional ResourceShield delegate can refuse or redirect requests for engine
 * objects. Texture, audio and text files can also be fetched asynchronously through a coroutine,
 * which has its own cache.
 */
using System;
using System.Collections.Generic;
using System.IO;

using UnityEngine;
using Object = UnityEngine.Object; //Using UnityEngine.Object for extra clarity

/// <summary>
/// This class will manage asset loading with the intended setup
/// Assets are loaded from external streaming assets, UCP asset bundles or the Resources folder
/// The class will wrap and abstract the asset loading and cache the loaded assets
/// </summary>
public class AssetManager
{
    /// <summary>
    /// Set by Get, which also runs InitializeAssetsCache; the static caches below exist only after
    /// that call.
    /// </summary>
    protected static AssetManager instance;
    /// <summary>
    /// Shared by all instances and keyed by the path after any leading slash is removed; it also
    /// holds null for loads that failed.
    /// </summary>
    private static Dictionary<string, object> assetsCache;
    /// <summary>
    /// Holds results of the asynchronous ResourceExternal loads, kept apart from assetsCache.
    /// </summary>
    private static Dictionary<string, object> externalAssetsCache;
    /// <summary>
    /// When set, receives the path of every UnityEngine.Object request and returns the path to load
    /// instead, or null to refuse it.
    /// </summary>
    public ResourceShield resourceShield;

    private bool useCache = true;
    /// <summary>
    /// Keyed by the exact runtime type of each default object, so a request for a base or derived
    /// type does not find it.
    /// </summary>
    private Dictionary<Type, object> defaultResources = new Dictionary<Type, object>();

	public AssetManager()
	{
        
	}


    public static AssetManager Get()
    {
        if (instance == null)
        {
            instance = new AssetManager();
			instance.InitializeAssetsCache();
        }        
        return instance;
    }

    public bool UseCache { get { return useCache; } set { useCache = value; } }

    private void InitializeAssetsCache()
    {
        // The null check makes the scan of the streaming assets folder run once per process,
        // because the caches are static.
        if (assetsCache == null)
        {
            assetsCache = new Dictionary<string, object>();
            externalAssetsCache = new Dictionary<string, object>();

            // Holds relative paths with forward slashes, as produced by GetExternalFilesList, e.g.
            // "LinkTables/a.csv"; files added to disk after the scan are not in it.
            externalFiles = new HashSet<string>();
            CacheExternalFilePaths();
        }
    }

    public void SetupDefaultResources(List<object> defaultList)
    {
        foreach (object def in defaultList)
        {
            // Null entries are skipped; Dictionary.Add throws if two defaults share a runtime
            // type.
            if(def != null)
                defaultResources.Add(def.GetType(), def);
        }
    }

    //Load an existing resource
    public T Resource<T>(string path, bool returnDefault = true) where T : class
    {
        // Returns null rather than throwing when the loaded object is not a T.
        return Resource(typeof(T), path, returnDefault) as T;
    }

    private static HashSet<string> externalFiles;
    
    
    /// <summary>
    /// Passed to GetPathSuffix when building localized file names; ClearLanguageOverride sets it
    /// back to null.
    /// </summary>
    private Language languageOverride;
    public void SetLanguageOverride(Language language)
    {
        languageOverride = language;
    }
    public void ClearLanguageOverride()
    {
        languageOverride = null;
    }
	/// <summary>
	/// Filled on the first UCP request by ucpLoadAssetBundles and not reloaded afterwards.
	/// </summary>
	private List<AssetBundle> ucpAssetBundles;
	private object ucpLoadAsset(Type type, string path) {
        object assetObject = null;
        // Only paths carrying the ^UCP^ marker are looked up in bundles; the text after the marker
        // is the asset name, e.g. "x^UCP^props/box" searches for "props/box".
        int index = path.IndexOf("^UCP^");
        if (index >= 0) {
            string subPath = path.Substring(index + "^UCP^".Length);

            if (ucpAssetBundles == null) {
                ucpLoadAssetBundles();
            }

            // Bundles are searched in the order returned by the file scan, and the first one
            // containing the name wins.
            for (int i = 0; i < ucpAssetBundles.Count; i++) {
            	AssetBundle assetBundle = ucpAssetBundles[i];
                
                if (assetBundle.Contains(subPath)) {
                    assetObject = assetBundle.LoadAsset(subPath, type);
                    return assetObject;
                }
            }
        }
        return assetObject;
    }
    
    /// <summary>
    /// A cache hit returns the stored value as is, including a stored null, without applying the
    /// default; on a miss the raw result is cached before any default substitution, so defaults
    /// never enter the cache.
    /// </summary>
    public object Resource(Type type, string path, bool returnDefault = true)
    {
        // Kept unmodified for the last-resort direct file read near the end.
        string fullpath = path;
        if (string.IsNullOrEmpty(path))
        {
            if(returnDefault)
            {
                Reporter.LogWarning("Invalid parameter: path is empty or null. Using default resource.");
                return GetDefaultResource(type);
            }

            Reporter.LogWarning("Invalid parameter: path is empty or null.");
            return null;
        }
        // A leading slash is dropped so "/ui/a.txt" and "ui/a.txt" share a cache entry; a colon as
        // the second character leaves the path as it is.
        if (path[0] == '/' && path[1] != ':') //Unix style pathing
        {
            path = path.Substring(1);
        }

        if (UseCache && assetsCache.ContainsKey(path))
        {
            return assetsCache[path];
        }

        object asset = null;

        // The shield applies only to UnityEngine.Object types, so string requests bypass it.
        if(resourceShield != null && type.IsSubclassOf(typeof(UnityEngine.Object)))
        {
            string shieldedPath = resourceShield(path);
            if(shieldedPath == null)
            {
                Reporter.LogWarning("Resource shield forbid access to this resource and didn't supply an alternative. (" + path + ")");

                if(returnDefault)
                    return GetDefaultResource(type);
                else
                {
                    // Caching the refusal as null makes later identical requests return null from
                    // the cache without asking the shield again.
                    if (UseCache)
                        assetsCache[path] = null;
                    return null;
                }
            }
            path = shieldedPath;
        }

        // Remove file extension for resource name
		string noExtPath = path.Split('.')[0];
        // Text requests first try a loose file from the streaming assets folder, under the
        // localized name or the plain path; paths containing "yaml" skip this step and fall
        // through to later sources.
        if (asset == null && type == typeof(string)) {
            if (externalFiles.Contains(GetLocalizedPath(path)) || externalFiles.Contains(path)) {
                if (!path.Contains("yaml")) {
                    asset = ReadTextFile(path);
                }
            }
        }

        if (asset == null) {
            asset = ucpLoadAsset(type, path);
        }
        if (asset == null) {
            // Resources.Load names carry no extension, so only the text before the first dot is
            // used, e.g. "ui/menu.txt" loads "ui/menu".
            asset = LoadAssetFromResources(type, noExtPath);
        }
        // Strings only: reads fullpath, the path as given before slash removal and shielding,
        // directly from disk; ReadTextFileAbsolute returns an empty string if the read fails with
        // an IOException.
        if (asset == null && type == typeof(string)) {
            asset = ReadTextFileAbsolute(fullpath);
        }
        
        if(UseCache)
            assetsCache[path] = asset;

        // The default is used only when a client instance exists; otherwise null is returned.
        if(asset == null && returnDefault && Backend.Core.Client.Get() != null)
        {
            Reporter.LogWarning("Unable to load the resource '" + path + "'. Using default resource.");
            asset = GetDefaultResource(type);
        }
        
        return asset;
    }

    private object GetDefaultResource(Type type)
    {
        object defObj = null;
        if(!defaultResources.TryGetValue(type, out defObj))
        {
            // The error is logged only when a client instance exists; null is returned either way.
            if(Backend.Core.Client.Get() != null)
                Reporter.LogError("There is no default resource for this Resource type: " + type.ToString());
        }
        
        return defObj;
    }

    //Load an external resource (async)
    public void ResourceExternal<T>(string path, Action<T> callback, bool tryInternalResources=true) where T : class
    {
        // Only these three types are supported; any other T gets a synchronous null callback.
        if(typeof(T) != typeof(Texture2D) && typeof(T) != typeof(AudioClip) && typeof(T) != typeof(TextAsset))
        {
            callback(null);
            return;
        }
        
        if (path == null || path.Length == 0)
        {
            callback(null);
            return;
        }

        if(path[0] == '/' && path[1] != ':') //Unix style pathing
        {
            path = path.Substring(1);
        }
        
        // The callback runs synchronously on a cache hit and from the coroutine otherwise.
        if(externalAssetsCache.ContainsKey(path))
        {
            callback(externalAssetsCache[path] as T);
            return;
        }
        
        // Entries cached by Resource are reused when allowed; an entry that is not a T yields
        // null.
        if(tryInternalResources && assetsCache.ContainsKey(path))
        {
            callback(assetsCache[path] as T);
            return;
        }

        Coroutine.Instance.StartCoroutine(ResourceExternalEx<T>(path, callback, tryInternalResources));
        
    }

    private System.Collections.IEnumerator ResourceExternalEx<T>(string path, Action<T> callback, bool tryInternalResources=true) where T : class
    {
        // The name is the text between the last slash and the last dot, e.g. "ui/icons/star.png"
        // gives start 9, end 13 and the name "star".
        int nameStartIdx = path.LastIndexOf('/') + 1;
        int nameEndIdx = path.LastIndexOf('.');
        string name = path.Substring(nameStartIdx, nameEndIdx - nameStartIdx);

        WWW www = new WWW(GetFinalExternalPath(path, true));
        yield return www;

        object asset = null;
        
        if (typeof(T) == typeof(Texture2D))
        {
            asset = www.texture;
        }
        else if (typeof(T) == typeof(AudioClip))
        {
            asset = www.audioClip;
            
        }
        else if (typeof(T) == typeof(TextAsset))
        {
            asset = www.text;
        }

        (asset as UnityEngine.Object).name = name;
        // Cached under the path after slash removal, the same key that ResourceExternal checks.
        externalAssetsCache[path] = asset;
        callback(asset as T);
    }

    //Load external UCP AssetBundles
    private void ucpLoadAssetBundles() {
        ucpAssetBundles = new List<AssetBundle>();
        // Every file ending in .assets under ucp/, at any depth, is loaded as a bundle.
        string[] files = GetExternalFilesList("ucp/", "assets");
        
        for(int i = 0; i < files.GetLength(0); i++) {
            string filePath = files[i];
        	// GetExternalFilesList returns paths relative to the streaming assets folder, so the
        	// base is put back to get a full file path.
        	filePath = GetExternalPath() + filePath;
            
        	Backend.Core.Client.UCPLog("Loading additional AssetBundle: "+filePath);
        	
	        AssetBundle loadedFromFile = AssetBundle.CreateFromFile(filePath);
	        ucpAssetBundles.Add(loadedFromFile);
            OutputAllAssetNamesFromBundle(loadedFromFile, filePath); 
        }
    }

    private void OutputAllAssetNamesFromBundle(AssetBundle bundle, string filename) {
        string output = "Assets in bundle:";
        
        string[] assetNames = bundle.GetAllAssetNames();
        for(int i=0; i < assetNames.GetLength(0); i++) {
            output += "\n  " + assetNames[i];
        }
        
        Backend.Core.Client.UCPLog(output);
    }
    
    //Load resource from the Resources folder
    private object LoadAssetFromResources(Type type, string path)
    {
        // Text lives in Resources as TextAsset, so a string request loads that type and returns
        // its text.
        if (type == typeof(string))
            type = typeof(TextAsset);

        Object asset = null;
        // The localized name is tried first, and the plain name is the fallback.
        if (Localization.Get().IsLocalized())
        {
            asset = Resources.Load(GetLocalizedPath(path), type);
        }

        if (asset == null)
        {
            asset = Resources.Load(path, type);
        }

        if (asset == null) {
            return null;
        }

        // Strings are stored in Resources as TextAssets
        if (type == typeof(TextAsset))
        {
            return (asset as TextAsset).text;
        }
        
        return asset;
    }

    private string GetLocalizedPath(string path)
    {
        if (!Localization.Get().IsLocalized())
            return path;

        // The suffix goes before the extension: with suffix S, "ui/menu.txt" becomes
        // "ui/menuS.txt"; only the part between the first and second dot is put back as the
        // extension.
        string[] split = path.Split('.');
        path = split[0] + Localization.Get().GetPathSuffix(languageOverride);
        if (split.Length > 1)
        {
            path += "." + split[1];
        }
        return path;
    }

    public string GetFinalExternalPath(string path, bool isForWWW = false)
    {
        // A localized file found by the scan wins over the plain name; otherwise the plain path is
        // used, whether or not it exists.
        if (path != null && path.Length > 0 && externalFiles.Contains(GetLocalizedPath(path))) {
            path = GetExternalPath() + GetLocalizedPath(path);
        } else {
            path = GetExternalPath() + path;
        }
        
        if(isForWWW)
            path = "file://" + path;
        
        return path;
    }

    private void CacheExternalFilePaths()
    {
        string[] list = GetExternalFilesList(string.Empty, "*");
        for (int i = 0; i < list.Length; i++)
        {
            externalFiles.Add(list[i]);
        }
    }

    public string[] GetExternalFilesList(string path = "", string ext = "*")
    {
        // Both sides use forward slashes so the base length can be cut from each result, e.g. base
        // "/game/StreamingAssets/" and file "/game/StreamingAssets/LinkTables/a.csv" give
        // "LinkTables/a.csv".
        string basePath = GetExternalPath().Replace("\\", "/");
        path = path.Replace("\\", "/");
        // Subfolders at any depth are searched too.
        string[] result = Directory.GetFiles(basePath + path, "*." + ext, SearchOption.AllDirectories);
        for (int i = 0; i < result.Length; i++)
        {
            result[i] = result[i].Substring(basePath.Length).Replace("\\", "/");
        }

        return result;
    }

    public string GetExternalPath()
    {
        return Application.streamingAssetsPath + "/";
    }

    public string ReadTextFile(string path)
    {
        // The localized file is read without a catch, so its IO errors propagate; for the plain
        // file an IOException is logged and an empty string returned.
        if(externalFiles.Contains(GetLocalizedPath(path)))
        {
            return File.ReadAllText(GetFinalExternalPath(path));
        }
        else if(externalFiles.Contains(path))
        {
            string str = string.Empty;
            try
            {
                str = File.ReadAllText(GetFinalExternalPath(path));
            }
            catch (IOException e)
            {
                Debug.LogException(e);
            }
            return str;
        }
        
        // Unlisted files are not read; an empty string is returned rather than null.
        Debug.LogWarning("File " + path + " not found.");
        return string.Empty;
    }

    public string ReadTextFileAbsolute(string path)
    {
        string str = string.Empty;
        try
        {
            str = File.ReadAllText(path);
            Debug.Log("Read -> " + path);
        }
        catch (IOException e)
        {
            Debug.LogException(e);
        }
        return str;
    }

    public byte[] LoadExternalFileToMemory(string path)
    {
        byte[] fileContents;
        using (var fileStream = new FileStream(GetFinalExternalPath(path), FileMode.Open, FileAccess.Read))
        {
            using (var binaryReader = new BinaryReader(fileStream))
            {
                fileContents = binaryReader.ReadBytes((int)fileStream.Length);
            }
        }
        return fileContents;
    }

    /// <summary>
    /// True for null, or when obj is the very object registered as default for its exact runtime
    /// type; equality is by reference.
    /// </summary>
    public bool IsNullOrDefault(object obj)
    {
        if(obj == null)
            return true;

        object def = null;
        if (!defaultResources.TryGetValue(obj.GetType(), out def))
            return false;

        return def == obj;
    }

    public delegate string ResourceShield(string path);
}
