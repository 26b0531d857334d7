/*
 * An asset holding a GUI style and an array of subtitle entries, each with a time and text.
 */
using System;
using UnityEngine;

public class SubtitleData : ScriptableObject
{
	[Serializable]
	public class SubtitleEntry
	{
		public float time;

		public string text;
	}

	public GUIStyle style;

	public SubtitleData.SubtitleEntry[] entry;
}
