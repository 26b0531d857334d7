/*
 * Declares a message-only exception and plain data holders with no behavior, whose Next and Prev
 * fields chain instances into linked lists.
 */
namespace ClipperLib
{
	internal class ClipperException : System.Exception
	{
		public ClipperException(string description) : base(description)
		{ }
	}

	public class IntersectNode
	{
		internal TEdge Edge1;
		internal TEdge Edge2;
		internal IntPoint Pt;
	}

	internal class LocalMinima
	{
		internal long Y;
		internal TEdge LeftBound;
		internal TEdge RightBound;
		internal LocalMinima Next;
	}

	internal class Scanbeam
	{
		internal long Y;
		internal Scanbeam Next;
	}

	/// <summary>
	/// Prev and Next both link OutPt instances, so they form a two-way chain.
	/// </summary>
	internal class OutPt
	{
		internal int Idx;
		internal IntPoint Pt;
		internal OutPt Next;
		internal OutPt Prev;
	}

	internal class Join
	{
		internal OutPt OutPt1;
		internal OutPt OutPt2;
		internal IntPoint OffPt;
	}
}
