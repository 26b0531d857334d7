/*
 * Abstract tooltip data holding position, anchor and width, with each subclass serializing itself
 * to a string.
 */
using UnityEngine;

public abstract class TooltipDataBase
{
	public float x;

	public float y;

	public float anchorX;

	public float anchorY;

	public float width = -1f;

	protected TooltipDataBase()
	{
	}

	public abstract string Serialize();
}
