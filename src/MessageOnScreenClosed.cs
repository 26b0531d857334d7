/*
 * Message built from an identifier alone, passing null for the base's second argument.
 */
using UnityEngine;

public class MessageOnScreenClosed : Message
{
	public MessageOnScreenClosed(string identifier)
		: base(identifier, null)
	{
	}
}
