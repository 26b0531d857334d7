/*
 * Logging helper that prefixes each message with the current turn, read from the client's universe
 * on every call. Instance methods also add a tag, which is set at construction or replaced by an
 * object's runtime type name. Every logging method returns true.
 */
using System;
using Backend.Core;

public class Reporter
{
	private string header = string.Empty;
	private string objType = string.Empty;

	public Reporter(string tag = "")
	{
		this.objType = tag;
	}

	public string Header { get { return header; } set { this.header = value; } }
    public static int Turn
    {
        get
        {
            return Client.GetUniverse().turn;
        }
    }

	public void SetObject(object obj) {
		// A null object leaves the current tag unchanged.
		if (obj != null) objType = obj.GetType().Name;
	}
	public bool Warning(string msg){
		// Example: turn 12 with tag Fleet produces "T12 <Fleet>: msg".
		Client.LogWarning("T"+Turn+" <"+this.objType+">: "+msg);
		return true;
	}
	public bool Error(string msg){
		Client.LogError("T"+Turn+" <"+this.objType+">: "+msg);
		return true;
	}
	/// <summary>
	/// Builds the exception without throwing it.
	/// </summary>
	public static Exception InvalidOperationException(string msg){
		return new InvalidOperationException("T"+Turn+": "+msg);
	}
	public static bool Log(string msg)
    {
        Client.Log("T"+Turn+": " + msg);
		return true;
	}
	public static bool LogWarning(string msg)
    {
        Client.LogWarning("T"+Turn+": " + msg);
		return true;
	}
	public static bool LogError(string msg)
    {
        Client.LogError("T" + Turn + ": " + msg);
        return true;
    }
}
