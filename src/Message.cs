using UnityEngine;

/// <summary>
/// Template for a custom message object.
/// Can be subclassed however you want.
/// </summary>
public class Message {
	public string identifier;
	public object data;

	public Message(string identifier, object data = null) {
		this.identifier = identifier;
		this.data = data;
	}

	public Message() {
		// Without an explicit identifier, the runtime class name is used, so subclasses identify
		// themselves.
		identifier = GetType().Name;
		data = null;
	}

	/// <summary>
	/// Throws on a mismatched type; a null data with a value type T throws too.
	/// </summary>
	public T Get<T>() { return (T)data; }
	public T Cast<T>() where T : Message { return (T)this; }

	public bool IsType<T>() { return this is T; }
}
