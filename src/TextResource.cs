/*
 * String resource whose text is fetched through AssetManager as soon as its ID is assigned; Get
 * returns the stored text.
 */
using System;
using UnityEngine;

[Serializable]
[GameData]
public class TextResource : Resource
{
	public string data = null;

	public TextResource() {}
	public TextResource(string path) : base(path) { }


	public override string ID
	{
		get { return id; }
		set
		{
			id = value;
			// Every assignment of the ID reloads the data.
			data = (string)AssetManager.Get().Resource(GetResourceType(), ID, true);
		}
	}

	public string		Get() { return data; }
	public override Type GetResourceType() { return typeof(string); }
}
