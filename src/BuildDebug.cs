/*
 * Builds a block of build and environment details, including platform, language, thread culture,
 * paths, resolution and versions. It logs the block once between separator lines.
 */
using UnityEngine;
using System;
using System.Threading;

/**
 * Attach this script to the first load.  It will print build specification 
 * information to the logger upon start then remove itself.
 */
public class BuildDebug : MonoBehaviour
{
	/// <summary>
	/// Static, so only the first Awake in the process logs; later instances just remove themselves.
	/// </summary>
	public static bool alreadyDumped = false;
	public BuildDebug() { }

	public void Awake() 
	{
		if (!alreadyDumped)
		{
			string dbg = string.Empty;
			dbg += "\nBUILD INFO:";
			dbg += "\nPlatform: " + Application.platform;
			dbg += "\nSystem Language: " + Application.systemLanguage;
			dbg += "\nMainThread Culture Info: " + System.Threading.Thread.CurrentThread.CurrentCulture;
			dbg += "\nStreaming Assets Path: " + Application.streamingAssetsPath;
			dbg += "\nResolution: " + Screen.width + "x" + Screen.height + (Screen.fullScreen ? "  Fullscreen" : "  Windowed");
			dbg += "\nUnity Version: " + Application.unityVersion;
			dbg += "\nPlayer Version: " + Application.version;
			dbg += "\nCompile Constants: ";

			dbg += "USE_GOG; ";

			// The build version line appears only when UIVersion.Ref exists.
			if (UIVersion.Ref != null)
				dbg += "\nBuild Version: " + UIVersion.Ref.GetBuildString();


			string gap = "\n##############################################################";


			Debug.Log(gap + gap + dbg + gap + gap);
		}

		alreadyDumped = true;
		// This removes only this component, not its GameObject.
		Destroy(this);
	}
}
