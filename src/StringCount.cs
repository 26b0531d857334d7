

/*
 * Pairs a string with an integer count.
 */
using Backend;
using GameCore;
using UnityEngine;
using Avro.IO;

#pragma warning disable 660,661

public struct StringCount
{
	public string str;
	public int count;
}
